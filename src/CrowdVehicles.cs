/*
 * Places carts, rams and catapults on a spiral around a center. Then, for a timed run, it keeps
 * giving the movable ones random shoves and logs every 20 seconds how many still exist and how
 * often they were pushed. Each kind is the shortest-named networked prefab that passes a component
 * test. The run ends early when CrowdPlay.TestGen changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelteVan
{
    // Fahrzeugversuch: Karren, Rammen und Katapulte aufstellen und anschieben.
    internal static class CrowdVehicles
    {
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        public static string Info = "";

        /// <summary>
        /// Scans every scene prefab with a ZNetView and keeps the shortest-named one that passes
        /// ok. Returns null when there is no scene or no match.
        /// </summary>
        static GameObject Find(Func<GameObject, bool> ok)
        {
            var s = ZNetScene.instance;
            if (s == null) return null;
            GameObject best = null;
            foreach (var g in s.m_prefabs)
            {
                if (g == null || g.GetComponent<ZNetView>() == null) continue;
                if (!ok(g)) continue;
                if (best == null || g.name.Length < best.name.Length) best = g;
            }
            return best;
        }

        public static IEnumerator Run(Vector3 center, int carts, int rams, int catapults, float seconds)
        {
            Spawned.Clear();

            // The cart test rejects any prefab with SiegeMachine, which the ram test requires, so
            // cart and ram can never be the same prefab.
            var cart = Find(g => g.GetComponent<Vagon>() != null && g.GetComponent<SiegeMachine>() == null);
            var ram = Find(g => g.GetComponent<SiegeMachine>() != null);
            var cat = Find(g => g.GetComponent<Catapult>() != null);

            Info = "Karren " + (cart != null ? cart.name : "-") + ", Ramme " +
                   (ram != null ? ram.name : "-") + ", Katapult " + (cat != null ? cat.name : "-");
            CrowdPlugin.Log.LogInfo("Fahrzeuge: " + Info);

            var list = new List<GameObject> { };
            for (int i = 0; i < carts; i++) list.Add(cart);
            for (int i = 0; i < rams; i++) list.Add(ram);
            for (int i = 0; i < catapults; i++) list.Add(cat);

            int n = list.Count, made = 0;
            for (int k = 0; k < n; k++)
            {
                // A kind with no prefab leaves null slots. These are skipped but keep their index,
                // so the spiral is laid out over all n slots.
                if (list[k] == null) continue;
                // With n = 20, slot 0 sits at 12 + 38 * sqrt(0.025) ≈ 18 m and slot 19 at about
                // 49.5 m.
                float ang = k * 2.3999631f, rad = 12f + 38f * Mathf.Sqrt((k + 0.5f) / n);
                var p = center + new Vector3(Mathf.Cos(ang) * rad, 0, Mathf.Sin(ang) * rad);
                p.y = WorldGenerator.instance.GetHeight(p.x, p.z) + 0.6f;

                try
                {
                    Spawned.Add(UnityEngine.Object.Instantiate(list[k], p,
                        Quaternion.Euler(0, (k * 53) % 360, 0)));
                    made++;
                }
                catch (Exception e) { CrowdPlugin.Log.LogWarning("Fahrzeuge: " + e.Message); }

                if (k % 10 == 9) yield return null;
            }

            CrowdPlugin.Log.LogInfo("Fahrzeuge: " + made + " stehen");
            int gen = CrowdPlay.TestGen;
            float t0 = Time.unscaledTime, next = 0, nextInfo = t0 + 20f;
            var rng = new System.Random(5);
            long pushes = 0;

            while (Time.unscaledTime - t0 < seconds && gen == CrowdPlay.TestGen)
            {
                // Anschieben, Katapulte ausgenommen: ein Karren der steht, kostet sonst nichts.
                if (Time.unscaledTime >= next)
                {
                    // Every half second each vehicle has a 35 percent chance of a push. Because
                    // next starts at 0, the first round happens on the first frame.
                    next = Time.unscaledTime + 0.5f;
                    foreach (var g in Spawned)
                        if (g != null && rng.NextDouble() <= 0.35 && g.GetComponent<Catapult>() == null)
                        {
                            var rb = g.GetComponent<Rigidbody>();
                            var zn = g.GetComponent<ZNetView>();
                            // Only vehicles with a Rigidbody whose network object this client owns
                            // are shoved.
                            if (rb == null || zn == null || !zn.IsOwner()) continue;
                            var dir = Quaternion.Euler(0, (float)rng.NextDouble() * 360, 0) * Vector3.forward;
                            rb.WakeUp();
                            // An impulse of mass times 6 changes velocity by 6 m/s whatever the
                            // vehicle weighs.
                            rb.AddForce(dir * rb.mass * 6f, ForceMode.Impulse);
                            pushes++;
                        }
                }

                if (Time.unscaledTime >= nextInfo)
                {
                    nextInfo += 20f;
                    int alive = 0;
                    foreach (var g in Spawned) if (g != null) alive++;
                    CrowdPlugin.Log.LogInfo("Fahrzeuge: " + alive + " da, " + pushes + " mal angeschoben");
                }

                yield return null;
            }
        }
    }
}
