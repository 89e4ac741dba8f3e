/*
 * Holds the knobs of one crowd run as LodSettings presets, keeps ghost mounts under their riders,
 * and runs the fireball and summoning load test. CrowdMounts.OnCreated registers qualifying mounts
 * as they are created. Near the end of each frame, CrowdMountLate calls Late, which sets each
 * mount on its rider's pose from CrowdLod or lets it glide after its ZDO. CrowdLodLate calls
 * CrowdLod.AfterAnimation early in the same LateUpdate pass. CrowdMagic.Run is a coroutine that
 * places tamed skeletons, then fires fireballs between random points until time runs out or a new
 * test starts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MelteVan
{
    /// <summary>
    /// Alle Knöpfe eines Laufs an einer Stelle.
    /// </summary>
    public class LodSettings
    {
        public string Name = "vanilla";
        public bool Shadows, Cloth, Vis, IK, Cull, Hide, Lights;
        public int InstMax = 100, InstBand = 100;
        public float InstHold = 5f, InstDist = 80f, ImpDist = 30f;
        public int ImpFull = 24, RealMax = 40;
        public int NameTags = 5; public float NameTagDist = 15f;
        public int Budget = 64;
        public int FullCount = 16;
        public float FullDist = 22f, MidDist = 55f, FarDist = 120f;
        public float RateMid = 20f, RateFar = 10f, RateVeryFar = 5f;
        public int ShadowMinTier = 2, ClothMinTier = 1, LightMinTier = 2;
        public bool AnimNormal, OneFixed, HideFar, Particles;
        public bool Trails;
        public bool NetFix;
        public bool Impostor;
        public bool Dormant;
        public bool LimitNames;
        public bool Ghosts;
        public bool AllTiers = false;
        public int Anim;             // 0 voll, 1 fest, 2 aus, 3 Budget, 4 Wechsel

        /// <summary>
        /// Only these flags count, so Dormant, Ghosts, AllTiers and the numeric bands alone do not
        /// make a preset non-vanilla.
        /// </summary>
        public bool Any => Shadows || Cloth || Vis || IK || Cull || Hide || Lights || AnimNormal || OneFixed || HideFar || Particles || Trails || NetFix || Impostor || LimitNames || Anim != 0;

        /// <summary>Die Produkteinstellung.</summary>
        public static LodSettings Product()
        {
            var s = new LodSettings { Name = "lod",
                Shadows = true, Cloth = true, Vis = true, IK = true, Cull = true, Lights = true,
                AnimNormal = true, OneFixed = true, AllTiers = true, Anim = 3, ShadowMinTier = 1,
                NetFix = true, Impostor = true, Dormant = true, LimitNames = true, Ghosts = true,
                Trails = true };
            // Config values override the defaults only once CfgFullCount exists. Any AnimMode
            // other than "toggle" gives budget mode 3.
            if (CrowdPlugin.CfgFullCount != null)
            {
                s.FullCount = CrowdPlugin.CfgFullCount.Value;
                s.FullDist = CrowdPlugin.CfgFullDist.Value;
                s.MidDist = CrowdPlugin.CfgMidDist.Value;
                s.FarDist = CrowdPlugin.CfgFarDist.Value;
                s.Budget = CrowdPlugin.CfgBudget.Value;
                s.Anim = CrowdPlugin.CfgAnimMode.Value == "toggle" ? 4 : 3;
                s.Impostor = CrowdPlugin.CfgImpostor.Value;
                s.ImpDist = CrowdPlugin.CfgImpDist.Value;
                s.NameTags = CrowdPlugin.CfgNameTags.Value;
                s.NameTagDist = CrowdPlugin.CfgNameTagDist.Value;
            }
            // Math.Min means low-end can only lower limits: a configured FullCount of 20 becomes
            // 8, while 5 stays 5.
            if (CrowdPlugin.LowEnd)
            {
                s.FullCount = Math.Min(s.FullCount, 8);
                s.FullDist = Math.Min(s.FullDist, 15f);
                s.MidDist = Math.Min(s.MidDist, 35f);
                s.FarDist = Math.Min(s.FarDist, 80f);
                s.Budget = Math.Min(s.Budget, 24);
                s.ImpDist = Math.Min(s.ImpDist, 20f);
                s.NameTags = Math.Min(s.NameTags, 3);
            }
            return s;
        }
        public static LodSettings Off() { return new LodSettings { Name = "vanilla" }; }

        public static LodSettings Single(string name)
        {
            // Names starting with vanilla get the defaults, with every measure off.
            if (name.StartsWith("vanilla")) return new LodSettings { Name = name };
            // Any other name starting with lod starts from Product, and unknown suffixes leave it
            // unchanged. Only exact names match, so "lodb" gets Anim 3 and later loses impostors
            // and dormancy, while "lodb_nopart" keeps both.
            if (name.StartsWith("lod"))
            {
                var p = Product();
                p.Name = name;
                if (name == "lodb") p.Anim = 3;
                if (name == "lodt") p.Anim = 4;
                if (name == "lodold") { p.Anim = 1; p.AnimNormal = p.OneFixed = p.AllTiers = false; p.ShadowMinTier = 2; }
                if (name == "lodb_nopart") p.Particles = true;
                if (name == "lodb_notrail") p.Trails = true;
                if (name == "lodb_all") { p.Particles = true; p.Trails = true; }
                if (name == "lodb_freeze") p.Budget = 0;
                if (name == "lodb_hidefar") p.HideFar = true;
                if (name == "lodb") { p.Impostor = false; p.Dormant = false; }
                if (name == "lodi_live") p.Dormant = false;
                if (name == "lodng") p.Ghosts = false;
                return p;
            }
            // Base for single-option runs: full and mid bounds at zero, FarDist at 1e9, and shadow
            // and light minimum tiers at 1. A name not in the switch returns this base unchanged.
            var s = new LodSettings { Name = name, FullCount = 0, FullDist = 0f, MidDist = 0f, FarDist = 1e9f,
                RateFar = 10f, ShadowMinTier = 1, LightMinTier = 1 };
            switch (name)
            {
                // A true flag switches the measure on, so "noshadow" sets Shadows.
                case "noshadow": s.Shadows = true; break;
                case "nocloth": s.Cloth = true; break;
                case "anim10": s.Anim = 1; break;
                case "anim10cull": s.Anim = 1; s.Cull = true; break;
                case "animoff": s.Anim = 2; break;
                case "visthrottle": s.Vis = true; break;
                case "noik": s.IK = true; break;
                case "cull": s.Cull = true; break;
                case "hidden": s.Hide = true; break;
                case "nolights": s.Lights = true; break;
                case "animnormal": s.AnimNormal = true; break;
                case "onefixed": s.OneFixed = true; break;
                case "netfix": s.NetFix = true; break;
                case "base2": s.AnimNormal = s.OneFixed = s.Cull = true; break;
                case "budget": s.AnimNormal = s.OneFixed = s.Cull = true; s.Anim = 3; break;
                case "toggle": s.AnimNormal = s.OneFixed = s.Cull = true; s.Anim = 4; break;
                case "allcheap": s.Shadows = s.Cloth = s.Vis = s.IK = s.Cull = s.Lights = true; s.Anim = 1; break;
            }
            return s;
        }
    }

    /// <summary>
    /// Order 32000 runs this LateUpdate after scripts with a lower order, CrowdLodLate's included.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class CrowdMountLate : MonoBehaviour { private void LateUpdate() { CrowdMounts.Late(); } }

    /// <summary>
    /// Reittiere der Geister: folgen der Pose ihres Reiters, sonst ihrer ZDO.
    /// </summary>
    public static class CrowdMounts
    {
        /// <summary>
        /// One tracked mount: its object, its rider's id, and its Rigidbody and ZNetView looked up
        /// once at creation.
        /// </summary>
        private class Mount { public GameObject Go; public ZDOID Rider; public Rigidbody Rb; public ZNetView Nv; }
        private static readonly int s_lox = StringExtensionMethods.GetStableHashCode("Lox");
        private static readonly int s_mountMark = StringExtensionMethods.GetStableHashCode("rlt_mount");
        private static readonly List<Mount> s_list = new List<Mount>();
        public static int NoRider;

        public static int Count { get { return s_list.Count; } }

        public static void OnCreated(ZDO zdo, GameObject go)
        {
            // Only objects of the Lox prefab, compared by stable name hash.
            if (zdo == null || go == null || zdo.GetPrefab() != s_lox) return;
            // Mounts owned by this session are left to the game.
            if (zdo.m_uid.UserID == ZDOMan.GetSessionID()) return;
            // A foreign mount is taken only if its id is 2, it carries the rlt_mount mark set to
            // 1, or its user is a bot.
            if (zdo.m_uid.ID != 2u && zdo.GetInt(s_mountMark, 0) != 1 &&
                !CrowdScenes.IsBotUid(zdo.m_uid.UserID)) return;
            // The rider is the same user's ZDOID with id 1.
            var m = new Mount { Go = go, Rider = new ZDOID(zdo.m_uid.UserID, 1u),
                Rb = go.GetComponent<Rigidbody>(), Nv = go.GetComponent<ZNetView>() };
            var st = go.GetComponent<ZSyncTransform>();
            // Sync and physics are switched off so they no longer move the mount, and trails stop;
            // the counters record how many parts were disabled.
            if (st != null && st.enabled) { st.enabled = false; SyncOff++; }
            foreach (var t in go.GetComponentsInChildren<MeleeWeaponTrail>(true))
                if (t.enabled) { t.enabled = false; TrailsOff++; }
            foreach (var t in go.GetComponentsInChildren<TrailRenderer>(true))
            { t.emitting = false; t.enabled = false; TrailsOff++; }
            if (m.Rb != null) { m.Rb.isKinematic = true; m.Rb.interpolation = RigidbodyInterpolation.None; }
            s_list.Add(m);
        }

        public static void Late()
        {
            var lod = CrowdLod.I;
            int none = 0;
            // Runs backwards so that RemoveAt on a destroyed mount does not skip the next entry.
            for (int i = s_list.Count - 1; i >= 0; i--)
            {
                var m = s_list[i];
                CrowdNetClient.CState cs;
                CrowdNetClient.States.TryGetValue(m.Rider, out cs);
                if (m.Go == null) { s_list.RemoveAt(i); continue; }
                // Flags the rider's network state as mounted on every frame the mount exists.
                if (cs != null) cs.Mounted = true;
                if (ImpostorSystem.I != null && ImpostorSystem.I.RideClip < 0) ImpostorSystem.I.EnsureRideClip();
                Vector3 wp; Quaternion wr; Vector3 pos;
                // With a rider pose, the mount takes the rider's rotation and sits SeatHeight
                // below it.
                if (lod != null && lod.TryRiderPose(m.Rider, out wp, out wr))
                    pos = wp - Vector3.up * SeatHeight;
                else
                {
                    none++;
                    // ohne Reiterpose der ZDO geglaettet folgen
                    var zdo = m.Nv != null && m.Nv.IsValid() ? m.Nv.GetZDO() : null;
                    // Without a valid ZDO the mount stays put, though it still counts as
                    // riderless.
                    if (zdo == null) continue;
                    // Frame-rate independent smoothing: at 60 fps, k = 1 − e^(−0.1) ≈ 0.095, so
                    // about a tenth of the gap closes per frame.
                    float k = 1f - Mathf.Exp(-Time.deltaTime * 6f);
                    pos = Vector3.Lerp(m.Go.transform.position, zdo.GetPosition(), k);
                    wr = Quaternion.Slerp(m.Go.transform.rotation, zdo.GetRotation(), k);
                }
                m.Go.transform.SetPositionAndRotation(pos, wr);
                // The kinematic body is moved as well, so it agrees with the transform.
                if (m.Rb != null) { m.Rb.position = pos; m.Rb.rotation = wr; }
            }
            // Number of mounts that had no rider pose this frame.
            NoRider = none;
        }

        public static int TrailsOff;
        public static int SyncOff;
        public const float SeatHeight = 3.44f;
    }

    /// <summary>
    /// Order −30000 runs AfterAnimation before most other LateUpdates.
    /// </summary>
    [DefaultExecutionOrder(-30000)]
    public class CrowdLodLate : MonoBehaviour { private void LateUpdate() { if (CrowdLod.I != null) CrowdLod.I.AfterAnimation(); } }

    /// <summary>Lasttest: Feuerbaelle und beschworene Skelette um einen Punkt.</summary>
    internal static class CrowdMagic
    {
        public static int Shots, Summons, Fails;
        public static string Info = "";

        private static float Ground(Vector3 p)
        {
            // Uses generator terrain height, never below water level (30 without a ZoneSystem), or
            // the point's own y when no world generator exists.
            return WorldGenerator.instance == null ? p.y
                : Mathf.Max(WorldGenerator.instance.GetHeight(p.x, p.z),
                            ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
        }

        /// <summary>
        /// Tries the exact names first, then the first prefab whose name contains the text,
        /// ignoring case. Both must pass ok, and null means nothing matched.
        /// </summary>
        private static GameObject Find(ZNetScene s, string[] exact, string contains,
            System.Func<GameObject, bool> ok)
        {
            foreach (var n in exact)
            {
                var p = s.GetPrefab(n);
                if (p != null && ok(p)) return p;
            }
            foreach (var p in s.m_prefabs)
                if (p != null && p.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0 && ok(p))
                    return p;
            return null;
        }

        public static System.Collections.IEnumerator Run(Vector3 center, float shotsPerSec, int summons, float seconds)
        {
            var s = ZNetScene.instance;
            if (s == null) yield break;
            Shots = 0; Summons = 0; Fails = 0;
            var proj = Find(s, new[] { "staff_fireball_projectile", "projectile_fireball" }, "fireball",
                g => g.GetComponent<Projectile>() != null && g.GetComponent<ZNetView>() != null);
            var sk = Find(s, new[] { "Skeleton_Friendly" }, "Skeleton_Friendly",
                g => g.GetComponent<Character>() != null);
            Info = "Geschoss " + (proj != null ? proj.name : "-") + ", Beschwoerung " + (sk != null ? sk.name : "-");
            CrowdPlugin.Log.LogInfo("Magie: " + Info);

            // Erst die Beschwoerungen.
            if (sk != null)
                for (int i = 0; i < summons; i++)
                {
                    // Each summon turns by a fixed angle step, and the radius grows with the
                    // square root of the index, spreading summons evenly over the ring from 8 to
                    // 40 m. With 100 summons, i = 0 sits at about 10.3 m and i = 99 at about 39.9
                    // m.
                    float a = i * 2.3999631f;
                    float r = 8f + 32f * Mathf.Sqrt((i + 0.5f) / summons);
                    var p = center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    p.y = Ground(p) + 0.3f;
                    try
                    {
                        var go = UnityEngine.Object.Instantiate(sk, p, Quaternion.Euler(0f, i * 37f, 0f));
                        var c = go.GetComponent<Character>();
                        if (c != null) c.SetTamed(true);
                        Summons++;
                    }
                    catch (Exception e)
                    {
                        if (Summons == 0) CrowdPlugin.Log.LogWarning("Magie: Beschwoerung: " + e.Message);
                    }
                    // Yields after every 20 summons to spread instantiation over frames.
                    if (i % 20 == 19) yield return null;
                }

            if (proj == null) yield break;
            // Fixed seed, so every run fires the same sequence of shots.
            var rng = new System.Random(11);
            float t0 = Time.unscaledTime, acc = 0f, nextLog = t0 + 20f;
            int gen = CrowdPlay.TestGen;
            // Stops after the given seconds, or as soon as CrowdPlay.TestGen changes.
            while (Time.unscaledTime - t0 < seconds && gen == CrowdPlay.TestGen)
            {
                if (Time.unscaledTime >= nextLog)
                {
                    // je 20 Sekunden berichten
                    nextLog += 20f;
                    CrowdPlugin.Log.LogInfo("Magie: bisher " + Shots + " Feuerbaelle, "
                                            + Summons + " Skelette, Fehler " + Fails);
                }
                // Turns the rate into whole shots: 50 per second at 0.02 s per frame adds 1 each
                // frame. At most 20 fire per frame, and the rest stays in acc for later frames.
                acc += Time.unscaledDeltaTime * shotsPerSec;
                int shots = 0;
                while (acc >= 1f && shots < 20)
                {
                    acc -= 1f; shots++;
                    float a1 = (float)(rng.NextDouble() * Math.PI * 2);
                    float r1 = 10f + 45f * (float)rng.NextDouble();
                    float a2 = (float)(rng.NextDouble() * Math.PI * 2);
                    float r2 = 10f + 45f * (float)rng.NextDouble();
                    var from = center + new Vector3(Mathf.Cos(a1) * r1, 0f, Mathf.Sin(a1) * r1);
                    from.y = Ground(from) + 1.6f;
                    var to = center + new Vector3(Mathf.Cos(a2) * r2, 0f, Mathf.Sin(a2) * r2);
                    to.y = Ground(to) + 0.5f;
                    // Pairs under 3 m apart are skipped but still use up one of the frame's shots.
                    var dir = to - from; float dist = dir.magnitude; if (dist < 3f) continue;
                    dir /= dist;
                    try
                    {
                        var go = UnityEngine.Object.Instantiate(proj, from, Quaternion.LookRotation(dir));
                        var pr = go.GetComponent<Projectile>();
                        var hit = new HitData();
                        hit.m_damage.m_fire = 30f;
                        hit.m_damage.m_blunt = 10f;
                        hit.m_pushForce = 5f;
                        // Velocity is 25 along the line plus 0.12 upward per metre of distance,
                        // capped at 6: 30 m gives 3.6, and 60 m gives 6.
                        pr.Setup(Player.m_localPlayer,
                            dir * 25f + Vector3.up * Mathf.Min(6f, dist * 0.12f),
                            10f, hit, null, null);
                        Shots++;
                    }
                    catch (Exception e)
                    {
                        Fails++;
                        // Only the first failure is logged; later ones are only counted.
                        if (Fails == 1) CrowdPlugin.Log.LogWarning("Magie: Schuss: " + e.Message);
                    }
                }
                yield return null;
            }
            // Final totals once time is up or the test has been replaced.
            CrowdPlugin.Log.LogInfo("Magie: Schuesse " + Shots + ", Beschwoerungen " + Summons + ", Fehler " + Fails);
        }
    }
}
