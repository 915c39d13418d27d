// Stand-in for the game's debug map and MonoMod's generated hooks of it: no part of the mod.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Editor {
    public enum LevelTemplateType {
        Level,
        Filler
    }

    public class LevelTemplate {
        public string Name;
        public int X, Y, Width, Height;
        public LevelTemplateType Type;
        public bool Dummy;

        public bool Check(Vector2 point) => point.X >= X && point.Y >= Y && point.X < X + Width && point.Y < Y + Height;
    }

    /// <summary>
    /// The debug map: each method runs through the handlers subscribed to its hook. The rooms
    /// come from the host; ESC returns to the level it was opened from and a click loads a room.
    /// </summary>
    public class MapEditor : Scene {
        public static Camera Camera;
        public List<LevelTemplate> levels = new();
        private Session session;

        /// <summary>
        /// In this stub reloadMapData is ignored and no map data is read, so the rooms are only
        /// those the host adds. The game's editor builds its rooms from the chapter's map data and
        /// reloads that data when the flag is true.
        /// </summary>
        public MapEditor(AreaKey area, bool reloadMapData = true) =>
            On.Celeste.Editor.MapEditor.Run_ctor((self, _, _) => {
                self.session = (Engine.Scene as Level)?.Session;
                Camera = new Camera { Zoom = 6f };
            }, this, area, reloadMapData);

        public bool SelectionCheck(Vector2 point) =>
            On.Celeste.Editor.MapEditor.Run_SelectionCheck((self, at) => self.levels.Exists(room => room.Check(at)), this, point);

        public override void Render() =>
            On.Celeste.Editor.MapEditor.Run_Render(self => self.levels.ForEach(room =>
                Draw.Rect(room.X, room.Y, room.Width, room.Height, Color.Gray)), this);

        public override void Update() => On.Celeste.Editor.MapEditor.Run_Update(self => self.OwnUpdate(), this);

        public void LoadLevel(LevelTemplate level, Vector2 at) =>
            On.Celeste.Editor.MapEditor.Run_LoadLevel((self, room, _) => {
                self.session.Level = room.Name;
                Engine.Scene = new LevelLoader(self.session);
            }, this, level, at);

        private void OwnUpdate() {
            if (Input.ESC.Pressed) {
                Input.ESC.ConsumePress();
                Engine.Scene = new LevelLoader(session);
            }
            else if (MInput.Mouse.PressedLeftButton) {
                var point = Vector2.Transform(MInput.Mouse.Position, Matrix.Invert(Camera.Matrix));
                if (SelectionCheck(point)) LoadLevel(levels.Find(room => room.Check(point)), point);
            }
        }
    }
}

namespace On.Celeste.Editor {
    using global::Celeste;
    using global::Celeste.Editor;
    using EditorScene = global::Celeste.Editor.MapEditor;

    public static class MapEditor {
        public delegate void orig_ctor(EditorScene self, AreaKey area, bool reloadMapData);
        public delegate void hook_ctor(orig_ctor orig, EditorScene self, AreaKey area, bool reloadMapData);
        public delegate bool orig_SelectionCheck(EditorScene self, Vector2 point);
        public delegate bool hook_SelectionCheck(orig_SelectionCheck orig, EditorScene self, Vector2 point);
        public delegate void orig_Render(EditorScene self);
        public delegate void hook_Render(orig_Render orig, EditorScene self);
        public delegate void orig_Update(EditorScene self);
        public delegate void hook_Update(orig_Update orig, EditorScene self);
        public delegate void orig_LoadLevel(EditorScene self, LevelTemplate level, Vector2 at);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, EditorScene self, LevelTemplate level, Vector2 at);

        public static event hook_ctor ctor;
        public static event hook_SelectionCheck SelectionCheck;
        public static event hook_Render Render;
        public static event hook_Update Update;
        public static event hook_LoadLevel LoadLevel;

        /// <summary>
        /// Each handler wraps the chain built so far, so the last one subscribed runs first and
        /// decides whether the rest, down to the original, runs at all.
        /// </summary>
        private static T Chain<T>(Delegate hooks, T orig, Func<Delegate, T, T> wrap) {
            foreach (var hook in hooks?.GetInvocationList() ?? []) orig = wrap(hook, orig);
            return orig;
        }

        internal static void Run_ctor(orig_ctor orig, EditorScene self, AreaKey area, bool reloadMapData) =>
            Chain(ctor, orig, (hook, next) => (s, a, r) => ((hook_ctor) hook)(next, s, a, r))(self, area, reloadMapData);

        internal static bool Run_SelectionCheck(orig_SelectionCheck orig, EditorScene self, Vector2 point) =>
            Chain(SelectionCheck, orig, (hook, next) => (s, p) => ((hook_SelectionCheck) hook)(next, s, p))(self, point);

        internal static void Run_Render(orig_Render orig, EditorScene self) =>
            Chain(Render, orig, (hook, next) => s => ((hook_Render) hook)(next, s))(self);

        internal static void Run_Update(orig_Update orig, EditorScene self) =>
            Chain(Update, orig, (hook, next) => s => ((hook_Update) hook)(next, s))(self);

        internal static void Run_LoadLevel(orig_LoadLevel orig, EditorScene self, LevelTemplate level, Vector2 at) =>
            Chain(LoadLevel, orig, (hook, next) => (s, l, a) => ((hook_LoadLevel) hook)(next, s, l, a))(self, level, at);
    }
}
