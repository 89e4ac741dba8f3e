/*
 * Drops embers from a networked ember prefab over a disc around a center for the first 40 seconds
 * of a timed run, with the weather forced clear. Every 10 seconds it logs how many embers fell,
 * how many fires burn and how many building pieces remain. The run ends when its time is up or
 * CrowdPlay.TestGen changes, and then it lifts the forced weather, unless a newer fire run forced
 * it again.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace MelteVan
{
    // Brandversuch: Glut ueber der Siedlung abwerfen und zaehlen, was stehen bleibt.
    internal static class CrowdFire
    {
        public static int Dropped, Fails;
        public static string Info = "";

        /// <summary>
        /// Caches the chosen prefab. A failed search leaves this null, so the scan repeats on the
        /// next call.
        /// </summary>
        static GameObject s_cinder;
        /// <summary>
        /// Generation of the fire run that forced the weather last; only that run lifts it.
        /// </summary>
        static int s_clearGen;

        static GameObject FindCinder()
        {
            var s = ZNetScene.instance;
            if (s == null) return null;
            if (s_cinder != null) return s_cinder;

            // Der Glutpunkt: eine vernetzte Vorlage mit Cinder und Hausfeuer,
            // bei mehreren die mit dem kuerzesten Namen.
            GameObject best = null;
            // Among prefabs with Cinder, ZNetView and a house fire prefab, the shortest name wins.
            // On a tie, the first one found is kept.
            foreach (var g in s.m_prefabs)
            {
                if (g == null) continue;
                var c = g.GetComponent<Cinder>();
                if (c == null || g.GetComponent<ZNetView>() == null || c.m_houseFirePrefab == null) continue;
                if (best == null || g.name.Length < best.name.Length) best = g;
            }

            s_cinder = best;
            return best;
        }

        public static IEnumerator Run(Vector3 center, float perSec, float radius, float seconds)
        {
            Dropped = Fails = 0;
            var cinder = FindCinder();

            Info = "Glut " + (cinder != null ? cinder.name : "-") +
                   (cinder != null ? ", Hausfeuer " + cinder.GetComponent<Cinder>().m_houseFirePrefab.name : "");
            CrowdPlugin.Log.LogInfo("Feuer: " + Info);
            // Without an ember prefab the run stops here, before the weather is forced.
            if (cinder == null) yield break;

            // Klar, sonst regnet der Versuch das Feuer aus und beweist das Gegenteil
            try { EnvMan.instance.SetForceEnvironment("Clear"); } catch { }

            // Capturing the generation lets a newly started test end this loop on its next frame.
            int gen = CrowdPlay.TestGen;
            s_clearGen = gen;
            float t0 = Time.unscaledTime, acc = 0, nextInfo = t0 + 10f;
            var rng = new System.Random(77);

            int startPieces = CrowdBase.AliveCount();

            while (Time.unscaledTime - t0 < seconds && gen == CrowdPlay.TestGen)
            {
                // Nur in den ersten 40 Sekunden abwerfen
                if (Time.unscaledTime - t0 < 40f)
                {
                    // The accumulator turns the rate into whole drops and carries the fraction. At
                    // perSec = 5 and 60 frames per second it gains about 0.083 a frame, so one
                    // ember falls every 12 frames, while a slow frame can release several at once.
                    acc += Time.unscaledDeltaTime * perSec;
                    while (acc >= 1f)
                    {
                        acc -= 1f;
                        try
                        {
                            // Taking the square root of the random number spreads points evenly
                            // over the disc area instead of bunching them at the center.
                            float a = (float)(rng.NextDouble() * Math.PI * 2), d = radius * Mathf.Sqrt((float)rng.NextDouble());
                            var p = center + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                            p.y = WorldGenerator.instance.GetHeight(p.x, p.z) + 14f;

                            var go = UnityEngine.Object.Instantiate(cinder, p, Quaternion.identity);
                            var c = go.GetComponent<Cinder>();
                            if (c != null) c.Setup(new Vector3((float)rng.NextDouble() - 0.5f, -6, (float)rng.NextDouble() - 0.5f), 4);
                            Dropped++;
                        }
                        catch (Exception e)
                        {
                            // Fails counts every failure, but only the first three are logged
                            // because the post-increment compares the old value.
                            if (Fails++ < 3) CrowdPlugin.Log.LogWarning("Feuer: " + e.Message);
                        }
                    }
                }

                if (Time.unscaledTime >= nextInfo)
                {
                    // Adding to the previous mark keeps reports on a fixed 10 s schedule measured
                    // from the start.
                    nextInfo += 10f;
                    CrowdPlugin.Log.LogInfo("Feuer: " + Stats(startPieces));
                }

                yield return null;
            }

            CrowdPlugin.Log.LogInfo("Feuer Ende: " + Stats(startPieces));
            if (s_clearGen == gen) try { EnvMan.instance.SetForceEnvironment(""); } catch { }
        }

        public static string Stats(int startPieces)
        {
            int fires = 0;
            foreach (var f in Fire.s_fires)
            {
                if (f == null) continue;
                fires++;
            }
            int alive = CrowdBase.AliveCount();
            return string.Format(CultureInfo.InvariantCulture,
                "Glut abgeworfen {0}, Feuer gerade {1}, Bauteile {2} von {3}",
                Dropped, fires, alive, startPieces);
        }
    }
}
