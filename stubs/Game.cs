// Stand-in for the game Celeste, written from what the mod calls: no part of the mod.
using System;
using System.Collections.Generic;
using System.IO;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public static class Celeste {
        public enum PlayModes {
            Normal,
            Debug
        }

        public static PlayModes PlayMode = PlayModes.Normal;
    }

    public enum AreaMode {
        Normal,
        BSide,
        CSide
    }

    public readonly record struct AreaKey(string SID, AreaMode Mode) {
        public static readonly AreaKey None = new(null, AreaMode.Normal);

        public string GetSID() => SID;
    }

    public class Session {
        public readonly AreaKey Area;
        public string Level;
        public AudioState Audio = new();

        public Session(AreaKey area) => Area = area;
    }

    public class SaveData {
        public static SaveData Instance;
        public Session CurrentSession;
    }

    public class AudioState {
        public string Music;

        /// <summary>
        /// Starts the session's music unless it is already the current music, paused or not.
        /// </summary>
        public void Apply(bool forceSixteenthNoteHack = false) {
            // In this stub forceSixteenthNoteHack is ignored and only the music is set, while the
            // game's Apply also applies ambience and music parameters.
            if (global::Celeste.Audio.CurrentMusicEventInstance?.Path != Music)
                global::Celeste.Audio.SetMusic(Music);
        }
    }

    /// <summary>
    /// Knows the events of the guids files that the host has read, and keeps every instance that
    /// is not yet released.
    /// </summary>
    public static class Audio {
        public static readonly HashSet<string> KnownEvents = new();
        public static readonly List<EventInstance> Instances = new();

        public static EventInstance CurrentMusicEventInstance { get; private set; }

        public static void ReadGuids(string path) {
            foreach (var line in File.ReadAllLines(path)) {
                var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && parts[0].StartsWith('{')) KnownEvents.Add(parts[1]);
            }
        }

        public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) {
            // In this stub the current music is always replaced and true is returned, even for the
            // same path. The game keeps a current event whose path matches.
            CurrentMusicEventInstance?.stop(allowFadeOut ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            CurrentMusicEventInstance?.release();
            CurrentMusicEventInstance = path == null ? null : new EventInstance(path);
            if (startPlaying) CurrentMusicEventInstance?.start();
            return true;
        }

        public static EventDescription GetEventDescription(string path) =>
            KnownEvents.Contains(path) ? new EventDescription() : null;

        public static EventInstance CreateInstance(string path) =>
            GetEventDescription(path) == null ? null : new EventInstance(path);
    }

    public static class Dialog {
        private static readonly Dictionary<string, string> texts = new();

        public static void Read(string path) {
            foreach (var line in File.ReadAllLines(path)) {
                var split = line.IndexOf('=');
                if (!line.TrimStart().StartsWith('#') && split > 0) texts[line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }

        public static string Clean(string key) => texts.TryGetValue(key, out var text) ? text : $"[{key}]";
    }

    public static class ActiveFont {
        /// <summary>
        /// This stub uses a fixed 24 units of width per character and 64 of height, whereas the
        /// game measures the text with its loaded font.
        /// </summary>
        public static Vector2 Measure(string text) => new(text.Length * 24f, 64f);

        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color,
            float stroke, Color strokeColor) =>
            Console.WriteLine($"draw text \"{text}\" at ({position.X}, {position.Y}) scale {scale.X}");
    }

    public static class Input {
        public static readonly VirtualButton ESC = new();
        public static readonly VirtualButton MenuCancel = new();
    }

    public class TextMenu {
        public readonly List<Item> Items = new();

        public TextMenu Add(Item item) {
            Items.Add(item);
            return this;
        }

        public abstract class Item {
            public bool Disabled;
            private Action onPressed;

            public Item Pressed(Action action) {
                onPressed = action;
                return this;
            }

            public virtual void ConfirmPressed() => onPressed?.Invoke();
        }

        public class Button : Item {
            public string Label;

            public Button(string label) => Label = label;
            public override string ToString() => Label;
        }

        public class SubHeader : Item {
            public string Title;

            public SubHeader(string title, bool topPadding = true) => Title = title;
            public override string ToString() => Title;
        }

        /// <summary>
        /// Steps to the next value on each press, wrapping around.
        /// </summary>
        public class Option : Item {
            private readonly string label;
            private readonly List<object> values;
            private readonly Action<object> onValueChange;
            private int index;

            public Option(string label, List<object> values, int index, Action<object> onValueChange) {
                this.label = label;
                this.values = values;
                this.index = index;
                this.onValueChange = onValueChange;
            }

            public override void ConfirmPressed() {
                index = (index + 1) % values.Count;
                onValueChange(values[index]);
            }

            public override string ToString() => $"{label}: {values[index]}";
        }
    }

    /// <summary>
    /// Raises Everest's events as the game does: a room load, a frame and the level's end.
    /// </summary>
    public class Level : Scene {
        public readonly Session Session;

        public Level(Session session) => Session = session;

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            if (isFromLoader) Session.Audio.Apply();
            Everest.Events.Level.LoadLevel(this, playerIntro, isFromLoader);
        }

        public override void Update() => Everest.Events.Level.AfterUpdate(this);
        public override void End(Scene nextScene) => Everest.Events.Level.End(this, nextScene);
    }

    public class LevelLoader : Scene {
        public readonly Session Session;

        public LevelLoader(Session session) => Session = session;
    }

    public class Player : Entity {
        public enum IntroTypes {
            Respawn,
            Transition
        }

        public bool Dead;
        public readonly Leader Leader = new();

        public void Die() {
            Dead = true;
            Everest.Events.Player.Die(this);
        }
    }

    public class Leader {
        public readonly List<Follower> Followers = new();
    }

    public class Follower {
        public readonly Entity Entity;

        public Follower(Entity entity) => Entity = entity;
    }

    public class Strawberry : Entity {
        public bool Golden;
        public bool Winged;
    }
}
