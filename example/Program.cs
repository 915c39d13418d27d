// Does Everest's and the player's part around the real module, with the stand-in game of stubs/:
// reads commands from standard input, one a line, and prints a status line after each.
using System;
using System.Linq;
using Celeste;
using Celeste.Editor;
using Celeste.Mod;
using Celeste.Mod.AutoPlayAIZO;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

Dialog.Read("Dialog/English.txt");
Audio.ReadGuids("Audio/AutoPlayAIZO.guids.txt");
Everest.SavePath = "Saves";
var module = Start();
Strawberry berry = null;
TextMenu menu = null;

string line;
while ((line = Console.ReadLine()) != null) {
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;

    Console.WriteLine($"> {line}");
    try {
        // A missing word surfaces as IndexOutOfRangeException from words[n]. A menu number out of
        // range surfaces as ArgumentOutOfRangeException from the Items list: press 0 asks for
        // Items[-1]. Any exception type not caught below ends the program.
        Run(words);
    }
    catch (IndexOutOfRangeException) {
        Console.WriteLine($"missing argument for '{words[0]}'");
    }
    catch (ArgumentOutOfRangeException) {
        Console.WriteLine("no menu entry with that number");
    }
    catch (FormatException) {
        Console.WriteLine($"bad argument for '{words[0]}'");
    }
    catch (InvalidOperationException exception) {
        Console.WriteLine(exception.Message);
    }
    Console.WriteLine(Status());
}

void Run(string[] words) {
    switch (words[0]) {
        case "debug":
            // Any word except on, including off, selects normal mode.
            Celeste.Celeste.PlayMode = words[1] == "on" ? Celeste.Celeste.PlayModes.Debug : Celeste.Celeste.PlayModes.Normal;
            break;
        case "enter":
            var side = words[2] switch {
                "A" => AreaMode.Normal, "B" => AreaMode.BSide, "C" => AreaMode.CSide, _ => throw new FormatException()
            };
            // For example, enter lvl1 B 2 opens room 2 of lvl1's B-side, with the music
            // event:/music/lvl1 applied on load.
            var session = new Session(new AreaKey(words[1], side)) { Level = words[3] };
            session.Audio.Music = $"event:/music/{words[1]}";
            Load(session);
            break;
        case "room":
            CurrentLevel().Session.Level = words[1];
            CurrentLevel().LoadLevel(Player.IntroTypes.Transition);
            break;
        case "berry":
            berry = words[1] switch {
                "golden" => new Strawberry { Golden = true },
                "silver" => new SilverBerry { Golden = true },
                "winged" => new Strawberry { Golden = true, Winged = true },
                "none" => null,
                _ => throw new FormatException()
            };
            // In a level, the player's followers are replaced by the new berry, or just cleared
            // for none. Outside a level nothing changes now, but the berry still rides with
            // players created later by NewPlayer.
            var followers = (Engine.Scene as Level)?.Tracker.GetEntity<Player>()?.Leader.Followers;
            followers?.Clear();
            if (berry != null) followers?.Add(new Follower(berry));
            break;
        case "frame":
            // frame with no count runs one update and frame 3 runs three. A count of zero or below
            // runs none, and with no scene nothing happens.
            for (var i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--) Engine.Scene?.Update();
            break;
        case "songend":
            // Stops every audio instance except the current music, with fade-out, so it acts as
            // the end of any extra event such as a song.
            foreach (var instance in Audio.Instances.Where(instance => instance != Audio.CurrentMusicEventInstance).ToList())
                instance.stop(STOP_MODE.ALLOWFADEOUT);
            break;
        case "die":
            var level = CurrentLevel();
            var player = level.Tracker.GetEntity<Player>();
            // The dead player is removed and a fresh one, carrying the berry if one is chosen, is
            // added before the room reloads as a respawn.
            player.Die();
            level.Remove(player);
            level.Add(NewPlayer());
            level.LoadLevel(Player.IntroTypes.Respawn);
            break;
        case "exit":
            // A plain Scene stands for the overworld, and assigning it ends the open level through
            // Engine.Scene's setter.
            Engine.Scene = new Scene();
            break;
        case "menu":
            menu = new TextMenu();
            // The second argument tells the module whether the menu is opened from inside a level.
            module.CreateModMenuSection(menu, Engine.Scene is Level);
            PrintMenu();
            break;
        case "press":
            // Entries are numbered from 1 as PrintMenu shows them, so press 2 takes Items[1].
            var item = (menu ?? throw new InvalidOperationException("no menu is open")).Items[int.Parse(words[1]) - 1];
            if (item.Disabled) throw new InvalidOperationException($"entry {words[1]} is disabled");
            item.ConfirmPressed();
            // Settings are saved after every press, so the settings file follows each change.
            module.SaveSettings();
            PrintMenu();
            break;
        case "map":
            if (Celeste.Celeste.PlayMode != Celeste.Celeste.PlayModes.Debug)
                throw new InvalidOperationException("the debug map needs debug mode");
            var editor = new MapEditor(CurrentLevel().Session.Area);
            // Each extra word becomes a 32 by 24 room placed 40 units further along x: map 1 2
            // gives rooms at x 0 and x 40.
            for (var i = 1; i < words.Length; i++)
                editor.levels.Add(new LevelTemplate { Name = words[i], X = (i - 1) * 40, Width = 32, Height = 24 });
            Engine.Scene = editor;
            editor.Render();
            break;
        case "click":
            var map = CurrentMap();
            var room = map.levels.Find(template => template.Name == words[1]);
            // With one argument the room's middle is clicked: for map 1 2, click 2 aims at (40 +
            // 16, 0 + 12) = (56, 12). With two arguments they are taken as the point itself.
            var point = words.Length > 2 ? new Vector2(float.Parse(words[1]), float.Parse(words[2]))
                : room != null ? new Vector2(room.X + room.Width / 2f, room.Y + room.Height / 2f)
                : throw new InvalidOperationException($"no room '{words[1]}' on the map");
            // The point goes through the camera matrix into mouse space, because the editor maps
            // the mouse back through the inverse of that matrix.
            MInput.Mouse.Position = Vector2.Transform(point, MapEditor.Camera.Matrix);
            MInput.Mouse.PressedLeftButton = true;
            MapFrame(map);
            break;
        case "esc":
            Input.ESC.Pressed = true;
            MapFrame(CurrentMap());
            break;
        case "restart":
            // Unloads the module, leaves the level, drops the music, and starts a new module that
            // reads the saved settings again.
            module.Unload();
            Engine.Scene = new Scene();
            Audio.SetMusic(null);
            module = Start();
            break;
        default:
            Console.WriteLine($"unknown command '{words[0]}'");
            break;
    }
}

