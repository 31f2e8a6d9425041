using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TORLEMEX.DieForTheMusic.CorpseMusic;
using UnityEngine;

namespace TORLEMEX.DieForTheMusic
{
    // LethalConfig is only a soft dependency; without it the plugin still loads and only the menu is skipped.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(LethalConfigGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class DieForTheMusicPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "TORLEMEX.DieForTheMusic";
        public const string PluginName = "DieForTheMusic";
        public const string PluginVersion = "1.1.0";

        public const string LethalConfigGuid = "ainavt.lc.lethalconfig";

        public const string ConfigFileName = "DieForTheMusic.cfg";

        /// <summary>
        /// This is the config section name, and saved values are looked up under section plus key.
        /// Renaming it orphans the values players already saved, and the defaults come back.
        /// </summary>
        internal const string SectionCorpseMusic = "团灭音乐";

        // Play mode option labels, also offered as the choices of the LethalConfig drop-down.
        // Compared with string.Equals (ordinal).
        internal const string PlayModePauseOnNewRun = "档位一：新开一局就暂停";
        internal const string PlayModePlayToEnd = "档位二：不论是否新开一局都播完才结束";

        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;

        // Config item: exposed to LethalConfig and also readable and writable as plain config.
        // Declared as internal strongly-typed fields for the controller and loader to read directly.
        internal static ConfigEntry<bool> CorpseMusicEnabled;
        internal static ConfigEntry<string> CorpseMusicTrack;
        internal static ConfigEntry<bool> CorpseMusicMuteMic;
        internal static ConfigEntry<bool> CorpseMusicLocalPlay;
        internal static ConfigEntry<float> CorpseMusicLocalVolume;
        internal static ConfigEntry<float> CorpseMusicUplinkVolume;
        internal static ConfigEntry<string> CorpseMusicPlayMode;
        internal static ConfigEntry<string> CorpseMusicLanguage;

        // Locally cached values, kept up to date by the SettingChanged handlers
        // so changes from the UI take effect immediately.
        internal static bool MusicEnabled;
        internal static bool LocalPlayEnabled;
        /// <summary>
        /// These hold the startup values only until Awake calls SyncRuntimeSettings with the real
        /// config values.
        /// </summary>
        internal static float LocalVolume = 0.7f;
        internal static float UplinkVolume = 0.7f;
        internal static bool PlayToEndMode;

        private Harmony _harmony;

        /// <summary>Directory containing this DLL, falling back to the BepInEx plugin path.</summary>
        internal static string PluginDirectory
        {
            get
            {
                try
                {
                    // Location is empty when the assembly is loaded from bytes instead of a file.
                    // Both that case and any exception fall back to the BepInEx plugin folder.
                    string location = typeof(DieForTheMusicPlugin).Assembly.Location;
                    if (!string.IsNullOrEmpty(location))
                    {
                        string dir = Path.GetDirectoryName(location);
                        if (!string.IsNullOrEmpty(dir)) return dir;
                    }
                }
                catch (System.Exception) { }
                return BepInEx.Paths.PluginPath;
            }
        }

