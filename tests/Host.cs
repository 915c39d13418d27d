/*
 * Provides the host side for each test: a temporary saves folder, a freshly loaded module, debug
 * mode, and console output captured in Log, all undone by Dispose. Enter and Load open a level
 * whose player carries Berry, Room moves within that level, Menu builds the mod's section, and
 * OpenMap and Click drive the debug map. Tests run one at a time because Engine.Scene, Audio, the
 * console writer and Everest.SavePath are static and shared by every test.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Editor;
using Celeste.Mod;
using Celeste.Mod.AutoPlayAIZO;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoPlayAIZO.Tests;

public class SilverBerry : Strawberry { }

/// <summary>
/// Does Everest's and the player's part: a module loaded from a temporary saves folder, and the
/// levels, rooms, menus and debug maps of the stand-in game.
/// </summary>
public abstract class Host : IDisposable {
    protected const string Chapter = "Celeste/1-ForsakenCity";
    protected static readonly AreaKey SideA = new(Chapter, AreaMode.Normal);
    protected readonly string Saves = Directory.CreateTempSubdirectory().FullName;
    protected readonly StringWriter Log = new();
    protected AutoPlayAIZOModule Module;
    protected Strawberry Berry = new() { Golden = true };

    protected Host() {
        // Four folders up from the test binary is where the Dialog and Audio files are read from.
        var root = Path.Combine(AppContext.BaseDirectory, "../../../../");
        Dialog.Read(root + "Dialog/English.txt");
        Audio.ReadGuids(root + "Audio/AutoPlayAIZO.guids.txt");
        Console.SetOut(Log);
        Everest.SavePath = Saves;
        Celeste.Celeste.PlayMode = Celeste.Celeste.PlayModes.Debug;
        Start();
    }

    public void Dispose() {
        Module.Unload();
        // Assigning null still ends the open scene through Engine.Scene's setter.
        Engine.Scene = null;
        Engine.ViewHeight = Engine.Height;
        Audio.SetMusic(null);
        // ToList takes a copy first, so the releases run over a snapshot of the list.
        Audio.Instances.ToList().ForEach(instance => instance.release());
        Directory.Delete(Saves, true);
    }

    protected string SettingsFile => Path.Combine(Saves, "modsettings-AutoPlayAIZO.celeste");
    protected static string Music => Audio.CurrentMusicEventInstance?.ToString();
    /// <summary>
    /// SingleOrDefault throws if more than one extra instance is alive, so any test reading Song
    /// also checks that at most one extra event plays.
    /// </summary>
    protected static string Song => Audio.Instances.SingleOrDefault(instance => instance != Audio.CurrentMusicEventInstance)?.ToString();
    protected static Level Current => (Level) Engine.Scene;

    protected void Start() {
        Module = new AutoPlayAIZOModule();
        Module.LoadSettings();
        Module.Load();
    }

    protected Level Enter(string room, AreaMode mode = AreaMode.Normal) => Load(NewSession(room, mode));

    protected static Session NewSession(string room, AreaMode mode = AreaMode.Normal) {
        var session = new Session(new AreaKey(Chapter, mode)) { Level = room };
        session.Audio.Music = "event:/music/lvl1";
        return session;
    }

    protected Level Load(Session session) {
        var level = new Level(session);
        Engine.Scene = level;
        level.Add(NewPlayer());
        // isFromLoader true applies the session's music, as a first load from the loader does.
        level.LoadLevel(Player.IntroTypes.Respawn, true);
        return level;
    }

    protected Player NewPlayer() {
        var player = new Player();
        if (Berry != null) player.Leader.Followers.Add(new Follower(Berry));
        return player;
    }

    protected static void Room(string room) {
        Current.Session.Level = room;
        Current.LoadLevel(Player.IntroTypes.Transition);
    }

    protected TextMenu Menu() {
        var menu = new TextMenu();
        Module.CreateModMenuSection(menu, Engine.Scene is Level);
        return menu;
    }

    protected static TextMenu.Item Entry(TextMenu menu, string key) =>
        menu.Items.Single(item => item.ToString() == Dialog.Clean(key));

    /// <summary>
    /// Reads the second sub-header, the first being the module's header, and throws if the menu has
    /// fewer than two.
    /// </summary>
    protected static string Status(TextMenu menu) => menu.Items.OfType<TextMenu.SubHeader>().ElementAt(1).Title;

    protected static MapEditor OpenMap(params string[] rooms) {
        var map = new MapEditor(Current.Session.Area);
        for (var i = 0; i < rooms.Length; i++)
            map.levels.Add(new LevelTemplate { Name = rooms[i], X = i * 40, Width = 32, Height = 24 });
        Engine.Scene = map;
        return map;
    }

    /// <summary>
    /// Room i of OpenMap has its middle at (i * 40 + 16, 12).
    /// </summary>
    protected static void Click(MapEditor map, float x, float y) {
        // Transformed through the camera because the editor's update maps the mouse back with the
        // inverse matrix.
        MInput.Mouse.Position = Vector2.Transform(new Vector2(x, y), MapEditor.Camera.Matrix);
        MInput.Mouse.PressedLeftButton = true;
        map.Update();
        MInput.Mouse.PressedLeftButton = false;
    }

    protected Level PlaySong(string target = "3") {
        // The target room is set before entering, so the level opens straight into the song, with
        // the lvl1 music held paused underneath.
        Module.ModSettings.SetTargetRoom(SideA, target);
        var level = Enter(target);
        Assert.Equal("event:/music/lvl1 (paused)", Music);
        return level;
    }
}
