/*
 * Scan lists the bare file names of the .wav, .ogg and .mp3 files in the Music folder, sorted
 * without regard to case, and gives an empty list when the folder is missing. Resolve turns such a
 * name back into a full path, but only when it has one of those extensions and the file exists,
 * else null.
 */
using System;
using System.IO;
using System.Linq;

namespace TORLEMEX.DieForTheMusic.CorpseMusic
{
    /// <summary>The tracks in the Music folder beside the plugin.</summary>
    internal static class TrackLibrary
    {
        private static readonly string[] Extensions = { ".wav", ".ogg", ".mp3" };

        internal static string MusicDirectory => Path.Combine(DieForTheMusicPlugin.PluginDirectory, "Music");

        internal static string[] Scan()
        {
            if (!Directory.Exists(MusicDirectory)) return new string[0];
            return Directory.GetFiles(MusicDirectory)
                .Where(IsTrack)
                .Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        internal static string Resolve(string name)
        {
            // A null or empty name, or one with another extension, resolves to null.
            if (string.IsNullOrEmpty(name) || !IsTrack(name)) return null;
            string path = Path.Combine(MusicDirectory, name);
            return File.Exists(path) ? path : null;
        }

        private static bool IsTrack(string path)
        {
            // Case-insensitive, so Song.MP3 counts.
            return Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());
        }
    }
}