        private void Awake()
        {
            Log = Logger;
            // This must run before any Bind call, because it is what assigns Cfg.
            ApplyConfigFileName();

            // Initialize language first so config descriptions can be localized.
            CorpseMusicLanguage = Cfg.Bind(SectionCorpseMusic,
                "界面语言",
                "auto",
                "auto = 按 Steam / 系统语言自动匹配；也可填 Lang 文件夹里的语言文件名（不含 .txt），例如 zh-CN、en。");

            Localization.Initialize(PluginDirectory, CorpseMusicLanguage.Value);

            CorpseMusicEnabled = Cfg.Bind(SectionCorpseMusic,
                "启用团灭音乐",
                true,
                Localization.L("cfg.enabled.desc"));

            string[] tracks = TrackLibrary.Scan();
            // This placeholder must match the literal in NormalizeSelectedTrack and in
            // LethalConfigBridge.AddDropDown character for character. Those places recognize the
            // "no tracks" state by comparing against it.
            string fallbackTrack = tracks.Length > 0 ? tracks[0] : "（未找到可用曲目）";
            CorpseMusicTrack = Cfg.Bind(SectionCorpseMusic,
                "团灭音乐曲目",
                fallbackTrack,
                Localization.L("cfg.track.desc"));

            // This runs before OnTrackChanged is subscribed. A fallback written here therefore
            // does not stop a session or invalidate the loader.
            NormalizeSelectedTrack(tracks);

            CorpseMusicMuteMic = Cfg.Bind(SectionCorpseMusic,
                "播放时屏蔽房主麦克风",
                false,
                Localization.L("cfg.muteMic.desc"));

            CorpseMusicLocalPlay = Cfg.Bind(SectionCorpseMusic,
                "房主本地也播放（自己也能听到）",
                true,
                Localization.L("cfg.localPlay.desc"));

            CorpseMusicLocalVolume = Cfg.Bind(SectionCorpseMusic,
                "房主本地播放音量",
                0.7f,
                new ConfigDescription(Localization.L("cfg.localVolume.desc"),
                    new AcceptableValueRange<float>(0f, 1f)));

            CorpseMusicUplinkVolume = Cfg.Bind(SectionCorpseMusic,
                "其他玩家听到的音量",
                0.7f,
                new ConfigDescription(Localization.L("cfg.uplinkVolume.desc"),
                    new AcceptableValueRange<float>(0f, 1f)));

            CorpseMusicPlayMode = Cfg.Bind(SectionCorpseMusic,
                "播放模式",
                PlayModePauseOnNewRun,
                Localization.L("cfg.playMode.desc"));

            // This must come after every Bind, since it reads each entry's Value and a null entry
            // would throw.
            SyncRuntimeSettings();

            // Update cached values whenever a setting changes so every change takes effect.
            CorpseMusicEnabled.SettingChanged += delegate { MusicEnabled = CorpseMusicEnabled.Value; };
            CorpseMusicMuteMic.SettingChanged += delegate { VoiceUplinkPump.MuteLocalMic = CorpseMusicMuteMic.Value; };
            CorpseMusicLocalPlay.SettingChanged += delegate { LocalPlayEnabled = CorpseMusicLocalPlay.Value; };
            CorpseMusicPlayMode.SettingChanged += delegate { PlayToEndMode = EvaluatePlayToEnd(); };
            CorpseMusicLanguage.SettingChanged += delegate
            {
                Log.LogInfo("[Lang] UI language changed to: " + CorpseMusicLanguage.Value + " (restart the game to apply).");
                // Only a notice is shown. Texts already loaded keep the old language until the
                // game restarts.
                Notify(Localization.L("notify.prefix") + Localization.L("notify.languageChanged", CorpseMusicLanguage.Value));
            };
            CorpseMusicLocalVolume.SettingChanged += delegate
            {
                LocalVolume = CorpseMusicLocalVolume.Value;
                LocalMusicPlayer player = LocalMusicPlayer.Instance;
                // Instance is null until the LocalMusicPlayer component exists. In that case only
                // the cached LocalVolume changes.
                if (player != null) player.Volume = LocalVolume;
            };
            CorpseMusicUplinkVolume.SettingChanged += delegate
            {
                UplinkVolume = CorpseMusicUplinkVolume.Value;
                VoiceUplinkPump.Music.Gain = UplinkVolume;
                Log.LogInfo("[CorpseMusic] Uplink volume for other players set to: " + UplinkVolume.ToString("0.00"));
            };

            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only the
            // patches made under this id.
            _harmony = new Harmony(PluginGuid);

            // Wipe detection patches are installed right away, not in the delayed retry coroutine.
            WipeFlightPatch.Install(_harmony, Log);

            // Resource loading component.
            gameObject.AddComponent<CorpseMusicLoader>();

            // Local audio playback component for the host.
            gameObject.AddComponent<LocalMusicPlayer>();

            // Wipe music controller component.
            gameObject.AddComponent<CorpseMusicController>();

            // LethalConfig menu registration; skipped when LethalConfig is not installed.
            LethalConfigBridge.Register(tracks);

            // Track switch handler: when the config option changes, restart preparation for the selected track.
            CorpseMusicTrack.SettingChanged += OnTrackChanged;

            // Dissonance may not be available yet; retry the injection patch periodically until it attaches.
            StartCoroutine(AttachUplinkPump());

            Log.LogInfo($"DieForTheMusic {PluginVersion} loaded: wipe music (host only; clients do not need this mod). UI language: {Localization.LanguageCode}, language directory: {Localization.LanguageDirectory}");
        }

