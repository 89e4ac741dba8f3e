/*
 * Plugin entry point: Awake binds every config entry, decides low-end mode, reads "-crowd_*"
 * command-line overrides, installs the Harmony patches and creates one persistent runner object
 * that carries the per-frame components. The static fields act as shared globals that other
 * classes read. Order matters: Log, LowEnd and the impostor settings are set before the subsystem
 * Init calls, and CrowdRagdolls.Init, for one, logs through Log and clamps its limits on LowEnd.
 * Benchmark and playtest modes add their patches and components only when their arguments are
 * present.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MelteVan;

[BepInPlugin("rusty.crowd", "Renlevel Client", "0.6.1")]
public class CrowdPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Both are set at the very start of Awake; the other classes log through Log.
    /// </summary>
    public static CrowdPlugin Instance;
    public static ManualLogSource Log;
    public static bool Bench;
    public static ConfigEntry<bool> CfgEnabled;
    public static ConfigEntry<KeyCode> CfgToggleKey;
    public static ConfigEntry<bool> CfgShowStats;
    public static ConfigEntry<int> CfgFullCount;
    public static ConfigEntry<float> CfgFullDist;
    public static ConfigEntry<float> CfgMidDist;
    public static ConfigEntry<float> CfgFarDist;
    public static ConfigEntry<int> CfgBudget;
    public static ConfigEntry<string> CfgAnimMode;
    public static ConfigEntry<bool> CfgImpostor;
    public static ConfigEntry<float> CfgImpDist;
    public static ConfigEntry<int> CfgNameTags;
    public static ConfigEntry<float> CfgNameTagDist;
    public static ConfigEntry<int> CfgMapPins;
    public static ConfigEntry<string> CfgLowEnd;
    public static ConfigEntry<bool> CfgVoiceEnabled;
    public static ConfigEntry<bool> CfgVoiceOpenMic;
    public static ConfigEntry<KeyCode> CfgVoiceKey;
    public static ConfigEntry<KeyCode> CfgAnnounceKey;
    public static ConfigEntry<KeyCode> CfgCinemaKey;
    public static ConfigEntry<float> CfgVoiceVolume;
    public static ConfigEntry<string> CfgVoiceMuted;
    /// <summary>
    /// Computed once in Awake, before any subsystem Init reads it to lower its limits.
    /// </summary>
    public static bool LowEnd;

    private void Awake()
    {
        Instance = this; Log = Logger;
        CfgEnabled = Config.Bind("Crowd", "Enabled", true,
            "Draw other players simpler the further away they are (needed for big crowds)");
        CfgToggleKey = Config.Bind("Crowd", "ToggleKey", KeyCode.F8, "Key to toggle it in game");
        CfgVoiceEnabled = Config.Bind("Voice", "Enabled", true, "Proximity voice chat (only if the server has it on)");
        CfgVoiceKey = Config.Bind("Voice", "PushToTalkKey", KeyCode.B, "Hold to talk");
        CfgVoiceOpenMic = Config.Bind("Voice", "OpenMic", false, "Talk without holding a key (Steam detects when you speak)");
        CfgVoiceVolume = Config.Bind("Voice", "Volume", 1f, "Volume of other players (0-3)");
        CfgVoiceMuted = Config.Bind("Voice", "Muted", "", "Players you muted (comma separated, use /vmute name)");
        CfgAnnounceKey = Config.Bind("Admin", "AnnounceKey", KeyCode.H, "Admins: hold to talk to everyone on the server");
        CfgCinemaKey = Config.Bind("Admin", "CinemaKey", KeyCode.F6, "Admins: cinema mode (free camera, follow players, auto director)");
        CfgShowStats = Config.Bind("Crowd", "ShowStats", true,
            "Small info line top left (FPS, players on screen, detail levels)");
        CfgFullCount = Config.Bind("Tiers", "FullDetailPlayers", 16,
            "This many nearest players always stay fully detailed");
        CfgFullDist = Config.Bind("Tiers", "FullDetailDistance", 22f,
            "Full detail up to this distance (m)");
        CfgMidDist = Config.Bind("Tiers", "MidDistance", 55f,
            "Up to here: shadows on, animation 20 times per second");
        CfgFarDist = Config.Bind("Tiers", "FarDistance", 120f,
            "Beyond this, far players get the least animation time");
        CfgBudget = Config.Bind("Tiers", "AnimationBudget", 64,
            "This many far players get animated per frame (the rest wait a moment)");
        CfgAnimMode = Config.Bind("Tiers", "AnimationMode", "budget",
            "budget = own animation scheduler, toggle = let Unity do it");
        CfgImpostor = Config.Bind("Impostor", "Enabled", true,
            "Draw far players as pre-baked figures (saves a lot of performance)");
        CfgImpDist = Config.Bind("Impostor", "Distance", 30f,
            "Use impostors beyond this distance (m)");
        CfgNameTags = Config.Bind("NameTags", "MaxNameTags", 5,
            "Show at most this many name tags of other players");
        CfgNameTagDist = Config.Bind("NameTags", "MaxDistance", 15f,
            "Name tags only up to this distance (m)");
        CfgMapPins = Config.Bind("NameTags", "MaxMapPins", 40,
            "Show at most this many other players on the map (the nearest). 0 = all");
        CfgLowEnd = Config.Bind("Performance", "LowEndMode", "auto",
            "Low-end mode for weaker CPUs. auto = on with 4 or fewer CPU threads, on = always, off = never. "
            + "Fewer fully animated players, shorter detail distances");
        // An argument of "1" or "0" wins over the config. Any other value falls back to the config
        // setting, and a null setting counts as "auto"; for example, a setting of " On " becomes
        // "on".
        string lowEnd = CrowdBench.Arg("-crowd_lowend", "");
        string lowMode = (lowEnd == "1" ? "on" : lowEnd == "0" ? "off" :
            (CfgLowEnd.Value ?? "auto").Trim().ToLowerInvariant());
        int cores = SystemInfo.processorCount;
        // Any mode other than "on" or "off" behaves like auto. With "auto", 4 CPU threads turn
        // LowEnd on and 8 threads leave it off.
        LowEnd = lowMode == "on" || (lowMode != "off" && cores <= 4);
        Log.LogInfo("Sparmodus: " + (LowEnd ? "AN" : "aus") + " (Einstellung " + lowMode + ", "
            + cores + " CPU-Threads)");
        ImpostorSystem.NoInstancing = CrowdBench.Arg("-crowd_noinst", "0") == "1";
        // "-crowd_impq" takes one or two numbers separated by a space or a comma. A malformed
        // number makes float.Parse throw out of Awake before any patch is installed.
        string[] iq = CrowdBench.Arg("-crowd_impq", "").Split(new[] { ' ', ',' },
            StringSplitOptions.RemoveEmptyEntries);
        var ici = System.Globalization.CultureInfo.InvariantCulture;
        if (iq.Length >= 1) ImpostorSystem.QuantNear = float.Parse(iq[0], ici);
        if (iq.Length >= 2) ImpostorSystem.QuantFar = float.Parse(iq[1], ici);
        ImpostorSystem.CoarseSkin = CrowdBench.Arg("-crowd_impskin", "1") != "0";
        string isy = CrowdBench.Arg("-crowd_impsync", "");
        // An empty argument leaves SyncDist at its default.
        if (isy != "") ImpostorSystem.SyncDist = float.Parse(isy, ici);
        // These clamps only ever lower values. QuantNear 50 becomes 30, and a SyncDist of 0 or
        // less is left untouched.
        if (LowEnd)
        {
            // Am unteren Rand: grobere Rasterfiguren und Rundumbilder früher
            ImpostorSystem.QuantNear = Math.Min(ImpostorSystem.QuantNear, 30f);
            if (ImpostorSystem.SyncDist > 0f)
                ImpostorSystem.SyncDist = Math.Min(ImpostorSystem.SyncDist, 40f);
        }
        string cAnimMode = CrowdBench.Arg("-crowd_animmode", "");
        // The override is written into the config entries themselves, so every later reader of
        // CfgAnimMode and CfgBudget sees it. A non-numeric budget makes int.Parse throw.
        if (cAnimMode != "") CfgAnimMode.Value = cAnimMode;
        string cBudget = CrowdBench.Arg("-crowd_budget", "");
        if (cBudget != "") CfgBudget.Value = int.Parse(cBudget);

        string[] allArgs = Environment.GetCommandLineArgs();
        // Only the first argument that starts with "-crowd" is kept, compared case-insensitively.
        // For "-crowd_char x -crowd_play" that is "-crowd_char".
        foreach (string a in allArgs)
            if (a.StartsWith("-crowd", StringComparison.OrdinalIgnoreCase)) { TestFlags = a; break; }
        // This is an exact match, so "-crowd_bench" does not start benchmark mode.
        Bench = allArgs.Any(a => a.Equals("-crowdbench", StringComparison.OrdinalIgnoreCase));

        // The patch groups are applied in order. The try-wrapped groups fail with only a warning,
        // but an exception from any unwrapped call ends Awake, and no runner object or later patch
        // is created.
        Harmony h = new Harmony("rusty.crowd");
        h.PatchAll(typeof(LodPatches));
        NetLag.Init(h, CrowdBench.Arg("-crowd_netlag", ""));
        h.PatchAll(typeof(FixedGuardPatches));
        h.PatchAll(typeof(NetFixPatches));
        h.PatchAll(typeof(NamePatches));
        h.PatchAll(typeof(TriggerPatches));
        h.PatchAll(typeof(UpSyncPatch));
        h.PatchAll(typeof(GhostCreatePatch));
        try { h.PatchAll(typeof(GhostHitPatch)); }
        catch (Exception e) { Log.LogWarning("Geister-Treffer: " + e.Message); }
        h.PatchAll(typeof(MapPinPatch));
        try { h.PatchAll(typeof(ChatCapPatch)); }
        catch (Exception e) { Log.LogWarning("ChatCap: " + e.Message); }
        try
        {
            h.PatchAll(typeof(BossScale.DropPatch));
            h.PatchAll(typeof(BossScale.HurtPatch));
            h.PatchAll(typeof(BossScale.DifficultyPatch));
        }
        catch (Exception e) { Log.LogWarning("Boss-Skalierung: " + e.Message); }
        h.PatchAll(typeof(CrowdFindEnemyPatch));
        // CrowdRagdolls and CrowdTombs read their own command-line settings here and switch
        // themselves off if patching fails.
        CrowdBase.Init(h);
        CrowdRagdolls.Init(h);
        CrowdTombs.Init(h);
        TrailMeshFix.Init(h);
        h.PatchAll(typeof(CrowdClosestPlayerPatch));
        h.PatchAll(typeof(CrowdAreaReadyPatch));
        if (Bench)
        {
            // This keeps the game updating while its window is unfocused, so a measurement run is
            // not paused.
            Application.runInBackground = true;
            h.PatchAll(typeof(BenchPatches));
            h.PatchAll(typeof(PhaseTimer));
            // Messung: wie viel Zeit in Unity-Skripten steckt (ein Schalter abschaltbar)
            if (CrowdBench.Arg("-crowd_probe", "1") != "0")
            {
                ScriptProbe.Install(h);
                string pm = CrowdBench.Arg("-crowd_probe_methods", "");
                if (pm != "") ScriptProbe.InstallNamed(h, pm.Split(','));
                Instance.Logger.LogInfo("Skript-Messung: " + ScriptProbe.Patched + " Methoden");
            }
        }
        // Gezielte Skript-Messung auch ohne Messlauf (all oder Namensliste)
        if (!Bench)
        {
            string pm = CrowdBench.Arg("-crowd_probe_methods", "");
            if (pm == "all")
            {
                ScriptProbe.Install(h);
                Log.LogInfo("Skript-Messung (alle): " + ScriptProbe.Patched + " Methoden");
            }
            else if (pm != "")
            {
                ScriptProbe.InstallNamed(h, pm.Split(','));
                Log.LogInfo("Skript-Messung (gezielt): " + ScriptProbe.Patched + " Methoden");
            }
        }
        // Helfer-Runner eigens, damit er trotz Deaktivieren per Taste weiterläuft
        GameObject runner = new GameObject("MelteVan");
        // This keeps the runner and its components alive across scene loads.
        DontDestroyOnLoad(runner);
        runner.AddComponent<CrowdLod>();
        runner.AddComponent<CrowdBaseRunner>();
        runner.AddComponent<CrowdLodLate>();
        runner.AddComponent<CrowdMountLate>();
        CrowdSleepTest.Init(h);
        try { PieceBatch.Init(h); } catch (Exception e) { Log.LogWarning("Gebaeude backen: " + e); }
        try { EventNet.Init(h); EventTest.Init(); } catch (Exception e) { Log.LogWarning("Event-Teile: " + e); }
        // A non-numeric, zero or negative value leaves the frame rate uncapped. The cap is set
        // before the component is added.
        if (int.TryParse(CrowdBench.Arg("-crowd_fpscap", "0"), out int cFps) && cFps > 0)
        {
            FpsCap.Cap = cFps; runner.AddComponent<FpsCap>();
            Log.LogInfo("Bildrate begrenzt auf " + cFps);
        }

        if (Bench)
        {
            // Bildzeit von Anfang bis Ende je Bild messen
            runner.AddComponent<FrameStartProbe>();
            runner.AddComponent<CrowdBench>();
        }
        // Spieltest: die deutlich schwere Anzeige ist nicht beim normalen Spielen da
        CrowdPlay.On = !Bench && allArgs.Any(a => a.Equals("-crowd_play", StringComparison.OrdinalIgnoreCase));
        if (CrowdPlay.On)
        {
            Application.runInBackground = true;
            h.PatchAll(typeof(CrowdPlayPatches));
            runner.AddComponent<CrowdPlay>();
            // The director camera exists only inside playtest mode, and any non-empty
            // "-crowd_director" value turns it on.
            if (CrowdBench.Arg("-crowd_director", "") != "")
            {
                h.PatchAll(typeof(DirectorCamPatch));
                runner.AddComponent<CrowdDirector>();
            }
        }
        Log.LogInfo("MelteVan geladen. LOD " + (CfgEnabled.Value ? "an" : "aus") + ", Bench " + Bench);
    }

    /// <summary>
    /// Stays empty unless some argument starts with "-crowd"; it then holds that whole first
    /// argument.
    /// </summary>
    public static string TestFlags = "";
}
