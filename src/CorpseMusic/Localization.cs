/*
 * Initialize picks a language code, the configured one or a detected one for auto or empty, falls
 * back to en when that file is missing, and loads the file's key=value lines into Texts. L looks
 * keys up, giving the key itself when it is missing, and can fill in arguments.
 * ListAvailableLanguages offers auto plus every file found. Initialize has to run first, since
 * FileOf and ListAvailableLanguages use LanguageDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace TORLEMEX.DieForTheMusic.CorpseMusic
{
    /// <summary>Player-visible texts, read from Lang/&lt;language&gt;.txt beside the plugin (UTF-8, key=value).</summary>
    internal static class Localization
    {
        private const string DefaultLanguage = "en";

        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static string LanguageCode { get; private set; } = DefaultLanguage;
        internal static string LanguageDirectory { get; private set; }

        internal static void Initialize(string pluginDirectory, string configured)
        {
            LanguageDirectory = Path.Combine(pluginDirectory, "Lang");
            string code = string.IsNullOrEmpty(configured) || string.Equals(configured, "auto", StringComparison.OrdinalIgnoreCase)
                ? DetectLanguage()
                : configured;
            // A configured fr with no fr.txt gives en.
            if (!File.Exists(FileOf(code)))
            {
                DieForTheMusicPlugin.Log.LogWarning("[Lang] No language file " + FileOf(code) + "; falling back to " + DefaultLanguage + ".");
                code = DefaultLanguage;
            }

            LanguageCode = code;
            Texts.Clear();
            // If even en.txt is missing, Texts stays empty and L returns every key unchanged.
            if (!File.Exists(FileOf(code))) return;
            foreach (string line in File.ReadAllLines(FileOf(code)))
            {
                int equals = line.IndexOf('=');
                // Split at the first equals sign, so values may contain more; the key is trimmed
                // but the value is not, lines without a key are skipped, and a later duplicate
                // wins.
                if (equals > 0) Texts[line.Substring(0, equals).Trim()] = line.Substring(equals + 1);
            }
        }

        internal static string L(string key)
        {
            return Texts.TryGetValue(key, out string text) ? text : key;
        }

        internal static string L(string key, params object[] args)
        {
            // Placeholders such as {0} are filled in; a missing key is formatted as the key
            // itself.
            return string.Format(L(key), args);
        }

        internal static string[] ListAvailableLanguages()
        {
            var languages = new List<string> { "auto" };
            if (Directory.Exists(LanguageDirectory))
            {
                languages.AddRange(Directory.GetFiles(LanguageDirectory, "*.txt")
                    .Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(name => name, StringComparer.Ordinal));
            }
            return languages.ToArray();
        }

        private static string FileOf(string code)
        {
            return Path.Combine(LanguageDirectory, code + ".txt");
        }

        /// <summary>Steam's language while Steam runs, else the system's: any Chinese gives zh-CN, anything else en.</summary>
        private static string DetectLanguage()
        {
            string language = SteamClient.IsValid ? SteamApps.GameLanguage : Application.systemLanguage.ToString();
            // Any language name containing chinese, whatever the case and whether simplified or
            // traditional, gives zh-CN.
            return language != null && language.IndexOf("chinese", StringComparison.OrdinalIgnoreCase) >= 0 ? "zh-CN" : DefaultLanguage;
        }
    }
}
