/*
 * Lets the player pick a target room for the current area on the debug map and store it in the mod
 * settings. Arm records the session and area. When a map editor is next built for that same area
 * and session, the picker binds to that editor and takes over its input. A left click or selection
 * check on a level room saves the room name, saves settings and reloads the recorded session
 * through a LevelLoader. Escape or menu cancel reloads the session without saving. Load must run
 * before any hook can act, and Unload removes the hooks and clears all state.
 */
using System;
using Celeste.Editor;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.AutoPlayAIZO;

internal sealed class DebugMapRoomPicker
{
    private enum PickerState
    {
        Idle,
        Armed,
        MapOpen
    }

    /// <summary>
    /// Moves Idle to Armed in Arm, Armed to MapOpen in the constructor hook, and any state back to
    /// Idle in Reset.
    /// </summary>
    private PickerState state;
    /// <summary>
    /// Compared by reference with the session that opens the map, and reloaded when picking ends.
    /// </summary>
    private Session sourceSession;
    private AreaKey sourceArea = AreaKey.None;
    /// <summary>
    /// Hooks act only on this exact editor instance, so any other editor runs unchanged.
    /// </summary>
    private MapEditor activeEditor;
    /// <summary>
    /// Guards Load and Unload so hooks are never subscribed twice, which would run each hook twice
    /// per call.
    /// </summary>
    private bool loaded;

    public void Load()
    {
        if (loaded)
        {
            return;
        }

        On.Celeste.Editor.MapEditor.ctor += MapEditorCtorHook;
        On.Celeste.Editor.MapEditor.SelectionCheck += MapEditorSelectionCheckHook;
        On.Celeste.Editor.MapEditor.Render += MapEditorRenderHook;
        On.Celeste.Editor.MapEditor.Update += MapEditorUpdateHook;
        On.Celeste.Editor.MapEditor.LoadLevel += MapEditorLoadLevelHook;
        loaded = true;
    }

    public void Unload()
    {
        if (!loaded)
        {
            return;
        }

        On.Celeste.Editor.MapEditor.ctor -= MapEditorCtorHook;
        On.Celeste.Editor.MapEditor.SelectionCheck -= MapEditorSelectionCheckHook;
        On.Celeste.Editor.MapEditor.Render -= MapEditorRenderHook;
        On.Celeste.Editor.MapEditor.Update -= MapEditorUpdateHook;
        On.Celeste.Editor.MapEditor.LoadLevel -= MapEditorLoadLevelHook;
        Reset();
        loaded = false;
    }

    /// <summary>
    /// Does not open the map; it only waits for the next editor construction. The session must be
    /// non-null because its Area is read at once.
    /// </summary>
    public void Arm(Session session)
    {
        sourceSession = session;
        sourceArea = session.Area;
        activeEditor = null;
        state = PickerState.Armed;
        Logger.Log(LogLevel.Info, "AutoPlayAIZO", $"Room picker armed for {sourceArea.GetSID()} side {sourceArea.Mode}.");
    }

    /// <summary>
    /// Clears only the Armed state; once the map is open, leaving goes through a selection or a
    /// cancel key instead.
    /// </summary>
    public void CancelArmedSelection()
    {
        if (state == PickerState.Armed)
        {
            Reset();
        }
    }

    private static void MapEditorCtorHook(On.Celeste.Editor.MapEditor.orig_ctor orig, MapEditor self, AreaKey area, bool reloadMapData)
    {
        // Takes the session of the current Level scene, or the save's current session when the
        // scene is not a Level.
        Session currentSession = (Engine.Scene as Level)?.Session ?? SaveData.Instance?.CurrentSession;
        orig(self, area, reloadMapData);

        DebugMapRoomPicker picker = AutoPlayAIZOModule.Instance.RoomPicker;
        if (picker.state != PickerState.Armed)
        {
            return;
        }

        // If, for example, the picker is armed in one area and the map is then opened for another,
        // the picker resets and the editor behaves normally.
        if (area != picker.sourceArea || picker.sourceSession == null || currentSession != picker.sourceSession)
        {
            Logger.Log(LogLevel.Warn, "AutoPlayAIZO", "Room picker was cancelled because the debug map was opened from a different session.");
            picker.Reset();
            return;
        }

        picker.activeEditor = self;
        picker.state = PickerState.MapOpen;
    }

    private static bool MapEditorSelectionCheckHook(On.Celeste.Editor.MapEditor.orig_SelectionCheck orig, MapEditor self, Vector2 point)
    {
        DebugMapRoomPicker picker = AutoPlayAIZOModule.Instance.RoomPicker;
        if (!picker.IsActive(self))
        {
            return orig(self, point);
        }

        // Returns true even when no room was hit, and never calls orig, so the editor's own
        // selection logic is skipped while picking.
        LevelTemplate selectedRoom = FindSelectableRoom(self.levels, point);
        if (selectedRoom != null)
        {
            picker.SaveSelectionAndReturn(selectedRoom.Name);
        }

        return true;
    }

    private static void MapEditorRenderHook(On.Celeste.Editor.MapEditor.orig_Render orig, MapEditor self)
    {
        orig(self);

        DebugMapRoomPicker picker = AutoPlayAIZOModule.Instance.RoomPicker;
        if (!picker.IsActive(self))
        {
            return;
        }

        // With no saved room for this area, only the instructions are drawn.
        TargetRoomSelection selection = AutoPlayAIZOModule.Instance.ModSettings.GetTargetRoom(picker.sourceArea);
        if (selection != null)
        {
            // If the saved room is missing or not a selectable level, no outline is drawn.
            LevelTemplate selectedTemplate = self.levels.Find(template => IsSelectableRoom(template) && string.Equals(template.Name, selection.Room, StringComparison.Ordinal));
            if (selectedTemplate != null)
            {
                DrawRoomOutline(selectedTemplate, MapEditor.Camera, Color.LimeGreen);
            }
        }

        DrawInstructions();
    }

