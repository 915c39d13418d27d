// Stand-in for the engine Monocle, written from what the mod calls: no part of the mod.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public static class Engine {
        private static Scene scene;

        public const int Height = 1080;
        public static int ViewHeight = Height;

        /// <summary>
        /// Scales the game's 1080 pixel high screen space to the window's view.
        /// </summary>
        public static Matrix ScreenMatrix => Matrix.CreateScale(ViewHeight / (float) Height);

        /// <summary>
        /// Switching ends the old scene first, as Monocle does at the end of a frame.
        /// </summary>
        public static Scene Scene {
            get => scene;
            set {
                scene?.End(value);
                scene = value;
            }
        }
    }

    public class Scene {
        public Tracker Tracker { get; } = new();

        public void Add(Entity entity) => Tracker.Entities.Add(entity);
        public void Remove(Entity entity) => Tracker.Entities.Remove(entity);
        public virtual void Update() { }
        public virtual void Render() { }
        public virtual void End(Scene nextScene) { }
    }

    public class Entity { }

    public class Tracker {
        public readonly List<Entity> Entities = new();

        public T GetEntity<T>() where T : Entity => Entities.OfType<T>().FirstOrDefault();
    }

    public class Camera {
        public Vector2 Position;
        public float Zoom = 1f;

        public Matrix Matrix => Matrix.CreateTranslation(-Position.X, -Position.Y, 0f) * Matrix.CreateScale(Zoom);
    }

    public class VirtualButton {
        public bool Pressed;

        public void ConsumePress() => Pressed = false;
    }

    public static class MInput {
        public static readonly MouseData Mouse = new();

        public class MouseData {
            public Vector2 Position;
            public bool PressedLeftButton;
        }
    }

    /// <summary>
    /// No renderer here: each call prints what it would draw.
    /// </summary>
    public static class Draw {
        public static readonly Batch SpriteBatch = new();

        public static void Line(float x1, float y1, float x2, float y2, Color color, float thickness) =>
            Console.WriteLine($"draw line {color} ({x1}, {y1}) to ({x2}, {y2}) width {thickness}");

        public static void Rect(float x, float y, float width, float height, Color color) =>
            Console.WriteLine($"draw rect {color} at ({x}, {y}) size {width} x {height}");

        public class Batch {
            public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState,
                DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transform) { }

            public void End() { }
        }
    }
}
