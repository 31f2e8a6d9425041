/*
 * Runs each job through a fresh Host over a temporary game folder, playing silent-free test tracks
 * that sit in a Music folder beside the test binaries. Console output is captured and cleared on
 * every Start, so each assertion sees only what the current host printed. The config file lives in
 * the game folder and survives between Starts, so a test can change a setting, restart and check
 * what was saved or reloaded. Tests run one at a time because they share the console, the
 * STEAM_LANGUAGE variable and the Music folder.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using HarmonyLib;
using TORLEMEX.DieForTheMusic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs of shared/JOBS.md, each run through the example's host as a player runs it. Menu items:
// 1 enabled, 2 track, 3 pause, 4 test, 5 reset, 6 mute mic, 7 local play, 8 local volume,
// 9 uplink volume, 10 play mode, 11 language.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// The exact text that item 10 takes for the second play mode; a set command must match one
    /// drop-down choice character for character.
    /// </summary>
    private const string ModeTwo = "档位二：不论是否新开一局都播完才结束";

    /// <summary>
    /// Every test instance gets its own temporary game folder, which Dispose deletes.
    /// </summary>
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The folder is shared by all tests, so the constructor empties it first; no test sees tracks
    /// left over from another.
    /// </summary>
    private readonly string _music = Path.Combine(AppContext.BaseDirectory, "Music");
    private readonly string _config;
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private Host _host;

    public JobTests()
    {
        _config = Path.Combine(_game, "BepInEx", "config", "DieForTheMusic.cfg");
        if (Directory.Exists(_music)) Directory.Delete(_music, true);
        Directory.CreateDirectory(_music);
        // English is pinned so the English text in the assertions matches; a test may set another
        // Steam language before it calls Start.
        Environment.SetEnvironmentVariable("STEAM_LANGUAGE", "english");
        Console.SetOut(_out);
    }

    public void Dispose()
    {
        // Quitting first lets the plugin unload and release its files before the game folder is
        // deleted.
        _host?.Run("quit");
        Console.SetOut(_console);
        Directory.Delete(_game, true);
    }

    private string Output => _out.ToString();
    private UnityEngine.AudioSource Source => _host.MusicSource;

    // A constant level, so that the uplink's peak tells which track plays and how loud.
    private void Track(string name, float level = 0.5f, float seconds = 3f)
    {
        // One sample per 1/48000 s, all at the same level; the default 3 s gives 144000 samples of
        // 0.5.
        Host.WriteWav(Path.Combine(_music, name), Enumerable.Repeat(level, (int)(48000 * seconds)).ToArray(), 48000);
    }

    private void Start(params string[] commands)
    {
        // Only the host and the captured output are replaced; the game folder and its config file
        // are kept.
        _host?.Run("quit");
        _out.GetStringBuilder().Clear();
        _host = new Host(_game);
        Run(commands);
    }

    private void Run(params string[] commands)
    {
        foreach (string command in commands) _host.Run(command);
    }

    /// <summary>
    /// Runs the example in its own process, so the flag and environment apply from start-up, and
    /// returns everything it printed.
    /// </summary>
    private string RunExampleProcess(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(_game);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        // With no Steam language and a Chinese system locale, an automatic language setting has
        // only the system to follow.
        start.Environment.Remove("STEAM_LANGUAGE");
        start.Environment["LC_ALL"] = "zh_CN.UTF-8";
        using Process process = Process.Start(start);
        // Sending quit before reading to the end lets the process exit, so ReadToEnd returns.
        process.StandardInput.WriteLine("quit");
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void Load_WritesTheEightSettingsAndLogsItsLanguage()
    {
        Start();
        string config = File.ReadAllText(_config);
        Assert.StartsWith("[团灭音乐]", config);
        // Counts lines that start with neither '#', '[' nor whitespace and contain " = ", which
        // are the setting lines.
        Assert.Equal(8, Regex.Matches(config, "^[^#\\[\\s].* = ", RegexOptions.Multiline).Count);
        Assert.Contains("DieForTheMusic 1.1.0 loaded", Output);
        Assert.Contains("UI language: en, language directory: " + Path.Combine(AppContext.BaseDirectory, "Lang"), Output);
    }

    [Fact]
    public void ConfigFile_MovesOnceFromTheLongName_RemovesAnEmptyOne_AndKeepsSavedValues()
    {
        string legacy = Path.Combine(_game, "BepInEx", "config", "TORLEMEX.DieForTheMusic.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy));
        // The old file holds one saved value, host volume 0.3, to be carried over.
        File.WriteAllText(legacy, "[团灭音乐]\n房主本地播放音量 = 0.3\n");
        Start("set 9 0.5");
        Assert.Equal(_config, _host.Plugin.Config.ConfigFilePath);
        // After the move the old file still holds a value and is left in place.
        Assert.True(File.Exists(legacy));

        // With only comments left, the next load deletes the old file; the menu still shows 0.3
        // from the first move and the 0.5 saved through item 9.
        File.WriteAllText(legacy, "## comments only\n");
        Start("menu");
        Assert.False(File.Exists(legacy));
        Assert.Contains("Host volume = 0.3", Output);
        Assert.Contains("Volume for other players = 0.5", Output);
    }

    [Fact]
    public void Menu_RegistersElevenItemsInTheLocalizedSection()
    {
        Start("menu");
        // Counts menu lines whose section is the English name, which shows the section follows the
        // UI language.
        Assert.Equal(11, Regex.Matches(Output, "^\\[Menu\\] \\d+\\. \\[Wipe music\\] ", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void Menu_WithoutLethalConfig_ThePluginLoadsAndSkipsTheMenu()
    {
        string output = RunExampleProcess("--without-lethalconfig");
        Assert.Contains("LethalConfig not detected; skipping menu registration", output);
        Assert.Contains("DieForTheMusic 1.1.0 loaded", output);
    }

    [Fact]
    public void Language_AutoWithoutSteam_FollowsTheSystem()
    {
        Assert.Contains("UI language: zh-CN", RunExampleProcess());
    }

    [Fact]
    public void Language_AutoFollowsSteam_ANamedFileIsUsed_AMissingOneFallsBack_AndAChangeIsAnnounced()
    {
        Environment.SetEnvironmentVariable("STEAM_LANGUAGE", "schinese");
        // Steam's schinese makes the automatic language zh-CN, so the config is written with
        // Chinese names; the change to en is announced in the language still in use.
        Start("menu", "set 11 en");
        Assert.Contains("UI language: zh-CN", Output);
        Assert.Contains("全员阵亡", File.ReadAllText(_config));
        Assert.Contains("(auto | en | zh-CN)", Output);
        Assert.Contains("[Chat] 【团灭音乐】界面语言已设为 en", Output);

        Start();
        Assert.Contains("UI language: en,", Output);

        // A language with no file is logged and replaced by English.
        File.WriteAllText(_config, File.ReadAllText(_config).Replace("界面语言 = en", "界面语言 = fr"));
        Start();
        Assert.Contains("No language file", Output);
        Assert.Contains("UI language: en,", Output);
    }

    [Fact]
    public void Tracks_AreScannedAndOffered_AGoneOneFallsBackToTheFirst_NoneLeavesThePlaceholder()
    {
        Start();
        // With an empty Music folder the track setting holds the placeholder text.
        Assert.Contains("团灭音乐曲目 = （未找到可用曲目）", File.ReadAllText(_config));

        Track("b.wav");
        // Files with audio extensions are listed even when they hold no audio, the .txt file is
        // not, and the list is in name order; the lost gone.wav falls back to a.ogg, which fails
        // to load, so the wipe plays nothing.
        File.WriteAllText(Path.Combine(_music, "a.ogg"), "not audio");
        File.WriteAllText(Path.Combine(_music, "c.mp3"), "not audio");
        File.WriteAllText(Path.Combine(_music, "notes.txt"), "");
        File.WriteAllText(_config, File.ReadAllText(_config).Replace("（未找到可用曲目）", "gone.wav"));
        Start("menu", "wipe");
        Assert.Contains("Track = a.ogg  (a.ogg | b.wav | c.mp3)", Output);
        Assert.Contains("Configured track is no longer valid: gone.wav, falling back to: a.ogg", Output);
        Assert.Contains("[Loader] Failed to load", Output);
        Assert.Contains("No track is ready", Output);
        Assert.False(Source.isPlaying);
    }

    [Fact]
    public void WipeMusic_PlaysTheSelectedTrackLocallyAtTheLocalVolume()
    {
        Track("a.wav");
        Start();
        _host.Round.ShipLeaveAutomatically();
        Assert.False(Source.isPlaying);
        Run("wipe");
        Assert.True(Source.isPlaying);
        Assert.Equal("a.wav", Source.clip.name);
        // 0.7 is the local volume when no setting has been changed.
        Assert.Equal(0.7f, Source.volume);
        float before = Source.time;
        Run("wait 1");
        Assert.Equal(before + 1.06f, Source.time, 0.01f);
    }

    [Fact]
    public void Uplink_CarriesTheTrackAtTheUplinkVolume_AndMuteMicSilencesTheVoiceWhileMusicPlays()
    {
        Track("a.wav", 0.5f, 5f);
        Start("wipe", "wait 1");
        Assert.Contains("[Uplink] Patched", Output);
        // The peak is the voice level 0.1 plus the track level times the uplink volume: 0.1 + 0.5
        // × 0.7 = 0.45.
        Assert.Equal(0.1 + 0.5 * 0.7, _host.UplinkPeak(), 0.01);
        Run("set 9 0.6", "wait 1");
        // With uplink volume 0.6 the music adds 0.5 × 0.6 = 0.3.
        Assert.Equal(0.1 + 0.3, _host.UplinkPeak(), 0.01);
        Run("set 6 true", "wait 1");
        // Muting the mic leaves only the music's 0.3.
        Assert.Equal(0.3, _host.UplinkPeak(), 0.01);
        Run("wait 3");
        // After three more seconds the 5 s track has ended, and the voice comes back even though
        // mute mic is still on.
        Assert.Equal(0.1, _host.UplinkPeak(), 0.01);
    }

    [Fact]
    public void PauseButton_PausesAndResumes_AndWithoutASessionSaysSo()
    {
        Track("a.wav");
        Start("press 3");
        Assert.Contains("[Chat] [Wipe music] No wipe music is playing.", Output);
        Run("wipe", "wait 1", "press 3", "wait 1");
        Assert.Contains("[Chat] [Wipe music] Paused at 0:01.", Output);
        Assert.False(Source.isPlaying);
        // While paused, the uplink carries only the voice.
        Assert.Equal(0.1, _host.UplinkPeak(), 0.01);
        Run("press 3");
        Assert.Contains("[Chat] [Wipe music] Resumed.", Output);
        Assert.True(Source.isPlaying);
    }

    [Fact]
    public void TestButton_PlaysFromTheStartWithWipeMusicOff_AndFailsWithNoTrack()
    {
        Track("a.wav");
        Start("set 1 false", "press 4");
        Assert.Contains("[Chat] [Wipe music] Test play started.", Output);
        Assert.True(Source.isPlaying);
        // Test play starts at the beginning even with wipe music switched off.
        Assert.True(Source.time < 0.2f);

        File.Delete(Path.Combine(_music, "a.wav"));
        Start("press 4");
        Assert.Contains("[Chat] [Wipe music] Test play failed", Output);
    }

    [Fact]
    public void TestPlay_LeavesTheSavedProgressAlone_AndTheEndOfTheTrackRewindsIt()
    {
        Track("a.wav");
        // The wipe saves about 1 s of progress and the new round pauses it; the 2 s test play does
        // not overwrite that, so the next wipe resumes near 1 s.
        Start("wipe", "wait 1", "newround", "press 4", "wait 2", "wipe");
        Assert.InRange(Source.time, 1f, 1.5f);
        // Two more seconds run past the 3 s end, which rewinds the saved progress, so the next
        // wipe starts at 0.
        Run("wait 2", "wipe");
        Assert.True(Source.time < 0.2f);
    }

    [Fact]
    public void ResetProgress_MakesTheNextWipeStartFromTheBeginning()
    {
        Track("a.wav");
        Start("wipe", "wait 1", "newround", "press 5");
        Assert.Contains("[Chat] [Wipe music] Progress reset", Output);
        Assert.False(Source.isPlaying);
        Run("wipe");
        Assert.True(Source.time < 0.2f);
    }

    [Fact]
    public void PlayMode_OnePausesOnANewRoundAndTheNextWipeResumes_TwoPlaysToTheEnd()
    {
        Track("a.wav");
        Start("wipe", "wait 1", "newround");
        Assert.False(Source.isPlaying);
        Run("wipe");
        Assert.True(Source.isPlaying);
        Assert.True(Source.time > 1f);

        // In mode two a new round keeps the music playing; the 3 s track then ends during wait 3,
        // and the uplink drops back to the voice alone.
        Run("set 10 " + ModeTwo, "newround");
        Assert.True(Source.isPlaying);
        Run("wait 3");
        Assert.Contains("Track finished; session ended.", Output);
        Assert.Equal(0.1, _host.UplinkPeak(), 0.01);
    }

    [Fact]
    public void TrackSwitch_StopsTheSession_AndTheNewTrackStartsFromItsBeginning()
    {
        Track("a.wav");
        Track("b.wav", 0.25f);
        Start("wipe", "wait 1", "set 2 b.wav");
        Assert.Contains("Session stopped: track switched in the config UI", Output);
        Assert.False(Source.isPlaying);
        Run("wipe");
        Assert.Equal("b.wav", Source.clip.name);
        Assert.True(Source.time < 0.2f);
        Run("wait 1");
        // 0.1 + 0.25 × 0.7 = 0.275, which shows the quieter b.wav is the one on the uplink.
        Assert.Equal(0.1 + 0.25 * 0.7, _host.UplinkPeak(), 0.01);
    }

    [Fact]
    public void EnableSwitch_Off_AWipePlaysNothing()
    {
        Track("a.wav");
        Start("set 1 false", "wipe");
        Assert.Contains("Wipe music is off", Output);
        Assert.False(Source.isPlaying);
    }

    [Fact]
    public void LocalSettings_ChangeThePlayingSourceAtOnce()
    {
        Track("a.wav");
        // Both settings take effect on the source already playing, without another wipe.
        Start("wipe", "set 8 0.3", "set 7 false");
        Assert.Equal(0.3f, Source.volume);
        Assert.True(Source.mute);
        Run("set 7 true");
        Assert.False(Source.mute);
    }

    [Fact]
    public void Unload_StopsTheSessionAndRemovesThePatches()
    {
        Track("a.wav");
        Start("wipe");
        // The source is kept before the host is dropped; clearing _host stops Dispose from sending
        // quit a second time.
        UnityEngine.AudioSource source = Source;
        Run("quit");
        _host = null;
        Assert.Contains("Session stopped: plugin unloaded", Output);
        Assert.False(source.isPlaying);
        Assert.False(Harmony.HasAnyPatches(DieForTheMusicPlugin.PluginGuid));
        // The uplink recording is written to the game folder by the time the plugin unloads.
        Assert.True(File.Exists(Path.Combine(_game, "uplink.wav")));
    }
}
