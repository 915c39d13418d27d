/*
 * Replaces a level's music with one of two FMOD events, chosen by the Music setting, when a level
 * loads into the saved target room while the living player carries a non-winged golden strawberry
 * or a type named SilverBerry. Everest hooks drive a two-state machine. OnLoadLevel starts
 * playback. OnAfterUpdate keeps the map music paused and ends the override when the event stops or
 * any check fails. Death and level end tear it down. StartAizo sets state, sourceSession and
 * aizoInstance together, and StopAndClearAizo clears them together. Map music comes back either by
 * unpausing it (level end) or by reapplying the session's audio.
 */
using System;
using System.Linq;
using FMOD.Studio;
using Monocle;

namespace Celeste.Mod.AutoPlayAIZO {
    internal sealed class AIZOMusicController {
        private const string AizoEventPath = "event:/autoplayaizo/music/aizo";
        private const string RainLoveEventPath = "event:/autoplayaizo/music/rain_love";

        /// <summary>
        /// PlayingAizo is only set after sourceSession and aizoInstance are assigned, and all three
        /// are reset together in StopAndClearAizo.
        /// </summary>
        private ControllerState state;
        private Session sourceSession;
        private EventInstance aizoInstance;
        /// <summary>
        /// Set on death so that the following OnLoadLevel reapplies the session music a second
        /// time, after the restart already done at death.
        /// </summary>
        private bool restartMusicOnNextLevelLoad;
        /// <summary>
        /// Keeps repeated Load or Unload calls from attaching or detaching the handlers twice.
        /// </summary>
        private bool loaded;

        public void Load() {
            if (loaded) return;

            Everest.Events.Level.OnLoadLevel += OnLoadLevel;
            Everest.Events.Level.OnAfterUpdate += OnAfterUpdate;
            Everest.Events.Level.OnEnd += OnLevelEnd;
            Everest.Events.Player.OnDie += OnPlayerDie;
            loaded = true;
        }

        public void Unload() {
            if (!loaded) return;

            // With a level on screen, its music is restored; otherwise the FMOD instance is only
            // stopped, since there is no session to restore from.
            if (state == ControllerState.PlayingAizo && Engine.Scene is Level level)
                EndOverrideAndRestartMusic(level.Session, "mod unload");
            else
                StopAndClearAizo("mod unload");

            Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
            Everest.Events.Level.OnAfterUpdate -= OnAfterUpdate;
            Everest.Events.Level.OnEnd -= OnLevelEnd;
            Everest.Events.Player.OnDie -= OnPlayerDie;
            // Drops any pending restart so a later Load starts clean.
            restartMusicOnNextLevelLoad = false;
            loaded = false;
        }

        private void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
            // Checked before the state test, so it runs while Idle, which is the normal case here
            // because OnPlayerDie has already cleared the state.
            if (restartMusicOnNextLevelLoad) {
                restartMusicOnNextLevelLoad = false;
                RestartLevelMusic(level.Session, "golden restart loaded");
            }

            // A room change inside the same session never starts a second instance; it only
            // re-pauses whatever event is the current music and returns.
            if (state == ControllerState.PlayingAizo) {
                // After clearing on a session change, control falls through to the target-room
                // check, so playback can start again in the new session.
                if (level.Session != sourceSession) {
                    StopAndClearAizo("session changed");
                    RestartLevelMusic(level.Session, "session changed while AIZO was playing");
                }
                else if (!TryPauseCurrentMapMusic("room loaded while AIZO was playing")) {
                    EndOverrideAndRestartMusic(level.Session, "map music could not be paused after loading a room");
                    return;
                }
                else return;
            }

            // Starts only when the area SID, side mode and room name all match a saved selection.
            if (!AutoPlayAIZOModule.Instance.IsTargetRoom(level.Session)) return;

            var player = level.Tracker.GetEntity<Player>();
            if (player == null || player.Dead || !HasSupportedGoldenFollower(player)) return;

            StartAizo(level);
        }

