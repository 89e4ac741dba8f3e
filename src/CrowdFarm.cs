/*
 * Builds a test farm around a center point as a coroutine. It first lays out a square field of
 * crop saplings with a round clearing in the middle, then places herds of animals on a spiral
 * around it and tames those that can be tamed. Every created object goes into Spawned, which Alive
 * later walks to count what still exists. A stopwatch budget splits the work across frames, and
 * Info holds first the template counts and then the final tally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace MelteVan
{
    internal static class CrowdFarm
    {
        /// <summary>
        /// Build only appends to this list. Destroyed objects stay in it and compare equal to null
        /// under Unity's equality, which is how Alive skips them.
        /// </summary>
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        public static string Info = "";

        static GameObject First(ZNetScene s, params string[] names)
        {
            foreach (var n in names)
            {
                var g = s.GetPrefab(n);
                if (g != null) return g;
            }
            return null;
        }

        /// <summary>
        /// Without a world generator the point keeps its own y, which is the center's height
        /// because offsets add no y.
        /// </summary>
        static float Ground(Vector3 p)
        {
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
        }

        public static IEnumerator Build(Vector3 center, int animals, int crops, float msPerFrame, Action<string> status)
        {
            var s = ZNetScene.instance;
            if (s == null) yield break;

            var beasts = new List<GameObject>();
            foreach (var n in new[] { "Boar", "Hen", "Wolf", "Lox" })
            {
                var g = s.GetPrefab(n);
                if (g != null) beasts.Add(g);
            }

            var plants = new List<GameObject>();
            foreach (var n in new[] { "sapling_barley", "sapling_carrot", "sapling_turnip", "sapling_onion", "sapling_flax" })
            {
                var g = s.GetPrefab(n);
                if (g != null) plants.Add(g);
            }

            Info = "Tiere-Vorlagen " + beasts.Count + ", Pflanzen-Vorlagen " + plants.Count;
            CrowdPlugin.Log.LogInfo("Farm: " + Info);

            int madeA = 0, madeC = 0, tamed = 0;
            var sw = Stopwatch.StartNew();

            // Erst die Pflanzen: ein Rechteck wachsenden Getreides
            if (plants.Count > 0)
            {
                // The grid holds the requested count plus 440 cells for the 12 m clearing, which
                // takes about 410 cells (pi * 12^2 / 1.05^2) and a few more on its rim. For crops =
                // 1000, side = ceil(sqrt(1440)) = 38, giving 1444 cells; 421 of them fall inside
                // the clearing, so the loop stops at 1000. Small counts get all their plants too:
                // crops = 100 gives side 24 and 155 cells outside the clearing.
                var side = Mathf.CeilToInt(Mathf.Sqrt(crops + 440f));
                for (int ix = 0; ix < side && madeC < crops; ix++)
                for (int iz = 0; iz < side && madeC < crops; iz++)
                {
                    var p = center + new Vector3((ix - side / 2f) * 1.05f, 0, (iz - side / 2f) * 1.05f);
                    if (new Vector2(p.x - center.x, p.z - center.z).magnitude < 12f) continue;
                    p.y = Ground(p);
                    try
                    {
                        // Je sechs Reihen eine andere Sorte
                        var g = plants[(ix / 6 + iz / 6) % plants.Count];
                        // The kind index uses integer division, so kinds change in 6-by-6 blocks
                        // along diagonals. With all five saplings present, ix = 7 and iz = 13 give
                        // (1 + 2) % 5 = 3. The yaw also varies with the cell.
                        Spawned.Add(UnityEngine.Object.Instantiate(g, p, Quaternion.Euler(0, (ix * 37 + iz * 11) % 360, 0)));
                        madeC++;
                    }
                    catch (Exception e) { if (madeC == 0) CrowdPlugin.Log.LogWarning("Farm: Pflanze: " + e.Message); }

                    // When the frame budget is used up, the coroutine reports progress, yields one
                    // frame and restarts the stopwatch.
                    if (sw.Elapsed.TotalMilliseconds > msPerFrame)
                    {
                        status?.Invoke("Farm: " + madeC + " Pflanzen ...");
                        yield return null;
                        sw.Reset();
                        sw.Start();
                    }
                }
            }

            // Dann die Tiere: Herden von sechs, auf einer Spirale um den Hof
            if (beasts.Count > 0)
            {
                // There is one herd per six animals, rounded up, with at least one herd. Animals =
                // 20 gives 4 herds, the last cut off at 2 by the inner condition, and animals = 3
                // gives one herd that is cut off at 3.
                var herds = Mathf.Max(1, (animals + 5) / 6);
                for (int h = 0; h < herds && madeA < animals; h++)
                {
                    float ang = h * 2.3999631f;
                    // Each herd turns by a fixed angle and moves outward with the square root of
                    // its index, covering 15 to 55 m. With 3 herds, the first sits at 15 + 40 *
                    // sqrt(0.5 / 3) ≈ 31 m.
                    float rad = 15f + 40f * Mathf.Sqrt((h + 0.5f) / herds);
                    var c = center + new Vector3(Mathf.Cos(ang) * rad, 0, Mathf.Sin(ang) * rad);
                    var proto = beasts[h % beasts.Count];
                    for (int k = 0; k < 6 && madeA < animals; k++)
                    {
                        // Six animals of the herd's single kind form a 3-by-2 block 1.5 m apart,
                        // raised 0.3 m above the ground.
                        var p = c + new Vector3((k % 3 - 1) * 1.5f, 0, (k / 3 - 0.5f) * 1.5f);
                        p.y = Ground(p) + 0.3f;
                        GameObject go = null;
                        try
                        {
                            go = UnityEngine.Object.Instantiate(proto, p, Quaternion.Euler(0, k * 60, 0));
                            Spawned.Add(go);
                            madeA++;
                        }
                        catch (Exception e) { if (madeA == 0) CrowdPlugin.Log.LogWarning("Farm: Tier: " + e.Message); }

                        // Die Hennen liefern sonst nichts
                        if (go != null)
                            try
                            {
                                var ch = go.GetComponent<Character>();
                                // Only animals with both Character and Tameable are tamed. Errors
                                // here are ignored so one animal cannot stop the build.
                                if (ch != null && go.GetComponent<Tameable>() != null)
                                {
                                    ch.SetTamed(true);
                                    tamed++;
                                }
                            }
                            catch { }
                    }

                    // The budget is checked once per herd, so a frame can run over by up to six
                    // instantiations.
                    if (sw.Elapsed.TotalMilliseconds > msPerFrame)
                    {
                        status?.Invoke("Farm: " + madeC + " Pflanzen, " + madeA + " Tiere ...");
                        yield return null;
                        sw.Reset();
                        sw.Start();
                    }
                }
            }

            Info = madeC + " Pflanzen, " + madeA + " Tiere (" + tamed + " gezaehmt)";
            CrowdPlugin.Log.LogInfo("Farm: gebaut, " + Info);
        }

        // Wie viele Farmobjekte noch stehen, und wie viele davon Tiere sind
        public static int Alive(out int animals)
        {
            int n = 0;
            animals = 0;
            foreach (var g in Spawned)
                if (g != null)
                {
                    n++;
                    if (g.GetComponent<Character>() != null) animals++;
                }
            return n;
        }
    }
}
