/*
 * Playtest panel, added by CrowdPlugin only when "-crowd_play" is given and no benchmark runs. F7
 * shows or hides an on-screen panel with one button per test. A click raises TestGen and runs that
 * test as a coroutine around the local player; the test routines stop their loops once TestGen
 * differs from the value they captured, and Drive stops stepping a superseded test after one more
 * step, so a new test ends the old one while a loop that checks TestGen can still clean up (for
 * example lift the forced weather). While the panel shows (Open) or a test runs (Auto),
 * CrowdPlayPatches keeps the cursor free and refuses player input. The panel hides while the
 * director has the HUD off. Every Update also runs CrowdBase.Tick, which logs the base figures.
 * Every 5 s of real time the panel also reads the reports that nothing else shows (network and its
 * lag test, prediction error, ground height error, trail and rock meshes, and the script timing of
 * -crowd_probe_methods), draws them under the test lines and logs them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MelteVan;

// Spieltest: Testanzeige mit einem Knopf je Versuch.
public class CrowdPlay : MonoBehaviour
{
    /// <summary>Set by CrowdPlugin before the component is added.</summary>
    public static bool On;
    /// <summary>True while the panel is on screen.</summary>
    public static bool Open;
    /// <summary>True while a test started from the panel runs.</summary>
    public static bool Auto;
    /// <summary>Raised by CrowdPlayPatches on every damage RPC on the local player.</summary>
    public static int HitsOnMe;
    /// <summary>Raised when a test starts or is stopped; running tests end when it changes.</summary>
    public static int TestGen;

    public const KeyCode PanelKey = KeyCode.F7;
    // Zeitbudget je Bild fuer die Bau-Schritte
    private const float MsPerFrame = 8f;

    private static string s_running = "";
    private static string s_status = "";
    private static int s_hits0;
    private static bool s_show;
    private static bool s_failed;
    private static float s_nextLines;
    private static readonly List<string> s_lines = new List<string>();
    private static float s_nextReports = 5f;
    private static int s_reportFrames;
    private static readonly List<string> s_reports = new List<string>();
    private GUIStyle m_style;

    private static readonly string[] s_tests =
        { "Basis", "Feuer", "Wald", "Farm", "Seeschlacht", "Portale", "Fahrzeuge", "Belagerung", "Magie", "Boss" };

    private void Update()
    {
        try { CrowdBase.Tick(); } catch { }
        if (Input.GetKeyDown(PanelKey)) s_show = !s_show;
        Open = s_show && !CrowdDirector.Clean;
        // The figures are gathered twice a second, not in every OnGUI call.
        if (Time.unscaledTime >= s_nextLines)
        {
            s_nextLines = Time.unscaledTime + 0.5f;
            try { Lines(); } catch (Exception e) { s_lines.Clear(); s_lines.Add("Fehler: " + e.Message); }
        }
        s_reportFrames++;
        if (Time.unscaledTime >= s_nextReports)
        {
            s_nextReports = Time.unscaledTime + 5f;
            try { Reports(); } catch (Exception e) { CrowdPlugin.Log.LogWarning("Spieltest: Berichte: " + e.Message); }
        }
    }

    private void OnGUI()
    {
        if (CrowdDirector.Clean) return;
        if (m_style == null)
        {
            m_style = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
            m_style.normal.textColor = Color.white;
        }
        if (!s_show)
        {
            // Closed panel: one line, so a blocked input has a visible reason.
            if (Auto) GUI.Label(new Rect(10, 10, 600, 24), "Spieltest laeuft: " + s_status + "  (" + PanelKey + " Anzeige)", m_style);
            return;
        }
        float x = 10f, y = 10f, w = 460f, lh = 20f;
        float rh = 0f;
        foreach (string l in s_reports) rh += m_style.CalcHeight(new GUIContent(l), w - 16);
        float h = 30f + lh * (s_lines.Count + 1) + rh + 30f * ((s_tests.Length + 2) / 3 + 1);
        GUI.Box(new Rect(x, y, w, h), "SPIELTEST  (" + PanelKey + " schliessen)");
        float ty = y + 26f;
        foreach (string l in s_lines)
        {
            GUI.Label(new Rect(x + 8, ty, w - 16, lh), l, m_style);
            ty += lh;
        }
        foreach (string l in s_reports)
        {
            float lr = m_style.CalcHeight(new GUIContent(l), w - 16);
            GUI.Label(new Rect(x + 8, ty, w - 16, lr), l, m_style);
            ty += lr;
        }
        ty += 6f;
        float bw = (w - 32f) / 3f;
        for (int i = 0; i < s_tests.Length; i++)
        {
            if (GUI.Button(new Rect(x + 8 + (i % 3) * (bw + 8), ty + (i / 3) * 30f, bw, 26f), s_tests[i]))
                StartTest(s_tests[i]);
        }
        ty += ((s_tests.Length + 2) / 3) * 30f;
        if (GUI.Button(new Rect(x + 8, ty, bw, 26f), "Stopp")) Stop();
    }

    /// <summary>Panel lines: the running test, hits on the local player, each routine's report.</summary>
    private static void Lines()
    {
        s_lines.Clear();
        s_lines.Add(Auto ? "Laeuft: " + s_running + " - " + s_status
                         : (s_running != "" ? "Zuletzt: " + s_running + " - " + s_status : "Kein Test gestartet"));
        s_lines.Add("Treffer auf mich: " + HitsOnMe + " (seit Teststart " + (HitsOnMe - s_hits0) + ")");
        if (CrowdBase.Spawned.Count > 0 || CrowdBase.BuildInfo != "")
            s_lines.Add("Basis: " + CrowdBase.BuildInfo + " | lebend " + CrowdBase.AliveCount() + "/" + CrowdBase.Spawned.Count
                        + ", abgerissen " + CrowdBase.RaidHits + ", zerstoert " + CrowdBase.Destroys);
        if (CrowdFire.Info != "") s_lines.Add("Feuer: " + CrowdFire.Info + " | Glut " + CrowdFire.Dropped + ", Fehler " + CrowdFire.Fails);
        if (CrowdForest.Info != "") s_lines.Add("Wald: " + CrowdForest.Info + " | " + CrowdForest.Stats());
        if (CrowdFarm.Info != "") { int n = CrowdFarm.Alive(out int animals); s_lines.Add("Farm: " + CrowdFarm.Info + " | stehen " + n + ", Tiere " + animals); }
        if (CrowdNaval.Info != "")
        {
            int alive = 0;
            foreach (var g in CrowdNaval.Spawned) if (g != null) alive++;
            s_lines.Add("Seeschlacht: " + CrowdNaval.Info + " | schwimmen " + alive);
        }
        if (CrowdPortals.Spawned.Count > 0) s_lines.Add("Portale: " + CrowdPortals.Made + " gebaut, verbunden " + CrowdPortals.Connected());
        if (CrowdVehicles.Info != "") s_lines.Add("Fahrzeuge: " + CrowdVehicles.Info);
        if (CrowdSiege.Info != "") s_lines.Add("Belagerung: " + CrowdSiege.Info + " | Schuesse " + CrowdSiege.Shots
                                                + ", Stoesse " + CrowdSiege.Pushes + ", Brennstoff " + CrowdSiege.Fueled + "x");
        if (CrowdMagic.Info != "") s_lines.Add("Magie: " + CrowdMagic.Info + " | Schuesse " + CrowdMagic.Shots
                                               + ", Beschwoerungen " + CrowdMagic.Summons + ", Fehler " + CrowdMagic.Fails);
        if (CrowdBoss.Info != "") s_lines.Add("Boss: " + CrowdBoss.Info);
    }

    /// <summary>
    /// Reads each report, which clears what it reports, so every line covers the time since the
    /// last read; the script timing gives the costliest methods in ms per frame and starts a new
    /// window.
    /// </summary>
    private static void Reports()
    {
        s_reports.Clear();
        s_reports.Add(CrowdNetClient.NetText() + NetLag.Text());
        s_reports.Add(CrowdNetClient.CorrText());
        s_reports.Add(CrowdGround.ErrText());
        s_reports.Add(TrailMeshFix.Status());
        if (ScriptProbe.Patched > 0)
        {
            List<KeyValuePair<string, double>> top = new List<KeyValuePair<string, double>>();
            ScriptProbe.AddTo(top, s_reportFrames);
            top.Sort((a, b) => b.Value.CompareTo(a.Value));
            StringBuilder sb = new StringBuilder("Skript-Messung (ms je Bild):");
            for (int i = 0; i < top.Count && i < 5; i++)
                sb.Append(' ').Append(top[i].Key).Append('=').Append(top[i].Value.ToString("0.00", CultureInfo.InvariantCulture));
            s_reports.Add(sb.ToString());
            ScriptProbe.Reset();
        }
        s_reportFrames = 0;
        foreach (string l in s_reports) CrowdPlugin.Log.LogInfo("Spieltest: " + l);
    }

    /// <summary>
    /// Starts one test by its button text around the local player. Without a player nothing
    /// starts; a refusal leaves a running test's name and status alone.
    /// </summary>
    private void StartTest(string name)
    {
        Player me = Player.m_localPlayer;
        if (me == null) { Refuse(name, "kein Spieler"); return; }
        Vector3 c = me.transform.position;
        Action<string> st = t => s_status = t;
        IEnumerator[] stages;
        switch (name)
        {
            // Basis: 10000 Teile, dann die Bildraten-Phasen (ohne Aenderung, Schatten ab 40 m, Instancing),
            // dann ein Viertel der tragenden Platten mit 20/s abreissen
            case "Basis":
                stages = new[] { CrowdBase.Build(c, 10000, MsPerFrame, st), Note("Phasen (je 14 s)"),
                    CrowdBase.PhaseExperiment("base,s40,inst"), Note("Raid"), CrowdBase.Raid(0.25f, 20f) };
                break;
            case "Feuer": stages = new[] { CrowdFire.Run(c, 5f, 60f, 120f) }; break;
            case "Wald": stages = new[] { CrowdForest.Build(c, 100, MsPerFrame, st), Note("Faellen"), CrowdForest.Run(c, 3f, 5f, 120f) }; break;
            case "Farm": stages = new[] { CrowdFarm.Build(c, 20, 1000, MsPerFrame, st) }; break;
            case "Seeschlacht":
                if (!CrowdScenes.FindWater(c, 60f, out Vector3 water))
                {
                    Refuse(name, "kein Wasser in der Naehe");
                    return;
                }
                CrowdPlugin.Log.LogInfo("Spieltest: Seeschlacht bei " + water.ToString("F0") + ", "
                    + (water - c).magnitude.ToString("0") + " m entfernt");
                stages = new[] { CrowdNaval.Run(water, 20, 10f, 180f) };
                break;
            case "Portale": stages = new[] { CrowdPortals.Build(c, 100, 10, st) }; break;
            case "Fahrzeuge": stages = new[] { CrowdVehicles.Run(c, 20, 10, 10, 180f) }; break;
            case "Belagerung": stages = new[] { CrowdSiege.Run(c, 20f, 8, 8, 10, 10f, 180f) }; break;
            case "Magie": stages = new[] { CrowdMagic.Run(c, 50f, 100, 120f) }; break;
            case "Boss": stages = new[] { CrowdBoss.Run(c, "Boss", 100f, 120f) }; break;
            default: return;
        }
        int gen = ++TestGen;
        s_hits0 = HitsOnMe;
        StartCoroutine(RunTest(name, gen, stages));
    }

    /// <summary>Logs why a test does not start; the panel shows it only when no test runs.</summary>
    private static void Refuse(string name, string why)
    {
        if (!Auto) { s_running = name; s_status = why; }
        CrowdPlugin.Log.LogWarning("Spieltest: " + name + ": " + why);
    }

    /// <summary>Ends the running test: its loops see the new TestGen, and input is given back.</summary>
    private static void Stop()
    {
        if (!Auto) return;
        TestGen++;
        Auto = false;
        s_status = "gestoppt";
        CrowdPlugin.Log.LogInfo("Spieltest: " + s_running + " gestoppt");
    }

    /// <summary>A stage that only sets the status text.</summary>
    private static IEnumerator Note(string text)
    {
        s_status = text;
        yield break;
    }

    private static IEnumerator RunTest(string name, int gen, IEnumerator[] stages)
    {
        Auto = true;
        s_failed = false;
        s_running = name;
        s_status = "laeuft";
        float t0 = Time.unscaledTime;
        CrowdPlugin.Log.LogInfo("Spieltest: " + name + " startet");
        // One frame first, so a superseded test takes its last step (and lifts its forced
        // weather) before this one begins.
        yield return null;
        foreach (IEnumerator e in stages)
        {
            if (gen != TestGen || s_failed) break;
            yield return Drive(e, gen);
        }
        // A superseded test leaves Auto and the status to the newer one.
        if (gen != TestGen) yield break;
        Auto = false;
        if (s_failed) yield break;
        s_status = "fertig nach " + (Time.unscaledTime - t0).ToString("0") + " s";
        CrowdPlugin.Log.LogInfo("Spieltest: " + name + " fertig nach " + (Time.unscaledTime - t0).ToString("0")
            + " s, Treffer auf mich " + (HitsOnMe - s_hits0)
            + (name == "Basis" ? " | " + CrowdBase.StatText() : ""));
    }

    /// <summary>
    /// Steps a test routine by hand so an exception ends only that test. Once TestGen has moved
    /// on, the routine gets one more step, in which a loop that checks TestGen ends and cleans up,
    /// and then it is dropped.
    /// </summary>
    private static IEnumerator Drive(IEnumerator e, int gen)
    {
        while (true)
        {
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception ex)
            {
                CrowdPlugin.Log.LogWarning("Spieltest: " + s_running + ": " + ex.Message);
                if (gen == TestGen) { s_failed = true; s_status = "Fehler: " + ex.Message; }
                yield break;
            }
            if (!more || gen != TestGen) yield break;
            yield return e.Current;
        }
    }
}