        private void ApplyConfigFileName()
        {
            try
            {
                // This is the long-named file, GUID plus ".cfg", which BepInEx uses by default for
                // BaseUnityPlugin.Config.
                var longPath = Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg");
                var shortPath = Path.Combine(Paths.ConfigPath, ConfigFileName);

                // One-time migration: copy settings from the original long config file to the short name.
                if (!File.Exists(shortPath) && File.Exists(longPath) && HasConfigEntries(longPath))
                {
                    File.Copy(longPath, shortPath, false);
                    Log.LogInfo($"[Config] Migrated settings from {longPath} to {shortPath} (old file kept).");
                }

                Cfg = new ConfigFile(shortPath, true);

                // ConfigFile(shortPath, true) only changes this plugin's Cfg. Other code reads
                // BaseUnityPlugin.Config, which still points to the long-named file.
                // Reflectively redirect the inherited Config property / auto-property backing field
                // to shortPath, since the property itself is read-only.
                if (!TryRedirectBaseConfig(Cfg))
                {
                    Log.LogWarning($"[Config] BaseUnityPlugin.Config was not redirected; the plugin uses {shortPath} through its own handle.");
                }

                // Clean up original long config file if no settings remain there.
                if (File.Exists(longPath) && !HasConfigEntries(longPath))
                {
                    try
                    {
                        File.Delete(longPath);
                        Log.LogInfo($"[Config] Removed empty legacy config shell: {longPath}");
                    }
                    catch (System.Exception ex) { Log.LogWarning($"[Config] Could not remove empty legacy config shell {longPath}: {ex.Message}"); }
                }

                Log.LogInfo($"[Config] Config file in use: {Cfg.ConfigFilePath}");
            }
            catch (System.Exception ex)
            {
                Log.LogError("[Config] Failed to switch config file name to DieForTheMusic.cfg: " + ex);
                // The inherited Config is used only if the exception came before Cfg was created.
                // If Cfg already exists, it is kept.
                if (Cfg == null) Cfg = Config;
            }
        }

        /// <summary>
        /// Points this plugin's BaseUnityPlugin.Config (and auto-property backing field) to configFile.
        /// </summary>
        private bool TryRedirectBaseConfig(ConfigFile configFile)
        {
            try
            {
                System.Type baseType = typeof(BaseUnityPlugin);

                // 1) Property setter, if one exists.
                PropertyInfo prop = baseType.GetProperty("Config",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo setter = prop == null ? null : prop.GetSetMethod(true);
                if (setter != null)
                {
                    setter.Invoke(this, new object[] { configFile });
                    // The getter is checked before reporting success, because a setter may exist
                    // and still not change what Config returns.
                    if (ReferenceEquals(Config, configFile)) return true;
                }

                // 2) Auto-property backing field: <Config>k__BackingField
                FieldInfo backing = baseType.GetField("<Config>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (backing != null)
                {
                    backing.SetValue(this, configFile);
                    if (ReferenceEquals(Config, configFile)) return true;
                }

                return false;
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("[Config] Reflecting BaseUnityPlugin.Config failed: " + ex.Message);
                return false;
            }
        }

        private static bool HasConfigEntries(string path)
        {
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string t = line.Trim();
                    // Blank lines and lines starting with '#' or ';' are comments. A file that
                    // cannot be read returns false.
                    if (t.Length > 0 && t[0] != '#' && t[0] != ';') return true;
                }
            }
            catch (System.Exception) { }
            return false;
        }

