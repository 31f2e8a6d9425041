// Stand-in for Dissonance's microphone capture: each frame it captures that frame's length of 48 kHz
// mono audio, a steady quiet tone for the host's voice, and hands it to its subscribers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
    }

    public sealed class WaveFormat
    {
        public WaveFormat(int sampleRate, int channels)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int Channels { get; }
    }

    public class BasicMicrophoneCapture : MonoBehaviour
    {
        private readonly List<IMicrophoneSubscriber> _subscribers = new List<IMicrophoneSubscriber>();
        private readonly WaveFormat _format = new WaveFormat(48000, 1);
        private long _captured;

        public void Subscribe(IMicrophoneSubscriber listener)
        {
            _subscribers.Add(listener);
        }

        /// <summary>
        /// Makes a 220 Hz sine at amplitude 0.1, unlike Dissonance's BasicMicrophoneCapture, which
        /// reads the microphone.
        /// </summary>
        private void Update()
        {
            var frame = new float[(int)Math.Round(Time.deltaTime * _format.SampleRate)];
            for (int i = 0; i < frame.Length; i++) frame[i] = 0.1f * (float)Math.Sin(2 * Math.PI * 220 * _captured++ / _format.SampleRate);
            SendFrame(new ArraySegment<float>(frame), _format);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendFrame(ArraySegment<float> buffer, WaveFormat format)
        {
            foreach (IMicrophoneSubscriber subscriber in _subscribers) subscriber.ReceiveMicrophoneData(buffer, format);
        }
    }
}
