/*
 * Invalidate drops the current clip at once and starts a Load coroutine tagged with a new
 * generation number. Each load resolves the selected track, requests it as a file URI through
 * UnityWebRequestMultimedia, and publishes Clip and TrackPath only if no newer Invalidate came
 * meanwhile. Readers see null until a load finishes, and a failed or missing track leaves both
 * null until the next Invalidate.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace TORLEMEX.DieForTheMusic.CorpseMusic
{
    /// <summary>Loads the selected track into an AudioClip, again whenever it is invalidated.</summary>
    internal class CorpseMusicLoader : MonoBehaviour
    {
        internal static CorpseMusicLoader Instance { get; private set; }

        /// <summary>
        /// Bumped by each Invalidate; a load publishes its result only while its number is still
        /// the latest.
        /// </summary>
        private int _generation;

        /// <summary>The loaded clip, or null while nothing is ready.</summary>
        internal AudioClip Clip { get; private set; }
        internal string TrackPath { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // The first load, with a null reason so no reload line is logged.
            Invalidate(null);
        }

        internal void Invalidate(string reason)
        {
            // Cleared at once, so until the new load ends BeginSession finds no clip rather than
            // the old one.
            Clip = null;
            TrackPath = null;
            if (reason != null) DieForTheMusicPlugin.Log.LogInfo("[Loader] Reloading the track: " + reason);
            StartCoroutine(Load(++_generation));
        }

        private IEnumerator Load(int generation)
        {
            string path = DieForTheMusicPlugin.ResolveSelectedTrack();
            if (path == null)
            {
                DieForTheMusicPlugin.Log.LogWarning("[Loader] No playable track: " + DieForTheMusicPlugin.CorpseMusicTrack.Value);
                yield break;
            }

            // new Uri needs an absolute path and gives a file URI, which the request then reads.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioTypeOf(path)))
            {
                yield return request.SendWebRequest();
                // A newer Invalidate has started another load; this result is stale.
                if (generation != _generation) yield break;

                AudioClip clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
                if (clip == null)
                {
                    DieForTheMusicPlugin.Log.LogWarning("[Loader] Failed to load " + path + ": " + request.error);
                    yield break;
                }

                clip.name = Path.GetFileName(path);
                Clip = clip;
                TrackPath = path;
                DieForTheMusicPlugin.Log.LogInfo("[Loader] Track ready: " + clip.name + " (" + clip.length.ToString("0.0") + " s)");
            }
        }

        private static AudioType AudioTypeOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                // Any other extension, including none, is tried as WAV.
                default: return AudioType.WAV;
            }
        }
    }
}
