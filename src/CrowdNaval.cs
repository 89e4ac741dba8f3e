/*
 * Launches a fleet of ship prefabs on a spiral around a center under a forced thunderstorm. For a
 * timed run it then shoves random ships every half second and removes one ship per interval. Every
 * 20 seconds it logs how many ships float, how many were broken and how often they were pushed.
 * The run stops when its time is up or CrowdPlay.TestGen changes, and then it lifts the forced
 * weather.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelteVan
{
    // Seeversuch: Schiffe im Gewitter anschieben und einzeln zerbrechen lassen.
    internal static class CrowdNaval
    {
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        public static string Info = "";

        public static IEnumerator Run(Vector3 center, int ships, float breakEvery, float seconds)
        {
            Spawned.Clear();
            var s = ZNetScene.instance;

            // Langschiffe und Floss, soweit die Vorlagen ein Ship tragen
            var kinds = new List<GameObject>();
            // A kind is kept only when its prefab exists and has a Ship component. When none
            // qualify, the run ends before the storm is forced.
            foreach (var n in new[] { "Karve", "VikingShip" })
            {
                var g = s != null ? s.GetPrefab(n) : null;
                if (g != null && g.GetComponent<Ship>() != null) kinds.Add(g);
            }
            var raft = s != null ? s.GetPrefab("Raft") : null;
            if (raft != null && raft.GetComponent<Ship>() != null) kinds.Add(raft);

            Info = "Schiffe: " + string.Join(", ", kinds.ConvertAll(g => g.name).ToArray());
            CrowdPlugin.Log.LogInfo("Seeschlacht: " + Info);

            if (kinds.Count == 0) yield break;

            // Gewitter fuer Wind und Wellen
            try { EnvMan.instance.SetForceEnvironment("ThunderStorm"); } catch { }

            int made = 0;
            for (int k = 0; k < ships; k++)
            {
                float ang = k * 2.3999631f, rad = 14f + 40f * Mathf.Sqrt((k + 0.5f) / ships);
                var p = center + new Vector3(Mathf.Cos(ang) * rad, 0, Mathf.Sin(ang) * rad);
                // Without a ZoneSystem the water level falls back to 30. Ships start 1 m above the
                // higher of terrain and water, so over sea they start just above the water and
                // over land just above the ground.
                float wl = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                p.y = Mathf.Max(WorldGenerator.instance.GetHeight(p.x, p.z), wl) + 1f;

                try
                {
                    // Kinds are cycled by index, so with all three kinds present, ships 2, 5, 8
                    // and so on are rafts.
                    var go = UnityEngine.Object.Instantiate(kinds[k % kinds.Count], p,
                        Quaternion.Euler(0, (k * 47) % 360, 0));
                    Spawned.Add(go);
                    made++;
                }
                catch (Exception e) { CrowdPlugin.Log.LogWarning("Seeschlacht: " + e.Message); }

                if (k % 5 == 4) yield return null;
            }

            CrowdPlugin.Log.LogInfo("Seeschlacht: " + made + " Schiffe liegen");
            int gen = CrowdPlay.TestGen, broken = 0;
            long pushes = 0;
            float t0 = Time.unscaledTime, next = 0, nextBreak = t0 + 10f, nextInfo = t0 + 20f;
            var rng = new System.Random(9);

            while (Time.unscaledTime - t0 < seconds && gen == CrowdPlay.TestGen)
            {
                float now = Time.unscaledTime;

                // Anschieben im 0,5-s-Raster
                if (now >= next)
                {
                    next = now + 0.5f;
                    foreach (var g in Spawned)
                        if (g != null && rng.NextDouble() <= 0.3)
                        {
                            var rb = g.GetComponent<Rigidbody>();
                            var zn = g.GetComponent<ZNetView>();
                            if (rb == null || zn == null || !zn.IsOwner()) continue;
                            var dir = Quaternion.Euler(0, (float)rng.NextDouble() * 360, 0) * Vector3.forward;
                            rb.WakeUp();
                            // An impulse of mass times 3 changes each pushed ship's velocity by 3
                            // m/s regardless of its size.
                            rb.AddForce(dir * rb.mass * 3f, ForceMode.Impulse);
                            pushes++;
                        }
                }

                // Zerbrechen: ein zufaelliges Schiff je Intervall
                if (now >= nextBreak)
                {
                    // The first break comes 10 s after the start, and each later one comes
                    // breakEvery seconds after the previous check.
                    nextBreak = now + breakEvery;
                    // Up to ten random picks look for a ship that still exists and has WearNTear,
                    // and the first such ship is removed. The loop ends after that attempt even if
                    // Remove throws, so at most one ship breaks per interval.
                    for (int tries = 0; tries < 10 && Spawned.Count > 0; tries++)
                    {
                        var g = Spawned[rng.Next(Spawned.Count)];
                        if (g == null) continue;
                        var wnt = g.GetComponent<WearNTear>();
                        if (wnt == null) continue;
                        try { wnt.Remove(false); broken++; }
                        catch (Exception e) { CrowdPlugin.Log.LogWarning("Seeschlacht: " + e.Message); }
                        break;
                    }
                }

                if (now >= nextInfo)
                {
                    nextInfo += 20f;
                    int alive = 0;
                    foreach (var g in Spawned) if (g != null) alive++;
                    CrowdPlugin.Log.LogInfo("Seeschlacht: " + alive + " Schiffe schwimmen, " +
                        broken + " zerbrochen, " + pushes + " mal angeschoben");
                }

                yield return null;
            }

            try { EnvMan.instance.SetForceEnvironment(""); } catch { }
        }
    }
}
