/*
 * Checks the module's song behaviour end to end through Host. The cases are: starting the song in
 * the target room and handing the level music back on unload, choosing the song from the menu
 * option, picking a room on the debug map and clearing it from the menu, and restoring the level
 * music when the song ends, the player dies, the level ends or another level loads.
 */
using System.IO;
using Celeste;
using Celeste.Mod.AutoPlayAIZO;
using FMOD.Studio;
using Monocle;
using Xunit;

namespace AutoPlayAIZO.Tests;

public class JobTests : Host {
    [Fact]
    public void LoadStartsTheSongAndUnloadHandsTheMusicBack() {
        // Start has already loaded the module once, so this second Load must not leave two songs
        // playing, or Song would throw.
        Module.Load();
        PlaySong();
        Assert.Equal("event:/autoplayaizo/music/aizo (playing)", Song);

        Module.Unload();
        Assert.Null(Song);
        Assert.Equal("event:/music/lvl1 (playing)", Music);
        Enter("3");
        Assert.Null(Song);
    }

    [Fact]
    public void TheMusicOptionChoosesTheSong() {
        var option = Assert.Single(Menu().Items, item => item is TextMenu.Option);
        option.ConfirmPressed();
        Assert.Equal(AutoPlayMusic.RainLove, Module.ModSettings.Music);

        PlaySong();
        Assert.Equal("event:/autoplayaizo/music/rain_love (playing)", Song);
    }

    [Fact]
    public void ARoomClickedOnTheDebugMapIsSavedForItsChapterSide() {
        var level = Enter("1");
        Entry(Menu(), "modoptions_autoplayaizo_select_room").ConfirmPressed();
        var map = OpenMap("1", "2", "3");
        // A 720 high view makes Engine.ScreenMatrix scale by 720/1080, while the expected box
        // below is still given in screen space.
        Engine.ViewHeight = 720;
        map.Render();
        // The instructions box ends 16 pixels above the bottom of the 1080 pixel screen space.
        Assert.Contains("draw rect {R:0 G:0 B:0 A:204} at (12, 1009.6) size 729.60004 x 54.4", Log.ToString());
        // (96, 12) is the middle of the third room, "3": 2 * 40 + 16 = 96.
        Click(map, 96, 12);

        // The map hands over to a loader carrying the same session, so the level it was opened
        // from is reopened.
        Assert.Same(level.Session, Assert.IsType<LevelLoader>(Engine.Scene).Session);
        Assert.Equal("3", Module.ModSettings.GetTargetRoom(SideA).Room);
        Assert.Contains($"SID: {Chapter}\n  AreaMode: Normal\n  Room: 3", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void ClearRemovesOnlyThisSidesRoom() {
        Module.ModSettings.SetTargetRoom(SideA, "3");
        Module.ModSettings.SetTargetRoom(new AreaKey(Chapter, AreaMode.BSide), "5");
        Enter("1");
        var menu = Menu();
        var clear = Entry(menu, "modoptions_autoplayaizo_clear_room");
        clear.ConfirmPressed();

        Assert.Null(Module.ModSettings.GetTargetRoom(SideA));
        // The Normal side's entry is gone from the file while the B-side room stays.
        Assert.DoesNotContain("Normal", File.ReadAllText(SettingsFile));
        Assert.Contains("Room: 5", File.ReadAllText(SettingsFile));
        Assert.True(clear.Disabled);
        Assert.Equal("Room: none", Status(menu));
    }

    [Fact]
    public void TheLevelMusicComesBackWhenTheSongEnds() {
        var level = PlaySong();
        // Stopping the song by hand stands for its end, and the next frame's update should bring
        // the level music back.
        Audio.Instances.Find(instance => instance != Audio.CurrentMusicEventInstance).stop(STOP_MODE.ALLOWFADEOUT);
        level.Update();
        Assert.Equal((null, "event:/music/lvl1 (playing)"), (Song, Music));

        PlaySong();
        Current.Tracker.GetEntity<Player>().Die();
        Assert.Equal((null, "event:/music/lvl1 (playing)"), (Song, Music));

        PlaySong();
        var paused = Audio.CurrentMusicEventInstance;
        Engine.Scene = new Scene();
        Assert.Equal((null, "event:/music/lvl1 (playing)"), (Song, Music));
        // The paused level instance is resumed rather than replaced.
        Assert.Same(paused, Audio.CurrentMusicEventInstance);

        PlaySong();
        // Loading another level's room, not from the loader, must also end the song.
        new Level(NewSession("2")).LoadLevel(Player.IntroTypes.Respawn);
        Assert.Equal((null, "event:/music/lvl1 (playing)"), (Song, Music));
    }
}