AutoPlayAIZOModule Start() {
    var started = new AutoPlayAIZOModule();
    started.LoadSettings();
    started.Load();
    return started;
}

Player NewPlayer() {
    var player = new Player();
    if (berry != null) player.Leader.Followers.Add(new Follower(berry));
    return player;
}

void Load(Session session) {
    var level = new Level(session);
    Engine.Scene = level;
    level.Add(NewPlayer());
    level.LoadLevel(Player.IntroTypes.Respawn, true);
}

void MapFrame(MapEditor map) {
    map.Update();
    // Both flags are cleared after a single update, so a click or ESC acts only once.
    MInput.Mouse.PressedLeftButton = false;
    Input.ESC.Pressed = false;
    // ESC or a room click leaves a LevelLoader as the scene. Its session is then loaded at once as
    // a new level, as the game would do; otherwise the map is drawn again.
    if (Engine.Scene is LevelLoader loader) Load(loader.Session);
    else map.Render();
}

Level CurrentLevel() => Engine.Scene as Level ?? throw new InvalidOperationException("no level is open");

MapEditor CurrentMap() => Engine.Scene as MapEditor ?? throw new InvalidOperationException("the debug map is not open");

void PrintMenu() {
    for (var i = 0; i < menu.Items.Count; i++)
        Console.WriteLine($"  {i + 1}. {menu.Items[i]}{(menu.Items[i].Disabled ? " (disabled)" : "")}");
}

string Status() {
    // For example: level lvl1 side BSide room 2.
    var scene = Engine.Scene switch {
        Level level => $"level {level.Session.Area.SID} side {level.Session.Area.Mode} room {level.Session.Level}",
        LevelLoader => "level loader",
        MapEditor => "debug map",
        _ => "overworld"
    };
    // Every instance other than the current music is listed, or none if there are none.
    var events = Audio.Instances.Where(instance => instance != Audio.CurrentMusicEventInstance);
    return $"  [{scene}] music: {Audio.CurrentMusicEventInstance?.ToString() ?? "none"}; other events: " +
        (events.Any() ? string.Join(", ", events) : "none");
}

/// <summary>
/// A collab mod's silver berry: a golden berry under another type name.
/// </summary>
internal class SilverBerry : Strawberry { }