        private void OnAfterUpdate(Level level) {
            if (state != ControllerState.PlayingAizo) return;

            // Defensive reset: the state flag disagrees with the fields, so the override is
            // dropped and level music reapplied.
            if (sourceSession == null || aizoInstance == null) {
                StopAndClearAizo("incomplete controller state");
                RestartLevelMusic(level.Session, "incomplete AIZO controller state");
                return;
            }

            if (level.Session != sourceSession) {
                StopAndClearAizo("session changed");
                RestartLevelMusic(level.Session, "session changed while AIZO was playing");
                return;
            }

            // Pausing on every update also silences any event that became the current music after
            // AIZO started.
            if (!TryPauseCurrentMapMusic("AIZO playback update")) {
                EndOverrideAndRestartMusic(level.Session, "map music could not remain paused");
                return;
            }

            var result = aizoInstance.getPlaybackState(out var playbackState);
            if (result != FMOD.RESULT.OK) {
                Logger.Log(LogLevel.Warn, "AutoPlayAIZO",
                    $"Could not query AIZO playback state: {result}. Restoring level music.");
                EndOverrideAndRestartMusic(level.Session, "FMOD playback-state error");
                return;
            }

            // A naturally finished event hands control back to the level music.
            if (playbackState == PLAYBACK_STATE.STOPPED)
                EndOverrideAndRestartMusic(level.Session, "AIZO finished");
        }

        private void OnPlayerDie(Player player) {
            // Deaths are ignored unless the current level is the session that started playback.
            if (state != ControllerState.PlayingAizo || sourceSession == null) return;
            if (Engine.Scene is not Level level || level.Session != sourceSession) return;

            restartMusicOnNextLevelLoad = true;
            EndOverrideAndRestartMusic(level.Session, "player died while AIZO was playing");
        }

        private void OnLevelEnd(Level level, Scene nextScene, ref bool shouldReloadPortraits,
                ref bool shouldDissociateEntities) {
            // Unpausing instead of restarting lets the map music continue from where it was
            // paused.
            if (state != ControllerState.PlayingAizo || level.Session != sourceSession) return;

            StopAndClearAizo("level ended");
            ResumeCurrentMapMusic(level.Session, "level ended");
        }

        /// <summary>
        /// Steps run in order: event exists, instance created, map music paused, event started. The
        /// controller fields are assigned only after start succeeds, so any earlier failure leaves
        /// the state Idle and releases only the local instance.
        /// </summary>
        private void StartAizo(Level level) {
            EventInstance newInstance = null;
            var eventPath = GetEventPath(AutoPlayAIZOModule.Instance.ModSettings.Music);

            try {
                if (Audio.GetEventDescription(eventPath) == null) {
                    Logger.Log(LogLevel.Error, "AutoPlayAIZO", $"FMOD event not found: {eventPath}");
                    return;
                }

                newInstance = Audio.CreateInstance(eventPath);
                if (newInstance == null) {
                    Logger.Log(LogLevel.Error, "AutoPlayAIZO",
                        $"Could not create FMOD event instance: {eventPath}");
                    return;
                }

                if (!TryPauseCurrentMapMusic("starting AIZO")) {
                    StopAndRelease(newInstance, "AIZO start rollback");
                    RestartLevelMusic(level.Session, "AIZO could not pause map music");
                    return;
                }

                var result = newInstance.start();
                if (result != FMOD.RESULT.OK) {
                    Logger.Log(LogLevel.Error, "AutoPlayAIZO",
                        $"Could not start AIZO event '{eventPath}': {result}");
                    StopAndRelease(newInstance, "AIZO start failure");
                    RestartLevelMusic(level.Session, "AIZO failed to start");
                    return;
                }

                sourceSession = level.Session;
                aizoInstance = newInstance;
                state = ControllerState.PlayingAizo;
                Logger.Log(LogLevel.Info, "AutoPlayAIZO",
                    $"Playing '{eventPath}' in {level.Session.Area.GetSID()} side {level.Session.Area.Mode}, " +
                    $"starting from room '{level.Session.Level}'.");
            }
            catch (Exception exception) {
                Logger.Log(LogLevel.Error, "AutoPlayAIZO",
                    $"Could not start AIZO event '{eventPath}': {exception}");

                // If the throw came after the fields were assigned, they must be cleared too;
                // otherwise only the local instance is stopped and released.
                if (state == ControllerState.PlayingAizo && aizoInstance == newInstance)
                    StopAndClearAizo("AIZO start exception");
                else if (newInstance != null)
                    StopAndRelease(newInstance, "AIZO start exception");

                RestartLevelMusic(level.Session, "AIZO start exception");
            }
        }

