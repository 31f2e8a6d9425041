// The host's part: BepInEx loading the plug-in, the game's objects and frames, and a player at the
// LethalConfig menu, driven by commands on standard input.
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using Dissonance.Audio.Capture;
using LethalConfig;
using TORLEMEX.DieForTheMusic;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Host : IMicrophoneSubscriber
{
    /// <summary>
    /// Length of one simulated frame; wait turns seconds into frames with it, so wait 1.5 runs 1.5
    /// / 0.02 = 75 frames.
    /// </summary>
    private const float FrameSeconds = 0.02f;
    /// <summary>
    /// Samples per second assumed for the uplink, since ReceiveMicrophoneData ignores the format it
    /// gets; it sets both the one-second window of UplinkPeak and the rate of the WAV file.
    /// </summary>
    private const int UplinkRate = 48000;

    private readonly string _game;
    private readonly GameObject _world = new GameObject("Game");
    private readonly GameObject _pluginObject = new GameObject("DieForTheMusic");
    /// <summary>
    /// Every uplink sample received since start, never trimmed; quit writes all of it out.
    /// </summary>
    private readonly List<float> _uplink = new List<float>();

    public readonly StartOfRound Round;
    public readonly DieForTheMusicPlugin Plugin;

    public Host(string game, bool withLethalConfig = true)
    {
        // Paths are set before any plug-in component exists, because BaseUnityPlugin's constructor
        // reads Paths.ConfigPath to place the config file.
        _game = Path.GetFullPath(game);
        Paths.ConfigPath = Path.Combine(_game, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(_game, "BepInEx", "plugins");
        if (withLethalConfig) LoadLethalConfig();
        // AddComponent runs Awake at once, so the round, the HUD and the microphone, with this
        // host subscribed to it, exist before the plug-in's Awake runs.
        Round = _world.AddComponent<StartOfRound>();
        _world.AddComponent<HUDManager>();
        _world.AddComponent<BasicMicrophoneCapture>().Subscribe(this);
        Plugin = _pluginObject.AddComponent<DieForTheMusicPlugin>();
        // These first frames call every component's Start and first Updates before any command is
        // read.
        Frames(5);
    }

    /// <summary>
    /// First AudioSource on the plug-in's object, or null when it has none, in which case status
    /// throws and Run prints the message.
    /// </summary>
    public AudioSource MusicSource => _pluginObject.GetComponent<AudioSource>();

    public static void Main(string[] args)
    {
        // The game folder is the first argument, or game; the LethalConfig menu is left out when
        // --without-lethalconfig appears anywhere in the arguments.
        var host = new Host(args.Length > 0 ? args[0] : "game", !args.Contains("--without-lethalconfig"));
        string line;
        while ((line = Console.ReadLine()) != null && host.Run(line)) { }
    }

    /// <summary>Runs one command, then a few frames; false after quit.</summary>
    public bool Run(string line)
    {
        // At most three words, so a set value keeps its inner spaces: set 2 My Song.ogg gives set,
        // 2 and My Song.ogg.
        string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null: break;
                // The flag is set before the call because the wipe postfix only starts music when
                // allPlayersDead is true after ShipLeaveAutomatically.
                case "wipe":
                    Round.allPlayersDead = true;
                    Round.ShipLeaveAutomatically();
                    break;
                case "newround": Round.StartGame(); break;
                // Invariant parsing, so 0.5 works under any locale; wait 0.5 rounds to 25 frames,
                // and a missing argument throws into the catch below.
                case "wait": Frames((int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / FrameSeconds)); break;
                case "menu": Menu(); break;
                case "press":
                // Both use the item numbered as menu prints it; press has no third word, so its
                // value is null.
                case "set": UseMenuItem(int.Parse(words[1]), words.ElementAtOrDefault(2)); break;
                case "status":
                    AudioSource s = MusicSource;
                    Console.WriteLine(FormattableString.Invariant($"[Host] Local music: clip={s.clip?.name ?? "none"} playing={s.isPlaying} time={s.time:0.00} volume={s.volume:0.00} mute={s.mute}; uplink peak over the last second: {UplinkPeak():0.000}"));
                    break;
                // The plug-in's object is destroyed before the game's, then the whole uplink is
                // saved; no frames run after this.
                case "quit":
                    Object.Destroy(_pluginObject);
                    Object.Destroy(_world);
                    string recording = Path.Combine(_game, "uplink.wav");
                    WriteWav(recording, _uplink.ToArray(), UplinkRate);
                    Console.WriteLine("[Host] Wrote what the other players received to " + recording);
                    return false;
                default:
                    Console.WriteLine("[Host] Commands: wipe, newround, wait S, menu, press N, set N VALUE, status, quit");
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Host] " + ex.Message);
        }
        // Three frames, 60 ms of game time, let the game react before the next command is read.
        Frames(3);
        return true;
    }

    /// <summary>The largest sample that the other players received in the last second.</summary>
    public float UplinkPeak()
    {
        // Takes the newest UplinkRate samples, all of them if fewer arrived, and their largest
        // magnitude; with none yet DefaultIfEmpty makes it 0.
        return _uplink.Skip(Math.Max(0, _uplink.Count - UplinkRate)).Select(Math.Abs).DefaultIfEmpty().Max();
    }

    public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
    {
        _uplink.AddRange(buffer);
    }

    /// <summary>16-bit PCM WAV.</summary>
    public static void WriteWav(string path, float[] samples, int rate, int channels = 1)
    {
        // A 44-byte header in little-endian order, then the samples; the RIFF size is 36 plus the
        // data bytes, so 48000 samples give a data size of 96000 and a RIFF size of 96036.
        using var writer = new BinaryWriter(File.Create(path));
        // u8 literals go out as raw bytes, without the length prefix BinaryWriter puts before a
        // string.
        writer.Write("RIFF"u8);
        writer.Write(36 + samples.Length * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)channels);
        writer.Write(rate);
        writer.Write(rate * channels * 2);
        writer.Write((short)(channels * 2));
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        // Clamped to -1..1 and scaled by 32767, the cast truncating toward zero: 0.1 becomes 3276.
        foreach (float sample in samples) writer.Write((short)(Math.Clamp(sample, -1f, 1f) * 32767));
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(FrameSeconds);
    }

    // BepInEx loads a soft dependency before the plug-ins that name it. Kept apart so that without it
    // nothing loads the LethalConfig assembly before the plug-in looks for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoadLethalConfig()
    {
        // Touching Items loads the LethalConfig assembly here; the list is emptied so the menu
        // holds only items added afterwards.
        LethalConfigManager.Items.Clear();
    }

    /// <summary>
    /// Menu and UseMenuItem name LethalConfig types too, so they are kept out of Run the same way;
    /// items are numbered from 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Menu()
    {
        for (int i = 0; i < LethalConfigManager.Items.Count; i++) Console.WriteLine("[Menu] " + (i + 1) + ". " + LethalConfigManager.Items[i]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void UseMenuItem(int number, string value)
    {
        // Number 1 is Items[0]; 0 or a number past the end throws, and Run prints the message.
        LethalConfigManager.Items[number - 1].Use(value);
    }
}