        /// <summary>Copies all config values into the local cache.</summary>
        private static void SyncRuntimeSettings()
        {
            MusicEnabled = CorpseMusicEnabled.Value;
            LocalPlayEnabled = CorpseMusicLocalPlay.Value;
            LocalVolume = CorpseMusicLocalVolume.Value;
            UplinkVolume = CorpseMusicUplinkVolume.Value;
            PlayToEndMode = EvaluatePlayToEnd();
            VoiceUplinkPump.MuteLocalMic = CorpseMusicMuteMic.Value;
            VoiceUplinkPump.Music.Gain = UplinkVolume;
        }

        /// <summary>
        /// Evaluates play mode into PlayToEndMode.
        /// true = 档位二 "不论是否新开一局都播完曲目"; false = 档位一 default "新开一局就暂停/pause".
        /// </summary>
        private static bool EvaluatePlayToEnd()
        {
            // This returns false before the entry is bound and for any text other than the exact
            // mode-two label. Unknown values therefore behave as mode one.
            return CorpseMusicPlayMode != null
                && string.Equals(CorpseMusicPlayMode.Value, PlayModePlayToEnd, System.StringComparison.Ordinal);
        }

        /// <summary>Ensures the selected track can still be resolved; otherwise it would fail silently at wipe time. Falls back to the first available track.</summary>
        private void NormalizeSelectedTrack(string[] tracks)
        {
            string current = CorpseMusicTrack.Value;
            // An empty value or the placeholder is left as is, so a setup with no tracks does not
            // log a warning at every start.
            if (string.IsNullOrEmpty(current) || string.Equals(current, "（未找到可用曲目）", System.StringComparison.Ordinal)) return;
            if (TrackLibrary.Resolve(current) != null) return;

            string fallback = tracks != null && tracks.Length > 0 ? tracks[0] : "（未找到可用曲目）";
            Log.LogWarning("[CorpseMusic] Configured track is no longer valid: " + current + ", falling back to: " + fallback);
            CorpseMusicTrack.Value = fallback;
        }

        internal static string ResolveSelectedTrack()
        {
            // This returns null before the entry is bound, and whatever TrackLibrary.Resolve
            // returns otherwise.
            return CorpseMusicTrack == null ? null : TrackLibrary.Resolve(CorpseMusicTrack.Value);
        }

        internal static void Notify(string message)
        {
            try
            {
                var hud = HUDManager.Instance;
                // Nothing is shown while no HUD exists. Exceptions are swallowed so a notification
                // never breaks its caller.
                if (hud != null) hud.AddTextToChatOnServer(message, -1);
            }
            catch (System.Exception) { }
        }

        private void OnTrackChanged(object sender, System.EventArgs e)
        {
            try
            {
                var controller = CorpseMusicController.Instance;
                if (controller != null && controller.IsSessionActive)
                {
                    // The active session is stopped before the loader is invalidated, so playback
                    // does not carry on with the previous track.
                    controller.StopSession("track switched in the config UI");
                }

                var loader = CorpseMusicLoader.Instance;
                if (loader != null) loader.Invalidate(null);
                Log.LogInfo("[CorpseMusic] Track switched to: " + CorpseMusicTrack.Value);
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("[CorpseMusic] Failed to handle track switch: " + ex.Message);
            }
        }

        private System.Collections.IEnumerator AttachUplinkPump()
        {
            // 30 attempts with 2 s waits gives the 60 s named in the error below. Realtime waits
            // keep counting even when Time.timeScale is 0.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (VoiceUplinkPump.TryAttach(_harmony, Log)) yield break;
                yield return new WaitForSecondsRealtime(2f);
            }
            Log.LogError("[CorpseMusic] Dissonance uplink injection patch not attached within 60s; wipe music cannot be broadcast through the microphone.");
        }

        private void OnDestroy()
        {
            var controller = CorpseMusicController.Instance;
            // The controller is shut down while the Harmony patches are still installed, and
            // unpatching comes after.
            if (controller != null) controller.Shutdown();
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
