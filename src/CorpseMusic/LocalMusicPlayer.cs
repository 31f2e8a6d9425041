using UnityEngine;

namespace TORLEMEX.DieForTheMusic.CorpseMusic
{
    /// <summary>The host's own playback of the wipe music, on one AudioSource.</summary>
    internal class LocalMusicPlayer : MonoBehaviour
    {
        internal static LocalMusicPlayer Instance { get; private set; }

        private AudioSource _source;

        internal float Volume
        {
            get => _source.volume;
            set => _source.volume = value;
        }

        internal float Time => _source.time;
        internal bool IsPlaying => _source.isPlaying;

        private void Awake()
        {
            Instance = this;
            _source = gameObject.AddComponent<AudioSource>();
            _source.volume = DieForTheMusicPlugin.LocalVolume;
        }

        // Muting rather than stopping keeps the source's time running, so the track's place stays right.
        private void Update()
        {
            _source.mute = !DieForTheMusicPlugin.LocalPlayEnabled;
        }

        internal void Play(AudioClip clip, float time)
        {
            _source.clip = clip;
            _source.time = time;
            _source.mute = !DieForTheMusicPlugin.LocalPlayEnabled;
            _source.Play();
        }

        internal void Pause() => _source.Pause();
        internal void Resume() => _source.UnPause();
        internal void Stop() => _source.Stop();
    }
}
