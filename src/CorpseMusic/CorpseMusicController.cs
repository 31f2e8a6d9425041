/*
 * Runs one music session at a time, started by BeginSession for a wipe or a test, while Update
 * notices each frame when the local player has stopped by itself and ends the session. Every
 * start, pause, resume and stop goes to both LocalMusicPlayer and VoiceUplinkPump.Music, so what
 * is heard locally and what goes out over voice stay at one place. Stopping a wipe session saves
 * its place together with its track path, and only a later wipe with that same track loaded starts
 * from there; test sessions never touch the saved place. Instance is set in Awake and read by the
 * Harmony postfixes.
 */
using UnityEngine;

namespace TORLEMEX.DieForTheMusic.CorpseMusic
{
    /// <summary>
    /// The wipe music session: the loaded track played locally and into the voice uplink from the same
    /// place. Progress is kept per track, so the next wipe resumes where the last session stopped.
    /// </summary>
    internal class CorpseMusicController : MonoBehaviour
    {
        internal static CorpseMusicController Instance { get; private set; }

        /// <summary>
        /// While set, Update leaves the session alone even though the player is not playing.
        /// </summary>
        private bool _paused;
        private bool _test;
        private string _track;
        private string _progressTrack;
        /// <summary>
        /// Saved place in seconds within _progressTrack; only a wipe session sets it.
        /// </summary>
        private float _progress;

        internal bool IsSessionActive { get; private set; }

        private static LocalMusicPlayer Player => LocalMusicPlayer.Instance;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // A session that is active, not paused and no longer playing has reached its end.
            if (!IsSessionActive || _paused || Player.IsPlaying) return;
            IsSessionActive = false;
            VoiceUplinkPump.Music.Stop();
            // A finished wipe track starts from zero next time; a finished test leaves the saved
            // place as it was.
            if (!_test) _progress = 0f;
            DieForTheMusicPlugin.Log.LogInfo("[CorpseMusic] Track finished; session ended.");
        }

        /// <summary>Starts the music, or resumes a paused wipe session. A test plays from the start and leaves the saved progress alone.</summary>
        internal bool BeginSession(string reason, bool test)
        {
            if (!test && !DieForTheMusicPlugin.MusicEnabled)
            {
                DieForTheMusicPlugin.Log.LogInfo("[CorpseMusic] Wipe music is off; nothing plays (" + reason + ").");
                return false;
            }
            // A wipe during a running wipe session continues it, resuming it if a new round paused
            // it; a test, or a wipe during a test, falls through and restarts.
            if (IsSessionActive && !_test && !test)
            {
                if (_paused) SetPaused(false);
                DieForTheMusicPlugin.Log.LogInfo("[CorpseMusic] Session goes on at " + Clock(Player.Time) + " (" + reason + ").");
                return true;
            }

            CorpseMusicLoader loader = CorpseMusicLoader.Instance;
            AudioClip clip = loader == null ? null : loader.Clip;
            if (clip == null)
            {
                DieForTheMusicPlugin.Log.LogWarning("[CorpseMusic] No track is ready; nothing plays (" + reason + ").");
                return false;
            }

            // Runs while _test and _track still describe the old session, so that session's place
            // is saved under its own track.
            StopSession("a new session starts");
            _test = test;
            _track = loader.TrackPath;
            // A wipe session stopped at 95 s of a.ogg means the next wipe with a.ogg loaded starts
            // at 95 s, and with b.ogg at 0.
            float start = !test && _track == _progressTrack ? _progress : 0f;
            Player.Play(clip, start);
            VoiceUplinkPump.Music.Start(clip, start);
            IsSessionActive = true;
            _paused = false;
            DieForTheMusicPlugin.Log.LogInfo("[CorpseMusic] Playing " + clip.name + " from " + Clock(start) + " (" + reason + ").");
            return true;
        }

        internal string TogglePause()
        {
            if (!IsSessionActive) return Localization.L("notify.noSession");
            SetPaused(!_paused);
            return _paused ? Localization.L("notify.paused", Clock(Player.Time)) : Localization.L("notify.resumed");
        }

        /// <summary>In play mode one, a new round pauses the music in its place.</summary>
        internal void OnNewRound()
        {
            if (!IsSessionActive || _paused || DieForTheMusicPlugin.PlayToEndMode) return;
            SetPaused(true);
            DieForTheMusicPlugin.Log.LogInfo("[CorpseMusic] New round: music paused at " + Clock(Player.Time) + ".");
        }

        /// <summary>Stops the session; a wipe session's place is kept for its track.</summary>
        internal void StopSession(string reason)
        {
            if (!IsSessionActive) return;
            if (!_test)
            {
                // Read before Player.Stop, so the place of the running session is kept.
                _progress = Player.Time;
                _progressTrack = _track;
            }
            Player.Stop();
            VoiceUplinkPump.Music.Stop();
            IsSessionActive = false;
            DieForTheMusicPlugin.Log.LogInfo("[CorpseMusic] Session stopped: " + reason);
        }

        internal string ClearProgress()
        {
            // StopSession saves the current place first, so the reset has to come after it.
            StopSession("progress reset");
            _progress = 0f;
            _progressTrack = null;
            return Localization.L("notify.progressCleared");
        }

        internal void Shutdown()
        {
            StopSession("plugin unloaded");
        }

        private void SetPaused(bool paused)
        {
            _paused = paused;
            if (paused)
            {
                Player.Pause();
                VoiceUplinkPump.Music.Pause();
            }
            else
            {
                Player.Resume();
                VoiceUplinkPump.Music.Resume();
            }
        }

        private static string Clock(float seconds)
        {
            // Whole minutes and two-digit seconds, truncated: 125.7 gives 2:05.
            return (int)seconds / 60 + ":" + ((int)seconds % 60).ToString("00");
        }
    }
}
