/*
 * Answers ground-height queries for any (x, z) without physics raycasts. Refresh, at most twice a
 * second, reads the game's static heightmap list by reflection and swaps in a new dictionary of
 * near tiles keyed by 64 m grid cell. Height looks up a point's cell there and interpolates
 * bilinearly. When no tile covers the point, it falls back to Formula, which blends
 * world-generator biome heights. Err and ErrText collect and report the gap between network
 * heights and these ground values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    // Bodenhöhen des Clients, ohne Physik: gelesen aus den Höhenlisten der
    // geladenen Heightmaps, sonst aus den Biomhöhen des WorldGenerator.
    public static class CrowdGround
    {
        /// <summary>
        /// On unless the -crowd_ground argument is "0".
        /// </summary>
        public static bool Enabled = CrowdBench.Arg("-crowd_ground", "1") != "0";

        /// <summary>
        /// A heightmap's sample list with its world centre, sample spacing, half width in samples
        /// and samples per side.
        /// </summary>
        private class Tile
        {
            public List<float> H;
            public float Ox, Oy, Oz, Scale, Half;
            public int Num;
        }

        private static readonly AccessTools.FieldRef<Heightmap, List<float>> s_heights =
            AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");

        // statisch, kein Zugriff auf eine Instanz: ab hier ist es Reflection
        private static readonly FieldInfo s_all = AccessTools.Field(typeof(Heightmap), "s_heightmaps");

        /// <summary>
        /// Refresh replaces this whole and never edits it in place, so a reader that copied the
        /// reference sees one consistent map.
        /// </summary>
        private static volatile Dictionary<long, Tile> s_snap;
        private static volatile Tile[] s_far = new Tile[0];
        private static float s_builtAt = -99f;

        public static int FarTiles, FarHits;

        public static int Tiles, Clamped, Hits, Misses;

        /// <summary>
        /// Four corner biomes per 64 m cell for Formula, guarded by locking on itself.
        /// </summary>
        private static readonly Dictionary<long, Heightmap.Biome[]> s_corner = new Dictionary<long, Heightmap.Biome[]>();
        public static double ErrSum;
        public static int ErrN;
        public static float ErrMax = float.MinValue;
        public static float ErrMin = float.MaxValue;

        public static void Err(float e)
        {
            ErrSum += e;
            ErrN++;
            if (e > ErrMax) ErrMax = e;
            if (e < ErrMin) ErrMin = e;
        }

        /// <summary>
        /// Formats mean, minimum and maximum with invariant culture, then resets all counters, so
        /// each call covers only values since the previous one.
        /// </summary>
        public static string ErrText()
        {
            string s = ErrN > 0
                ? "Netz-Hoehe minus Boden: Ø " + (ErrSum / ErrN).ToString("0.00",
                      System.Globalization.CultureInfo.InvariantCulture) +
                  " m, min " + ErrMin.ToString("0.0",
                      System.Globalization.CultureInfo.InvariantCulture) +
                  ", max " + ErrMax.ToString("0.0",
                      System.Globalization.CultureInfo.InvariantCulture) +
                  " (" + ErrN + ")"
                : "keine Daten";
            ErrSum = 0; ErrN = 0; ErrMax = float.MinValue; ErrMin = float.MaxValue;
            return s;
        }

        public static void Refresh(float now)
        {
            // Rebuilds at most every half second of the caller's clock; the initial -99 makes the
            // first call always build.
            if (now - s_builtAt < 0.5f) return;
            s_builtAt = now;
            try
            {
                List<Heightmap> all = s_all != null
                    ? s_all.GetValue(null) as List<Heightmap> : null;
                if (all == null) return;

                var map = new Dictionary<long, Tile>(all.Count);
                var far = new List<Tile>();
                foreach (Heightmap h in all)
                {
                    if (h == null) continue;
                    List<float> hs = s_heights(h);
                    int num = h.m_width + 1;
                    // Lists that are missing or not (width+1)² long are skipped, which also keeps
                    // Height's index math inside the list.
                    if (hs == null || hs.Count != num * num) continue;
                    Vector3 c = h.transform.position;
                    var tile = new Tile
                    {
                        H = hs,
                        Ox = c.x, Oy = c.y, Oz = c.z,
                        Scale = h.m_scale,
                        Half = h.m_width / 2,
                        Num = num,
                    };
                    // Fernfelder (LOD) getrennt halten, in die Karte nur die Nahfelder.
                    if (h.IsDistantLod)
                    {
                        far.Add(tile);
                        continue;
                    }
                    // Cell of the tile centre: a centre at x = 128 gives floor(160 / 64) = 2, the
                    // same cell Height computes for points within 32 m of it. Two tiles in one
                    // cell leave the later one.
                    int gx = Mathf.FloorToInt((c.x + 32f) / 64f);
                    int gz = Mathf.FloorToInt((c.z + 32f) / 64f);
                    map[Key(gx, gz)] = tile;
                }
                // The finished maps are published only after the loop, so readers never see a
                // half-built dictionary.
                s_snap = map;
                s_far = far.ToArray();
                Tiles = map.Count;
                FarTiles = far.Count;
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Boden: " + e.Message);
            }
        }

        /// <summary>
        /// High 32 bits hold x and the low 32 bits hold z as unsigned, so a negative z cannot spill
        /// into x: (1, -1) gives 0x1FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        // Smoothstep
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // 3t² − 2t³, flat at both ends; t = 0.25 gives 0.15625, t = 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        // Höhe am Punkt (x,z) ohne Heightmap: Biome an den vier Ecken des
        // 64-m-Felds zwischenspeichern, bei gleichem Biom dessen Höhe, sonst
        // die Biomhöhen über die Ecken gemischt.
        public static bool Formula(float x, float z, out float h)
        {
            h = 0f;
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return false;
            try
            {
                int gx = Mathf.FloorToInt((x + 32f) / 64f);
                int gz = Mathf.FloorToInt((z + 32f) / 64f);
                // Lower-left corner of the cell: x = 100 gives gx = 2 and cx = 96.
                float cx = gx * 64f - 32f, cz = gz * 64f - 32f;

                Heightmap.Biome[] cs;
                long ck = Key(gx, gz);
                lock (s_corner)
                {
                    if (!s_corner.TryGetValue(ck, out cs))
                    {
                        cs = new Heightmap.Biome[] {
                            wg.GetBiome(cx, cz, 0.02f, false),
                            wg.GetBiome(cx + 64f, cz, 0.02f, false),
                            wg.GetBiome(cx, cz + 64f, 0.02f, false),
                            wg.GetBiome(cx + 64f, cz + 64f, 0.02f, false) };
                        // The whole cache is dropped once it passes 20000 cells, which bounds its
                        // size.
                        if (s_corner.Count > 20000) s_corner.Clear();
                        s_corner[ck] = cs;
                    }
                }
                if (cs[1] == cs[0] && cs[2] == cs[0] && cs[3] == cs[0])
                {
                    h = wg.GetBiomeHeight(cs[0], x, z, out var _, false, true);
                    return true;
                }
                // Every biome height is taken at the point itself, and only the weights come from
                // the corners. For x = 100, tx = Smooth(4 / 64) ≈ 0.011, so corners 0 and 2
                // dominate along x.
                float tx = Smooth((x - cx) / 64f), tz = Smooth((z - cz) / 64f);
                float h0 = wg.GetBiomeHeight(cs[0], x, z, out var _, false, true);
                float h1 = wg.GetBiomeHeight(cs[1], x, z, out var _, false, true);
                float h2 = wg.GetBiomeHeight(cs[2], x, z, out var _, false, true);
                float h3 = wg.GetBiomeHeight(cs[3], x, z, out var _, false, true);
                // Corner order is 0 (cx, cz), 1 (cx+64, cz), 2 (cx, cz+64), 3 (cx+64, cz+64).
                // Blending runs along x on both z edges, then along z.
                h = Mathf.Lerp(Mathf.Lerp(h0, h1, tx), Mathf.Lerp(h2, h3, tx), tz);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool Height(float x, float z, out float h)
        {
            return Height(x, z, out h, out _);
        }

        // Bilinear aus dem Nahfeld; ohne Nahfeld die Formel (coarse).
        public static bool Height(float x, float z, out float h, out bool coarse)
        {
            h = 0f;
            coarse = false;
            Dictionary<long, Tile> snap = s_snap;
            // False until the first successful Refresh.
            if (snap == null) return false;
            try
            {
                int gx = Mathf.FloorToInt((x + 32f) / 64f), gz = Mathf.FloorToInt((z + 32f) / 64f);
                Tile t;
                if (snap.TryGetValue(Key(gx, gz), out t))
                {
                    // Sample coordinates within the tile, with the centre mapped to Half. With
                    // width 64 (n = 65, Half = 32) and scale 1, a point 3.5 m east of centre gives
                    // fx = 35.5, ix = 35, tx = 0.5.
                    float fx = (x - t.Ox) / t.Scale + t.Half;
                    float fz = (z - t.Oz) / t.Scale + t.Half;
                    int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
                    int n = t.Num;
                    if (ix < 0) ix = 0; if (iz < 0) iz = 0;
                    // Clamping to n − 2 keeps ix + 1 and iz + 1 inside the row-major list, so a
                    // point past the edge takes the edge values.
                    if (ix > n - 2) ix = n - 2; if (iz > n - 2) iz = n - 2;
                    float tx = Mathf.Clamp01(fx - ix), tz = Mathf.Clamp01(fz - iz);
                    List<float> hs = t.H;
                    float h00 = hs[iz * n + ix], h10 = hs[iz * n + ix + 1];
                    float h01 = hs[(iz + 1) * n + ix], h11 = hs[(iz + 1) * n + ix + 1];
                    float a = h00 + (h10 - h00) * tx;
                    float b = h01 + (h11 - h01) * tx;
                    // Samples are relative to the tile's own height, so its y is added back.
                    h = a + (b - a) * tz + t.Oy;
                    Hits++;
                    return true;
                }
                // Set before Formula runs, so it stays true even when the formula also fails.
                coarse = true;
                if (Formula(x, z, out h))
                {
                    FarHits++;
                    return true;
                }
                Misses++;
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
