/*
 * Measures where frame time goes without patching the phases themselves. Install puts a marker
 * delegate before every second-level phase of Unity's player loop and one after each group. Each
 * marker charges the time since the previous marker to the phase that was running, into lifetime
 * totals and, while CaptureSlow is on, into per-frame totals. The marker before the loop's first
 * phase closes the frame, and a frame slower than SlowMs is written to Slow as a one-line summary.
 * Top turns the totals into milliseconds per frame, together with the MonoUpdatersExtra times kept
 * in ListTimes by profile scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;

namespace MelteVan
{
    /// <summary>
    /// Messhilfen für die Fehlsuche:
    ///  - schneidet mit der PlayerLoop-API vor jeder Phase mit und zählt die
    ///    Zeit je Phase, ohne Methoden zu patchen.
    ///  - Slow: je Bild, das länger als SlowMs dauert, wie lange es gedauert hat
    ///    und welche Phasen und Methoden wie viel Zeit darin verbrauchten.
    ///  - ListTimes: Zeit je MonoUpdatersExtra-Aufruf nach Profilierungslabel.
    /// </summary>
    public static partial class PhaseTimer
    {
        /// <summary>
        /// Ticks per phase name since the last Reset.
        /// </summary>
        private static readonly Dictionary<string, long> s_ticks = new Dictionary<string, long>();
        public static readonly List<string> Slow = new List<string>();
        public static float SlowMs = 28f;
        /// <summary>
        /// Ticks per phase for the current frame only; filled while CaptureSlow is on and cleared
        /// at each frame boundary.
        /// </summary>
        private static readonly Dictionary<string, long> s_ft = new Dictionary<string, long>();
        public static readonly Dictionary<string, Stopwatch> ListTimes = new Dictionary<string, Stopwatch>();
        /// <summary>
        /// The phase now being timed and the timestamp of its marker. It is null between a group's
        /// closing marker and the next group's first phase, so that gap is charged to no phase.
        /// </summary>
        private static string s_cur;
        private static long s_curStart;
        private static long s_frameStart;
        private const string FirstPhase = "TimeUpdate.WaitForLastPresentationAndUpdateTime";
        public static bool Installed;
        public static bool CaptureSlow;

        public static void Install()
        {
            // Guards against inserting the markers twice.
            if (Installed) return;
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] lvl1 = root.subSystemList;
            for (int i = 0; i < lvl1.Length; i++)
            {
                PlayerLoopSystem p = lvl1[i];
                PlayerLoopSystem[] lvl2 = p.subSystemList;
                // Groups without phases get no markers.
                if (lvl2 == null || lvl2.Length == 0) continue;
                string pn = p.type != null ? p.type.Name : "?";
                // Room for one marker per phase plus the closing marker.
                List<PlayerLoopSystem> newLvl2 = new List<PlayerLoopSystem>(lvl2.Length * 2 + 1);
                foreach (PlayerLoopSystem q in lvl2)
                {
                    // name is declared inside the loop, so each marker's delegate keeps its own
                    // phase name.
                    string name = pn + "." + (q.type != null ? q.type.Name : "?");
                    // vor der Phase: Zeit seit der vorigen Marke = vorige Phase (+ Wartezeiten);
                    // q läuft genau dazwischen
                    newLvl2.Add(new PlayerLoopSystem
                    {
                        type = typeof(MarkerTag), updateDelegate = delegate { Mark(name); }
                    });
                    newLvl2.Add(q);
                }
                newLvl2.Add(new PlayerLoopSystem
                { type = typeof(MarkerTag), updateDelegate = delegate { Mark(null); } });
                // PlayerLoopSystem is a struct, so the changed copy must be written back into the
                // array, and the root handed to SetPlayerLoop, for the markers to take effect.
                p.subSystemList = newLvl2.ToArray();
                lvl1[i] = p;
            }
            root.subSystemList = lvl1;
            PlayerLoop.SetPlayerLoop(root);
            Installed = true;
        }

        // Je Bild wird die Zeit vom Bildbeginn (erste Phase) bis zum Bildende
        // gemessen. Dauert ein Bild länger als SlowMs, wird die
        // Kostenstellen-Liste als Auszug in Slow gespeichert.

        private static void Mark(string next)
        {
            long now = Stopwatch.GetTimestamp();
            if (s_cur != null)
            {
                long d = now - s_curStart;
                // TryGetValue leaves cur at 0 for a new name, so a first entry starts from zero.
                long cur; s_ticks.TryGetValue(s_cur, out cur); s_ticks[s_cur] = cur + d;
                if (CaptureSlow) { long cf; s_ft.TryGetValue(s_cur, out cf); s_ft[s_cur] = cf + d; }
            }
            // The boundary is handled after the running phase has been charged, so the previous
            // frame's last phase is already in s_ft when the report is built.
            if (next == FirstPhase) FrameBoundary(now);
            s_cur = next; s_curStart = now;
        }

        private static void FrameBoundary(long now)
        {
            // s_frameStart is 0 until the first boundary, so the very first frame is never
            // reported. Example: a 35 ms frame against the 28 ms default is recorded, up to 40
            // entries in Slow.
            if (CaptureSlow && s_frameStart > 0L)
            {
                double totalMs = (now - s_frameStart) * 1000.0 / Stopwatch.Frequency;
                if (totalMs > SlowMs && Slow.Count < 40)
                {
                    List<KeyValuePair<string, long>> list = new List<KeyValuePair<string, long>>(s_ft);
                    list.Sort(delegate (KeyValuePair<string, long> a, KeyValuePair<string, long> b)
                    { return b.Value.CompareTo(a.Value); });
                    StringBuilder sb = new StringBuilder();
                    sb.Append(totalMs.ToString("0.0")).Append(" ms (Frame ").Append(Time.frameCount).Append("):");
                    // Lists at most the seven costliest phases, longest first, with the
                    // late-update group names shortened.
                    for (int i = 0; i < list.Count && i < 7; i++)
                        sb.Append(' ').Append(list[i].Key.Replace("PostLateUpdate.", "PLU.").Replace("PreLateUpdate.", "PreLU."))
                          .Append('=').Append((list[i].Value * 1000.0 / Stopwatch.Frequency).ToString("0.0"));
                    sb.Append(" | ").Append(Prof.Current());
                    // die teuersten Methoden dieses Bildes
                    string msc = ScriptProbe.FrameTop(6);
                    if (msc != "") sb.Append(" | Methoden:").Append(msc);
                    Slow.Add(sb.ToString());
                }
            }
            // Per-frame totals restart at every boundary, whether or not CaptureSlow is on.
            s_ft.Clear(); ScriptProbe.FrameClear(); s_frameStart = now;
        }

        /// <summary>
        /// Slow and the per-frame totals are not cleared here.
        /// </summary>
        public static void Reset()
        {
            s_ticks.Clear();
            ScriptProbe.Reset(); ListTimes.Clear();
        }

        /// <summary>
        /// Turns the totals into average milliseconds per frame and keeps the n largest. Example:
        /// 500 ms charged to a phase over 100 frames gives 5.0; frames below 1 count as 1.
        /// </summary>
        public static List<KeyValuePair<string, double>> Top(int frames, int n)
        {
            List<KeyValuePair<string, double>> list = new List<KeyValuePair<string, double>>();
            double f = 1000.0 / Stopwatch.Frequency / Math.Max(1, frames);
            foreach (KeyValuePair<string, long> kv in s_ticks)
                list.Add(new KeyValuePair<string, double>(kv.Key, kv.Value * f));
            foreach (KeyValuePair<string, Stopwatch> kv in ListTimes)
                list.Add(new KeyValuePair<string, double>("list." + kv.Key, kv.Value.Elapsed.TotalMilliseconds / Math.Max(1, frames)));
            ScriptProbe.AddTo(list, frames);
            list.Sort(delegate (KeyValuePair<string, double> a, KeyValuePair<string, double> b)
            { return b.Value.CompareTo(a.Value); });
            if (list.Count > n) list.RemoveRange(n, list.Count - n);
            return list;
        }

        /// <summary>
        /// Creates the stopwatch for a scope on first use, so each scope's time adds up across
        /// calls until Reset.
        /// </summary>
        private static Stopwatch Sw(string scope)
        {
            Stopwatch s;
            if (!ListTimes.TryGetValue(scope, out s)) { s = new Stopwatch(); ListTimes[scope] = s; }
            return s;
        }
        /// <summary>
        /// Harmony fills profileScope by parameter name, so these patches rely on each patched
        /// method having a parameter of that name.
        /// </summary>
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static void FPre(string profileScope) { Sw(profileScope).Start(); }
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomFixedUpdate")]
        [HarmonyPostfix]
        private static void FPost(string profileScope) { Sw(profileScope).Stop(); }
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
        [HarmonyPrefix]
        private static void UPre(string profileScope) { Sw(profileScope).Start(); }
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
        [HarmonyPostfix]
        private static void UPost(string profileScope) { Sw(profileScope).Stop(); }

        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomLateUpdate")]
        [HarmonyPrefix]
        private static void LPre(string profileScope) { Sw(profileScope).Start(); }
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomLateUpdate")]
        [HarmonyPostfix]
        private static void LPost(string profileScope) { Sw(profileScope).Stop(); }
        [HarmonyPatch(typeof(MonoUpdatersExtra), "UpdateAI")]
        [HarmonyPrefix]
        private static void APre(string profileScope) { Sw(profileScope).Start(); }
        [HarmonyPatch(typeof(MonoUpdatersExtra), "UpdateAI")]
        [HarmonyPostfix]
        private static void APost(string profileScope) { Sw(profileScope).Stop(); }
    }
}
