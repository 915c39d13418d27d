// Stand-in for FMOD Studio's C# API, written from what the mod calls: no part of the mod.
using System;
using Celeste;

namespace FMOD {
    /// <summary>
    /// Imitates FMOD Studio event instances with flags set by each call.
    /// </summary>
    public enum RESULT {
        OK,
        ERR_INVALID_HANDLE
    }
}

namespace FMOD.Studio {
    public enum PLAYBACK_STATE {
        PLAYING,
        STOPPED
    }

    public enum STOP_MODE {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public class EventDescription { }

    /// <summary>
    /// Keeps its state until released; every call after release answers ERR_INVALID_HANDLE.
    /// </summary>
    public class EventInstance {
        public readonly string Path;
        private PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
        private bool paused;
        private bool released;

        internal EventInstance(string path) {
            Path = path;
            Audio.Instances.Add(this);
        }

        public RESULT start() => Do(() => state = PLAYBACK_STATE.PLAYING);
        /// <summary>
        /// The mode is ignored here, unlike FMOD, where ALLOWFADEOUT fades out before stopping.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => Do(() => state = PLAYBACK_STATE.STOPPED);
        public RESULT setPaused(bool value) => Do(() => paused = value);

        public RESULT getPlaybackState(out PLAYBACK_STATE value) {
            value = state;
            return Do(() => { });
        }

        public RESULT release() => Do(() => {
            released = true;
            Audio.Instances.Remove(this);
        });

        private RESULT Do(Action action) {
            if (released) return RESULT.ERR_INVALID_HANDLE;
            action();
            return RESULT.OK;
        }

        public override string ToString() =>
            $"{Path} ({(state == PLAYBACK_STATE.STOPPED ? "stopped" : paused ? "paused" : "playing")})";
    }
}
