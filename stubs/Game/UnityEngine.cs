// Stand-in for the Unity engine: components on game objects, frames run by Engine.Frame on a virtual
// clock, coroutines, an audio source that only keeps time, and audio files decoded into clips.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Destroys at once and calls OnDestroy straight away; Unity destroys at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            Engine.Live.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        internal override void OnDestroyed()
        {
            foreach (Component component in _components) Destroy(component);
        }
    }

    public class Component : Object
    {
        internal bool Started;
        internal bool Destroyed;

        public GameObject gameObject { get; internal set; }

        // Unity calls Awake, Start, Update and OnDestroy by name, whatever their access.
        internal void Call(string method)
        {
            try
            {
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Exception] " + ex.InnerException);
            }
        }

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            Destroyed = true;
            Engine.Live.Remove(this);
            Call("OnDestroy");
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Returns nothing here; Unity's StartCoroutine returns a Coroutine handle.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var running = new Engine.Routine { Owner = this, Body = routine };
            Engine.Routines.Add(running);
            Engine.Step(running);
        }
    }

    public static class Engine
    {
        internal sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public float ResumeAt;
        }

        internal static readonly List<Component> Live = new List<Component>();
        internal static readonly List<Routine> Routines = new List<Routine>();

        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.realtimeSinceStartup += seconds;
            foreach (Component component in Live.ToArray())
            {
                if (component.Destroyed) continue;
                if (!component.Started)
                {
                    component.Started = true;
                    component.Call("Start");
                }
                component.Call("Update");
            }
            foreach (Routine routine in Routines.ToArray())
            {
                if (routine.Owner.Destroyed) Routines.Remove(routine);
                else if (Time.realtimeSinceStartup >= routine.ResumeAt) Step(routine);
            }
        }

        internal static void Step(Routine routine)
        {
            if (!routine.Body.MoveNext())
            {
                Routines.Remove(routine);
                return;
            }
            var wait = routine.Body.Current as WaitForSecondsRealtime;
            routine.ResumeAt = Time.realtimeSinceStartup + (wait == null ? 0f : wait.Seconds);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }
    }

    public class AsyncOperation { }

    public enum AudioType { WAV, OGGVORBIS, MPEG }

    public sealed class AudioClip : Object
    {
        private readonly float[] _data;

        internal AudioClip(float[] data, int channels, int frequency)
        {
            _data = data;
            this.channels = channels;
            this.frequency = frequency;
        }

        public int channels { get; }
        public int frequency { get; }
        public int samples => _data.Length / channels;
        public float length => (float)samples / frequency;

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        private bool _paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
            _paused = false;
        }

        public void Pause()
        {
            _paused = isPlaying;
            isPlaying = false;
        }

        public void UnPause()
        {
            isPlaying = _paused;
            _paused = false;
        }

        public void Stop()
        {
            isPlaying = _paused = false;
            time = 0f;
        }

        /// <summary>
        /// Only keeps time; no sound is made, unlike Unity's AudioSource.
        /// </summary>
        private void Update()
        {
            if (!isPlaying) return;
            time += Time.deltaTime;
            if (time >= clip.length) Stop();
        }
    }

    /// <summary>
    /// Three values only, taken from the UI culture; Unity's SystemLanguage has one value per
    /// language, such as ChineseSimplified and ChineseTraditional, and comes from the operating
    /// system.
    /// </summary>
    public enum SystemLanguage { Chinese, English, Unknown }

    public static class Application
    {
        public static SystemLanguage systemLanguage
        {
            get
            {
                string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return language == "zh" ? SystemLanguage.Chinese : language == "en" ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { _uri = uri, _type = audioType };
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        internal string _uri;
        internal AudioType _type;
        internal AudioClip Clip;

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Decodes the file at once and returns a finished operation, and every failure is reported
        /// as ConnectionError; Unity loads asynchronously, returns a UnityWebRequestAsyncOperation
        /// and also has ProtocolError and DataProcessingError.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            try
            {
                Clip = Decode(new Uri(_uri).LocalPath, _type);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            return new AsyncOperation();
        }

        public void Dispose() { }

        private static AudioClip Decode(string path, AudioType type)
        {
            if (type == AudioType.OGGVORBIS)
            {
                using (var reader = new NVorbis.VorbisReader(path))
                {
                    var data = new float[reader.TotalSamples * reader.Channels];
                    reader.ReadSamples(data, 0, data.Length);
                    return new AudioClip(data, reader.Channels, reader.SampleRate);
                }
            }
            if (type == AudioType.MPEG)
            {
                using (var reader = new NLayer.MpegFile(path))
                {
                    var data = new List<float>();
                    var chunk = new float[4096];
                    int read;
                    while ((read = reader.ReadSamples(chunk, 0, chunk.Length)) > 0) data.AddRange(chunk.Take(read));
                    return new AudioClip(data.ToArray(), reader.Channels, reader.SampleRate);
                }
            }
            return DecodeWav(File.ReadAllBytes(path));
        }

        // PCM of 16, 24 or 32 bits, or 32-bit float.
        private static AudioClip DecodeWav(byte[] file)
        {
            if (file.Length < 12 || BitConverter.ToInt32(file, 0) != 0x46464952) throw new InvalidDataException("not a RIFF file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= file.Length; at += 8 + ((BitConverter.ToInt32(file, at + 4) + 1) & ~1))
            {
                string id = System.Text.Encoding.ASCII.GetString(file, at, 4);
                int size = Math.Min(BitConverter.ToInt32(file, at + 4), file.Length - at - 8);
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(file, at + 8);
                    channels = BitConverter.ToInt16(file, at + 10);
                    rate = BitConverter.ToInt32(file, at + 12);
                    bits = BitConverter.ToInt16(file, at + 22);
                }
                else if (id == "data" && channels > 0)
                {
                    int width = bits / 8;
                    var data = new float[size / width];
                    for (int i = 0; i < data.Length; i++)
                    {
                        int p = at + 8 + i * width, value = 0;
                        for (int b = 0; b < width; b++) value |= file[p + b] << (8 * (4 - width + b));
                        data[i] = format == 3 ? BitConverter.ToSingle(file, p) : value / 2147483648f;
                    }
                    return new AudioClip(data, channels, rate);
                }
            }
            throw new InvalidDataException("no audio data");
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.Clip;
        }
    }
}
