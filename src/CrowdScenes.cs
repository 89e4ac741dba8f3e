/*
 * Picks stage spots by sampling generated terrain height and biome on coarse grids around a start
 * point, scoring each candidate and keeping either the best score or the nearest match. The
 * candidates are rated by line of sight up a slope, by flatness, or by a ring that lies fully
 * under water. The clearing methods walk every zone that overlaps an area and filter that zone's
 * network objects by shape, by prefab components (cached per prefab hash) or by creator and UID.
 * Each match is removed through its loaded instance after claiming ownership, or directly as a
 * network object when no instance is loaded. CrowdSiege.Run is a coroutine that spawns rams,
 * catapults and carts in rings, then each frame refuels and pushes the rams and fires catapult
 * projectiles on ballistic arcs until its time runs out or CrowdPlay.TestGen changes. Searches
 * return false without WorldGenerator.instance, and clearing returns 0 without the ZDOMan and
 * ZNetScene instances.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    /// <summary>
    /// Szenen-Werkzeug: Gelaendesuche (Hang, Ebene, Wasser) sowie Raeumen und
    /// Zuruecksetzen von Flaechen.
    /// </summary>
    public static class CrowdScenes
    {
        /// <summary>
        /// Gates the summary logs of ClearRect and ClearBotJunk, and the per-name tally of skipped
        /// objects in ClearRect.
        /// </summary>
        public static bool Debug = true;
        public static int LastCleared;
        /// <summary>
        /// Caches Clearable's answer per prefab hash, so the component checks on a prefab run once
        /// per hash, false answers included.
        /// </summary>
        private static readonly Dictionary<int, bool> s_clearable = new Dictionary<int, bool>();
        /// <summary>
        /// Shared buffer that every clearing method empties and refills with one zone's objects at
        /// a time.
        /// </summary>
        private static readonly List<ZDO> s_tmp = new List<ZDO>();
        /// <summary>
        /// Prefab hash of the wall that clearing treats specially. ClearRect removes it when
        /// another player built it, and ClearBotJunk removes it whenever a bot UID holds it.
        /// </summary>
        private static readonly int s_botWall = global::StringExtensionMethods.GetStableHashCode("woodwall");
        /// <summary>
        /// Height threshold: a sample below it counts as water in HillScore and FlatScore
        /// penalties.
        /// </summary>
        private const float Water = 31.5f;

        /// <summary>
        /// Single height source for all terrain searches; the siege code reads the same generator
        /// directly.
        /// </summary>
        private static float H(float x, float z)
        {
            return WorldGenerator.instance.GetHeight(x, z);
        }

        // ---- Gelaendesuche: Hanglage (Belagerung) ----
        private static float HillScore(Vector3 at, float yaw)
        {
            // f is the horizontal facing for yaw and r its right-hand perpendicular. For yaw 0, f
            // = (0,0,1) and r = (1,0,0); for yaw 90, f = (1,0,0) and r = (0,0,-1).
            Vector3 f = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 r = new Vector3(f.z, 0f, -f.x);
            float hc = H(at.x, at.z);
            // Centres lower than 33 are rejected with -999, far below any score a real candidate
            // reaches.
            if (hc < 33f)
            {
                return -999f;
            }
            // The line-of-sight origin sits 1.8 above the centre's ground.
            float eye = hc + 1.8f;
            int clear = 0, all = 0;
            // Sight test over 21 target points from 30 to 230 along f, 10 apart. Each target is 1
            // above its ground and is visible when no 10 m sample before it reaches within 0.3 of
            // the straight line. Example: eye 51.8, need 61 at rr 100; the sample at 50 has line
            // height 56.4, so ground above 56.1 blocks it.
            for (float rr = 30f; rr <= 230f; rr += 10f)
            {
                Vector3 target = at + f * rr;
                float need = H(target.x, target.z) + 1f;
                bool ok = true;
                // Stops short of rr - 5, so the target point is never tested against its own line;
                // for rr 30 the samples are 10 and 20.
                for (float rr2 = 10f; rr2 < rr - 5f; rr2 += 10f)
                {
                    Vector3 mid = at + f * rr2;
                    float midNeed = eye + (need - eye) * (rr2 / rr);
                    if (H(mid.x, mid.z) > midNeed - 0.3f) { ok = false; break; }
                }
                all++;
                if (ok) clear++;
            }
            // Penalty grid of 11 steps of 26 along f times 5 offsets of 30 across, 55 samples.
            // Water adds 1 and non-Meadows adds 0.5, so the worst side is 82.5, costing 247.5 in
            // the score.
            float side = 0f;
            for (float d = 0f; d <= 260f; d += 26f)
            {
                for (float s = -60f; s <= 60f; s += 30f)
                {
                    Vector3 q = at + f * d + r * s;
                    if (H(q.x, q.z) < Water) side += 1f;
                    if (WorldGenerator.instance.GetBiome(q.x, q.z, 0.02f) != Heightmap.Biome.Meadows) side += 0.5f;
                }
            }
            // Rise from the centre to the point 200 along f, clamped to -6..12, rewards ground
            // that climbs away.
            Vector3 far = at + f * 200f;
            float gain = H(far.x, far.z) - hc;
            // Example: 18 of 21 targets visible gives 25.7, a gain of 10 gives 8, and a side of 2
            // gives -6, for a total of 27.7.
            return (float)clear / all * 30f + Mathf.Clamp(gain, -6f, 12f) * 0.8f - side * 3f;
        }

        public static bool FindHill(Vector3 start, out Vector3 pos, out float yaw)
        {
            // Tries every Meadows point on a 25 by 25 grid, 50 apart within 600 per axis, at 18
            // headings 20 degrees apart, so up to 11250 HillScore calls. pos and yaw stay at start
            // and 0 only if no grid point is in Meadows.
            pos = start;
            yaw = 0f;
            if (WorldGenerator.instance == null) return false;
            float best = float.MinValue;
            for (float dx = -600f; dx <= 600f; dx += 50f)
            {
                for (float dz = -600f; dz <= 600f; dz += 50f)
                {
                    Vector3 p = start + new Vector3(dx, 0f, dz);
                    if (WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f) != Heightmap.Biome.Meadows) continue;
                    for (int deg = 0; deg < 360; deg += 20)
                    {
                        // The distance penalty is 0.004 per metre, so 500 m away costs 2. Strict >
                        // keeps the first of equal scores in grid order.
                        float score = HillScore(p, deg) - new Vector2(dx, dz).magnitude * 0.004f;
                        if (score > best) { best = score; pos = p; yaw = deg; }
                    }
                }
            }
            // pos gets ground height even on failure; only a best score above 0 counts as a find.
            pos.y = H(pos.x, pos.z);
            return best > 0f;
        }

        // ---- Gelaendesuche: ebene, freie Flaeche (Schlachtfeld, Engelplatz) ----
        private static float FlatScore(Vector3 at, float radius)
        {
            // Same 33 cutoff as HillScore.
            float here = H(at.x, at.z);
            if (here < 33f)
            {
                return -999f;
            }
            float spread = 0f;
            float bad = 0f;
            // Rings at 0.33, 0.66 and 0.99 of radius, 12 directions 30 degrees apart each, 36
            // samples in all.
            for (float r = radius * 0.33f; r <= radius + 0.1f; r += radius * 0.33f)
            {
                for (int deg = 0; deg < 360; deg += 30)
                {
                    Vector3 q = at + Quaternion.Euler(0f, deg, 0f) * Vector3.forward * r;
                    float dh = H(q.x, q.z);
                    // spread sums absolute height differences to the centre; water samples add 2
                    // to bad and non-Meadows samples add 1.
                    spread += Mathf.Abs(dh - here);
                    if (dh < Water) bad += 2f;
                    if (WorldGenerator.instance.GetBiome(q.x, q.z, 0.02f) != Heightmap.Biome.Meadows) bad += 1f;
                }
            }
            // Example: 36 samples each 1 m off and none bad give -18; two water samples would add
            // -12 more.
            return -spread * 0.5f - bad * 3f;
        }

        /// <summary>Flaechige Ebene moeglichst nah im Land nahe am Start; NPCs brauchen freien Boden.</summary>
        public static bool FindFlat(Vector3 start, float radius, out Vector3 pos)
        {
            // Searches a 26 by 26 grid 40 apart within 500 per axis, Meadows points only, with a
            // distance penalty of 0.01 per metre (300 m costs 3). The final score, penalty
            // included, must exceed -50 to count as found.
            pos = start;
            if (WorldGenerator.instance == null) return false;
            float best = float.MinValue;
            for (float dx = -500f; dx <= 500f; dx += 40f)
            {
                for (float dz = -500f; dz <= 500f; dz += 40f)
                {
                    Vector3 p = start + new Vector3(dx, 0f, dz);
                    if (WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f) != Heightmap.Biome.Meadows) continue;
                    float score = FlatScore(p, radius) - new Vector2(dx, dz).magnitude * 0.01f;
                    if (score > best) { best = score; pos = p; }
                }
            }
            pos.y = H(pos.x, pos.z);
            return best > -50f;   // keine Ebene im Umkreis -> ausweichen
        }

        /// <summary>
        /// Naechste Wasserstelle zum Start, deren ganzer Umkreis unter Wasser liegt.
        /// </summary>
        public static bool FindWater(Vector3 start, float radius, out Vector3 pos)
        {
            pos = start;
            if (WorldGenerator.instance == null) return false;
            // best holds the distance of the nearest accepted point on an 81 by 81 grid, 50 apart
            // within 2000. Any candidate no nearer is skipped before a single height sample, and
            // among equal distances the first in grid order wins.
            float best = float.MaxValue;
            // Abstands-Suche: so nah wie moeglich am Start
            for (float dx = -2000f; dx <= 2000f; dx += 50f)
            {
                for (float dz = -2000f; dz <= 2000f; dz += 50f)
                {
                    float d = new Vector2(dx, dz).magnitude;
                    if (d >= best) continue;
                    Vector3 p = start + new Vector3(dx, 0f, dz);
                    if (H(p.x, p.z) > 25f) continue;     // Stelle muss im Wasser selbst liegen
                    bool allWater = true;
                    // Twelve directions k * 0.5236 rad apart, about 30 degrees. Each is sampled at
                    // full and at half radius, and any sample above 26.5 rejects the point.
                    for (int k = 0; k < 12 && allWater; k++)
                    {
                        float a = k * 0.5236f;
                        if (H(p.x + Mathf.Cos(a) * radius, p.z + Mathf.Sin(a) * radius) > 26.5f)
                        {
                            allWater = false;
                        }
                        else if (H(p.x + Mathf.Cos(a) * radius * 0.5f, p.z + Mathf.Sin(a) * radius * 0.5f) > 26.5f)
                        {
                            allWater = false;
                        }
                    }
                    if (!allWater) continue;
                    best = d;
                    pos = p;
                }
            }
            // Height is fixed at 30 whatever the seabed. On failure pos is start with y 30.
            pos.y = 30f;
            return best < float.MaxValue;
        }

        // ---- Raeumen ----
        private static bool Clearable(int prefabHash)
        {
            // A prefab qualifies only if it exists, has no Piece, Character or Container, and has
            // a tree, log, rock, destructible or drop component.
            bool ok;
            if (s_clearable.TryGetValue(prefabHash, out ok))
            {
                return ok;
            }
            ok = false;
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (pf != null && pf.GetComponent<Piece>() == null && pf.GetComponent<Character>() == null && pf.GetComponent<Container>() == null)
            {
                ok = pf.GetComponent<TreeBase>() != null || pf.GetComponent<TreeLog>() != null || pf.GetComponent<MineRock>() != null ||
                     pf.GetComponent<MineRock5>() != null || pf.GetComponent<Destructible>() != null || pf.GetComponent<ItemDrop>() != null;
            }
            s_clearable[prefabHash] = ok;
            return ok;
        }

        /// <summary>
        /// Baum, Fels und Zerstoerbares von einem Rechteck entfernen: vorn front, hinten back,
        /// seitlich halfWidth um den Mittelpunkt.
        /// </summary>
        public static int ClearRect(Vector3 center, float yaw, float back, float front, float halfWidth)
        {
            ZDOMan zm = ZDOMan.instance;
            ZNetScene net = ZNetScene.instance;
            // Returns 0 without both managers.
            if (zm == null || net == null)
            {
                return 0;
            }
            // Same f and r as HillScore: the rectangle runs back along -f, front along f and
            // halfWidth along plus and minus r.
            Vector3 f = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 r = new Vector3(f.z, 0f, -f.x);
            // Axis-aligned bounds of the four corners pick the zones; for a rotated rectangle this
            // box is larger, and the exact test below drops the extra objects.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (float along in new[] { -back, front })
            {
                foreach (float side in new[] { -halfWidth, halfWidth })
                {
                    Vector3 c = center + f * along + r * side;
                    minX = Mathf.Min(minX, c.x);
                    maxX = Mathf.Max(maxX, c.x);
                    minZ = Mathf.Min(minZ, c.z);
                    maxZ = Mathf.Max(maxZ, c.z);
                }
            }
            Vector2s z0 = ZoneSystem.GetZone(new Vector3(minX, 0f, minZ));
            Vector2s z1 = ZoneSystem.GetZone(new Vector3(maxX, 0f, maxZ));
            // session becomes the owner of unloaded objects before deletion. myUser is the local
            // player's ID, or -1 with no profile.
            long session = ZDOMan.GetSessionID();
            long myUser = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : -1L;
            int cnt = 0, total = 0, inXZ = 0;
            // Tally of names of skipped objects, filled only when Debug is set.
            Dictionary<string, int> rest = new Dictionary<string, int>();
            for (int zx = z0.x; zx <= z1.x; zx++)
            {
                for (int zy = z0.y; zy <= z1.y; zy++)
                {
                    s_tmp.Clear();
                    zm.FindSectorObjects(new Vector2s(zx, zy), new SimulationDistance(0, 0, false), s_tmp, null);
                    foreach (ZDO z in s_tmp)
                    {
                        if (z == null || !z.IsValid())
                        {
                            continue;
                        }
                        total++;
                        Vector3 d = z.GetPosition() - center;
                        // Projects the offset onto f and r. Example, yaw 90 and offset (5,0,3): ax
                        // 5 and sd -3, kept when front is at least 5 and halfWidth at least 3.
                        float ax = d.x * f.x + d.z * f.z;       // entlang der Achse
                        float sd = d.x * r.x + d.z * r.z;       // seitlich
                        if (ax < -back || ax > front || Mathf.Abs(sd) > halfWidth)
                        {
                            continue;
                        }
                        inXZ++;
                        // Holzwand eines fremden Erbauers wird mit geraeumt, sonst nur Raeumbares
                        long creator = z.GetLong(ZDOVars.s_creator, 0L);
                        // The wall passes only when its creator is set and differs from the local
                        // player. Everything else must be Clearable, so pieces, characters and
                        // containers are skipped.
                        if (!(z.GetPrefab() == s_botWall && creator != 0L && creator != myUser) && !Clearable(z.GetPrefab()))
                        {
                            // Collects at most 400 distinct names; the log later prints only names
                            // seen twice or more.
                            if (Debug && rest.Count < 400)
                            {
                                GameObject pf = net.GetPrefab(z.GetPrefab());
                                string rn = pf != null ? pf.name : z.GetPrefab().ToString();
                                int n;
                                rest.TryGetValue(rn, out n);
                                rest[rn] = n + 1;
                            }
                            continue;
                        }
                        try
                        {
                            // Eigentuemer ziehen, dann entfernen
                            ZNetView nview = net.FindInstance(z);
                            // A loaded instance is claimed and destroyed through the scene.
                            // Otherwise the network object is taken over with session and deleted
                            // directly.
                            if (nview != null)
                            {
                                nview.ClaimOwnership();
                                net.Destroy(nview.gameObject);
                            }
                            else
                            {
                                z.SetOwner(session);
                                zm.DestroyZDO(z);
                            }
                            // Counts only removals that threw no exception; failures are logged
                            // and skipped.
                            cnt++;
                        }
                        catch (System.Exception e)
                        {
                            CrowdPlugin.Log.LogWarning("Szene: wegraeumen: " + e.Message);
                        }
                    }
                }
            }
            if (Debug)
            {
                // Reports zone range, objects scanned, objects inside the rectangle, objects
                // removed and the repeated skipped names.
                StringBuilder sb = new StringBuilder("Szene: wegraeumen Zonen " + z0.ToString() + ".." + z1.ToString() + ", Objekte " + total + ", im Bereich " + inXZ + ", weg " + cnt + ", Rest:");
                foreach (System.Collections.Generic.KeyValuePair<string, int> kv in rest)
                {
                    if (kv.Value >= 2)
                    {
                        sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
                    }
                }
                CrowdPlugin.Log.LogInfo(sb.ToString());
            }
            return cnt;
        }

        /// <summary>Liegt die UID im Bereich der Bot-UIDs?</summary>
        public static bool IsBotUid(long uid)
        {
            // Half-open range: the lower bound counts as a bot UID, the upper does not.
            return uid >= 7300000000000000L && uid < 7300005000000000L;
        }

        /// <summary>Bot-Ueberbleibsel im Kreis raeumen - nur was ein Bot gebaut hat.</summary>
        public static int ClearBotJunk(Vector3 center, float radius)
        {
            ZDOMan zm = ZDOMan.instance;
            ZNetScene net = ZNetScene.instance;
            if (zm == null || net == null)
            {
                return 0;
            }
            // Zones come from the square around the circle; the exact horizontal distance test
            // follows.
            Vector2s z0 = ZoneSystem.GetZone(center - new Vector3(radius, 0f, radius));
            Vector2s z1 = ZoneSystem.GetZone(center + new Vector3(radius, 0f, radius));
            long session = ZDOMan.GetSessionID();
            int cnt = 0;
            float r2 = radius * radius;
            for (int zx = z0.x; zx <= z1.x; zx++)
            {
                for (int zy = z0.y; zy <= z1.y; zy++)
                {
                    s_tmp.Clear();
                    zm.FindSectorObjects(new Vector2s(zx, zy), new SimulationDistance(0, 0, false), s_tmp, null);
                    foreach (ZDO z in s_tmp)
                    {
                        // Only objects whose UID user part lies in the bot range are considered.
                        if (z == null || !z.IsValid() || !IsBotUid(z.m_uid.UserID))
                        {
                            continue;
                        }
                        int prefab = z.GetPrefab();
                        // Unlike ClearRect, the wall is taken here whatever its creator.
                        if (prefab != s_botWall && !Clearable(prefab))
                        {
                            continue;
                        }
                        Vector3 d = z.GetPosition() - center;
                        // Horizontal distance only; radius 10 keeps an offset of (6,?,8), since 36
                        // + 64 = 100 is not above 100.
                        if (d.x * d.x + d.z * d.z > r2)
                        {
                            continue;
                        }
                        // Removal is the same as in ClearRect, but failures are dropped silently
                        // and not counted.
                        try
                        {
                            ZNetView nview = net.FindInstance(z);
                            if (nview != null)
                            {
                                nview.ClaimOwnership();
                                net.Destroy(nview.gameObject);
                            }
                            else
                            {
                                z.SetOwner(session);
                                zm.DestroyZDO(z);
                            }
                            cnt++;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            if (Debug)
            {
                CrowdPlugin.Log.LogInfo("Szene: Bot-Objekte weg im Umkreis " + radius.ToString("0") + " m: " + cnt);
            }
            return cnt;
        }

        public static int ClearCircle(Vector3 center, float radius)
        {
            // Passes radius as back, front and halfWidth at yaw 0, so the cleared area is the 2r
            // square. With radius 10, an object at offset (9,0,9), 12.7 away, is removed.
            return ClearRect(center, 0f, radius, radius, radius);
        }

        /// <summary>
        /// Caches Resettable's answer per prefab hash, like s_clearable.
        /// </summary>
        private static readonly Dictionary<int, bool> s_resettable = new Dictionary<int, bool>();

        private static bool Resettable(int prefabHash)
        {
            bool ok;
            if (s_resettable.TryGetValue(prefabHash, out ok))
            {
                return ok;
            }
            ok = false;
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            // Anything with a Player component is refused first. Trees, rocks and destructibles
            // carrying none of the listed components are not resettable and stay.
            if (pf != null && pf.GetComponent<Player>() == null)
            { // Spielern fasst niemand an
                ok = pf.GetComponent<Piece>() != null || pf.GetComponent<Character>() != null || pf.GetComponent<Container>() != null ||
                     pf.GetComponent<ItemDrop>() != null || pf.GetComponent<Plant>() != null || pf.GetComponent<Ragdoll>() != null ||
                     pf.GetComponent<TombStone>() != null || pf.GetComponent<Projectile>() != null ||
                     pf.GetComponent<Cinder>() != null || pf.GetComponent<CinderSpawner>() != null || pf.GetComponent<TreeLog>() != null;
            }
            s_resettable[prefabHash] = ok;
            return ok;
        }

        /// <summary>
        /// Die Stelle zurueckstellen: alles Gebaute, Herumliegendes und Erlegtes im Umkreis weg - Baeume,
        /// Steine und Beeren wachsen nach.
        /// </summary>
        public static int ResetArea(Vector3 center, float radius, int max)
        {
            ZDOMan zm = ZDOMan.instance;
            ZNetScene net = ZNetScene.instance;
            if (zm == null || net == null)
            {
                return 0;
            }
            // Zones of the square around the circle; the exact horizontal test is below.
            Vector2s z0 = ZoneSystem.GetZone(center - new Vector3(radius, 0f, radius));
            Vector2s z1 = ZoneSystem.GetZone(center + new Vector3(radius, 0f, radius));
            long session = ZDOMan.GetSessionID();
            float r2 = radius * radius;
            int cnt = 0;
            // max is checked in both zone loops and before every object, so removal stops after
            // max successes; a max of 0 or less removes nothing.
            for (int zx = z0.x; zx <= z1.x && cnt < max; zx++)
            {
                for (int zy = z0.y; zy <= z1.y && cnt < max; zy++)
                {
                    s_tmp.Clear();
                    zm.FindSectorObjects(new Vector2s(zx, zy), new SimulationDistance(0, 0, false), s_tmp, null);
                    foreach (ZDO z in s_tmp)
                    {
                        if (cnt >= max)
                        {
                            break;
                        }
                        if (z == null || !z.IsValid())
                        {
                            continue;
                        }
                        Vector3 d = z.GetPosition() - center;
                        // Zeroing y makes the radius test horizontal.
                        d.y = 0f;
                        if (d.sqrMagnitude > r2 || !Resettable(z.GetPrefab()))
                        {
                            continue;
                        }
                        try
                        {
                            // Eigentuemer ziehen, dann entfernen
                            ZNetView nview = net.FindInstance(z);
                            if (nview != null)
                            {
                                nview.ClaimOwnership();
                                net.Destroy(nview.gameObject);
                            }
                            else
                            {
                                z.SetOwner(session);
                                zm.DestroyZDO(z);
                            }
                            // Only successful removals count toward max; failures are ignored
                            // silently.
                            cnt++;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            return cnt;
        }
    }

    /// <summary>Belagerung: Rammen, Katapulte und Karren im Ring um das Zentrum.</summary>
    internal static class CrowdSiege
    {
        public static string Info = "";
        public static long Shots, Pushes, Fueled;

        private static GameObject Find(System.Func<GameObject, bool> ok)
        {
            // Scans registered prefabs that have a ZNetView and pass the predicate. The shortest
            // name wins, the first of equal length stays, and null comes back without a scene or a
            // match.
            ZNetScene net = ZNetScene.instance;
            if (net == null)
            {
                return null;
            }
            GameObject best = null;
            foreach (GameObject pf in net.m_prefabs)
            {
                if (pf != null && pf.GetComponent<ZNetView>() != null && ok(pf))
                {
                    if (best == null || pf.name.Length < best.name.Length)
                    {
                        best = pf;
                    }
                }
            }
            return best;
        }

        public static System.Collections.IEnumerator Run(Vector3 center, float half, int rams, int catapults, int carts, float shotEvery, float seconds)
        {
            // Static counters are reset at the start of each run and read by the status log.
            Shots = 0;
            Pushes = 0;
            Fueled = 0;
            GameObject ramPf = Find(g => g.GetComponent<SiegeMachine>() != null);
            GameObject catPf = Find(g => g.GetComponent<Catapult>() != null);
            // Excludes prefabs that also carry SiegeMachine, so the ram pick is never reused as a
            // cart.
            GameObject cartPf = Find(g => g.GetComponent<Vagon>() != null && g.GetComponent<SiegeMachine>() == null);
            // Unity object truth test: a missing prefab shows as "-".
            Info = "Ramme " + (ramPf ? ramPf.name : "-") + ", Katapult " + (catPf ? catPf.name : "-") + ", Karren " + (cartPf ? cartPf.name : "-");
            List<GameObject> ramL = new List<GameObject>();
            List<GameObject> catL = new List<GameObject>();
            List<GameObject> all = new List<GameObject>();
            // Rams stand on a ring 8 beyond half and catapults 32 beyond it; half 20 gives 28 and
            // 52.
            float rr = half + 8f;
            float cr = half + 32f;
            for (int i = 0; i < rams && ramPf != null; i++)
            {
                // Even angular spacing, so 4 rams sit at 0, 90, 180 and 270 degrees. The loop ends
                // at once when the prefab is null.
                float a = i * (Mathf.PI * 2f / rams);
                Vector3 pos = center + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr);
                pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z) + 0.6f;
                // Spawned 0.6 above generated ground and turned toward the centre with y ignored,
                // so they stand level.
                Quaternion rotr = Quaternion.LookRotation(new Vector3(center.x - pos.x, 0f, center.z - pos.z));
                try
                {
                    GameObject s = Object.Instantiate(ramPf, pos, rotr);
                    ramL.Add(s);
                    all.Add(s);
                }
                catch (System.Exception e)
                {
                    CrowdPlugin.Log.LogWarning("Belagerung: " + e.Message);
                }
                // Yielding after every eighth spawn spreads the spawning over frames.
                if (i % 8 == 7)
                {
                    yield return null;
                }
            }
            for (int i = 0; i < catapults && catPf != null; i++)
            {
                // The 0.08 rad offset keeps catapults off the ram bearings when both counts are
                // equal.
                float a = i * (Mathf.PI * 2f / catapults) + 0.08f;
                Vector3 pos = center + new Vector3(Mathf.Cos(a) * cr, 0f, Mathf.Sin(a) * cr);
                pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z) + 0.6f;
                Quaternion rotr = Quaternion.LookRotation(new Vector3(center.x - pos.x, 0f, center.z - pos.z));
                try
                {
                    GameObject s = Object.Instantiate(catPf, pos, rotr);
                    catL.Add(s);
                    all.Add(s);
                }
                catch (System.Exception e)
                {
                    CrowdPlugin.Log.LogWarning("Belagerung: " + e.Message);
                }
                if (i % 8 == 7)
                {
                    yield return null;
                }
            }
            // Versorgung: Karren hinter den Geraeten
            for (int i = 0; i < carts && cartPf != null; i++)
            {
                float a = i * 2.3999631f;                          // goldene Verteilung
                // Cart radii step 6, 9, 12, 15, 18 beyond the catapult ring and repeat every five
                // carts.
                float r = cr + 6f + (i % 5) * 3f;
                Vector3 pos = center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z) + 0.6f;
                try
                {
                    // Heading i * 47 mod 360, so cart 8 faces 16 degrees. Spawn failures are
                    // ignored.
                    all.Add(Object.Instantiate(cartPf, pos, Quaternion.Euler(0f, i * 47 % 360, 0f)));
                }
                catch
                {
                }
                if (i % 8 == 7)
                {
                    yield return null;
                }
            }
            // Carts are counted as everything that is neither ram nor catapult.
            CrowdPlugin.Log.LogInfo("Belagerung: " + Info + " | " + ramL.Count + " Rammen, " + catL.Count + " Katapulte, " + (all.Count - ramL.Count - catL.Count) + " Karren");
            yield return new WaitForSecondsRealtime(2f);   // fallen lassen
            // The captured value ends the loop early once CrowdPlay.TestGen changes.
            int gen = CrowdPlay.TestGen;
            // A fixed seed gives the same sequence of delays and targets on every run with the
            // same counts.
            System.Random rng = new System.Random(11);
            float t0 = Time.unscaledTime;
            float nextPush = 0f, nextFuel = 0f, nextInfo = t0 + 20f;
            float[] nextShot = new float[catL.Count];
            for (int i = 0; i < nextShot.Length; i++)
            {
                // Each catapult's first shot falls somewhere in t0 to t0 + shotEvery.
                nextShot[i] = t0 + (float)rng.NextDouble() * shotEvery;   // Salvenstart je Katapult versetzt
            }
            // Unscaled time keeps the duration independent of the time scale.
            while (Time.unscaledTime - t0 < seconds && gen == CrowdPlay.TestGen)
            {
                float now = Time.unscaledTime;
                if (now >= nextFuel)
                {
                    nextFuel = now + 5f;
                    foreach (GameObject ram in ramL)
                    {
                        if (ram == null) continue;
                        ZNetView nz = ram.GetComponent<ZNetView>();
                        Smelter sm = ram.GetComponent<Smelter>();
                        if (nz == null || !nz.IsValid() || !nz.IsOwner()) continue;
                        // fMax is the Smelter's m_maxFuel, at least 1, or 10 without a Smelter.
                        // With fMax 10, fuel 4 is topped to 10 and fuel 6 is left alone.
                        int fMax = sm != null ? Mathf.Max(1, sm.m_maxFuel) : 10;
                        if (nz.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) < fMax * 0.5f)
                        {
                            nz.GetZDO().Set(ZDOVars.s_fuel, (float)fMax);
                            Fueled++;
                        }
                    }
                }
                if (now >= nextPush)
                {
                    // Once a second each owned ram gets an impulse of mass times 2.5, a 2.5 m/s
                    // speed change toward the centre. Rams within 2 m of it, where sqrMagnitude <
                    // 4, are left alone.
                    nextPush = now + 1f;
                    foreach (GameObject ram in ramL)
                    {
                        if (ram == null) continue;
                        Rigidbody rb = ram.GetComponent<Rigidbody>();
                        ZNetView nz = ram.GetComponent<ZNetView>();
                        if (rb == null || nz == null || !nz.IsOwner()) continue;
                        Vector3 toc = center - ram.transform.position;
                        toc.y = 0f;
                        if (toc.sqrMagnitude < 4f) continue;
                        rb.WakeUp();
                        rb.AddForce(toc.normalized * rb.mass * 2.5f, ForceMode.Impulse);   // dauernder Antrieb
                        Pushes++;
                    }
                }
                for (int i = 0; i < catL.Count; i++)
                {
                    if (now < nextShot[i]) continue;
                    // Rescheduled before any check, so a missing or unowned catapult still waits
                    // its turn. The next delay is 0.7 to 1.3 times shotEvery, 7 to 13 s for 10.
                    nextShot[i] = now + shotEvery * (0.7f + 0.6f * (float)rng.NextDouble());
                    GameObject cg = catL[i];
                    if (cg == null) continue;
                    Catapult cat = cg.GetComponent<Catapult>();
                    ZNetView cz = cg.GetComponent<ZNetView>();
                    if (cat == null || cat.m_projectile == null || cz == null || !cz.IsOwner()) continue;
                    try
                    {
                        Vector3 origin = cat.m_shootPoint != null ? cat.m_shootPoint.position : cg.transform.position + Vector3.up * 4f;
                        // Target lies in a square within plus or minus 0.7 * half of the centre on
                        // each axis, plus or minus 14 for half 20, and 3 above ground.
                        Vector3 target = center + new Vector3(((float)rng.NextDouble() - 0.5f) * half * 1.4f, 0f, ((float)rng.NextDouble() - 0.5f) * half * 1.4f);
                        target.y = WorldGenerator.instance.GetHeight(target.x, target.z) + 3f;
                        Projectile proj = Object.Instantiate(cat.m_projectile, origin, Quaternion.identity);
                        // Uses the projectile's own gravity unless it is 0.1 or less.
                        float g = proj.m_gravity > 0.1f ? proj.m_gravity : 9.81f;
                        Vector3 dflat = target - origin;
                        float hh = dflat.y;
                        dflat.y = 0f;
                        float dd = dflat.magnitude;
                        // Launch is at 45 degrees (flat direction plus up). At that angle the
                        // height at distance d is d - g*d*d/v², so v² = g*d*d/(d - hh), with the
                        // divisor floored at 1. Example: d 50, hh -5, g 9.81 gives v² about 445.9
                        // and v about 21.1.
                        float v2 = g * dd * dd / Mathf.Max(1f, dd - hh);
                        float v = Mathf.Sqrt(Mathf.Max(1f, v2));
                        Vector3 vel = (dflat.normalized + Vector3.up).normalized * v;
                        HitData hit = new HitData();
                        ItemDrop.ItemData ammo = cat.m_defaultAmmo != null ? cat.m_defaultAmmo.m_itemData : null;
                        // Damage, tool tier and push force come from the default ammo; without it
                        // the hit gets 200 blunt, 200 chop and tier 4.
                        if (ammo != null)
                        {
                            hit.m_damage.Add(ammo.GetDamage(), 1);
                            hit.m_toolTier = (short)ammo.m_shared.m_toolTier;
                            hit.m_pushForce = ammo.m_shared.m_attackForce;
                        }
                        else
                        {
                            hit.m_damage.m_blunt = 200f;
                            hit.m_damage.m_chop = 200f;
                            hit.m_toolTier = 4;
                        }
                        hit.m_hitType = HitData.HitType.Catapult;
                        proj.m_ttl = Mathf.Max(proj.m_ttl, 12f);
                        // Set up with no owner character; the TTL was raised to at least 12 s
                        // first.
                        proj.Setup(null, vel, cat.m_hitNoise, hit, null, ammo);
                        Shots++;
                    }
                    catch (System.Exception e)
                    {
                        // Warnings appear only while fewer than three shots have succeeded.
                        if (Shots < 3)
                        {
                            CrowdPlugin.Log.LogWarning("Belagerung: Schuss: " + e.Message);
                        }
                    }
                }
                if (now >= nextInfo)
                {
                    // Adding 20 keeps reports on a fixed schedule from t0 even when a frame runs
                    // late.
                    nextInfo += 20f;
                    int alive = 0;
                    foreach (GameObject g in all)
                    {
                        // Destroyed vehicles compare equal to null under Unity's check, so only
                        // live ones are counted.
                        if (g != null)
                        {
                            alive++;
                        }
                    }
                    CrowdPlugin.Log.LogInfo("Belagerung: " + alive + " Fahrzeuge, " + Shots + " Schuesse, " + Pushes + " Stoesse, Brennstoff " + Fueled + "x, Bauteile " + CrowdBase.AliveCount());
                }
                // One pass of refuel, push and fire checks per frame.
                yield return null;
            }
        }
    }
}
