/*
 * Saved settings hold the music choice and a list of target rooms, at most one per area, keyed by
 * SID and side mode and stored by room name. CreateTargetRoomPickerEntry builds menu items that
 * arm the room picker or clear the current area's selection. The status and hint texts reflect
 * whether a level is open and whether the game is in debug play mode. TargetRoomPicker is kept out
 * of the saved YAML and the generated menu.
 */
using System;
using System.Collections.Generic;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod.AutoPlayAIZO {
    [SettingName("modoptions_autoplayaizo_title")]
    public sealed class AutoPlayAIZOSettings : EverestModuleSettings {
        [SettingName("modoptions_autoplayaizo_music")]
        public AutoPlayMusic Music { get; set; }

        /// <summary>
        /// Every reader goes through EnsureTargetRooms, which turns a null list into an empty one.
        /// </summary>
        [SettingIgnore]
        public List<TargetRoomSelection> TargetRooms { get; set; } = new();

        [SettingIgnore]
        [YamlIgnore]
        public bool TargetRoomPicker { get; set; }

        /// <summary>
        /// Returns the first entry matching the SID (ordinal) and side mode, or null.
        /// </summary>
        public TargetRoomSelection GetTargetRoom(AreaKey area) {
            var sid = area.GetSID();
            return EnsureTargetRooms().Find(selection =>
                string.Equals(selection.SID, sid, StringComparison.Ordinal) && selection.AreaMode == area.Mode);
        }

        public bool IsTargetRoom(Session session) {
            var selection = GetTargetRoom(session.Area);
            return selection != null && string.Equals(selection.Room, session.Level, StringComparison.Ordinal);
        }

        public void SetTargetRoom(AreaKey area, string room) {
            var targetRooms = EnsureTargetRooms();
            var sid = area.GetSID();
            // Removing first gives replace semantics. For example, picking "b-02" after "a-01" in
            // the same chapter side leaves only "b-02".
            targetRooms.RemoveAll(selection =>
                string.Equals(selection.SID, sid, StringComparison.Ordinal) && selection.AreaMode == area.Mode);
            targetRooms.Add(new TargetRoomSelection {
                SID = sid,
                AreaMode = area.Mode,
                Room = room
            });
        }

        /// <summary>
        /// Returns true only when an entry was removed, so the clear button saves only on a real
        /// change.
        /// </summary>
        public bool ClearTargetRoom(AreaKey area) {
            var sid = area.GetSID();
            return EnsureTargetRooms().RemoveAll(selection =>
                string.Equals(selection.SID, sid, StringComparison.Ordinal) && selection.AreaMode == area.Mode) > 0;
        }

        public void CreateTargetRoomPickerEntry(TextMenu menu, bool inGame) {
            var mod = AutoPlayAIZOModule.Instance;
            var level = Engine.Scene as Level;
            var inLevel = inGame && level?.Session != null;
            var debugEnabled = Celeste.PlayMode == Celeste.PlayModes.Debug;
            // Picking needs both a level and debug play mode; clearing needs only a level.
            var canPickRoom = inLevel && debugEnabled;
            // Outside a level, area is AreaKey.None and GetStatusText receives null, which yields
            // the unavailable text.
            var area = inLevel ? level.Session.Area : AreaKey.None;
            var status = new TextMenu.SubHeader(GetStatusText(inLevel ? area : null), false);
            var pickButton = new TextMenu.Button(Dialog.Clean("modoptions_autoplayaizo_select_room")) {
                Disabled = !canPickRoom
            };
            var clearButton = new TextMenu.Button(Dialog.Clean("modoptions_autoplayaizo_clear_room")) {
                Disabled = !inLevel || GetTargetRoom(area) == null
            };

            pickButton.Pressed(() => {
                // Rechecked on press, since the scene or play mode can differ from when the menu
                // was built.
                if (!(Engine.Scene is Level currentLevel && currentLevel.Session != null
                      && Celeste.PlayMode == Celeste.PlayModes.Debug)) return;

                mod.RoomPicker.Arm(currentLevel.Session);
                // The status only says armed; the room itself is recorded later through the room
                // picker.
                status.Title = Dialog.Clean("modoptions_autoplayaizo_status_armed");
            });

            clearButton.Pressed(() => {
                if (!(Engine.Scene is Level currentLevel && currentLevel.Session != null)) return;

                // The armed pick is cancelled first, so a pending selection cannot add the entry
                // back after it is cleared.
                mod.RoomPicker.CancelArmedSelection();
                if (ClearTargetRoom(currentLevel.Session.Area)) mod.SaveSettings();
                clearButton.Disabled = true;
                status.Title = Dialog.Clean("modoptions_autoplayaizo_status_none");
            });

            menu.Add(pickButton);
            menu.Add(clearButton);
            menu.Add(status);
            // Priority order: not in a level, then debug disabled, then ready.
            var hintDialogId = inLevel
                ? debugEnabled ? "modoptions_autoplayaizo_hint_ready" : "modoptions_autoplayaizo_hint_debug_disabled"
                : "modoptions_autoplayaizo_hint_not_in_level";
            menu.Add(new TextMenu.SubHeader(Dialog.Clean(hintDialogId), false));
        }

        private string GetStatusText(AreaKey? area) {
            if (area == null)
                return Dialog.Clean("modoptions_autoplayaizo_status_unavailable");

            var selection = GetTargetRoom(area.Value);
            return selection == null
                ? Dialog.Clean("modoptions_autoplayaizo_status_none")
                : Dialog.Clean("modoptions_autoplayaizo_status_selected")
                    .Replace("((room))", selection.Room, StringComparison.Ordinal);
        }

        private List<TargetRoomSelection> EnsureTargetRooms() {
            // Writes the new list back, so later calls share the same instance.
            return TargetRooms ?? (TargetRooms = new List<TargetRoomSelection>());
        }
    }
}
