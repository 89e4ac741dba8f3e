/*
 * Plants a ring of trees from real tree templates around a point, then fells them over time with
 * game damage and breaks the resulting logs, keeping tallies in shared static counters. Build must
 * run first: it resets the counters and fills Trees, which Run then walks in index order at a
 * fractional rate. Both are coroutines that yield between frames. Run stops when its time is up or
 * when CrowdPlay.TestGen changes from the value it captured at start. Stats formats the counters
 * for Run's periodic log line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    internal static class CrowdForest
    {
        /// <summary>
        /// Filled by Build and consumed by Run in index order; entries can turn null once a tree
        /// object is destroyed.
        /// </summary>
        public static readonly List<GameObject> Trees = new List<GameObject>();
        public static int Felled;
        public static int LogHits;
        public static int Drops;
        public static int LogsSeen;
        public static string Info = "";

        private static float Ground(Vector3 p)
        {
            // Without a world generator the point keeps its own height, so trees sit at the
            // center's y.
            return WorldGenerator.instance == null ? p.y
                : WorldGenerator.instance.GetHeight(p.x, p.z);
        }

        // Ein Wald aus ECHTEN Baum-Vorlagen der Welt, spiralfoermig um den Spieler.
        public static IEnumerator Build(Vector3 center, int count, float msPerFrame,
            System.Action<string> status)
        {
            ZNetScene z = ZNetScene.instance;
            if (z == null) yield break;
            var kinds = new List<GameObject>();
            foreach (string name in new[]
                { "Beech1", "Birch1", "Oak1", "FirTree", "Pinetree_01", "Birch2" })
            {
                GameObject g = z.GetPrefab(name);
                if (g != null && g.GetComponent<TreeBase>() != null) kinds.Add(g);
            }
            // The reset comes before the template check, so a build with no templates still leaves
            // an empty list and zero counters.
            Trees.Clear(); Felled = 0; LogHits = 0; Drops = 0; LogsSeen = 0;
            if (kinds.Count == 0) { Info = "keine Baum-Vorlagen gefunden";
                CrowdPlugin.Log.LogWarning("Wald: " + Info); yield break; }
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < count; i++)
            {
                // Ringfoermig um den Spieler, nicht auf dem Spieler.
                float a = i * 2.3999631f;
                // The radius grows with the square root of the index, from 14 to nearly 60: with
                // count 100, tree 0 gets about 17.3 and tree 99 about 59.9.
                float r = 14f + 46f * Mathf.Sqrt((i + 0.5f) / count);
                var p = center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                p.y = Ground(p);
                // Templates are cycled by index, and the yaw is (i*47)%360, so tree 8 turns 16
                // degrees. A failure is logged only while the list is still empty.
                try { Trees.Add(Object.Instantiate(kinds[i % kinds.Count], p,
                    Quaternion.Euler(0f, (i * 47) % 360, 0f))); }
                catch (System.Exception e) { if (Trees.Count == 0) CrowdPlugin.Log.LogWarning("Wald: Baum: " + e.Message); }
                // Yields once the frame's work exceeds msPerFrame, then restarts the stopwatch for
                // the next frame.
                if (sw.Elapsed.TotalMilliseconds > msPerFrame)
                {
                    status?.Invoke("Wald: " + Trees.Count + " Baeume ...");
                    yield return null; sw.Reset(); sw.Start();
                }
            }
            Info = Trees.Count + " Baeume (" + kinds.Count + " Arten)";
            CrowdPlugin.Log.LogInfo("Wald: gepflanzt, " + Info);
        }

        /// <summary>
        /// Builds a hit whose chop damage and tool tier are large, aimed one unit above the target,
        /// with a random horizontal direction so each tree falls its own way.
        /// </summary>
        private static HitData Chop(Vector3 at)
        {
            var h = new HitData();
            h.m_damage.m_chop = 1000000f;
            h.m_toolTier = 10;
            h.m_point = at + Vector3.up;
            h.m_dir = Random.onUnitSphere; h.m_dir.y = 0f; h.m_dir.Normalize();
            return h;
        }

        // Faellt die Baeume per VANILLA-Schaden - mit eigener Fallrichtung je Baum.
        public static IEnumerator Run(Vector3 center, float treesPerSec, float logDelay, float seconds)
        {
            float t0 = Time.unscaledTime, acc = 0f;
            int idx = 0;
            var born = new Dictionary<int, float>();
            float nextLogs = 0f;
            // Starting a new test changes TestGen, which ends this loop early.
            int gen = CrowdPlay.TestGen;
            float nextInfo = t0 + 20f;
            while (Time.unscaledTime - t0 < seconds && gen == CrowdPlay.TestGen)
            {
                if (Time.unscaledTime >= nextInfo)
                {
                    nextInfo += 20f;
                    CrowdPlugin.Log.LogInfo("Wald: " + Stats());
                }
                // Fractional rates carry over: at 3 trees per second and a 0.5 s frame, acc
                // reaches 1.5, one tree falls and 0.5 remains.
                acc += Time.unscaledDeltaTime * treesPerSec;
                // Baeume faellen
                while (acc >= 1f && idx < Trees.Count)
                {
                    acc--;
                    GameObject tree = Trees[idx++];
                    // A missing tree still uses up one unit of acc.
                    if (tree == null) continue;
                    try
                    {
                        var tb = tree.GetComponent<TreeBase>();
                        if (tb == null) continue;
                        tb.Damage(Chop(tree.transform.position));
                        Felled++;
                    }
                    catch (System.Exception e) { if (Felled == 0) CrowdPlugin.Log.LogWarning("Wald: Faellen: " + e.Message); }
                }

                // Staemme zerschlagen - nur die, deren Besitzer diese Instanz ist
                if (Time.unscaledTime >= nextLogs)
                {
                    // Logs and drops are scanned at most every half second.
                    nextLogs = Time.unscaledTime + 0.5f;
                    int hitsNow = 0;
                    TreeLog[] logs = null;
                    try { logs = Object.FindObjectsOfType<TreeLog>(); } catch { }
                    if (logs != null)
                    {
                        LogsSeen = logs.Length;
                        foreach (TreeLog t in logs)
                        {
                            if (t == null) continue;
                            var at = t.transform.position;
                            // Only logs within 120 units of the center count.
                            if ((at - center).sqrMagnitude > 120f * 120f) continue;
                            int id = t.GetInstanceID();
                            // A log is only recorded on first sight; it is hit once logDelay has
                            // passed since then, with at most 12 hits per scan.
                            if (!born.TryGetValue(id, out float b)) { born[id] = Time.unscaledTime; continue; }
                            if (Time.unscaledTime - b < logDelay) continue;
                            if (hitsNow >= 12) continue;
                            var netv = t.GetComponent<ZNetView>();
                            // Only logs whose network view is valid and owned by this instance are
                            // damaged.
                            if (netv == null || !netv.IsValid() || !netv.IsOwner()) continue;
                            try { t.Damage(Chop(at)); hitsNow++; LogHits++; }
                            catch { }
                        }
                    }
                    // Was liegt herum?
                    try
                    {
                        // Drops is recounted from zero on each scan, counting drops within 120
                        // units.
                        var drops = AllDrops();
                        Drops = 0;
                        foreach (ItemDrop d in drops)
                            if (d != null && (d.transform.position - center).sqrMagnitude < 120f * 120f) Drops++;
                    }
                    catch { }
                }
                yield return null;
            }
            // A final summary is logged whether time ran out or the test generation changed.
            CrowdPlugin.Log.LogInfo("Wald: gefaellt " + Felled + ", Stamm-Hiebe " + LogHits
                + ", Staemme gerade " + LogsSeen + ", Holz/Beute am Boden " + Drops);
        }

        // ItemDrop registriert jedes Holz/Beute-Stueck in s_instances.
        private static readonly System.Reflection.FieldInfo s_dropField =
            typeof(ItemDrop).GetField("s_instances",
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic);
        private static List<ItemDrop> AllDrops()
        {
            // Reads the static field by reflection and gives an empty list if the field is absent
            // or not a List<ItemDrop>.
            var l = s_dropField != null ? s_dropField.GetValue(null) as List<ItemDrop> : null;
            return l ?? new List<ItemDrop>();
        }

        /// <summary>
        /// Trees.Count is the planted total, so the line reads felled against planted.
        /// </summary>
        public static string Stats()
        {
            return "gefaellt " + Felled + "/" + Trees.Count
                + ", Stamm-Hiebe " + LogHits + ", Staemme " + LogsSeen + ", Holz am Boden " + Drops;
        }
    }
}
