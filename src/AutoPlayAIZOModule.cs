/*
 * Everest entry point. The constructor publishes the instance through the static Instance, which
 * the controller and settings read. Load starts the room picker before the music controller, and
 * Unload stops them in the reverse order. IsTargetRoom rejects a null session before it asks the
 * settings.
 */
using System;

namespace Celeste.Mod.AutoPlayAIZO {
    public sealed class AutoPlayAIZOModule : EverestModule {
        public static AutoPlayAIZOModule Instance { get; private set; }

        internal DebugMapRoomPicker RoomPicker { get; } = new();
        internal AIZOMusicController MusicController { get; } = new();

        public AutoPlayAIZOModule() {
            Instance = this;
        }

        public override Type SettingsType => typeof(AutoPlayAIZOSettings);
        public AutoPlayAIZOSettings ModSettings => (AutoPlayAIZOSettings) _Settings;

        public override void Load() {
            RoomPicker.Load();
            MusicController.Load();
        }

        public override void Unload() {
            MusicController.Unload();
            RoomPicker.Unload();
        }

        public bool IsTargetRoom(Session session) => session != null && ModSettings.IsTargetRoom(session);
    }
}