    private static void MapEditorUpdateHook(On.Celeste.Editor.MapEditor.orig_Update orig, MapEditor self)
    {
        DebugMapRoomPicker picker = AutoPlayAIZOModule.Instance.RoomPicker;
        if (picker.IsActive(self))
        {
            if (Input.ESC.Pressed || Input.MenuCancel.Pressed)
            {
                // Both presses are consumed so the same press is not handled again after the scene
                // changes.
                Input.ESC.ConsumePress();
                Input.MenuCancel.ConsumePress();
                picker.ReturnToSourceSession();
                return;
            }

            if (MInput.Mouse.PressedLeftButton)
            {
                // Inverts the camera matrix to turn the screen mouse position into map
                // coordinates, the space that template.Check tests.
                Vector2 point = Vector2.Transform(MInput.Mouse.Position, Matrix.Invert(MapEditor.Camera.Matrix));
                LevelTemplate selectedRoom = FindSelectableRoom(self.levels, point);
                if (selectedRoom != null)
                {
                    picker.SaveSelectionAndReturn(selectedRoom.Name);
                }

                // Returns without calling orig even on a miss, so the editor never handles a left
                // click while picking.
                return;
            }
        }

        orig(self);
    }

    private static void MapEditorLoadLevelHook(On.Celeste.Editor.MapEditor.orig_LoadLevel orig, MapEditor self, LevelTemplate level, Vector2 at)
    {
        // Skips the editor's level loading while picking, so only the hooks here can leave the
        // map.
        if (AutoPlayAIZOModule.Instance.RoomPicker.IsActive(self))
        {
            return;
        }

        orig(self, level, at);
    }

    private void SaveSelectionAndReturn(string room)
    {
        AutoPlayAIZOModule module = AutoPlayAIZOModule.Instance;
        // Settings are saved before the scene change, so the choice persists even if the reload
        // fails.
        module.ModSettings.SetTargetRoom(sourceArea, room);
        module.SaveSettings();
        Logger.Log(LogLevel.Info, "AutoPlayAIZO", $"Selected room '{room}' for {sourceArea.GetSID()} side {sourceArea.Mode}.");
        ReturnToSourceSession();
    }

    private void ReturnToSourceSession()
    {
        // Copied first because Reset clears sourceSession.
        Session returnSession = sourceSession;
        Reset();
        if (returnSession != null)
        {
            Engine.Scene = new LevelLoader(returnSession);
        }
    }

    private bool IsActive(MapEditor self)
    {
        return state == PickerState.MapOpen && self == activeEditor;
    }

    private void Reset()
    {
        state = PickerState.Idle;
        sourceSession = null;
        sourceArea = AreaKey.None;
        activeEditor = null;
    }

    /// <summary>
    /// List.Find returns the first match in list order, so an earlier room wins where rooms
    /// overlap, and null when none contains the point.
    /// </summary>
    private static LevelTemplate FindSelectableRoom(System.Collections.Generic.List<LevelTemplate> levels, Vector2 point)
    {
        return levels.Find(template => IsSelectableRoom(template) && template.Check(point));
    }

    private static bool IsSelectableRoom(LevelTemplate template)
    {
        // Excludes non-level templates and dummy rooms from both picking and outlining.
        return template.Type == LevelTemplateType.Level && !template.Dummy;
    }

    private static void DrawRoomOutline(LevelTemplate template, Camera camera, Color color)
    {
        // Draws in its own batch with the camera matrix times the screen matrix, so the room's map
        // coordinates place it correctly.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, camera.Matrix * Engine.ScreenMatrix);
        // Divided by zoom so the line stays about three screen pixels wide; at zoom 6 it is 0.5
        // map units.
        float thickness = 3f / camera.Zoom;
        float left = template.X;
        float top = template.Y;
        float right = template.X + template.Width;
        float bottom = template.Y + template.Height;
        Draw.Line(left, top, right, top, color, thickness);
        Draw.Line(right, top, right, bottom, color, thickness);
        Draw.Line(right, bottom, left, bottom, color, thickness);
        Draw.Line(left, bottom, left, top, color, thickness);
        Draw.SpriteBatch.End();
    }

    private static void DrawInstructions()
    {
        string text = Dialog.Clean("autoplayaizo_debug_map_instructions");
        // Measured at the same 0.6 scale used to draw the text, so the backdrop fits it.
        Vector2 size = ActiveFont.Measure(text) * 0.6f;
        // Anchors the text 24 pixels from the bottom left; with a measured height of 40 its top
        // sits 64 above the bottom edge.
        Vector2 position = new Vector2(24f, Engine.Height - size.Y - 24f);
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        // The backdrop extends 12 pixels past the text on each side and 8 pixels above and below.
        Draw.Rect(position.X - 12f, position.Y - 8f, size.X + 24f, size.Y + 16f, Color.Black * 0.8f);
        ActiveFont.DrawOutline(text, position, Vector2.Zero, Vector2.One * 0.6f, Color.White, 2f, Color.Black);
        Draw.SpriteBatch.End();
    }
}
