/*
 * Runs level of detail for every remote player once per frame, so that crowded sessions stay
 * smooth. Update calls Tick. Tick moves live figures to their predicted network position, builds
 * looks and releases objects for ghosts, and every 0.25 s runs UpdateTiers. UpdateTiers sorts
 * every live and ghost state by distance from the camera, decides who stays a real object, who
 * becomes an impostor and who is only a ghost, and switches shadows, cloth, lights, trails,
 * particles and animator modes per tier. LateUpdate computes impostor and ghost poses in parallel
 * and submits them. The sorted m_list, m_states, m_ghosts, m_byZdo and the m_instSet and m_realSet
 * sets are shared by all these steps and by the public hooks such as BlockCreate, OnCreated,
 * SkipVis and SkipIK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MelteVan
{
    // Nahe Spieler laufen mit vollem Rendering. Alle anderen posen wir selbst, in festem Abstand und
    // begrenzter Menge, vor dem Zeichnen. Der Unity-Animator in der Figur selbst schlaeft dabei.
    [DefaultExecutionOrder(30000)]
    public class CrowdLod : MonoBehaviour
    {
        /// <summary>
        /// Stable hash of the "Player" prefab name; every check compares it with ZDO.GetPrefab() to
        /// tell player ZDOs from all other network objects.
        /// </summary>
        static readonly int s_playerPrefab = "Player".GetStableHashCode();
        // Unsichtbare Figur, nur zum Anziehen und Ablesen des Aussehens ferner Spieler.
        Player m_probe;
        /// <summary>
        /// Set when the prefab is missing or instantiation throws. It stops every further MakeProbe
        /// attempt, so ghosts stay off for the rest of the session.
        /// </summary>
        bool m_probeFailed;
        /// <summary>
        /// Each probe holds at most one outfit hash at a time, so up to three different outfits can
        /// be dressed and built at once.
        /// </summary>
        const int ProbeCount = 3;
        /// <summary>
        /// Statistics of the look pipeline. They are only ever incremented here: LookAttempts on
        /// each Dress, LookTimeouts when a probe gives up after 4 s, and LookBuildFalse when the
        /// impostor build returns false.
        /// </summary>
        public int LookAttempts;
        public int LookTimeouts;
        public int LookBuildFalse;
        /// <summary>
        /// Recomputed on every SyncGhosts: GhostsDrawable counts ghosts whose look matches their
        /// exact outfit, and GhostHashes counts distinct outfit hashes among all ghosts.
        /// </summary>
        public int GhostsDrawable;
        public int GhostHashes;
        public int GhostCount;
        public int InstCount;
        public int LooksBuilt;
        public int Released;
        /// <summary>
        /// Counts creations refused by BlockCreate because the ZDO is wanted only as a ghost.
        /// </summary>
        public int CreatesBlocked;
        /// <summary>
        /// Ghosts in the last SyncGhosts that had no known ZDO and so could only show a fallback
        /// look.
        /// </summary>
        public int NoZdoGhosts;
        /// <summary>
        /// Total material copies destroyed by Release, across all instances.
        /// </summary>
        public static int MatsFreed;
        /// <summary>
        /// Set in Awake; static hooks reach the active component through this.
        /// </summary>
        public static CrowdLod I;
        /// <summary>
        /// Assigned in the constructor to the same dictionary as m_states, so outside readers see
        /// live additions and removals.
        /// </summary>
        public readonly Dictionary<Player, PState> ByPlayer;
        /// <summary>
        /// Remote counts all entries in m_list, live figures and ghosts alike. Visible counts only
        /// live figures whose body renderer is visible.
        /// </summary>
        public int Remote;
        public int Visible;
        public long ResetClothSuppressed;
        /// <summary>
        /// Incremented each time ExtrapolateLive writes a predicted position into a live figure's
        /// transform.
        /// </summary>
        public static long LiveSet;
        /// <summary>
        /// ImpostorSystem.Ready as last seen by UpdateTiers; any change sets every tier to -1, so
        /// all figures are switched again.
        /// </summary>
        bool m_lastReady;
        /// <summary>
        /// Limit on impostor-to-real switches per UpdateTiers pass; 0 or less means no limit. Awake
        /// reads it from -crowd_impswitch.
        /// </summary>
        public int SwitchesPerTick;
        /// <summary>
        /// Counts switches back to real that were postponed to a later pass because SwitchesPerTick
        /// was used up.
        /// </summary>
        public long SwitchDeferred;
        /// <summary>
        /// Counts part refreshes actually run; at most HeavyPerTick of them per pass.
        /// </summary>
        public long HeavyRefreshes;
        /// <summary>
        /// Impostors counted in the last pass, with ghosts included.
        /// </summary>
        public int ImpCount;
        /// <summary>
        /// Counts both directions, EnterImpostor and ExitImpostor.
        /// </summary>
        public long ImpSwitches;
        /// <summary>
        /// Makes Dump run only for the first player that Create sees in this process.
        /// </summary>
        static bool s_dumped;
        /// <summary>
        /// Built on the first OnGUI call, because GUI.skin is only usable inside OnGUI.
        /// </summary>
        GUIStyle m_style;
        /// <summary>
        /// Smoothed frame rate for the stats line; 0 means it is not seeded yet.
        /// </summary>
        float m_fpsAvg;

        /// <summary>
        /// Ghosts keyed by ZDOID. They have no Player object and are drawn only from their Imp
        /// parts, at positions from the network client state.
        /// </summary>
        readonly Dictionary<ZDOID, PState> m_ghosts = new Dictionary<ZDOID, PState>();
        // Wer als echtes Objekt bestehen bleiben darf.
        readonly HashSet<ZDOID> m_instSet = new HashSet<ZDOID>();
        // Aussehen schon einmal gebaut, per Ausruestung, nicht pro Geist. Alle mit derselben Ausruestung
        // bekommen dann sofort eine Figur, keiner zieht blank herum.
        readonly Dictionary<int, List<ImpostorSystem.PartInst>> m_lookCache = new Dictionary<int, List<ImpostorSystem.PartInst>>();
        /// <summary>
        /// Time at which an outfit hash failed to build, by timeout or exception. BuildOneLook
        /// skips that hash for 10 s after it.
        /// </summary>
        readonly Dictionary<int, float> m_lookFailedAt = new Dictionary<int, float>();
        /// <summary>
        /// Filled by UpdateTiers once a figure has stayed outside the instance set for InstHold
        /// seconds; GhostFrame releases at most three per frame.
        /// </summary>
        readonly Queue<PState> m_release = new Queue<PState>();
        /// <summary>
        /// Scratch list, so that ghosts can be removed after the enumeration of m_ghosts ends and
        /// not while it runs.
        /// </summary>
        readonly List<ZDOID> m_ghostRemove = new List<ZDOID>();
        /// <summary>
        /// Hidden dressing figures, made one per frame by GhostFrame until ProbeCount exist.
        /// </summary>
        readonly List<Probe> m_probes = new List<Probe>();
        /// <summary>
        /// Offset from a player root to its animator transform, taken from the first probe. Ghosts
        /// have no own figure, so they all use this offset.
        /// </summary>
        Matrix4x4 m_ghostVisLocal = Matrix4x4.identity;
        /// <summary>
        /// One dressing figure and the outfit job it is working on.
        /// </summary>
        class Probe
        {
            public PState St;
            public int Hash;          // 0 = frei, sonst gerade in Arbeit
            /// <summary>
            /// Start time of the current job; BuildOneLook gives up once it is older than 4 s.
            /// </summary>
            public float Since;
            public int DressFrame;    // Umziehen in einem Bild, Bild "Body bekannt" erst im naechsten
        }
        /// <summary>
        /// Fallback looks keyed by model index. A ghost shows one of these, marked LookFallback,
        /// until its exact outfit is built and replaces it.
        /// </summary>
        readonly Dictionary<int, List<ImpostorSystem.PartInst>> m_fallback = new Dictionary<int, List<ImpostorSystem.PartInst>>();
        /// <summary>
        /// Per-frame counter for BlockCreate. When the frame number changes, the count starts again
        /// at zero.
        /// </summary>
        int m_createdFrame = -1;
        int m_createdCount;
        /// <summary>
        /// IDs that would be drawn with full detail. OnCreated uses it to decide whether a newly
        /// built object starts as an impostor.
        /// </summary>
        readonly HashSet<ZDOID> m_realSet = new HashSet<ZDOID>();
        /// <summary>
        /// Time of the last Dress call; GhostFrame spaces dressing by it.
        /// </summary>
        float m_lastDressAt = -1f;
        // Vom Weg genommene Positionen alter Schweife. Unity merkt sich die letzte Stelle des Schweifs,
        // die naechste Stelle wird sonst einmal quer durchs Bild gezogen, als langer Strich. Pro Schweif
        // beobachten wir die Stelle und loeschen den Schweif, wenn sie einen Schritt macht, den man nicht
        // ablaufen kann.
        readonly Dictionary<MeleeWeaponTrail, Vector3> m_trailLast = new Dictionary<MeleeWeaponTrail, Vector3>();
        /// <summary>
        /// Scratch list for trails that are purged from m_trailLast.
        /// </summary>
        readonly List<MeleeWeaponTrail> m_trailDead = new List<MeleeWeaponTrail>();
        /// <summary>
        /// Harmony field accessors to private trail fields. With them ClearTrail can empty the
        /// points, the smoothed points and the mesh, and reset the last position and the pool
        /// index.
        /// </summary>
        static readonly AccessTools.FieldRef<MeleeWeaponTrail, List<MeleeWeaponTrail.Point>> s_trPts = AccessTools.FieldRefAccess<MeleeWeaponTrail, List<MeleeWeaponTrail.Point>>("m_points");
        static readonly AccessTools.FieldRef<MeleeWeaponTrail, List<MeleeWeaponTrail.Point>> s_trSmooth = AccessTools.FieldRefAccess<MeleeWeaponTrail, List<MeleeWeaponTrail.Point>>("m_smoothedPoints");
        static readonly AccessTools.FieldRef<MeleeWeaponTrail, Mesh> s_trMesh = AccessTools.FieldRefAccess<MeleeWeaponTrail, Mesh>("m_trailMesh");
        static readonly AccessTools.FieldRef<MeleeWeaponTrail, Vector3> s_trLast = AccessTools.FieldRefAccess<MeleeWeaponTrail, Vector3>("m_lastPosition");
        static readonly AccessTools.FieldRef<MeleeWeaponTrail, int> s_trPool = AccessTools.FieldRefAccess<MeleeWeaponTrail, int>("m_pointsPoolIndex");
        /// <summary>
        /// Private instance map of ZNetScene. Release removes the ZDO from it, so the scene no
        /// longer counts the destroyed object as instanced.
        /// </summary>
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_sceneInst = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// Scratch set for counting distinct outfit hashes in SyncGhosts.
        /// </summary>
        static readonly HashSet<int> s_hs = new HashSet<int>();
        /// <summary>
        /// When true, Release collects the figure's own material copies before Destroy and then
        /// destroys them too.
        /// </summary>
        public static bool MatFix = true;
        /// <summary>
        /// Static buffers reused by every CollectOwnMats call; they are emptied before it returns.
        /// </summary>
        static readonly List<Renderer> s_relRend = new List<Renderer>();
        static readonly List<Material> s_relMats = new List<Material>();
        static readonly HashSet<Material> s_relOwn = new HashSet<Material>();

        /// <summary>
        /// Starts as Off, so nothing takes effect until Awake or Apply loads other settings.
        /// </summary>
        public LodSettings S = LodSettings.Off();

        /// <summary>
        /// Live remote players that have a game object, keyed by Player.
        /// </summary>
        readonly Dictionary<Player, PState> m_states = new Dictionary<Player, PState>();
        /// <summary>
        /// Reverse lookups from components to their state, used by SkipVis and SkipIK. They are
        /// added and removed together with m_states on create, removal and release.
        /// </summary>
        public readonly Dictionary<VisEquipment, PState> ByVis = new Dictionary<VisEquipment, PState>();
        public readonly Dictionary<CharacterAnimEvent, PState> ByCae = new Dictionary<CharacterAnimEvent, PState>();
        public readonly Dictionary<ZSyncAnimation, PState> ByZsa = new Dictionary<ZSyncAnimation, PState>();

        /// <summary>
        /// Scratch list of candidates for an animator update in BudgetLoop.
        /// </summary>
        readonly List<PState> m_far = new List<PState>();
        /// <summary>
        /// States whose animator BudgetLoop switched on this frame; AfterAnimation restores their
        /// speed and switches them off again.
        /// </summary>
        public readonly List<PState> Toggled = new List<PState>();
        /// <summary>
        /// Live and ghost states, sorted by Dist at each UpdateTiers. A state's index in it is its
        /// distance rank, which the count thresholds compare with.
        /// </summary>
        readonly List<PState> m_list = new List<PState>();
        readonly List<Player> m_remove = new List<Player>();
        /// <summary>
        /// Fixed seed, so the jitter on refresh and update times follows the same sequence on every
        /// run while still spreading work over frames.
        /// </summary>
        readonly System.Random m_rng = new System.Random(7);
        /// <summary>
        /// Per-tier counts from the last pass; ghosts count as tier 3.
        /// </summary>
        public readonly int[] TierCount = new int[4];
        /// <summary>
        /// Runs during both Update and LateUpdate and adds both to one elapsed total.
        /// </summary>
        public readonly Stopwatch Sw = new Stopwatch();

        string m_toast = "";
        float m_toastUntil;
        /// <summary>
        /// Counts of consecutive slow and fast frames for GuardPhysics.
        /// </summary>
        int m_slowFrames, m_fastFrames;
        /// <summary>
        /// -1 means the original Time.maximumDeltaTime has not been recorded yet; it is recorded
        /// once and restored when load goes back to normal.
        /// </summary>
        static float s_origMaxDt = -1f;
        public static bool PhysicsCapped;
        /// <summary>
        /// Keys already logged by LogOnce.
        /// </summary>
        readonly HashSet<string> m_logged = new HashSet<string>();

        /// <summary>
        /// At most this many part refreshes per UpdateTiers pass; the rest wait for the next pass.
        /// </summary>
        public int HeavyPerTick = 6;

        // Mit -crowd_collide 0 (Vorgabe) stoesst der eigene Spieler nicht an nahe fremde Spieler.
        public static bool NoCollide = CrowdBench.Arg("-crowd_collide", "0") == "0";
        /// <summary>
        /// From -crowd_livesmooth, default 1. Any value other than "0" lets ExtrapolateLive move
        /// live transforms as well as ZDO positions.
        /// </summary>
        public static bool LiveSmooth = CrowdBench.Arg("-crowd_livesmooth", "1") != "0";

        /// <summary>
        /// Rebuilt at each UpdateTiers with the nearest players allowed a name tag.
        /// </summary>
        public readonly HashSet<Character> NameAllowed = new HashSet<Character>();
        /// <summary>
        /// Every state by ZDOID. Rebuilt at each UpdateTiers, and also changed by OnCreated and
        /// Release in between, so that OnTrigger and IsDormant find the current state.
        /// </summary>
        readonly Dictionary<ZDOID, PState> m_byZdo = new Dictionary<ZDOID, PState>();
        /// <summary>
        /// Impostors and ghosts drawn this frame, collected in LateUpdate.
        /// </summary>
        readonly List<PState> m_imp = new List<PState>();
        /// <summary>
        /// Ascending distance order for m_list.
        /// </summary>
        static readonly Comparison<PState> s_byDist = (a, b) => a.Dist.CompareTo(b.Dist);
        /// <summary>
        /// ZDO int keys that enter EquipHashOf. Changing this list changes every hash, so cached
        /// looks would no longer match any figure.
        /// </summary>
        static readonly int[] s_equipInts = {
            ZDOVars.s_beardItem, ZDOVars.s_chestItem, ZDOVars.s_hairItem, ZDOVars.s_helmetItem,
            ZDOVars.s_leftBackItem, ZDOVars.s_leftBackItemQuality, ZDOVars.s_leftBackItemVariant,
            ZDOVars.s_leftItem, ZDOVars.s_leftItemQuality, ZDOVars.s_leftItemVariant,
            ZDOVars.s_legItem, ZDOVars.s_modelIndex, ZDOVars.s_rightBackItem,
            ZDOVars.s_rightBackItemQuality, ZDOVars.s_rightItem, ZDOVars.s_rightItemQuality,
            ZDOVars.s_shoulderItem, ZDOVars.s_shoulderItemQuality, ZDOVars.s_shoulderItemVariant,
            ZDOVars.s_trinketItem, ZDOVars.s_utilityItem };
        /// <summary>
        /// Key for reading a forward speed float from a ZDO in TickDormant; it is not the animator
        /// parameter hash in s_fwdSpeedHash.
        /// </summary>
        static readonly int s_fwdHash = 438569 + UnityEngine.Animator.StringToHash("forward_speed");
        // Mit -crowd_magicatoggle 1 schaltet die Einstufung auch MagicaCloth-Komponenten.
        public static readonly bool MagicaToggle = CrowdBench.Arg("-crowd_magicatoggle", "0") != "0";
        /// <summary>
        /// Animator parameter hash, read from awake impostors in LateUpdate.
        /// </summary>
        static readonly int s_fwdSpeedHash = UnityEngine.Animator.StringToHash("forward_speed");

        /// <summary>
        /// Makes ByPlayer share the dictionary in m_states.
        /// </summary>
        public CrowdLod()
        {
            ByPlayer = m_states;
        }

        /// <summary>
        /// All settings flags, a ready impostor system, an active network client and a probe are
        /// needed. When any of them drops, SyncGhosts clears every ghost.
        /// </summary>
        public bool GhostsOn =>
            S.Any && S.Impostor && S.Dormant && S.Ghosts && ImpostorSystem.I.Ready && CrowdNetClient.Active && m_probe != null;

        /// <summary>
        /// Looks in three sources in order: the draw pose of a ghost, the transform of a live
        /// figure (found by a linear search, since m_states is keyed by Player), and the network
        /// prediction. It returns false with zero position and identity rotation when none knows
        /// the id.
        /// </summary>
        public bool TryRiderPose(ZDOID id, out Vector3 pos, out Quaternion rot)
        {
            if (m_ghosts.TryGetValue(id, out PState g) && g.Ghost)
            {
                pos = g.DrawPos;
                rot = g.DrawRot;
                return true;
            }
            foreach (PState st in m_states.Values)
            {
                if (st.Zdo == null || st.Zdo.m_uid != id || st.P == null) continue;
                pos = st.P.transform.position;
                rot = st.P.transform.rotation;
                return true;
            }
            if (CrowdNetClient.States.TryGetValue(id, out CrowdNetClient.CState cs))
            {
                pos = cs.Predict(Time.time);
                rot = Quaternion.Euler(0f, cs.DrawYaw, 0f);
                return true;
            }
            pos = Vector3.zero;
            rot = Quaternion.identity;
            return false;
        }

        /// <summary>
        /// True only for foreign player ZDOs that have network state but are not in the instance
        /// set from the last pass, so they exist only as ghosts.
        /// </summary>
        public bool IsGhostOnly(ZDO zdo)
        {
            if (!GhostsOn || zdo == null || zdo.GetPrefab() != s_playerPrefab || zdo.IsOwner()) return false;
            return CrowdNetClient.States.ContainsKey(zdo.m_uid) && !m_instSet.Contains(zdo.m_uid);
        }

        // Fremde Spieler, die nur als Geist gebraucht werden, gar nicht erst bauen; die uebrigen
        // hoechstens drei je Bild.
        public bool BlockCreate(ZDO zdo)
        {
            // Own ZDOs, non-players and ZDOs without network state are never blocked. Of those in
            // the instance set, only three per frame may be built; with a fourth call in the same
            // frame it returns true, and creation is tried again later.
            if (!GhostsOn || zdo == null || zdo.GetPrefab() != s_playerPrefab || zdo.IsOwner()) return false;
            if (!CrowdNetClient.States.ContainsKey(zdo.m_uid)) return false;
            if (!m_instSet.Contains(zdo.m_uid))
            {
                CreatesBlocked++;
                return true;
            }
            if (Time.frameCount != m_createdFrame)
            {
                m_createdFrame = Time.frameCount;
                m_createdCount = 0;
            }
            if (m_createdCount >= 3) return true;
            m_createdCount++;
            return false;
        }

        // Ein Geist wird wieder echtes Objekt: Zustand und Aussehen uebernehmen.
        public void OnCreated(ZDO zdo, GameObject go)
        {
            // Handles only objects that replace an existing ghost; other new players are picked up
            // by the next UpdateTiers.
            if (go == null || zdo == null || !S.Any || zdo.GetPrefab() != s_playerPrefab) return;
            Player p = go.GetComponent<Player>();
            if (p == null || p == Player.m_localPlayer || m_states.ContainsKey(p)) return;
            if (!m_ghosts.TryGetValue(zdo.m_uid, out PState ghost)) return;
            // Registered in the same maps as UpdateTiers uses, so the reverse lookups work at
            // once.
            PState st = Create(p);
            if (st == null) return;
            m_states[p] = st;
            if (st.Vis != null) ByVis[st.Vis] = st;
            if (st.Cae != null) ByCae[st.Cae] = st;
            if (st.Zsa != null) ByZsa[st.Zsa] = st;
            st.Crowd = ghost.Crowd;
            st.Seen = true;
            float now = Time.time;
            // Marked as initialised with the ghost's hash and the current DataRevision, so
            // UpdateTiers does not hash it again or treat it as new.
            st.Inited = true;
            st.EquipHash = ghost.EquipHash;
            st.EquipRev = zdo.DataRevision;
            RefreshParts(st);
            // Next periodic refresh after 20 s, plus two pending rereads from 0.4 s, which pick up
            // equipment that the new object applies over its first frames.
            st.NextRefresh = now + 20f;
            st.PendLeft = 2;
            st.PendAt = now + 0.4f;
            // If the figure would not be drawn in full and the ghost already had a look, the new
            // object starts as an impostor and continues the ghost's pose, gait and action, so
            // nothing jumps on screen. EnterImpostor reads Anim, so it must not be null.
            if (!m_realSet.Contains(zdo.m_uid) && ghost.Imp.Count > 0 && st.Anim != null)
            {
                st.Imp.Clear();
                st.Imp.AddRange(ghost.Imp);
                EnterImpostor(st, now);
                st.DrawPos = ghost.DrawPos;
                st.DrawRot = ghost.DrawRot;
                st.ImpPhase = ghost.ImpPhase;
                st.ImpSpeed = ghost.ImpSpeed;
                st.ActionClip = ghost.ActionClip;
                st.ActionT = ghost.ActionT;
                st.ActionStart = ghost.ActionStart;
            }
            // The ghost may stay in m_list until the next pass; with ImpOn false, LateUpdate no
            // longer draws it.
            m_ghosts.Remove(zdo.m_uid);
            ghost.ImpOn = false;
            m_byZdo[zdo.m_uid] = st;
            st.Zdo = zdo;
            // Appended unsorted; the next UpdateTiers sorts m_list again.
            m_list.Add(st);
        }

        /// <summary>
        /// Mark and sweep over the network states: every ghost is first unmarked, each fresh state
        /// without a live object keeps or creates its ghost, and ghosts left unmarked are removed
        /// at the end.
        /// </summary>
        void SyncGhosts(float now)
        {
            if (!GhostsOn)
            {
                if (m_ghosts.Count > 0) ClearGhosts();
                return;
            }
            ZDOMan zm = ZDOMan.instance;
            if (zm == null) return;
            foreach (PState g in m_ghosts.Values) g.Seen = false;
            NoZdoGhosts = 0;
            foreach (KeyValuePair<ZDOID, CrowdNetClient.CState> kv in CrowdNetClient.States)
            {
                ZDOID id = kv.Key;
                CrowdNetClient.CState cs = kv.Value;
                // States older than 10 s are skipped, so their ghost stays unmarked and is
                // removed.
                if (now - cs.Time > 10f) continue;
                // A live figure with a game object always wins over a ghost for the same id.
                if (m_byZdo.TryGetValue(id, out PState live) && !live.Ghost && live.P != null) continue;
                if (!m_ghosts.TryGetValue(id, out PState g))
                {
                    ZDO z = zm.GetZDO(id);
                    // Own ZDOs and non-players never get a ghost, and neither do ZDOs the scene
                    // has already built.
                    if (z != null && (z.IsOwner() || z.GetPrefab() != s_playerPrefab)) continue;
                    ZNetScene scene = ZNetScene.instance;
                    if (z != null && scene != null && scene.HaveInstance(z)) continue;
                    // A new ghost starts dormant and as an impostor at the predicted position, so
                    // LateUpdate ticks and draws it from the first frame.
                    g = new PState { Ghost = true, Id = id, ImpOn = true, Dormant = true, Zdo = z, Crowd = cs, VisLocal = m_ghostVisLocal };
                    g.DrawPos = cs.Predict(now);
                    g.DrawRot = Quaternion.Euler(0f, cs.DrawYaw, 0f);
                    g.ImpRoot = Matrix4x4.TRS(g.DrawPos, g.DrawRot, Vector3.one) * g.VisLocal;
                    m_ghosts[id] = g;
                }
                g.Seen = true;
                g.Crowd = cs;
                // The ZDO may not be known yet, or may have become invalid; it is fetched again
                // each pass.
                if (g.Zdo == null || !g.Zdo.IsValid())
                {
                    g.Zdo = zm.GetZDO(id);
                    if (g.Zdo == null)
                    {
                        // A ghost that had a ZDO and lost it is dropped. One that never had one
                        // keeps a fallback look.
                        if (g.Inited)
                        {
                            g.Seen = false;
                            continue;
                        }
                        if (g.Imp.Count == 0)
                        {
                            // Without a ZDO the outfit is unknown. The parity of the ID picks
                            // between the fallback looks stored under 0 and 1, else the one under
                            // 0, else the first one there is.
                            if (m_fallback.TryGetValue((int)id.ID & 1, out List<ImpostorSystem.PartInst> fb) || m_fallback.TryGetValue(0, out fb))
                            {
                                g.Imp.AddRange(fb);
                                g.LookFallback = true;
                            }
                            else
                            {
                                foreach (List<ImpostorSystem.PartInst> any in m_fallback.Values)
                                {
                                    g.Imp.AddRange(any);
                                    g.LookFallback = true;
                                    break;
                                }
                            }
                        }
                        NoZdoGhosts++;
                        continue;
                    }
                    // The ZDO turned out to be owned here or not a player, so the ghost is
                    // dropped.
                    if (g.Zdo.IsOwner() || g.Zdo.GetPrefab() != s_playerPrefab)
                    {
                        g.Zdo = null;
                        g.Seen = false;
                        continue;
                    }
                }
                // Fields are hashed again only when DataRevision changed. Imp is cleared only when
                // the outfit hash really changed, so the look lookups below fill it again.
                if (!g.Inited || g.Zdo.DataRevision != g.EquipRev)
                {
                    g.EquipRev = g.Zdo.DataRevision;
                    int hash = EquipHashOf(g.Zdo);
                    if (!g.Inited || hash != g.EquipHash)
                    {
                        g.EquipHash = hash;
                        g.Imp.Clear();
                    }
                    g.Inited = true;
                }
                // An exact cached look replaces an empty or fallback one; continue skips the model
                // fallback.
                if ((g.Imp.Count == 0 || g.LookFallback) && m_lookCache.TryGetValue(g.EquipHash, out List<ImpostorSystem.PartInst> look))
                {
                    g.Imp.Clear();
                    g.Imp.AddRange(look);
                    g.LookFallback = false;
                    continue;
                }
                // Otherwise a fallback by model index fills an empty ghost, marked so that the
                // exact look can replace it later.
                if (g.Imp.Count == 0 && g.Zdo != null && m_fallback.TryGetValue(g.Zdo.GetInt(ZDOVars.s_modelIndex, 0), out List<ImpostorSystem.PartInst> model))
                {
                    g.Imp.AddRange(model);
                    g.LookFallback = true;
                }
            }
            m_ghostRemove.Clear();
            foreach (KeyValuePair<ZDOID, PState> kv in m_ghosts)
                if (!kv.Value.Seen) m_ghostRemove.Add(kv.Key);
            // Statistics over all ghosts, taken before the unseen ones are removed.
            GhostsDrawable = 0;
            s_hs.Clear();
            foreach (PState g in m_ghosts.Values)
            {
                if (g.Imp.Count > 0 && !g.LookFallback) GhostsDrawable++;
                s_hs.Add(g.EquipHash);
            }
            GhostHashes = s_hs.Count;
            foreach (ZDOID id in m_ghostRemove) m_ghosts.Remove(id);
        }

        /// <summary>
        /// The sets and the release queue are emptied too, so no object is destroyed once ghosts
        /// are off.
        /// </summary>
        void ClearGhosts()
        {
            m_ghosts.Clear();
            m_instSet.Clear();
            m_realSet.Clear();
            m_release.Clear();
        }

        /// <summary>
        /// Probes are made even while GhostsOn is false, since GhostsOn itself needs a probe. At
        /// most one is made per frame, and never after a failure.
        /// </summary>
        void GhostFrame(float now)
        {
            if (!S.Any || !S.Impostor) return;
            if (m_probes.Count < ProbeCount && !m_probeFailed && ImpostorSystem.I.Ready && ZNetScene.instance != null) MakeProbe();
            if (!GhostsOn) return;
            // At most three releases per frame, because each destroys a whole game object.
            for (int i = 0; i < 3 && m_release.Count > 0; i++) Release(m_release.Dequeue());
            // Anziehen nur, wenn das Bild Luft hat, spaetestens aber alle 0,2 s.
            bool canDress = (Time.unscaledDeltaTime < 0.018f && now - m_lastDressAt > 0.008f) || now - m_lastDressAt > 0.2f;
            // canDress is passed by reference, so only one probe can dress per frame. Example: a
            // 16 ms frame with the last dress 10 ms ago allows it; with 30 ms frames it waits
            // until 0.2 s have passed.
            for (int i = 0; i < m_probes.Count; i++) BuildOneLook(m_probes[i], now, ref canDress);
        }

        // Echtes Objekt eines fernen Spielers abbauen und als Geist weiterfuehren.
        void Release(PState st)
        {
            // Returns without a change for own objects and for figures without network state,
            // since a ghost would have nothing to move it.
            if (st == null || st.P == null) return;
            ZNetView nv = st.Nview != null ? st.Nview : st.P.GetComponent<ZNetView>();
            ZDO z = nv != null ? nv.GetZDO() : null;
            if (z == null || z.IsOwner() || st.Crowd == null) return;
            // The figure came back into the instance set while queued, so the release is cancelled
            // and its timer starts again.
            if (m_instSet.Contains(z.m_uid))
            {
                st.NotInstSince = -1f;
                return;
            }
            // The ghost takes over the hash, the revision, the pose and the animation state, and
            // is marked initialised, so SyncGhosts clears its look only on a real outfit change.
            PState g = new PState
            {
                Ghost = true, Id = z.m_uid, ImpOn = true, Dormant = true, Zdo = z, Crowd = st.Crowd,
                VisLocal = m_ghostVisLocal, Inited = true, EquipHash = st.EquipHash, EquipRev = z.DataRevision
            };
            // An impostor continues from its draw pose, a fully drawn figure from its transform.
            g.DrawPos = st.ImpOn ? st.DrawPos : st.P.transform.position;
            g.DrawRot = st.ImpOn ? st.DrawRot : st.P.transform.rotation;
            g.ImpPhase = st.ImpPhase;
            g.ImpSpeed = st.ImpSpeed;
            g.ActionClip = st.ActionClip;
            g.ActionT = st.ActionT;
            g.ActionStart = st.ActionStart;
            g.ImpRoot = Matrix4x4.TRS(g.DrawPos, g.DrawRot, Vector3.one) * g.VisLocal;
            // An impostor's look is reused, and it seeds the look cache and the model fallback
            // when these are still empty. Otherwise a cached look for the same hash is used.
            if (st.ImpOn && st.Imp.Count > 0)
            {
                g.Imp.AddRange(st.Imp);
                if (!m_lookCache.ContainsKey(st.EquipHash)) m_lookCache[st.EquipHash] = new List<ImpostorSystem.PartInst>(st.Imp);
                int model = z.GetInt(ZDOVars.s_modelIndex, 0);
                if (!m_fallback.ContainsKey(model)) m_fallback[model] = new List<ImpostorSystem.PartInst>(st.Imp);
            }
            else if (m_lookCache.TryGetValue(st.EquipHash, out List<ImpostorSystem.PartInst> look))
            {
                g.Imp.AddRange(look);
            }
            m_ghosts[z.m_uid] = g;
            m_byZdo[z.m_uid] = g;
            m_list.Add(g);
            // The casts to object compare references, so the entries are also removed when Unity
            // already reports the components as destroyed.
            if ((object)st.Vis != null) ByVis.Remove(st.Vis);
            if ((object)st.Cae != null) ByCae.Remove(st.Cae);
            if ((object)st.Zsa != null) ByZsa.Remove(st.Zsa);
            m_states.Remove(st.P);
            ZNetScene scene = ZNetScene.instance;
            // The view is detached and the ZDO removed from the scene map, so the ZDO counts as
            // not built. BlockCreate then keeps it a ghost unless it enters the instance set
            // again.
            nv.ResetZDO();
            if (scene != null) s_sceneInst(scene).Remove(z);
            // Materials are collected before Destroy, while the renderers still exist, and
            // destroyed only afterwards.
            int own = MatFix ? CollectOwnMats(st.P.gameObject) : 0;
            Destroy(st.P.gameObject);
            if (own > 0)
            {
                foreach (Material m in s_relOwn) Destroy(m);
                MatsFreed += own;
                s_relOwn.Clear();
            }
            st.P = null;
            Released++;
        }

        // Materialkopien, die nur zu dieser Figur gehoeren und sonst nach dem Zerstoeren liegen bleiben.
        static int CollectOwnMats(GameObject go)
        {
            // Counts materials with a negative instance ID whose name ends in " (Instance)". If
            // anything throws, the set is emptied, so nothing is destroyed.
            s_relOwn.Clear();
            try
            {
                go.GetComponentsInChildren(true, s_relRend);
                for (int i = 0; i < s_relRend.Count; i++)
                {
                    Renderer r = s_relRend[i];
                    if (r == null) continue;
                    r.GetSharedMaterials(s_relMats);
                    for (int k = 0; k < s_relMats.Count; k++)
                    {
                        Material m = s_relMats[k];
                        if (m != null && m.GetInstanceID() < 0 && m.name.EndsWith(" (Instance)", StringComparison.Ordinal))
                            s_relOwn.Add(m);
                    }
                }
            }
            catch { s_relOwn.Clear(); }
            s_relRend.Clear();
            s_relMats.Clear();
            return s_relOwn.Count;
        }

        /// <summary>
        /// Builds a hidden player far below the world, with network init turned off and removed
        /// from the player and character lists. Everything but VisEquipment is disabled, along with
        /// the animator, physics and colliders. Each probe is offset 10 m in x.
        /// </summary>
        void MakeProbe()
        {
            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("Player");
                if (prefab == null)
                {
                    m_probeFailed = true;
                    return;
                }
                // The finally block resets the flag even when Instantiate throws, so later objects
                // still get normal network init.
                ZNetView.m_forceDisableInit = true;
                GameObject go;
                try { go = Instantiate(prefab, new Vector3(0f, -6000f, 0f), Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }
                go.name = "MelteVan_Anprobe";
                Player p = go.GetComponent<Player>();
                // Removed from these lists, so that UpdateTiers and other code that walks all
                // players never see it.
                Player.GetAllPlayers().Remove(p);
                Character.GetAllCharacters().Remove(p);
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(mb is VisEquipment)) mb.enabled = false;
                Animator anim = go.GetComponentInChildren<Animator>();
                if (anim != null) anim.enabled = false;
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.isKinematic = true;
                    rb.useGravity = false;
                }
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                go.transform.position = new Vector3(m_probes.Count * 10f, -6000f, 0f);
                PState st = new PState { P = p, Anim = anim, Vis = go.GetComponent<VisEquipment>() };
                st.Body = st.Vis != null ? st.Vis.m_bodyModel : null;
                m_probes.Add(new Probe { St = st });
                // The first probe becomes m_probe and supplies the root-to-animator offset that
                // all ghosts use.
                if (m_probe == null)
                {
                    m_probe = p;
                    if (anim != null) m_ghostVisLocal = go.transform.worldToLocalMatrix * anim.transform.localToWorldMatrix;
                    CrowdPlugin.Log.LogInfo("Crowd: Anprobe-Figur fuer ferne Spieler bereit");
                }
            }
            catch (Exception e)
            {
                m_probeFailed = true;
                CrowdPlugin.Log.LogWarning("Crowd: Anprobe-Figur geht nicht, ferne Spieler bleiben echte Objekte: " + e.Message);
            }
        }

        /// <summary>
        /// True when some probe is already working on this outfit hash.
        /// </summary>
        bool Busy(int hash)
        {
            foreach (Probe pr in m_probes)
                if (pr.Hash == hash) return true;
            return false;
        }

        /// <summary>
        /// Each call does one step. A running job is checked: it is dropped when no longer needed,
        /// and given up after 4 s. A free probe dresses the nearest ghost still lacking its look. A
        /// dressed probe, from the next frame on, reads its renderers and builds the look.
        /// </summary>
        void BuildOneLook(Probe pr, float now, ref bool canDress)
        {
            if (pr.Hash != 0)
            {
                bool wanted = false;
                foreach (PState g in m_ghosts.Values)
                {
                    if (g.EquipHash == pr.Hash && (g.Imp.Count == 0 || g.LookFallback))
                    {
                        wanted = true;
                        break;
                    }
                }
                // The job is dropped when no ghost still needs this outfit or when the cache
                // already has it.
                if (!wanted || m_lookCache.ContainsKey(pr.Hash)) pr.Hash = 0;
                else if (now - pr.Since > 4f)
                {
                    m_lookFailedAt[pr.Hash] = now;
                    LookTimeouts++;
                    pr.Hash = 0;
                }
            }
            if (pr.Hash == 0)
            {
                PState next = null;
                // m_list is sorted by distance, so the nearest ghost that needs a look is dressed
                // first.
                for (int i = 0; i < m_list.Count; i++)
                {
                    PState g = m_list[i];
                    if (!g.Ghost || (g.Imp.Count > 0 && !g.LookFallback)) continue;
                    if (g.Zdo == null || m_lookCache.ContainsKey(g.EquipHash) || Busy(g.EquipHash)) continue;
                    if (m_lookFailedAt.TryGetValue(g.EquipHash, out float failed) && now - failed < 10f) continue;
                    next = g;
                    break;
                }
                // Returning before canDress is used keeps the dressing slot free for the other
                // probes.
                if (next == null) return;
                if (!canDress) return;
                canDress = false;
                m_lastDressAt = now;
                pr.Hash = next.EquipHash;
                pr.Since = now;
                Dress(pr.St, next.Zdo);
                pr.DressFrame = Time.frameCount;
                LookAttempts++;
                return;
            }
            // Dressing and reading happen in different frames; in the dressing frame nothing more
            // is done.
            if (Time.frameCount <= pr.DressFrame) return;
            try
            {
                // A false build keeps the hash assigned, so it is tried again next frame until the
                // 4 s timeout.
                RefreshParts(pr.St);
                List<ImpostorSystem.PartInst> look = new List<ImpostorSystem.PartInst>();
                if (!ImpostorSystem.I.Build(pr.St, look))
                {
                    LookBuildFalse++;
                    return;
                }
                // The same list object serves as the cache entry and possibly as the model
                // fallback; each ghost copies its elements into its own Imp.
                m_lookCache[pr.Hash] = look;
                LooksBuilt++;
                int model = pr.St.Vis != null ? pr.St.Vis.GetModelIndex() : 0;
                if (!m_fallback.ContainsKey(model)) m_fallback[model] = look;
                foreach (PState g in m_ghosts.Values)
                {
                    if (g.EquipHash == pr.Hash && (g.Imp.Count == 0 || g.LookFallback))
                    {
                        g.Imp.Clear();
                        g.Imp.AddRange(look);
                        g.LookFallback = false;
                    }
                }
                pr.Hash = 0;
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Crowd: Aussehen bauen: " + e.Message);
                // A build that throws is treated like a timeout, with the same 10 s cooldown.
                m_lookFailedAt[pr.Hash] = now;
                pr.Hash = 0;
            }
        }

        /// <summary>
        /// Copies model, colours and every item slot from the ZDO onto the probe. The noBeard and
        /// noHair flags force slot 0. CustomUpdate applies it at once, while the body is read only
        /// next frame.
        /// </summary>
        void Dress(PState probe, ZDO z)
        {
            VisEquipment vis = probe.Vis;
            if (vis == null) return;
            vis.SetModel(z.GetInt(ZDOVars.s_modelIndex, 0));
            vis.SetSkinColor(z.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            vis.SetHairColor(z.GetVec3(ZDOVars.s_hairColor, Vector3.one));
            vis.SetLeftItem(z.GetInt(ZDOVars.s_leftItem, 0), z.GetInt(ZDOVars.s_leftItemVariant, 0), z.GetInt(ZDOVars.s_leftItemQuality, 0));
            vis.SetRightItem(z.GetInt(ZDOVars.s_rightItem, 0), z.GetInt(ZDOVars.s_rightItemQuality, 0));
            vis.SetLeftBackItem(z.GetInt(ZDOVars.s_leftBackItem, 0), z.GetInt(ZDOVars.s_leftBackItemVariant, 0), z.GetInt(ZDOVars.s_leftBackItemQuality, 0));
            vis.SetRightBackItem(z.GetInt(ZDOVars.s_rightBackItem, 0), z.GetInt(ZDOVars.s_rightBackItemQuality, 0));
            vis.SetChestItem(z.GetInt(ZDOVars.s_chestItem, 0));
            vis.SetLegItem(z.GetInt(ZDOVars.s_legItem, 0));
            vis.SetHelmetItem(z.GetInt(ZDOVars.s_helmetItem, 0));
            vis.SetShoulderItem(z.GetInt(ZDOVars.s_shoulderItem, 0), z.GetInt(ZDOVars.s_shoulderItemVariant, 0), z.GetInt(ZDOVars.s_shoulderItemQuality, 0));
            vis.SetUtilityItem(z.GetInt(ZDOVars.s_utilityItem, 0));
            vis.SetBeardItem(z.GetBool(ZDOVars.s_noBeard, false) ? 0 : z.GetInt(ZDOVars.s_beardItem, 0));
            vis.SetHairItem(z.GetBool(ZDOVars.s_noHair, false) ? 0 : z.GetInt(ZDOVars.s_hairItem, 0));
            vis.CustomUpdate(0f, Time.time);
        }

        /// <summary>
        /// Counts live figures and ghosts strictly inside radius r, by squared distance.
        /// </summary>
        public int CountNear(Vector3 pos, float r)
        {
            int n = 0;
            float r2 = r * r;
            foreach (PState st in m_states.Values)
                if (st.P != null && (st.P.transform.position - pos).sqrMagnitude < r2) n++;
            foreach (PState g in m_ghosts.Values)
                if ((g.DrawPos - pos).sqrMagnitude < r2) n++;
            return n;
        }

        /// <summary>
        /// Dormant live figures report their draw position, not their transform.
        /// </summary>
        public void ForEachDrawn(Action<ZDOID, Vector3> f)
        {
            foreach (PState st in m_states.Values)
                if (st.P != null && st.Zdo != null) f(st.Zdo.m_uid, st.Dormant ? st.DrawPos : st.P.transform.position);
            foreach (KeyValuePair<ZDOID, PState> kv in m_ghosts)
                f(kv.Key, kv.Value.DrawPos);
        }

        /// <summary>
        /// Lazy enumeration, so states must not be added or removed while a caller iterates it.
        /// </summary>
        public IEnumerable<Vector3> AllPositions()
        {
            foreach (PState st in m_states.Values)
                if (st.P != null) yield return st.P.transform.position;
            foreach (PState g in m_ghosts.Values)
                yield return g.DrawPos;
        }

        /// <summary>
        /// A bad -crowd_impswitch value is ignored and the previous value is kept. Product settings
        /// load only outside the bench and when the config enables them.
        /// </summary>
        void Awake()
        {
            I = this;
            try { SwitchesPerTick = int.Parse(CrowdBench.Arg("-crowd_impswitch", SwitchesPerTick.ToString())); } catch { }
            if (!CrowdPlugin.Bench && CrowdPlugin.CfgEnabled.Value) S = LodSettings.Product();
        }

        /// <summary>
        /// Everything is restored under the old settings first. Setting m_nextTiers to 0 makes the
        /// next Tick run a pass under the new ones.
        /// </summary>
        public void Apply(LodSettings s)
        {
            RestoreAll();
            S = s ?? LodSettings.Off();
            m_nextTiers = 0f;
        }

        /// <summary>
        /// Hysteresis: after 8 consecutive frames over 50 ms, maximumDeltaTime is capped at max(3 ×
        /// fixedDeltaTime, 0.04), for example 0.06 with a 0.02 step. After 120 consecutive frames
        /// under 30 ms it is restored. Frames from 30 to 50 ms change neither counter.
        /// </summary>
        void GuardPhysics()
        {
            if (s_origMaxDt < 0) s_origMaxDt = Time.maximumDeltaTime;
            float frameDt = Time.unscaledDeltaTime;
            if (frameDt > 0.05f) { m_slowFrames++; m_fastFrames = 0; }
            else if (frameDt < 0.03f) { m_fastFrames++; m_slowFrames = 0; }
            if (!PhysicsCapped && m_slowFrames >= 8)
            {
                Time.maximumDeltaTime = Mathf.Max(Time.fixedDeltaTime * 3f, 0.04f);
                PhysicsCapped = true;
                CrowdPlugin.Log.LogInfo("Crowd: Ueberlast, Physik-Schritte begrenzt (" + Time.maximumDeltaTime.ToString("0.000") + " s)");
            }
            else if (PhysicsCapped && m_fastFrames >= 120)
            {
                Time.maximumDeltaTime = s_origMaxDt;
                PhysicsCapped = false;
                CrowdPlugin.Log.LogInfo("Crowd: Last normal, Physik-Schritte wieder frei");
            }
        }

        /// <summary>
        /// Each stage catches its own exceptions, so one failure does not skip the others or leave
        /// the stopwatch running.
        /// </summary>
        void Update()
        {
            Prof.FrameEnd(Time.frameCount);
            if (S.Any) GuardPhysics();
            try { TrailMeshFix.Tick(); } catch { }
            Sw.Start();
            try { Tick(); } catch (Exception e) { CrowdPlugin.Log.LogWarning("CrowdLod: " + e); }
            Sw.Stop();
        }

        // Wann die naechste Einstufung faellig ist. Nicht in jedem Bild, die Distanzen aendern sich
        // ohnehin nur langsam, und die Sortierung ueber allen Spielern kostet.
        float m_nextTiers;

        /// <summary>
        /// Order: network tick, toggle key, live extrapolation, ghost work, tier pass, impostor
        /// tick, animation loop.
        /// </summary>
        void Tick()
        {
            CrowdNetClient.Tick();
            if (!CrowdPlugin.Bench && ZInput.instance != null && ZInput.GetKeyDown(CrowdPlugin.CfgToggleKey.Value))
            {
                // Im Netzspiel bestimmt der Server, ob die Einstufung laeuft.
                if (CrowdNetClient.Active && !EventCfg.Admin && S.Any)
                {
                    m_toast = "Crowd LOD stays on on this server";
                    m_toastUntil = Time.unscaledTime + 2.5f;
                }
                else
                {
                    // Without a network session, or for an admin, the key flips the settings and
                    // saves the choice in the config.
                    bool on = !S.Any;
                    Apply(on ? LodSettings.Product() : LodSettings.Off());
                    CrowdPlugin.CfgEnabled.Value = on;
                    m_toast = "Crowd LOD " + (on ? "ON" : "OFF");
                    m_toastUntil = Time.unscaledTime + 2.5f;
                }
            }
            // Einmal je Bild gelesen, alles weitere rechnet auf der Gleitkommazahl.
            float now = Time.time;
            // Reset here and counted by RateLoop and BudgetLoop.
            AnimUpdatesFrame = 0;
            // Works on m_list from the previous pass, so it can lag up to 0.25 s behind joins and
            // leaves.
            ExtrapolateLive(now);
            try { GhostFrame(now); } catch (Exception e) { CrowdPlugin.Log.LogWarning("Geister: " + e.Message); }
            if (now >= m_nextTiers)
            {
                m_nextTiers = now + 0.25f;
                Prof.B(Prof.Tiers);
                UpdateTiers(now);
                Prof.E(Prof.Tiers);
            }
            // Ghost work and tiering above run even when off, so that restores and ghost cleanup
            // still happen.
            if (!S.Any) return;

            // The impostor tick gets a larger budget argument in bench mode.
            if (S.Impostor) { Prof.B(Prof.ImpBake); ImpostorSystem.I.Tick(CrowdPlugin.Bench ? 4f : 2f); Prof.E(Prof.ImpBake); }

            Prof.B(Prof.Budget);
            // Animation mode 1 uses fixed rates, 3 and 4 a per-frame budget; other modes leave the
            // animators to Unity.
            if (S.Anim == 1) RateLoop(now);
            else if (S.Anim == 3 || S.Anim == 4) BudgetLoop(now);
            Prof.E(Prof.Budget);
        }

        // Nah an der Kamera in jedem Bild, mit zunehmender Entfernung seltener.
        void RateLoop(float now)
        {
            for (int i = 0; i < m_list.Count; i++)
            {
                PState st = m_list[i];
                // Only figures whose animator SetTier took over are updated here.
                if (!st.AnimManual || st.Anim == null || now < st.NextAnimT) continue;
                // An invisible body is checked again after 0.2 s, with no update in between.
                if (S.Cull && st.Body != null && !st.Body.isVisible) { st.NextAnimT = now + 0.2f; continue; }
                float dt = now - st.LastAnimT;
                if (dt > 0.5f) dt = 0.5f;
                st.LastAnimT = now;
                // Example: RateMid 10 gives the next update 0.1 s later, and the elapsed time is
                // capped at 0.5 s.
                st.NextAnimT = now + 1f / RateFor(st.Tier);
                if (dt > 0f) { st.Anim.Update(dt); AnimUpdatesFrame++; }
            }
        }

        // Harter Deckel je Bild: nur S.Budget Figuren bekommen ein Animator-Update, die am laengsten
        // wartenden zuerst, ferne Stufen mit geringerem Gewicht.
        void BudgetLoop(float now)
        {
            m_far.Clear();
            for (int i = 0; i < m_list.Count; i++)
            {
                PState st = m_list[i];
                // Impostors and figures with an invisible body are skipped.
                if (!st.AnimManual || st.Anim == null || st.ImpOn || (st.Body != null && !st.Body.isVisible)) continue;
                // Example: tier 1 waiting 0.3 s has priority 0.3, tier 2 waiting 0.4 s has 0.2, so
                // the tier 1 figure goes first.
                float wSkip = st.Tier <= 1 ? 1f : (st.Tier == 2 ? 0.5f : 0.25f);
                st.Prio = (now - st.LastAnimT) * wSkip;
                m_far.Add(st);
            }
            // Sorting is needed only when there are more candidates than the budget.
            if (m_far.Count > S.Budget) m_far.Sort((a, b) => b.Prio.CompareTo(a.Prio));
            int n = Mathf.Min(S.Budget, m_far.Count);
            float dtn = Mathf.Max(0.0001f, Time.deltaTime);
            for (int i = 0; i < n; i++)
            {
                PState st = m_far[i];
                float dt = now - st.LastAnimT;
                if (dt > 0.5f) dt = 0.5f;
                st.LastAnimT = now;
                if (dt <= 0f) continue;
                // Mode 3 steps the animator directly. Otherwise the animator is switched on with
                // its speed scaled by elapsed time over frame time, capped at 30, so the normal
                // animation pass makes up the time. Example: 0.1 s waited at 0.02 s frames gives
                // five times the speed.
                if (S.Anim == 3) st.Anim.Update(dt);
                else
                {
                    st.SavedSpeed = st.Anim.speed;
                    st.Anim.speed = st.SavedSpeed * Mathf.Min(30f, dt / dtn);
                    st.Anim.enabled = true; st.ToggledOn = true;
                    Toggled.Add(st);
                }
                AnimUpdatesFrame++;
            }
        }

        public int AnimUpdatesFrame;

        // Nach der Animation: zugeschaltete Animatoren wieder auf ihre Geschwindigkeit und aus.
        public void AfterAnimation()
        {
            // Only states still marked ToggledOn are touched; the list is emptied each call.
            for (int i = 0; i < Toggled.Count; i++)
            {
                PState st = Toggled[i];
                if (st.Anim == null || !st.ToggledOn) continue;
                st.Anim.speed = st.SavedSpeed;   // sonst kriechen die echten Spieler
                // Only animators that SetTier had switched off go back off; the others stay
                // enabled.
                if (st.AnimByUs) st.Anim.enabled = false;
                st.ToggledOn = false;
            }
            Toggled.Clear();
        }

        // Nur einmal je Bild rechnen.
        public bool SkipFixed(ref int lastFrame, ref float lastT, ref float dt)
        {
            // The caller keeps lastFrame and lastT. A second call in the same frame returns true.
            // The first call widens dt to the time since the last run, clamped to [fixedDeltaTime,
            // 0.1]: with a 0.02 step and a 45 ms frame, dt becomes 0.045. While lastFrame is still
            // negative, dt stays unchanged.
            if (!S.Any || !S.OneFixed) return false;
            int f = Time.frameCount;
            if (lastFrame == f) return true;     // schon gerechnet, der Aufrufer bleibt stehen
            float t = Time.time;
            if (lastFrame >= 0) dt = Mathf.Clamp(t - lastT, Time.fixedDeltaTime, 0.1f);  // Sammelschritt
            lastFrame = f; lastT = t;
            return false;
        }

        // Die Zeit, die die Worker aus ImpostorSystem brauchen.
        public readonly Stopwatch SwImpPar = new Stopwatch();

        /// <summary>
        /// Tiers 0 and 1 share RateMid.
        /// </summary>
        float RateFor(int tier)
        {
            if (tier <= 1) return S.RateMid;
            if (tier == 2) return S.RateFar;
            return S.RateVeryFar;
        }

        /// <summary>
        /// The local collider is cached. Its instance ID marks which pairs were set to ignore, so a
        /// new local collider makes every pair be set again.
        /// </summary>
        Collider m_ownCol;
        int m_ownColId;
        public static long CollideIgnored;

        // Den eigenen Spieler nicht mit nahen fremden Spielern zusammenstossen lassen. Alle 120 Bilder
        // erneuert, falls ein Collider neu aufgebaut wurde.
        void IgnorePlayerCollisions()
        {
            // Only live figures within 25 m are handled. Missing or inactive colliders reset
            // ColFor, so the pair is set again when they come back.
            Player me = Player.m_localPlayer;
            if (!NoCollide || me == null) return;
            if (m_ownCol == null)
            {
                m_ownCol = me.GetComponent<CapsuleCollider>();
                m_ownColId = m_ownCol != null ? m_ownCol.GetInstanceID() : 0;
            }
            if (m_ownCol == null) return;
            Vector3 mp = me.transform.position;
            for (int i = 0; i < m_list.Count; i++)
            {
                PState st = m_list[i];
                if (st.Ghost || st.P == null) continue;
                if ((st.P.transform.position - mp).sqrMagnitude > 25f * 25f) continue;
                if (st.Col == null) st.Col = st.P.GetComponent<CapsuleCollider>();
                if (st.Col == null || !st.Col.enabled || !st.Col.gameObject.activeInHierarchy) { st.ColFor = 0; continue; }
                // A pair is set again after 120 frames even with the same own collider.
                if (st.ColFor == m_ownColId && Time.frameCount - st.ColFrame < 120) continue;
                Physics.IgnoreCollision(m_ownCol, st.Col, true);
                st.ColFor = m_ownColId;
                st.ColFrame = Time.frameCount;
                CollideIgnored++;
            }
        }

        /// <summary>
        /// Recomputed every 0.25 s. It syncs live players and ghosts into the sorted m_list, sets
        /// the instance and real sets, queues releases, assigns tiers, refreshes parts within the
        /// budget, switches impostors in and out, and rebuilds m_byZdo and the name-tag set.
        /// </summary>
        void UpdateTiers(float now)
        {
            // Nach der Kamera richten: auch im Zusehen (spectate) ist Player.m_localPlayer der
            // Zuschauer selbst, irgendwo auf der Karte.
            Camera cam = Utils.GetMainCamera();
            // Ignores collisions with nearby players first; any error is logged once and the rest
            // of the pass still runs.
            Player me = Player.m_localPlayer;
            try { IgnorePlayerCollisions(); }
            catch (Exception e) { LogOnce("Zusammenstoesse", e); }

            List<Player> players = Player.GetAllPlayers();
            // Mark and sweep: players missing from the game's list, or whose Player was destroyed,
            // are removed with their reverse lookups.
            foreach (KeyValuePair<Player, PState> kv in m_states) kv.Value.Seen = false;

            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || p == me) continue;
                if (!m_states.TryGetValue(p, out PState st))
                {
                    Prof.B(Prof.Create); st = Create(p); Prof.E(Prof.Create);
                    if (st == null) continue;
                    m_states[p] = st;
                    if (st.Vis != null) ByVis[st.Vis] = st;
                    if (st.Cae != null) ByCae[st.Cae] = st;
                    if (st.Zsa != null) ByZsa[st.Zsa] = st;
                }
                st.Seen = true;
            }
            m_remove.Clear();
            foreach (KeyValuePair<Player, PState> kv in m_states)
                if (!kv.Value.Seen || kv.Key == null) m_remove.Add(kv.Key);
            foreach (Player p in m_remove)
            {
                PState st = m_states[p];
                if ((object)st.Vis != null) ByVis.Remove(st.Vis);
                if ((object)st.Cae != null) ByCae.Remove(st.Cae);
                if ((object)st.Zsa != null) ByZsa.Remove(st.Zsa);
                m_states.Remove(p);
            }

            // Live states first, then ghosts after SyncGhosts, then everything sorted by distance.
            m_list.Clear();
            m_list.AddRange(m_states.Values);
            // Geister auch einstufen.
            SyncGhosts(now);
            m_list.AddRange(m_ghosts.Values);
            // The camera comes first, then the local player, then the origin.
            Vector3 anchor = cam != null ? cam.transform.position
                : (me != null ? me.transform.position : Vector3.zero);
            for (int i = 0; i < m_list.Count; i++)
                m_list[i].Dist = Vector3.Distance(anchor, m_list[i].Ghost ? m_list[i].DrawPos : m_list[i].P.transform.position);
            m_list.Sort(s_byDist);

            bool ready = ImpostorSystem.I.Ready;
            // -1 matches no tier, so SetTier runs for every figure below.
            if (ready != m_lastReady)
            {
                // Wenn die Figurenzeichnung hoch- oder herunterkommt, jede Figur neu einstufen.
                m_lastReady = ready;
                foreach (PState o in m_list) o.Tier = -1;
            }

            Remote = m_list.Count;
            Visible = 0;
            ImpCount = 0;
            Array.Clear(TierCount, 0, 4);

            // Per-pass budgets: heavy part refreshes and switches back to real.
            int heavy = HeavyPerTick;
            int switches = SwitchesPerTick > 0 ? SwitchesPerTick : int.MaxValue;

            // Read once, so the whole pass treats ghosts alike.
            bool ghosts = GhostsOn;
            // Built from scratch each pass; between passes BlockCreate and IsGhostOnly see the
            // last result.
            m_instSet.Clear();
            m_realSet.Clear();
            GhostCount = 0;
            InstCount = 0;
            for (int i = 0; i < m_list.Count; i++)
            {
                PState st = m_list[i];
                // Echt bleibt, wer nah genug ist; wer schon echt ist, mit etwas Spielraum.
                bool real = !st.Ghost && st.P != null && !st.ImpOn
                    ? (i < S.ImpFull + 6 || st.Dist < S.ImpDist + 5f) && i < S.RealMax + 8
                    : (i < S.ImpFull || st.Dist < S.ImpDist) && i < S.RealMax - 4;
                // True for every figure with a game object, including impostors.
                bool hasObject = !st.Ghost && st.P != null;
                // Als Objekt behalten: die echten und ein Band dahinter.
                bool inst = real || (hasObject ? (i < S.InstMax + S.InstBand && st.Dist < S.InstDist + 10f)
                                           : (i < S.InstMax && st.Dist < S.InstDist));

                ZDOID gid = st.Ghost ? st.Id : (st.Zdo != null ? st.Zdo.m_uid : ZDOID.None);
                if (ghosts && !gid.IsNone())
                {
                    if (inst) m_instSet.Add(gid);
                    if (real) m_realSet.Add(gid);
                }
                // Ghosts count as tier 3 impostors and skip all object work below.
                if (st.Ghost)
                {
                    GhostCount++;
                    ImpCount++;
                    TierCount[3]++;
                    continue;
                }
                InstCount++;

                // Fremde Figuren, die laenger nicht mehr als Objekt gebraucht werden, zum Freigeben vormerken.
                if (ghosts && !inst && st.Crowd != null && st.Zdo != null && !st.Zdo.IsOwner())
                {
                    if (st.NotInstSince < 0f) st.NotInstSince = now;
                    else if (now - st.NotInstSince > S.InstHold && !st.ReleaseQueued)
                    {
                        st.ReleaseQueued = true;
                        m_release.Enqueue(st);
                    }
                }
                else { st.NotInstSince = -1f; st.ReleaseQueued = false; }

                if (st.Body != null && st.Body.isVisible) Visible++;

                // Tier 0 needs both rank below FullCount and distance below FullDist. Example with
                // FullCount 8, FullDist 30, MidDist 60: rank 3 at 35 m is tier 1. With settings
                // off, every figure is tier 0.
                int tier = 0;
                if (S.Any)
                {
                    if (i < S.FullCount && st.Dist < S.FullDist) tier = 0;
                    else if (st.Dist < S.MidDist) tier = 1;
                    else if (st.Dist < S.FarDist) tier = 2;
                    else tier = 3;
                }
                TierCount[tier]++;

                int hash = st.EquipHash;
                if (st.Zdo != null && (st.Zdo.DataRevision != st.EquipRev || !st.Inited))
                {
                    // DataRevision zaehlt jeden Schreibvorgang im Objekt, nicht nur zur Ausruestung. Nur bei
                    // neuem Stand die Felder lesen.
                    st.EquipRev = st.Zdo.DataRevision;
                    hash = EquipHashOf(st.Zdo);
                }
                // First pass for a figure: parts are read, its tier is set to -1, and the periodic
                // refresh is spread over 20 to 25 s.
                if (!st.Inited)
                {
                    st.Inited = true;
                    st.EquipHash = hash;
                    Prof.B(Prof.Refresh); RefreshParts(st); Prof.E(Prof.Refresh);
                    st.Tier = -1;
                    st.NextRefresh = now + 20f + (float)m_rng.NextDouble() * 5f;
                }
                else if (hash != st.EquipHash)
                {
                    // A new outfit starts the two rereads below.
                    st.EquipHash = hash;
                    // Neues Aussehen zweimal nachlesen, kurz nach dem Wechsel und noch einmal spaeter.
                    st.PendLeft = 2;
                    st.PendAt = now + 0.3f;
                }
                // Due when a reread is pending, or for non-impostors when the periodic refresh is
                // due. The budget lets six through per pass; the rest stay due.
                bool heavyDue = (st.PendLeft > 0 && now >= st.PendAt) || (!st.ImpOn && now >= st.NextRefresh);
                if (heavyDue && heavy > 0)
                {
                    heavy--;
                    HeavyRefreshes++;
                    if (st.PendLeft > 0) { st.PendLeft--; st.PendAt = now + 1.5f; }
                    st.NextRefresh = now + 20f + (float)m_rng.NextDouble() * 5f;
                    Prof.B(Prof.Refresh);
                    // An impostor rebuilds its look. Otherwise tier -1 makes SetTier apply the
                    // settings to renderers that appeared since.
                    if (st.ImpOn) RefreshImpostor(st);
                    else { RefreshParts(st); st.Tier = -1; }
                    Prof.E(Prof.Refresh);
                }

                // When SetTier throws, the tier is still recorded, so it is not retried on every
                // pass.
                if (tier != st.Tier)
                {
                    try { SetTier(st, tier, now); }
                    catch (Exception e) { st.Tier = tier; LogOnce("SetTier", e); }
                }

                // Figures that are not real become impostors. A failed build leaves the object as
                // it is, to be tried again next pass.
                bool wantImp = S.Any && S.Impostor && ImpostorSystem.I.Ready && !real;
                if (wantImp && !st.ImpOn)
                {
                    try
                    {
                        if (ImpostorSystem.I.Build(st, st.Imp)) EnterImpostor(st, now);
                    }
                    catch (Exception e) { LogOnce("EnterImpostor", e); }
                }
                else if (!wantImp && st.ImpOn)
                {
                    // Rueckwechsel je Tick begrenzen.
                    if (switches > 0) { switches--; ExitImpostor(st); }
                    else SwitchDeferred++;
                }
                if (st.ImpOn) ImpCount++;
            }

            // Einmal je Einstufung aufbauen, nicht bei jedem Aufruf.
            m_byZdo.Clear();
            // Refreshes Zdo and Crowd for every live state. TryGetValue sets Crowd to null when
            // the ZDO has no network state.
            foreach (PState st in m_list)
            {
                if (st.Ghost) { m_byZdo[st.Id] = st; continue; }
                if (st.Nview == null && st.P != null) st.Nview = st.P.GetComponent<ZNetView>();
                ZDO z = st.Nview != null ? st.Nview.GetZDO() : null;
                st.Zdo = z;
                if (z != null) { m_byZdo[z.m_uid] = st; CrowdNetClient.States.TryGetValue(z.m_uid, out st.Crowd); }
                else st.Crowd = null;
            }

            // Namensschilder nur fuer die naechsten Spieler. Der Aufrufer prueft nur noch einen Treffer im Satz.
            NameAllowed.Clear();
            // m_list is sorted, so the nearest players inside NameTagDist get the tags; ghosts are
            // left out since they have no Player.
            if (S.Any && S.LimitNames)
            {
                for (int i = 0; i < m_list.Count && NameAllowed.Count < S.NameTags; i++)
                    if (m_list[i].Dist < S.NameTagDist && m_list[i].P != null) NameAllowed.Add(m_list[i].P);
            }

            // Erst bauen wenn schon Spieler da sind.
            if (!ImpostorSystem.I.Ready && S.Any && S.Impostor && m_list.Count > 0)
                for (int i = 0; i < m_list.Count; i++)
                    if (m_list[i].P != null) { ImpostorSystem.I.TryInit(m_list[i].P); break; }
        }

        public IEnumerable<PState> States => m_states.Values;

        /// <summary>
        /// False for unknown IDs; uses the map from the last pass.
        /// </summary>
        public bool IsDormant(ZDOID id)
            => m_byZdo.TryGetValue(id, out PState st) && st.Dormant;

        // Echte fremde Figuren jedes Bild auf die vorhergesagte Stelle setzen.
        void ExtrapolateLive(float now)
        {
            // RefreshRel runs before any prediction in this frame.
            if (!CrowdNetClient.Active) return;
            CrowdNetClient.RefreshRel();
            for (int i = 0; i < m_list.Count; i++)
            {
                PState st = m_list[i];
                // Dormant figures are posed in LateUpdate; own, invalid or gone states are left
                // alone.
                if (st.Dormant || st.Crowd == null || st.Zdo == null || !st.Zdo.IsValid() || st.Zdo.IsOwner()) continue;
                CrowdNetClient.CState cs = st.Crowd;
                if (cs.Gone) continue;
                Vector3 pos = cs.Predict(now);
                // The ZDO position is always set. The transform follows only when smoothing and
                // interpolation are on and the ZDO has no SyncTransform connection.
                st.Zdo.SetPosition(pos);
                if (LiveSmooth && st.P != null && CrowdNetClient.Interp
                    && st.Zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform).IsNone())
                {
                    st.P.transform.position = pos;
                    LiveSet++;
                }
                // A pending full pose is applied once, as soon as its time has come.
                if (cs.PoseDue && now >= cs.PoseAt)
                {
                    cs.PoseDue = false;
                    CrowdNetClient.ApplyFull(st.Zdo, st.Zdo.m_uid, cs);
                }
            }
        }

        /// <summary>
        /// The key is the context plus the exception type name, so another exception type in the
        /// same place is logged again.
        /// </summary>
        void LogOnce(string what, Exception e)
        {
            if (m_logged.Add(what + e.GetType().Name))
                CrowdPlugin.Log.LogWarning("CrowdLod " + what + ": " + e);
        }

        /// <summary>
        /// EnterImpostor disabled VisEquipment on dormant figures, so it is driven by hand here to
        /// apply new gear. Newly found renderers are hidden too, and a failed build keeps the old
        /// look.
        /// </summary>
        void RefreshImpostor(PState st)
        {
            if (st.Dormant && st.Vis != null)
            {
                try { st.Vis.CustomUpdate(0f, Time.time); } catch { }
            }
            RefreshParts(st);
            foreach (Renderer r in st.Rends)
            {
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    st.ForcedOff.Add(r);
                }
            }
            List<ImpostorSystem.PartInst> parts = new List<ImpostorSystem.PartInst>();
            if (ImpostorSystem.I.Build(st, parts))
            {
                st.Imp.Clear();
                st.Imp.AddRange(parts);
            }
        }

        /// <summary>
        /// Combines the listed ints, the hashes of both colours and a bit each for noBeard (1) and
        /// noHair (2) with the 17/31 scheme. Overflow wraps, and a null ZDO gives 0.
        /// </summary>
        public static int EquipHashOf(ZDO z)
        {
            if (z == null) return 0;
            int h = 17;
            foreach (int key in s_equipInts) h = h * 31 + z.GetInt(key, 0);
            h = h * 31 + z.GetVec3(ZDOVars.s_skinColor, Vector3.zero).GetHashCode();
            h = h * 31 + z.GetVec3(ZDOVars.s_hairColor, Vector3.zero).GetHashCode();
            h = h * 31 + (z.GetBool(ZDOVars.s_noBeard, false) ? 1 : 0) + (z.GetBool(ZDOVars.s_noHair, false) ? 2 : 0);
            return h;
        }

        /// <summary>
        /// Impostors get an action clip; live figures get the animator trigger, with errors
        /// ignored.
        /// </summary>
        public void OnTrigger(ZDOID id, string name)
        {
            if (!m_byZdo.TryGetValue(id, out PState st)) return;
            if (st.ImpOn)
            {
                OnTrigger(st, name);
                return;
            }
            if (st.Anim != null)
            {
                try { st.Anim.SetTrigger(name); } catch { }
            }
        }

        /// <summary>
        /// Names without a clip are ignored, and the same clip within 0.4 s is not started again.
        /// </summary>
        public void OnTrigger(PState st, string name)
        {
            if (!st.ImpOn || !S.Any || !S.Impostor) return;
            float now = Time.time;
            int clip = ImpostorSystem.I.ActionClip(name);
            if (clip < 0) return;
            if (clip == st.ActionClip && now - st.ActionStart < 0.4f) return;
            st.ActionClip = clip;
            st.ActionT = 0f;
            st.ActionStart = now;
        }

        /// <summary>
        /// Needs P and Anim. Every renderer, behaviour and cloth it switches off is recorded in
        /// ForcedOff, DormOff or DormCloth, so that ExitImpostor switches back exactly those.
        /// </summary>
        void EnterImpostor(PState st, float now)
        {
            ImpSwitches++;
            st.ImpOn = true;
            // The refresh time is spread over 3 to 5 s.
            st.NextImpRefresh = now + 3f + (float)m_rng.NextDouble() * 2f;
            if (st.Rb == null) st.Rb = st.P.GetComponent<Rigidbody>();
            if (st.Nview == null) st.Nview = st.P.GetComponent<ZNetView>();
            // Offset from the root to the animator; impostor matrices are built from the draw pose
            // times this offset.
            st.VisLocal = st.P.transform.worldToLocalMatrix * st.Anim.transform.localToWorldMatrix;
            st.DrawPos = st.P.transform.position;
            st.DrawRot = st.P.transform.rotation;
            ZDO z = st.Nview != null ? st.Nview.GetZDO() : null;
            if (z != null)
            {
                st.LastZPos = z.GetPosition();
                st.LastZTime = now;
            }
            foreach (Renderer r in st.Rends)
            {
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    st.ForcedOff.Add(r);
                }
            }
            // In dormant mode everything enabled except ZNetView is switched off, and MagicaCloth
            // too when its toggle is on. The rigidbody becomes kinematic, and the animator object
            // is deactivated when it is a child of the root.
            if (S.Dormant)
            {
                st.Dormant = true;
                foreach (Component c in st.P.GetComponentsInChildren<Component>(true))
                {
                    Behaviour b = c as Behaviour;
                    if (b == null || !b.enabled || b is ZNetView) continue;
                    if (!MagicaToggle && b.GetType().Name == "MagicaCloth") continue;
                    b.enabled = false;
                    st.DormOff.Add(b);
                }
                foreach (Cloth cloth in st.P.GetComponentsInChildren<Cloth>(true))
                {
                    if (cloth.enabled)
                    {
                        cloth.enabled = false;
                        st.DormCloth.Add(cloth);
                    }
                }
                if (st.Rb != null)
                {
                    st.OrigKinematic = st.Rb.isKinematic;
                    st.Rb.isKinematic = true;
                }
                if (st.Anim != null && st.Anim.gameObject.activeSelf && st.Anim.transform != st.P.transform)
                {
                    st.Anim.gameObject.SetActive(false);
                    st.VisualOff = true;
                }
            }
        }

        /// <summary>
        /// Reverses EnterImpostor. For dormant figures it first applies the full network pose and
        /// the predicted position, then moves the rigidbody and the transform there, and only then
        /// enables the behaviours again. Tier -1 makes the next pass apply all settings again.
        /// </summary>
        void ExitImpostor(PState st)
        {
            ImpSwitches++;
            st.ImpOn = false;
            st.Imp.Clear();
            foreach (Renderer r in st.ForcedOff)
                if (r != null) r.forceRenderingOff = false;
            st.ForcedOff.Clear();
            if (!st.Dormant) return;
            st.Dormant = false;
            if (st.VisualOff && st.Anim != null) st.Anim.gameObject.SetActive(true);
            st.VisualOff = false;
            ZDO z = st.Nview != null ? st.Nview.GetZDO() : null;
            if (z != null && st.Crowd != null && !z.IsOwner())
            {
                CrowdNetClient.ApplyFull(z, z.m_uid, st.Crowd);
                z.SetPosition(st.Crowd.Predict(Time.time));
            }
            if (st.Rb != null)
            {
                st.Rb.isKinematic = st.OrigKinematic;
                if (z != null)
                {
                    st.Rb.position = z.GetPosition();
                    st.P.transform.position = z.GetPosition();
                }
            }
            foreach (Behaviour b in st.DormOff)
                if (b != null) b.enabled = true;
            // Re-enabling all behaviours also switched the animator on; a manually driven one is
            // switched off again.
            if (st.AnimByUs && st.Anim != null) st.Anim.enabled = false;
            foreach (Cloth cloth in st.DormCloth)
                if (cloth != null) cloth.enabled = true;
            st.DormOff.Clear();
            st.DormCloth.Clear();
            st.Tier = -1;
        }

        // Ruhende Figur: Stellung aus der Vorhersage des Netzes oder aus dem Objekt selbst.
        void TickDormant(PState st, float now, float dt)
        {
            // Runs inside Parallel.For and writes only to its own state.
            if (st.ActionClip >= 0) st.ActionT += dt;
            CrowdNetClient.CState cs = st.Crowd;
            if (cs != null)
            {
                Vector3 target = cs.Predict(now);
                float speed;
                // With interpolation, a gap over 0.25 s since the last tick captures the offset
                // from the prediction; offsets over 5 m are dropped. The offset decays by exp(-7
                // dt), so about half of it is left after 0.1 s.
                if (CrowdNetClient.Interp)
                {
                    if (now - st.LastDormTick > 0.25f)
                    {
                        st.DrawOff = st.DrawPos - target;
                        if (st.DrawOff.sqrMagnitude > 25f) st.DrawOff = Vector3.zero;
                    }
                    st.LastDormTick = now;
                    if (st.DrawOff.x != 0f || st.DrawOff.y != 0f || st.DrawOff.z != 0f)
                    {
                        st.DrawOff *= Mathf.Exp(-dt * 7f);
                        if (st.DrawOff.sqrMagnitude < 0.0001f) st.DrawOff = Vector3.zero;
                    }
                    st.DrawPos = target + st.DrawOff;
                    speed = cs.DrawSpeed(now);
                }
                else
                {
                    // Without interpolation, the pose snaps beyond 30 m; otherwise it lerps,
                    // faster (rate 10) within 4 m and slower (rate 5) beyond.
                    float d2 = (target - st.DrawPos).sqrMagnitude;
                    if (d2 > 900f) st.DrawPos = target;
                    else st.DrawPos = Vector3.Lerp(st.DrawPos, target, 1f - Mathf.Exp(-dt * (d2 > 16f ? 5f : 10f)));
                    speed = Mathf.Abs(cs.Fwd);
                    float flat = new Vector3(cs.Vel.x, 0f, cs.Vel.z).magnitude;
                    // When moving faster than 0.5 m/s with a forward value under 0.3, the flat
                    // velocity is used as the speed.
                    if (flat > 0.5f && speed < 0.3f) speed = flat;
                }
                st.DrawRot = Quaternion.Slerp(st.DrawRot, Quaternion.Euler(0f, cs.DrawYaw, 0f), 1f - Mathf.Exp(-dt * 8f));
                st.ImpSpeed = Mathf.Lerp(st.ImpSpeed, speed, 1f - Mathf.Exp(-dt * 6f));
                st.ImpRoot = Matrix4x4.TRS(st.DrawPos, st.DrawRot, Vector3.one) * st.VisLocal;
                return;
            }
            // Without network state, the ZDO position is pushed forward by its velocity for up to
            // 0.5 s after it last changed, and the pose snaps beyond 8 m.
            ZDO z = st.Zdo;
            if (z == null) return;
            Vector3 zpos = z.GetPosition();
            if ((zpos - st.LastZPos).sqrMagnitude > 1e-06f)
            {
                st.LastZPos = zpos;
                st.LastZTime = now;
            }
            Vector3 vel = z.GetVec3(ZDOVars.s_velHash, Vector3.zero);
            Vector3 want = zpos + vel * Mathf.Min(now - st.LastZTime, 0.5f);
            if ((want - st.DrawPos).sqrMagnitude > 64f) st.DrawPos = want;
            else st.DrawPos = Vector3.Lerp(st.DrawPos, want, 1f - Mathf.Exp(-dt * 8f));
            st.DrawRot = Quaternion.Slerp(st.DrawRot, z.GetRotation(), 1f - Mathf.Exp(-dt * 8f));
            // The speed is the larger of the flat velocity and the forward float stored in the
            // ZDO.
            float zspeed = Mathf.Max(new Vector3(vel.x, 0f, vel.z).magnitude, Mathf.Abs(z.GetFloat(s_fwdHash, 0f)));
            st.ImpSpeed = Mathf.Lerp(st.ImpSpeed, zspeed, 1f - Mathf.Exp(-dt * 6f));
            st.ImpRoot = Matrix4x4.TRS(st.DrawPos, st.DrawRot, Vector3.one) * st.VisLocal;
        }

        /// <summary>
        /// Enables MotionProbe, a movement measurement that has nothing to do with the dressing
        /// probes.
        /// </summary>
        public bool ProbeOn;
        public int ProbeSprints, ProbeJumps, ProbeFigs;
        public double ProbeFigSec, ProbeFastSec;
        // Zaehlt Wechsel zwischen echter und vereinfachter Darstellung, und wie oft dabei eine Figur springt.
        public int ProbeLive, ProbeSwitch, ProbeSwitchJump;
        readonly StringBuilder m_probeNotes = new StringBuilder();
        bool m_probeStale;
        public double ProbeMoveSec, ProbeStallSec;
        int m_probeNoteN;

        /// <summary>
        /// Each frame it compares each figure's horizontal step near the local player with its
        /// expected speed, and counts sprints, jumps, stalls and switches between real and impostor
        /// drawing. Unusable frames mark the next one as stale, so no step is measured across them.
        /// </summary>
        void MotionProbe(float dt)
        {
            Player me = Player.m_localPlayer;
            // Unbrauchbare Bildzeit: naechste Messung ohne Vergleich beginnen.
            if (me == null || dt <= 0f || dt > 0.2f)
            {
                m_probeStale = true;
                return;
            }
            bool stale = m_probeStale; m_probeStale = false;
            Vector3 mp = me.transform.position;
            int figs = 0;
            for (int i = 0; i < m_list.Count; i++)
            {
                PState st = m_list[i];
                if (st.Crowd == null) continue;
                if (!st.Ghost && st.P == null) continue;
                Vector3 pos = (st.Ghost || (st.ImpOn && st.Dormant)) ? st.DrawPos : st.P.transform.position;
                float ddx = pos.x - mp.x, ddz = pos.z - mp.z;
                if (ddx * ddx + ddz * ddz > 120f * 120f) { st.ProbeHas = false; continue; }
                figs++;
                if (st.ProbeHas && !stale)
                {
                    float ex = pos.x - st.ProbePos.x, ez = pos.z - st.ProbePos.z;
                    float step = Mathf.Sqrt(ex * ex + ez * ez);
                    float v = step / dt;                              // meters per second
                    float ws = Mathf.Sqrt(st.Crowd.Vel.x * st.Crowd.Vel.x + st.Crowd.Vel.z * st.Crowd.Vel.z);
                    st.ProbeNom = Mathf.Max(ws, st.ProbeNom - 6f * dt);   // a sprinter stops, he does not warn us five frames early
                    float nominal = st.ProbeNom;
                    // Nominal = the rider's on-course speed + 1.5: a small mount step must
                    // pass, a sprint (18 on deer) must not.
                    float slack = Mathf.Max(nominal, 4.5f) * 1.5f + 1.5f;
                    // Example: nominal 10 gives slack 16.5, so a step over 1 m faster than 24.75
                    // m/s counts as a jump and anything over 16.5 m/s as a sprint.
                    ProbeFigSec += dt;
                    // Live means drawn from the transform: a real figure, or an impostor that is
                    // not dormant.
                    bool liveNow = !st.Ghost && (!st.ImpOn || !st.Dormant);
                    if (liveNow != st.ProbeLiveWas)
                    {
                        st.ProbeLiveWas = liveNow;
                        ProbeSwitch++;
                        if (step > 0.25f) ProbeSwitchJump++;
                    }
                    if (step > 1f && v > slack * 1.5f) { ProbeJumps++; st.ProbeIn = false; if (liveNow) ProbeLive++; ProbeNote(st, v, nominal, step, dt, mp, "Sprung"); }
                    else if (v > slack)
                    {
                        ProbeFastSec += dt;
                        // ProbeIn makes one sprint count once until the speed drops back.
                        if (!st.ProbeIn) { st.ProbeIn = true; ProbeSprints++; if (liveNow) ProbeLive++; ProbeNote(st, v, nominal, step, dt, mp, "Sprint"); }
                    }
                    else st.ProbeIn = false;
                    float want = st.Crowd.DrawSpeed(Time.time);
                    // A stall is a measured speed under 30 % of an expected speed of at least 3
                    // m/s.
                    if (want >= 3f) { ProbeMoveSec += dt; if (v < want * 0.3f) ProbeStallSec += dt; }
                }
                st.ProbePos = pos;
                st.ProbeHas = true;
            }
            ProbeFigs = figs;
        }
        /// <summary>
        /// At most six notes per report, formatted with the invariant culture. Callers only pass
        /// states that have network state.
        /// </summary>
        void ProbeNote(PState st, float v, float nominal, float step, float dt, Vector3 mp, string kind)
        {
            if (m_probeNoteN >= 6) return;
            m_probeNoteN++;
            System.Globalization.CultureInfo iv = System.Globalization.CultureInfo.InvariantCulture;
            CrowdNetClient.CState cs = st.Crowd;
            float now = Time.time;
            Vector3 pos = (st.Ghost || st.ImpOn) ? st.DrawPos : st.P.transform.position;
            m_probeNotes.Append(" [").Append(kind)
                .Append(st.Ghost ? " Geist" : (st.ImpOn ? (st.Dormant ? " Impostor" : " Impostor(wach)") : " echt"))
                .Append(" v ").Append(v.ToString("0.0", iv)).Append(" soll ").Append(nominal.ToString("0.0", iv))
                .Append(" Schritt ").Append(step.ToString("0.00", iv)).Append(" dt ").Append((dt * 1000f).ToString("0", iv))
                .Append("ms dist ").Append(Vector3.Distance(pos, mp).ToString("0", iv))
                .Append(" Verz ").Append(cs.Delay.ToString("0.00", iv)).Append(" seit ").Append((now - cs.Time).ToString("0.00", iv))
                .Append((now - cs.Delay) >= cs.TA ? " hochger." : " Strecke " + cs.ChordSpeed.ToString("0.0", iv))
                .Append(" off ").Append(st.DrawOff.magnitude.ToString("0.00", iv))
                .Append(cs.Mounted ? " Reiter" : "").Append(']');
        }

        /// <summary>
        /// Builds the report and resets the counters. Example: 3 sprints and 1 jump over 120
        /// figure-seconds (2 minutes) give 200 per 100 figure-minutes; ProbeFastSec over
        /// ProbeFigSec times 1000 gives per mille.
        /// </summary>
        public string ProbeText()
        {
            System.Globalization.CultureInfo iv = System.Globalization.CultureInfo.InvariantCulture;
            double mins = ProbeFigSec / 60.0;
            string head = "Bewegung (" + ProbeFigs + " Figuren < 120 m): Sprints " + ProbeSprints + ", Spruenge " + ProbeJumps
                + (mins > 0 ? " = " + ((ProbeSprints + ProbeJumps) / mins * 100.0).ToString("0", iv) + " je 100 Figuren-Minuten, zu schnell " + (ProbeFastSec / ProbeFigSec * 1000.0).ToString("0.0", iv) + " Promille der Zeit" : "");
            head += ", Haenger " + (ProbeMoveSec > 0 ? (ProbeStallSec / ProbeMoveSec * 1000.0).ToString("0.0", iv) : "-") + " Promille der Laufzeit";
            // The stall times are reset before the report string is assembled.
            ProbeStallSec = ProbeMoveSec = 0;
            string r = head + ", davon echte Figuren " + ProbeLive + ", Wechsel echt/vereinfacht " + ProbeSwitch + " (mit Ruck " + ProbeSwitchJump + ")" + m_probeNotes;
            ProbeSprints = ProbeJumps = ProbeLive = ProbeSwitch = ProbeSwitchJump = 0; ProbeFigSec = ProbeFastSec = 0;
            m_probeNotes.Length = 0; m_probeNoteN = 0;
            return r;
        }

        // Abgerissene Schweife je Wurzelobjekt mitzaehlen.
        public static readonly Dictionary<string, int> TrailJumpRoots = new Dictionary<string, int>();
        /// <summary>
        /// TrailJumpsProbe counts trails on dressing figures, TrailJumpsLocal those on the local
        /// player.
        /// </summary>
        public static int TrailJumps, TrailJumpsProbe, TrailJumpsLocal;
        public static int TrailInstances;

        /// <summary>
        /// Empties the points, the smoothed points and the mesh, and sets the last position to the
        /// current one, so the next segment starts here. Errors are ignored.
        /// </summary>
        public static void ClearTrail(MeleeWeaponTrail t)
        {
            if (t == null) return;
            try
            {
                s_trPts(t).Clear();
                s_trSmooth(t).Clear();
                Mesh m = s_trMesh(t);
                if (m != null) m.Clear();
                s_trLast(t) = t.transform.position;
                s_trPool(t) = 0;
            }
            catch { }
        }

        /// <summary>
        /// Watches the position of every trail each frame. A trail is cleared when first seen and
        /// after any step of more than 3 m. The per-root count stops adding new names at 40.
        /// </summary>
        void FixTrailJumps()
        {
            List<IMonoUpdater> all = MeleeWeaponTrail.Instances;
            TrailInstances = all.Count;
            for (int i = 0; i < all.Count; i++)
            {
                MeleeWeaponTrail tr = all[i] as MeleeWeaponTrail;
                if (tr == null) continue;
                Vector3 pos = tr.transform.position;
                bool known = m_trailLast.TryGetValue(tr, out Vector3 before);
                m_trailLast[tr] = pos;
                if (!known) { ClearTrail(tr); continue; }   // neu aufgetaucht oder aus dem Pool geholt
                if ((pos - before).sqrMagnitude <= 9f) continue;   // mehr als 3 m in einem Bild: Sprung
                ClearTrail(tr);
                TrailJumps++;
                Transform root = tr.transform.root;
                string rn = root != null ? root.name : "?";
                if (rn == "MelteVan_Anprobe") TrailJumpsProbe++;
                else if (Player.m_localPlayer != null && root == Player.m_localPlayer.transform) TrailJumpsLocal++;
                if (TrailJumpRoots.Count < 40 || TrailJumpRoots.ContainsKey(rn))
                {
                    TrailJumpRoots.TryGetValue(rn, out int c0); TrailJumpRoots[rn] = c0 + 1;
                }
            }
            // Every 300 frames, destroyed or disabled trails are removed from the position map.
            if (Time.frameCount % 300 == 0)
            {
                // Verschwundene oder abgeschaltete Schweife regelmaessig austragen.
                m_trailDead.Clear();
                foreach (KeyValuePair<MeleeWeaponTrail, Vector3> kv in m_trailLast)
                    if (kv.Key == null || !kv.Key.isActiveAndEnabled) m_trailDead.Add(kv.Key);
                foreach (MeleeWeaponTrail t in m_trailDead) m_trailLast.Remove(t);
            }
        }

        /// <summary>
        /// The trail check runs whenever settings are on, even without impostors. Then impostors
        /// and ghosts are collected, posed in parallel and submitted.
        /// </summary>
        void LateUpdate()
        {
            if (S.Any) { try { FixTrailJumps(); } catch { } }
            if (!S.Any || !S.Impostor || !ImpostorSystem.I.Ready) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            Sw.Start();
            try
            {
                float now = Time.time, dt = Time.deltaTime;

                Prof.B(Prof.LatePre);
                m_imp.Clear();
                for (int i = 0; i < m_list.Count; i++)
                {
                    PState st = m_list[i];
                    if (!st.ImpOn) continue;
                    // Ghosts are drawn only once they have parts.
                    if (st.Ghost) { if (st.Imp.Count > 0) m_imp.Add(st); continue; }
                    if (st.P == null) continue;
                    if (!st.Dormant)
                    {
                        // A non-dormant impostor follows its own animator, for both matrix and
                        // speed.
                        if (st.ActionClip >= 0) st.ActionT += dt;
                        st.ImpRoot = st.Anim.transform.localToWorldMatrix;
                        st.ImpSpeed = Mathf.Abs(st.Anim.GetFloat(s_fwdSpeedHash));
                    }
                    m_imp.Add(st);
                }
                ImpostorSystem imp = ImpostorSystem.I;
                // RefreshRel runs once on the main thread, before the parallel work reads the
                // network states.
                CrowdNetClient.RefreshRel();
                imp.BeginFrame(cam);

                Prof.E(Prof.LatePre);

                // Pro Figur unabhaengig, jeder Durchlauf schreibt nur an seinem Eintrag.
                Prof.B(Prof.Par);
                SwImpPar.Start();
                // Transforms of dormant real figures are moved only afterwards, on the main
                // thread.
                Parallel.For(0, m_imp.Count, i =>
                {
                    PState st = m_imp[i];
                    if (st.Dormant) TickDormant(st, now, dt);
                    imp.Compute(st);
                });
                SwImpPar.Stop();
                Prof.E(Prof.Par);

                // Ruhende echte Figuren gelegentlich an die gezeichnete Stelle setzen.
                Prof.B(Prof.Coll);
                // Every 0.15 to 0.2 s, with jitter, the transform is moved to the draw pose, so
                // the game object stays near where the figure is drawn.
                foreach (PState st in m_imp)
                {
                    if (st.Dormant && !st.Ghost && st.P != null && now >= st.NextColl)
                    {
                        st.NextColl = now + 0.15f + (float)m_rng.NextDouble() * 0.05f;
                        st.P.transform.SetPositionAndRotation(st.DrawPos, st.DrawRot);
                    }
                }
                Prof.E(Prof.Coll);

                Prof.B(Prof.Submit);
                imp.Submit(m_imp);
                Prof.E(Prof.Submit);
                if (ProbeOn) MotionProbe(dt);
            }
            catch (Exception e) { CrowdPlugin.Log.LogWarning("Impostor: " + e); }
            Sw.Stop();
            // AfterDraw runs even when the impostor step failed; its exceptions are ignored.
            try { AfterDraw?.Invoke(); } catch { }
        }
        public static Action AfterDraw;

        /// <summary>
        /// keepAnimatorStateOnDisable keeps the animation state when the animator is switched off
        /// later. The original culling mode is saved, and the first player created is dumped to the
        /// log.
        /// </summary>
        PState Create(Player p)
        {
            PState st = new PState { P = p, CreatedAt = Time.time };
            st.Anim = p.GetComponentInChildren<Animator>();
            st.Vis = p.GetComponent<VisEquipment>();
            st.Cae = p.GetComponentInChildren<CharacterAnimEvent>();
            st.Zsa = p.GetComponent<ZSyncAnimation>();
            st.Body = st.Vis != null ? st.Vis.m_bodyModel : null;
            st.NextRefresh = 0f;
            st.Nview = p.GetComponent<ZNetView>();
            st.Zdo = st.Nview != null ? st.Nview.GetZDO() : null;
            if (st.Anim != null)
            {
                st.OrigCull = st.Anim.cullingMode;
                st.Anim.keepAnimatorStateOnDisable = true;
            }
            if (!s_dumped)
            {
                s_dumped = true;
                Dump(p);
            }
            return st;
        }

        // Einmalig den Aufbau eines fremden Spielers ins Log schreiben.
        static void Dump(Player p)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Crowd: Aufbau eines fremden Spielers (" + p.GetPlayerName() + "):");
                foreach (Component c in p.GetComponentsInChildren<Component>(true))
                {
                    if (c is Transform) continue;
                    string info = "";
                    Animator anim = c as Animator;
                    if (anim != null)
                        info = " cull=" + anim.cullingMode + " update=" + anim.updateMode + " layers=" + anim.layerCount + " root=" + anim.applyRootMotion;
                    SkinnedMeshRenderer smr = c as SkinnedMeshRenderer;
                    if (smr != null)
                        info = " bones=" + smr.bones.Length + " verts=" + (smr.sharedMesh != null ? smr.sharedMesh.vertexCount : 0)
                            + " mats=" + smr.sharedMaterials.Length + " shadow=" + smr.shadowCastingMode + " q=" + smr.quality
                            + " offscreen=" + smr.updateWhenOffscreen;
                    MeshRenderer mr = c as MeshRenderer;
                    if (mr != null)
                        info = " mats=" + mr.sharedMaterials.Length + " shadow=" + mr.shadowCastingMode;
                    LODGroup lod = c as LODGroup;
                    if (lod != null)
                        info = " lods=" + lod.lodCount;
                    Cloth cloth = c as Cloth;
                    if (cloth != null)
                        info = " cloth verts=" + cloth.vertices.Length;
                    Light light = c as Light;
                    if (light != null)
                        info = " enabled=" + light.enabled + " type=" + light.type + " range=" + light.range + " int=" + light.intensity
                            + " shadows=" + light.shadows + " active=" + light.gameObject.activeInHierarchy;
                    // Lights already log their own enabled state, so they are left out here.
                    Behaviour b = c as Behaviour;
                    if (b != null && !(c is Light))
                        info += " en=" + b.enabled;
                    Renderer r = c as Renderer;
                    if (r != null)
                        info += " en=" + r.enabled + " act=" + r.gameObject.activeInHierarchy;
                    sb.AppendLine("  " + c.gameObject.name + " : " + c.GetType().Name + info);
                }
                CrowdPlugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Dump: " + e.Message);
            }
        }

        // Renderer, Stoffe, Lichter, Schweife und Partikel neu einsammeln, eigene Schaltzustaende behalten.
        void RefreshParts(PState st)
        {
            // Matches new renderers to the old arrays by reference, so that saved originals and
            // our flags survive. New ones record their current shadow mode and enabled state.
            if (st.P == null) return;
            Renderer[] rends = st.P.GetComponentsInChildren<Renderer>(true);
            ShadowCastingMode[] origShadow = new ShadowCastingMode[rends.Length];
            bool[] origEnabled = new bool[rends.Length];
            bool[] shadowOff = new bool[rends.Length];
            bool[] hidden = new bool[rends.Length];
            for (int i = 0; i < rends.Length; i++)
            {
                int old = Array.IndexOf(st.Rends, rends[i]);
                if (old >= 0)
                {
                    origShadow[i] = st.OrigShadow[old];
                    origEnabled[i] = st.OrigEnabled[old];
                    shadowOff[i] = st.ShadowOff[old];
                    hidden[i] = st.HiddenByUs[old];
                }
                else
                {
                    origShadow[i] = rends[i].shadowCastingMode;
                    origEnabled[i] = rends[i].enabled;
                }
            }
            st.Rends = rends;
            st.OrigShadow = origShadow;
            st.OrigEnabled = origEnabled;
            st.ShadowOff = shadowOff;
            st.HiddenByUs = hidden;

            Cloth[] cloths = st.P.GetComponentsInChildren<Cloth>(true);
            bool[] clothOff = new bool[cloths.Length];
            for (int i = 0; i < cloths.Length; i++)
            {
                int old = Array.IndexOf(st.Cloths, cloths[i]);
                if (old >= 0) clothOff[i] = st.ClothOff[old];
            }
            st.Cloths = cloths;
            st.ClothOff = clothOff;

            List<Behaviour> magica = new List<Behaviour>();
            List<Behaviour> lights = new List<Behaviour>();
            List<Behaviour> trails = new List<Behaviour>();
            // MagicaCloth is matched by type name; Light and anything named LightLod count as
            // lights.
            foreach (Component c in st.P.GetComponentsInChildren<Component>(true))
            {
                Behaviour b = c as Behaviour;
                if (b == null) continue;
                string type = b.GetType().Name;
                if (type == "MagicaCloth") magica.Add(b);
                else if (b is MeleeWeaponTrail) trails.Add(b);
                else if (b is Light || type == "LightLod") lights.Add(b);
            }
            st.Magica = Keep(st.Magica, st.MagicaOff, magica, out st.MagicaOff);
            st.Lights = Keep(st.Lights, st.LightOff, lights, out st.LightOff);
            st.Trails = Keep(st.Trails, st.TrailOff, trails, out st.TrailOff);

            // Only leaf objects with at most three components are taken, so that deactivating them
            // hides nothing else.
            List<GameObject> psList = new List<GameObject>();
            foreach (Renderer r in rends)
            {
                if (r == null || r.GetType().Name != "ParticleSystemRenderer") continue;
                GameObject go = r.gameObject;
                if (go.transform.childCount == 0 && go.GetComponents<Component>().Length <= 3) psList.Add(go);
            }
            GameObject[] psGos = psList.ToArray();
            bool[] psOff = new bool[psGos.Length];
            for (int i = 0; i < psGos.Length; i++)
            {
                int old = Array.IndexOf(st.PsGos, psGos[i]);
                if (old >= 0) psOff[i] = st.PsOff[old];
            }
            st.PsGos = psGos;
            st.PsOff = psOff;
        }

        /// <summary>
        /// Same matching for behaviour arrays: flags of known entries are kept, and new ones start
        /// false.
        /// </summary>
        static Behaviour[] Keep(Behaviour[] old, bool[] oldOff, List<Behaviour> current, out bool[] off)
        {
            Behaviour[] arr = current.ToArray();
            off = new bool[arr.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                int idx = Array.IndexOf(old, arr[i]);
                if (idx >= 0) off[i] = oldOff[idx];
            }
            return arr;
        }

        /// <summary>
        /// Disables only what is enabled, and enables only what it disabled itself, so components
        /// the game turned off stay off.
        /// </summary>
        static void Toggle(Behaviour[] arr, bool[] off, bool disable)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                Behaviour b = arr[i];
                if (b == null) continue;
                if (disable)
                {
                    if (b.enabled)
                    {
                        b.enabled = false;
                        off[i] = true;
                    }
                }
                else if (off[i])
                {
                    b.enabled = true;
                    off[i] = false;
                }
            }
        }

        /// <summary>
        /// Applies every setting for a tier and undoes the ones that no longer apply, from the
        /// recorded originals. Tier 1 and above is "mid". Trails are also off for 2 s after
        /// creation.
        /// </summary>
        void SetTier(PState st, int tier, float now)
        {
            st.Tier = tier;
            bool mid = S.Any && tier >= 1;
            bool noShadow = S.Any && S.Shadows && tier >= S.ShadowMinTier;
            for (int i = 0; i < st.Rends.Length; i++)
            {
                Renderer r = st.Rends[i];
                if (r == null) continue;
                if (noShadow)
                {
                    if (!st.ShadowOff[i] && r.shadowCastingMode != ShadowCastingMode.Off)
                    {
                        st.OrigShadow[i] = r.shadowCastingMode;
                        r.shadowCastingMode = ShadowCastingMode.Off;
                        st.ShadowOff[i] = true;
                    }
                }
                else if (st.ShadowOff[i])
                {
                    r.shadowCastingMode = st.OrigShadow[i];
                    st.ShadowOff[i] = false;
                }
                // Only renderers that are enabled get hidden, so restoring sets them back to
                // enabled.
                bool hide = S.Any && ((S.Hide && mid) || (S.HideFar && tier >= 2));
                if (hide)
                {
                    if (!st.HiddenByUs[i] && r.enabled)
                    {
                        st.OrigEnabled[i] = true;
                        r.enabled = false;
                        st.HiddenByUs[i] = true;
                    }
                }
                else if (st.HiddenByUs[i])
                {
                    r.enabled = st.OrigEnabled[i];
                    st.HiddenByUs[i] = false;
                }
            }
            bool noCloth = S.Any && S.Cloth && tier >= S.ClothMinTier;
            for (int i = 0; i < st.Cloths.Length; i++)
            {
                Cloth c = st.Cloths[i];
                if (c == null) continue;
                if (noCloth)
                {
                    if (c.enabled)
                    {
                        c.enabled = false;
                        st.ClothOff[i] = true;
                    }
                }
                else if (st.ClothOff[i])
                {
                    c.enabled = true;
                    st.ClothOff[i] = false;
                }
            }
            if (MagicaToggle) Toggle(st.Magica, st.MagicaOff, noCloth);
            Toggle(st.Trails, st.TrailOff, S.Any && S.Trails && (tier >= 1 || Time.time - st.CreatedAt < 2f));
            bool noParticles = S.Any && S.Particles && tier >= 1;
            for (int i = 0; i < st.PsGos.Length; i++)
            {
                GameObject go = st.PsGos[i];
                if (go == null) continue;
                if (noParticles)
                {
                    if (go.activeSelf)
                    {
                        go.SetActive(false);
                        st.PsOff[i] = true;
                    }
                }
                else if (st.PsOff[i])
                {
                    go.SetActive(true);
                    st.PsOff[i] = false;
                }
            }
            Toggle(st.Lights, st.LightOff, S.Any && S.Lights && tier >= S.LightMinTier);
            if (st.Anim == null) return;

            // With AllTiers these animator changes also apply at tier 0.
            bool normal = (mid || S.AllTiers) && S.Any && S.AnimNormal;
            if (normal && !st.UpdByUs)
            {
                st.OrigUpd = st.Anim.updateMode;
                st.Anim.updateMode = AnimatorUpdateMode.Normal;
                st.UpdByUs = true;
            }
            else if (!normal && st.UpdByUs)
            {
                st.Anim.updateMode = st.OrigUpd;
                st.UpdByUs = false;
            }
            bool cull = (mid || S.AllTiers) && S.Any && S.Cull;
            if (cull && !st.CullByUs)
            {
                st.OrigCull = st.Anim.cullingMode;
                st.Anim.cullingMode = AnimatorCullingMode.CullCompletely;
                st.CullByUs = true;
            }
            else if (!cull && st.CullByUs)
            {
                st.Anim.cullingMode = st.OrigCull;
                st.CullByUs = false;
            }
            // Manual animation is used only when impostors are not available.
            bool manual = mid && S.Anim != 0 && (!S.Impostor || !ImpostorSystem.I.Ready);
            if (manual && !st.AnimByUs)
            {
                st.Anim.keepAnimatorStateOnDisable = true;
                st.Anim.enabled = false;
                st.AnimByUs = true;
                st.LastAnimT = now;
                // The first update falls at a random point within one period, so many figures do
                // not update in the same frame.
                st.NextAnimT = now + (float)m_rng.NextDouble() / RateFor(tier);
            }
            else if (!manual && st.AnimByUs)
            {
                // Speed scaled by BudgetLoop is restored before the animator is enabled again.
                if (st.ToggledOn)
                {
                    st.Anim.speed = st.SavedSpeed;
                    st.ToggledOn = false;
                }
                st.Anim.enabled = true;
                st.AnimByUs = false;
            }
            st.AnimManual = manual && (S.Anim == 1 || S.Anim == 3 || S.Anim == 4);
        }

        /// <summary>
        /// Ghosts and toggled animators are cleared and impostors left. Then SetTier 0 runs under
        /// Off settings, which undoes every change. The settings come back, and tier -1 makes the
        /// next pass apply them again. A physics cap is lifted too; GuardPhysics sets it again
        /// under load.
        /// </summary>
        public void RestoreAll()
        {
            ClearGhosts();
            AfterAnimation();
            foreach (PState st in m_states.Values)
                if (st.ImpOn && st.P != null) ExitImpostor(st);
            LodSettings keep = S;
            S = LodSettings.Off();
            foreach (PState st in m_states.Values)
                if (st.P != null) SetTier(st, 0, Time.time);
            S = keep;
            foreach (PState st in m_states.Values) st.Tier = -1;
            if (PhysicsCapped) { Time.maximumDeltaTime = s_origMaxDt; PhysicsCapped = false; }
        }

        /// <summary>
        /// True means skip. Tier 1 updates every 0.25 s, higher tiers every 1 s, plus up to 0.1 s
        /// jitter; tier 0 and unknown components are never skipped.
        /// </summary>
        public bool SkipVis(VisEquipment v)
        {
            if (!S.Any || !S.Vis) return false;
            if (!ByVis.TryGetValue(v, out PState st) || st.Tier < 1) return false;
            float now = Time.time;
            if (now < st.NextVisT) return true;
            st.NextVisT = now + (st.Tier == 1 ? 0.25f : 1f) + (float)m_rng.NextDouble() * 0.1f;
            return false;
        }

        /// <summary>
        /// Returns the animator for tier 1 and above, and null when IK should run as usual.
        /// </summary>
        public Animator SkipIK(CharacterAnimEvent c)
        {
            if (!S.Any || !S.IK) return null;
            if (!ByCae.TryGetValue(c, out PState st) || st.Tier < 1) return null;
            return st.Anim;
        }

        /// <summary>
        /// Hidden with the clean flag, in the bench without -crowd_gui 1, and when stats are off or
        /// fewer than 20 remote players are present, unless a toast is showing.
        /// </summary>
        void OnGUI()
        {
            if (CrowdDirector.Clean) return;
            if (CrowdPlugin.Bench && CrowdBench.Arg("-crowd_gui", "0") != "1") return;
            bool toast = Time.unscaledTime < m_toastUntil;
            if (!toast && !CrowdPlugin.CfgShowStats.Value) return;
            if (Remote < 20 && !toast) return;
            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label) { fontSize = 15 };
                m_style.normal.textColor = Color.white;
            }
            // Exponential average with weight 0.05, seeded at 60.
            m_fpsAvg = Mathf.Lerp(m_fpsAvg <= 0f ? 60f : m_fpsAvg, 1f / Mathf.Max(0.001f, Time.unscaledDeltaTime), 0.05f);
            string text = toast ? m_toast
                : "FPS " + m_fpsAvg.ToString("0") + "  |  Crowd LOD " + (S.Any ? "ON" : "OFF") + " (F8)" + (CrowdPlugin.LowEnd ? " low-end" : "")
                  + "  |  players " + Remote + ", on screen " + Visible
                  + (S.Any ? "  |  full " + TierCount[0] + " / mid " + TierCount[1] + " / far " + (TierCount[2] + TierCount[3])
                      + (S.Impostor ? " (impostors " + ImpCount + ")" : "") : "");
            GUI.Label(new Rect(12f, 8f, 900f, 26f), text, m_style);
        }

        /// <summary>
        /// One record per live figure or ghost. Arrays with the same prefix line up by index: Rends
        /// with OrigShadow, ShadowOff and HiddenByUs, Cloths with ClothOff, and so on.
        /// </summary>
        public class PState
        {
            /// <summary>
            /// Null for ghosts and after Release.
            /// </summary>
            public Player P;
            public Animator Anim;
            public VisEquipment Vis;
            public CharacterAnimEvent Cae;
            public Renderer Body;
            public bool UpdByUs;
            public AnimatorUpdateMode OrigUpd;
            public ZSyncAnimation Zsa;
            public float FxCharT;
            public float FxZsaT;
            public float FxCaeT;
            public float Prio;
            public float SavedSpeed;
            public bool ToggledOn;
            public bool ImpOn;
            public float ImpPhase;
            public float ImpSpeed;
            public float ActionUntil;
            public float ActionT;
            public float ActionStart;
            public Matrix4x4 ImpRoot;
            public Matrix4x4 VisLocal;
            public bool Dormant;
            public bool OrigKinematic;
            public bool VisualOff;
            public Rigidbody Rb;
            public ZNetView Nview;
            public Vector3 DrawPos;
            public Vector3 LastZPos;
            public bool ProbeLiveWas;
            public float ProbeNom;
            public Collider Col;
            public int ColFor;
            public int ColFrame;
            public float CreatedAt;
            public Vector3 TrailPos;
            public bool TrailPosSet;
            public Quaternion DrawRot;
            public float LastZTime;
            public float NextColl;
            public float NextImpRefresh;
            public ZDO Zdo;
            public CrowdNetClient.CState Crowd;
            public bool ImpVisible;
            public float Dist;
            public bool AnimManual;
            public bool AnimByUs;
            public bool CullByUs;
            public AnimatorCullingMode OrigCull;
            public float LastAnimT;
            public float NextAnimT;
            public float NextVisT;
            public float NextRefresh;
            public int EquipHash;
            public float PendAt;
            public int PendLeft;
            public bool Inited;
            /// <summary>
            /// DataRevision at the last hash; the fields are read again only when it differs.
            /// </summary>
            public uint EquipRev;
            public bool Seen;
            public bool Ghost;
            public Vector3 ProbePos;
            public bool ProbeHas;
            public bool ProbeIn;
            public Vector3 DrawOff;
            public ZDOID Id;
            public bool ReleaseQueued;
            public bool LookFallback;
            public Renderer[] Rends = new Renderer[0];
            public ShadowCastingMode[] OrigShadow = new ShadowCastingMode[0];
            public bool[] OrigEnabled = new bool[0];
            public bool[] ShadowOff = new bool[0];
            public bool[] HiddenByUs = new bool[0];
            public Cloth[] Cloths = new Cloth[0];
            public bool[] ClothOff = new bool[0];
            public Behaviour[] Magica = new Behaviour[0];
            public bool[] MagicaOff = new bool[0];
            public Behaviour[] Lights = new Behaviour[0];
            public bool[] LightOff = new bool[0];
            public int FxChar = -1;
            public int FxZsa = -1;
            public int FxCae = -1;
            public int FxPlayer = -1;
            public readonly List<ImpostorSystem.PartInst> Imp = new List<ImpostorSystem.PartInst>();
            public int ActionClip = -1;
            public readonly List<Renderer> ForcedOff = new List<Renderer>();
            public readonly List<Behaviour> DormOff = new List<Behaviour>();
            public readonly List<Cloth> DormCloth = new List<Cloth>();
            public readonly List<Matrix4x4> MatBuf = new List<Matrix4x4>();
            public readonly List<ImpostorSystem.Batch> BatchBuf = new List<ImpostorSystem.Batch>();
            public GameObject[] PsGos = new GameObject[0];
            public bool[] PsOff = new bool[0];
            public Behaviour[] Trails = new Behaviour[0];
            public bool[] TrailOff = new bool[0];
            /// <summary>
            /// -1 means no tier applied yet, so the next pass calls SetTier.
            /// </summary>
            public int Tier = -1;
            /// <summary>
            /// A very old value, so the first TickDormant sees a gap and takes the offset.
            /// </summary>
            public float LastDormTick = -99f;
            /// <summary>
            /// -1 means not waiting for release.
            /// </summary>
            public float NotInstSince = -1f;
        }
    }
}
