/*
 * Exercises the mod's target-room rules through the inherited Host helpers, which enter levels,
 * move between rooms, open the mod menu and room map, and click on the map. Each test then checks
 * visible results: the Song and Music state strings, the current Engine scene, the stored target
 * rooms and the settings file on disk.
 */
using System.IO;
using Celeste;
using Celeste.Mod.AutoPlayAIZO;
using Monocle;
using Xunit;

namespace AutoPlayAIZO.Tests;

public class RuleTests : Host {
    /// <summary>
    /// Key used to find the room-picker entry in the mod menu.
    /// </summary>
    private const string Select = "modoptions_autoplayaizo_select_room";

    [Fact]
    public void OnlyALivingPlayerWithAWinglessGoldenOrSilverBerryStartsTheSong() {
        Module.ModSettings.SetTargetRoom(SideA, "3");
        // Even in the saved target room, none of these (no berry, a plain strawberry or a winged
        // golden) may start the song.
        foreach (var berry in new[] { null, new Strawberry(), new Strawberry { Golden = true, Winged = true } }) {
            Berry = berry;
            Enter("3");
            Assert.Null(Song);
        }

        Berry = new Strawberry { Golden = true };
        // The player dies in room 2 before the move into target room 3, so a dead player must not
        // trigger the song.
        Enter("2").Tracker.GetEntity<Player>().Dead = true;
        Room("3");
        Assert.Null(Song);

        // A SilverBerry marked Golden qualifies, so the song starts.
        Berry = new SilverBerry { Golden = true };
        Enter("3");
        Assert.Equal("event:/autoplayaizo/music/aizo (playing)", Song);
    }

    [Fact]
    public void TheSongGoesOnAcrossRoomsAndTheRespawnRestartsTheMusicOnce() {
        PlaySong();
        Room("2");
        Assert.Equal(("event:/autoplayaizo/music/aizo (playing)", "event:/music/lvl1 (paused)"), (Song, Music));

        var player = Current.Tracker.GetEntity<Player>();
        player.Die();
        // Captures the music instance left after death so that the respawn can be shown to replace
        // it.
        var afterDeath = Audio.CurrentMusicEventInstance;
        Current.Remove(player);
        Current.Add(NewPlayer());
        Current.LoadLevel(Player.IntroTypes.Respawn);
        var respawned = Audio.CurrentMusicEventInstance;
        // The respawn load must create a new music instance, and the next room change must keep
        // that same instance.
        Assert.NotSame(afterDeath, respawned);
        Room("1");
        Assert.Same(respawned, Audio.CurrentMusicEventInstance);
    }

    [Fact]
    public void EscapeEmptySpaceAndTheEditorsOwnLoadsSaveNothing() {
        var level = Enter("1");
        Entry(Menu(), Select).ConfirmPressed();
        var map = OpenMap("1", "2");
        Click(map, 36, 12);
        // The map's own level load must leave the map as the current scene.
        map.LoadLevel(map.levels[1], default);
        Assert.Same(map, Engine.Scene);

        Input.ESC.Pressed = true;
        map.Update();
        // Escape must reload the session that opened the picker.
        Assert.Same(level.Session, Assert.IsType<LevelLoader>(Engine.Scene).Session);
        Click(map, 56, 12);
        // No action in this test may write the settings file.
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void AnotherSessionOrNormalModeLeavesThePickerIdle() {
        Enter("1");
        Entry(Menu(), Select).ConfirmPressed();
        // Entering the level again gives a new session, so the later map click just loads room 2
        // and saves nothing.
        Enter("1");
        Click(OpenMap("1", "2"), 56, 12);
        Assert.Equal("2", Assert.IsType<LevelLoader>(Engine.Scene).Session.Level);
        Assert.Null(Module.ModSettings.GetTargetRoom(SideA));

        Enter("1");
        var menu = Menu();
        // In Normal play mode, confirming the entry leaves no room saved.
        Celeste.Celeste.PlayMode = Celeste.Celeste.PlayModes.Normal;
        Entry(menu, Select).ConfirmPressed();
        Assert.Equal("Room: none", Status(menu));
    }

    [Fact]
    public void EachSideKeepsOneRoomMatchedCaseSensitively() {
        var settings = Module.ModSettings;
        settings.SetTargetRoom(SideA, "a-01");
        settings.SetTargetRoom(new AreaKey(Chapter, AreaMode.BSide), "b-01");
        settings.SetTargetRoom(new AreaKey(Chapter, AreaMode.CSide), "c-01");
        // A second room for side A replaces the first, so three entries remain.
        settings.SetTargetRoom(SideA, "a-02");

        Assert.Equal(3, settings.TargetRooms.Count);
        Assert.True(settings.IsTargetRoom(NewSession("a-02")));
        Assert.True(settings.IsTargetRoom(NewSession("b-01", AreaMode.BSide)));
        Assert.False(settings.IsTargetRoom(NewSession("A-02")));
        // A C-side room must not match on the B side.
        Assert.False(settings.IsTargetRoom(NewSession("c-01", AreaMode.BSide)));
    }

    [Fact]
    public void TheSettingsFileKeepsMusicAndRoomsAndLoadsWithoutRooms() {
        Module.ModSettings.SetTargetRoom(SideA, "3");
        Module.SaveSettings();
        var yaml = File.ReadAllText(SettingsFile);
        Assert.Contains("Music: AIZO", yaml);
        Assert.Contains("TargetRooms:", yaml);
        // Picker state must not be serialized.
        Assert.DoesNotContain("TargetRoomPicker", yaml);

        // Both an empty list and a bare key must load as no rooms, and new rooms can still be
        // added afterward.
        foreach (var rooms in new[] { "TargetRooms: []", "TargetRooms:" }) {
            File.WriteAllText(SettingsFile, $"Music: RainLove\n{rooms}\n");
            Module.Unload();
            Start();
            Assert.Equal(AutoPlayMusic.RainLove, Module.ModSettings.Music);
            Assert.Null(Module.ModSettings.GetTargetRoom(SideA));
            Module.ModSettings.SetTargetRoom(SideA, "4");
            Assert.Equal("4", Module.ModSettings.GetTargetRoom(SideA).Room);
        }
    }

    [Fact]
    public void TheMenuStatusShowsUnavailableNoneOrTheSavedRoom() {
        // With no level entered yet, the status asks the player to open the menu in a level.
        Assert.Equal("Room: open this menu in a level", Status(Menu()));
        Enter("1");
        Assert.Equal("Room: none", Status(Menu()));
        Module.ModSettings.SetTargetRoom(SideA, "3");
        Assert.Equal("Room: 3", Status(Menu()));
    }

    [Fact]
    public void ASongEventMissingFromTheGuidsLogsAnErrorAndKeepsTheLevelMusic() {
        // Without a known event, the song cannot start, and the level music must keep playing.
        Audio.KnownEvents.Remove("event:/autoplayaizo/music/aizo");
        Module.ModSettings.SetTargetRoom(SideA, "3");
        Enter("3");
        Assert.Equal((null, "event:/music/lvl1 (playing)"), (Song, Music));
        Assert.Contains("[AutoPlayAIZO] FMOD event not found: event:/autoplayaizo/music/aizo", Log.ToString());
    }
}