        private static string GetEventPath(AutoPlayMusic music) {
            // Any value other than RainLove, including the default, selects the AIZO event.
            return music == AutoPlayMusic.RainLove ? RainLoveEventPath : AizoEventPath;
        }

        private void EndOverrideAndRestartMusic(Session session, string reason) {
            StopAndClearAizo(reason);
            RestartLevelMusic(session, reason);
        }

        private void StopAndClearAizo(string reason) {
            // The fields are cleared before stopping, so the controller is Idle whatever the stop
            // or release reports.
            var instance = aizoInstance;
            state = ControllerState.Idle;
            sourceSession = null;
            aizoInstance = null;

            if (instance != null)
                StopAndRelease(instance, reason);
        }

        private static void StopAndRelease(EventInstance instance, string reason) {
            // IMMEDIATE cuts the event without a fade. Release is still attempted when stop fails,
            // and both failures are only logged.
            var stopResult = instance.stop(STOP_MODE.IMMEDIATE);
            if (stopResult != FMOD.RESULT.OK) {
                Logger.Log(LogLevel.Warn, "AutoPlayAIZO",
                    $"Could not stop AIZO after {reason}: {stopResult}");
            }

            var releaseResult = instance.release();
            if (releaseResult != FMOD.RESULT.OK) {
                Logger.Log(LogLevel.Warn, "AutoPlayAIZO",
                    $"Could not release AIZO after {reason}: {releaseResult}");
            }
        }

        private static bool TryPauseCurrentMapMusic(string reason) {
            var currentMusic = Audio.CurrentMusicEventInstance;
            // No current music counts as success, since there is nothing to silence.
            if (currentMusic == null) return true;

            var result = currentMusic.setPaused(true);
            if (result == FMOD.RESULT.OK) return true;

            Logger.Log(LogLevel.Warn, "AutoPlayAIZO",
                $"Could not pause map music while {reason}: {result}");
            return false;
        }

        private static void ResumeCurrentMapMusic(Session session, string reason) {
            var currentMusic = Audio.CurrentMusicEventInstance;
            if (currentMusic == null) {
                // Falls back to a full restart when there is no current event or unpausing fails.
                RestartLevelMusic(session, reason);
                return;
            }

            var result = currentMusic.setPaused(false);
            if (result != FMOD.RESULT.OK) {
                Logger.Log(LogLevel.Warn, "AutoPlayAIZO",
                    $"Could not resume map music after {reason}: {result}");
                RestartLevelMusic(session, reason);
            }
        }

        private static void RestartLevelMusic(Session session, string reason) {
            if (session.Audio == null) {
                Logger.Log(LogLevel.Warn, "AutoPlayAIZO",
                    $"Could not restart level music after {reason}: Session.Audio is unavailable.");
                return;
            }

            try {
                // Clearing the current music before applying the session's audio restarts the map
                // track from the session's stored audio state. Exceptions are logged rather than
                // thrown, so the calling hook keeps running.
                Audio.SetMusic(null, false, false);
                session.Audio.Apply(forceSixteenthNoteHack: false);
                Logger.Log(LogLevel.Info, "AutoPlayAIZO", $"Restarted level music after {reason}.");
            }
            catch (Exception exception) {
                Logger.Log(LogLevel.Error, "AutoPlayAIZO",
                    $"Could not restart level music after {reason}: {exception}");
            }
        }

        private static bool HasSupportedGoldenFollower(Player player) {
            // Accepts only non-winged golden berries whose exact type is Strawberry, or whose type
            // is named SilverBerry. The match is by name, so other subclasses are rejected.
            return player.Leader.Followers.Any(follower =>
                follower.Entity is Strawberry { Golden: true, Winged: false } strawberry
                && (strawberry.GetType() == typeof(Strawberry)
                    || string.Equals(strawberry.GetType().Name, "SilverBerry", StringComparison.Ordinal)));
        }

        private enum ControllerState {
            Idle,
            PlayingAizo
        }
    }
}
