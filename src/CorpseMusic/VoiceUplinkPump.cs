using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Dissonance.Audio.Capture;
using HarmonyLib;
using UnityEngine;

namespace TORLEMEX.DieForTheMusic.CorpseMusic
{
    /// <summary>Mixes the wipe music into the host's Dissonance microphone, so that every player hears it.</summary>
    internal static class VoiceUplinkPump
    {
        private const string CaptureTypeName = "Dissonance.Audio.Capture.BasicMicrophoneCapture";

        internal static bool MuteLocalMic;
        internal static readonly MusicFeed Music = new MusicFeed();

        /// <summary>Patches the capture once it is loaded; false while it is not, so the caller tries again.</summary>
        internal static bool TryAttach(Harmony harmony, ManualLogSource log)
        {
            Type capture = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(CaptureTypeName, false))
                .FirstOrDefault(type => type != null);
            MethodInfo target = capture == null ? null : AccessTools.Method(capture, "SendFrame");
            if (target == null) return false;

            harmony.Patch(target, prefix: new HarmonyMethod(typeof(VoiceUplinkPump), nameof(MixIntoFrame)));
            log.LogInfo("[Uplink] Patched " + CaptureTypeName + ".SendFrame; wipe music reaches the other players through the host's microphone.");
            return true;
        }

        private static void MixIntoFrame(ArraySegment<float> buffer, WaveFormat format)
        {
            float[] samples = buffer.Array;
            int end = buffer.Offset + buffer.Count;
            for (int i = buffer.Offset; i + format.Channels <= end && Music.IsPlaying; i += format.Channels)
            {
                float music = Music.Next(format.SampleRate);
                for (int c = i; c < i + format.Channels; c++) samples[c] = (MuteLocalMic ? 0f : samples[c]) + music;
            }
        }
    }

    /// <summary>The track's samples and place, read by the uplink at the microphone's rate.</summary>
    internal sealed class MusicFeed
    {
        private AudioClip _clip;
        private float[] _samples;
        private double _position;

        internal float Gain = 1f;
        internal bool IsPlaying { get; private set; }

        internal void Start(AudioClip clip, float seconds)
        {
            _samples = new float[clip.samples * clip.channels];
            clip.GetData(_samples, 0);
            _clip = clip;
            _position = seconds * clip.frequency;
            IsPlaying = true;
        }

        internal void Pause() => IsPlaying = false;
        internal void Resume() => IsPlaying = _clip != null;

        internal void Stop()
        {
            IsPlaying = false;
            _clip = null;
            _samples = null;
        }

        /// <summary>The next sample down-mixed to mono at sampleRate, times Gain; the feed stops at the track's end.</summary>
        internal float Next(int sampleRate)
        {
            int channels = _clip.channels;
            int frame = (int)_position;
            if (frame >= _clip.samples)
            {
                Stop();
                return 0f;
            }
            float sum = 0f;
            for (int c = 0; c < channels; c++) sum += _samples[frame * channels + c];
            _position += (double)_clip.frequency / sampleRate;
            return Gain * sum / channels;
        }
    }
}
