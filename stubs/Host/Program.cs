// The host example: does the loader's and the game's part. It makes the game world and the server
// stand-in, loads the plug-in as the loader does, connects, runs frames in real time and takes the
// user's input lines from standard input (see README).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

public static partial class Program
{
    static readonly BlockingCollection<string> s_lines = new BlockingCollection<string>();
    static Server s_server;
    static float s_waitUntil;
    static GameObject s_world;

    static string Arg(string[] a, string name, string def)
    {
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
        return def;
    }

    public static int Main(string[] args)
    {
        string dir = Directory.GetCurrentDirectory();
        BepInEx.Paths.ConfigPath = Path.Combine(dir, "config");
        PlayerProfile.Folder = Path.Combine(dir, "characters");
        FejdStartup.CommandLine = args;

        // the loader starts first and loads the plug-in
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MelteVan.dll")));
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        string ch = FejdStartup.StartCharacter;
        PlayerProfile profile = ch != null && PlayerProfile.HaveProfile(ch) ? PlayerProfile.Load(ch) : new PlayerProfile("player", FileHelpers.FileSource.Local);
        if (ch == null || !PlayerProfile.HaveProfile(ch)) profile.SetName(Arg(args, "-name", "Player"));
        GameWorld.Create(profile);

        // the server stand-in and its settings
        var (client, server) = ZSteamSocket.Pair();
        s_server = new Server(server);
        void Set(string kv) { if (kv.Contains('=')) s_server.Settings[kv.Substring(0, kv.IndexOf('=')).Trim()] = kv.Substring(kv.IndexOf('=') + 1).Trim(); }
        string file = Arg(args, "-server_settings", "");
        if (file != "")
            foreach (var l in File.ReadAllLines(file))
                if (!l.TrimStart().StartsWith("#")) Set(l);
        foreach (var kv in Arg(args, "-server", "").Split(',', StringSplitOptions.RemoveEmptyEntries)) Set(kv);
        string mic = Arg(args, "-mic", "");
        // Unity's Microphone records from a device, but here its sound comes from the looped WAV
        // function.
        if (mic != "") Microphone.Source = Wav(mic);
        ZNet.instance.Connect(client, profile.GetName());

        // the game spawns the local player once connected (Game.Update)
        s_server.ClientPos = GameWorld.SpawnPoint;
        s_server.SetBots(int.Parse(Arg(args, "-bots", "0")));
        float minimapAt = 2f;
        if (Arg(args, "-crowd_control", "") != "") BotController.File = Arg(args, "-crowd_control", "");

        var reader = new Thread(() =>
        {
            string l;
            while ((l = System.Console.In.ReadLine()) != null) s_lines.Add(l);
            s_lines.Add("quit");
        }) { IsBackground = true };
        reader.Start();

        // frames in real time, at most 60 a second unless the game sets its own rate
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!Engine.QuitRequested)
        {
            double start = clock.Elapsed.TotalSeconds;
            // the user's hands start with the player (or after 30 s without one)
            if (Player.m_localPlayer != null || Time.realtimeSinceStartup > 30f) Input(s_lines);
            if (Engine.QuitRequested) break;
            Engine.RunFrame();
            s_server.Update();
            BotController.Tick(s_server);
            if (minimapAt > 0 && Time.time > minimapAt) { GameWorld.CreateMinimap(); minimapAt = -1; }
            // Unity's targetFrameRate is -1 by default, which leaves desktop frames uncapped apart
            // from vsync. This loop holds them to 60 a second when no rate is set.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double rest = 1.0 / fps - (clock.Elapsed.TotalSeconds - start);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        System.Console.Out.WriteLine("[host] quit after " + Time.frameCount + " frames");
        System.Console.Out.Flush();
        return 0;
    }

    /// <summary>Takes the input lines that are due: a "wait" holds the following lines back.</summary>
    static void Input(BlockingCollection<string> lines)
    {
        while (Time.realtimeSinceStartup >= s_waitUntil && lines.TryTake(out string line))
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            string rest = line.Trim().Substring(w[0].Length).Trim();
            try
            {
                if (!Command(w, rest)) System.Console.Out.WriteLine("[host] unknown input: " + line);
            }
            catch (Exception e) { System.Console.Out.WriteLine("[host] " + line + ": " + e.Message); }
        }
    }

    static bool Command(string[] w, string rest)
    {
        switch (w[0])
        {
            case "wait": s_waitUntil = Time.realtimeSinceStartup + Server.F(w[1]); return true;
            // Unity's Input only reads devices and cannot press, hold or scroll anything. Here the
            // host drives it, so these lines act as the user's own key presses and scrolling.
            case "key": UnityEngine.Input.Press(Key(w[1])); return true;
            case "hold": UnityEngine.Input.Hold(Key(w[1]), Server.F(w[2])); return true;
            case "scroll": UnityEngine.Input.Scroll(Server.F(w[1])); return true;
            case "type": System.Console.Out.WriteLine("[host] > " + rest); global::Console.instance.TryRunCommand(rest); return true;
            case "click": GUI.Click(rest); return true;
            // Unity's GUI, Graphics and Physics offer no click by label, no list of the last
            // frame's text and no summaries. The host reads its screen lines from these.
            case "screen":
                foreach (var s in GUI.LastFrame) System.Console.Out.WriteLine("[screen] " + s);
                System.Console.Out.WriteLine("[screen] " + Graphics.Summary());
                System.Console.Out.WriteLine("[screen] " + Physics.Summary());
                return true;
            case "quit": Engine.QuitRequested = true; return true;
            case "server": return s_server.HostCommand(w.Skip(1).ToArray());
            default: return WorldCommand(w);
        }
    }

    static KeyCode Key(string k)
    {
        if (k.Length == 1 && char.IsDigit(k[0])) k = "Alpha" + k;
        return (KeyCode)Enum.Parse(typeof(KeyCode), k, true);
    }

    /// <summary>A WAV file (16-bit PCM) as the microphone's sound, looped, resampled to 24 kHz.</summary>
    static Func<long, float> Wav(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        int ch = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24);
        int data = 12;
        while (data + 8 <= b.Length && System.Text.Encoding.ASCII.GetString(b, data, 4) != "data") data += 8 + BitConverter.ToInt32(b, data + 4);
        int n = (b.Length - data - 8) / (2 * ch);
        return i => n <= 0 ? 0f : BitConverter.ToInt16(b, data + 8 + (int)(i * rate / Microphone.Rate % n) * 2 * ch) / 32768f;
    }
}
