/*
 * Spreads the building pieces' per-frame work over several frames, limits what collapsing pieces
 * spawn, throttles the scene's object create and remove pass, and builds and raids test houses
 * while logging timings. Init reads command-line arguments, binds private game fields and methods
 * through Harmony reflection, and installs the patches, so it must run before any patched method
 * fires. Pre and Post wrap each call of the wear updater and pass the stopwatch and index
 * snapshots between them through static fields. The counters and Stopwatches are read by StatText
 * and ZnsText for the periodic log and cleared by ResetStats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
#pragma warning disable CS0618

namespace MelteVan
{
    /// <summary>
    /// Static state and Harmony patch targets; every member is shared game-wide and is only touched
    /// from Unity's main thread by the game's own calls and the coroutines below.
    /// </summary>
    internal static class CrowdBase
    {
        /// <summary>
        /// When true, Pre runs the cover and material pass itself in time-limited chunks and caps
        /// structural updates per frame; Init sets it false if any setup step throws.
        /// </summary>
        public static bool Slice = false;

        /// <summary>
        /// Gates both FxPre and FragPre; while false, effects and fragments run unchanged.
        /// </summary>
        public static bool DestroyCap = false;
        /// <summary>
        /// Hard cap on destruction effects in one frame, applied on top of the per-second token
        /// bucket.
        /// </summary>
        public static int FxPerFrame = 3;
        /// <summary>
        /// Refill rate per second and also the bucket's capacity; the bucket starts full.
        /// </summary>
        public static float FxPerSec = 40f;
        private static float s_fxTokens = FxPerSec;
        private static float s_fxLast;
        private static int s_fxCount;
        /// <summary>
        /// Starts at -1 so the first effect call always resets the per-frame count.
        /// </summary>
        private static int s_fxFrame = -1;
        /// <summary>
        /// Fragment bucket refill rate and capacity; FragNear is the camera distance in metres
        /// beyond which fragments are always skipped.
        /// </summary>
        public static float FragPerSec = 15f;
        public static float FragNear = 35f;
        private static float s_fragTokens = FragPerSec;
        private static float s_fragLast;
        public static long FxSkipped;
        public static long FragSkipped;
        public static long FragDone;

        /// <summary>
        /// Milliseconds per frame given to CoverChunk; WearBudgetMs is the target for the
        /// original's structural updates, turned into a per-frame count in Pre.
        /// </summary>
        public static float CoverBudgetMs = 0.5f;
        public static float WearBudgetMs = 1.5f;

        /// <summary>
        /// s_sw spans the whole updater call from Pre to Post; s_sub times only the original body
        /// on non-round frames when slicing is on.
        /// </summary>
        private static readonly Stopwatch s_sw = new Stopwatch();
        private static readonly Stopwatch s_sub = new Stopwatch();
        public static long Destroys;
        public static double MsSum;
        public static double MsMax;
        public static double CycleMsMax;
        public static int Frames;
        public static int Over5;
        public static int Over16;
        public static int Cycles;
        public static long WearDone;
        public static double WearMs;

        /// <summary>
        /// Set in Pre and read in Post, so each Post reads the values of its own Pre.
        /// </summary>
        private static bool   s_cycleFrame;
        /// <summary>
        /// Moving average of milliseconds per structural update; the start value gives a first cap
        /// of 1.5 / 0.02 = 75 updates per frame.
        /// </summary>
        private static double s_wearAvgMs = 0.02;
        private static int    s_upfBefore;
        private static int    s_idxBefore;

        /// <summary>
        /// Bound in Init; until then they are null and Pre must not run.
        /// </summary>
        private static AccessTools.FieldRef<WearNTearUpdater, float> f_sleepUntil;
        private static AccessTools.FieldRef<WearNTearUpdater, float> f_sleepUntilNext;
        private static AccessTools.FieldRef<WearNTearUpdater, int>   f_index;
        private static AccessTools.FieldRef<WearNTearUpdater, int>   f_upf;
        /// <summary>
        /// Shader property id read once from the updater's static field and reused on each round
        /// frame.
        /// </summary>
        private static int s_texId;

        /// <summary>
        /// s_cursor walks the piece list, s_passCount is the list size frozen when the pass began,
        /// and s_passDt is the deltaTime used for every piece in that pass.
        /// </summary>
        private static int    s_cursor;
        private static int    s_passCount;
        private static float  s_passDt;
        public static int     PassesDone;
        public static float   PassStart;
        public static float   PassLenMax;
        /// <summary>
        /// Nesting count raised by DPre and HPre and lowered by DPost; above zero means the current
        /// effect call happens inside a destroy or damage call.
        /// </summary>
        private static int    s_destroyDepth;
        public static bool    ZnsThrottle = false;
        /// <summary>
        /// Number of executed passes with an unchanged zone between object removals when
        /// throttling.
        /// </summary>
        public static int     ZnsRemoveEvery = 4;
        /// <summary>
        /// Refs to the scene's own reused lists, filled again by ZnsPre on each pass.
        /// </summary>
        private static AccessTools.FieldRef<ZNetScene, List<ZDO>> f_near;
        private static AccessTools.FieldRef<ZNetScene, List<ZDO>> f_distant;
        private static Action<ZNetScene, List<ZDO>, List<ZDO>> d_create;
        private static Action<ZNetScene, List<ZDO>, List<ZDO>> d_remove;
        /// <summary>
        /// Matches the private create methods; the shared ref counter lets near and distant
        /// creation draw from one budget.
        /// </summary>
        private delegate void CreateDel(ZNetScene s, List<ZDO> objs, int max, ref int created);
        private static CreateDel d_sorted, d_distant;
        private static Func<ZNetScene, bool> d_inLoading;
        public static int DiagDistantUncreated;
        /// <summary>
        /// Starts at an impossible zone so the first pass counts as a zone change and removes
        /// objects.
        /// </summary>
        private static Vector2s s_lastZone = new Vector2s(int.MinValue, int.MinValue);
        private static int s_cdCount;
        public static long ZnsSkippedRemoves, ZnsSkippedCreates, ZnsSkippedPasses;
        /// <summary>
        /// Reused filtered create list; the large capacity avoids regrowth on crowded scenes.
        /// </summary>
        private static readonly List<ZDO> s_createList = new List<ZDO>(32768);
        /// <summary>
        /// Parity counter; odd values mark passes that may be skipped.
        /// </summary>
        private static int s_passIdx;
        public static readonly Stopwatch SwFind = new Stopwatch(), SwCreate = new Stopwatch(), SwDistant = new Stopwatch(), SwRemove = new Stopwatch();
        public static int DiagNear, DiagDistant, DiagUncreated, DiagGhosts;
        public static int ZnsCalls;

        public static float PieceShadowDist;
        public static int ShadowOffCount;
        /// <summary>
        /// Renderers turned off by ApplyPieceShadows, kept so the next call can switch them back
        /// on.
        /// </summary>
        private static readonly List<Renderer> s_shadowOff = new List<Renderer>();
        /// <summary>
        /// A value of 0 or less turns the automatic distant-shadow cut off; AutoShadowMinPieces is
        /// the loaded-piece count below which it stays inactive.
        /// </summary>
        public static float AutoShadowDist = 0f;
        public static int AutoShadowMinPieces = 6000;
        private static int s_asCursor;
        private static bool s_asActive;
        /// <summary>
        /// Renderers the automatic cut turned off; a set gives quick Remove when a piece comes back
        /// into range.
        /// </summary>
        private static readonly HashSet<MeshRenderer> s_asOff = new HashSet<MeshRenderer>();
        public static int InstancingOn;

        public static int RaidHits;
        /// <summary>
        /// Buffer reused for each GetComponentsInChildren call so the tick allocates no arrays.
        /// </summary>
        private static readonly List<MeshRenderer> s_rl = new List<MeshRenderer>(8);
        private static float s_nextLog;

        /// <summary>
        /// Every test piece Build has placed; RaidTargets is the subset of outer floor tiles that
        /// Raid may hit.
        /// </summary>
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        public static readonly List<GameObject> RaidTargets = new List<GameObject>();
        public static string BuildInfo = "";

        /// <summary>
        /// One planned placement, built in full before any piece is spawned.
        /// </summary>
        private struct Job
        {
            public GameObject Prefab;
            public Vector3 Pos;
            public Quaternion Rot;
            public bool RaidTarget;
        }

        /// <summary>
        /// Reads switches from the command line, binds fields and delegates, and installs all
        /// patches. Everything after the first bind sits in one try; a throw anywhere turns Slice
        /// off, while patches installed before the throw remain in place.
        /// </summary>
        public static void Init(HarmonyLib.Harmony h)
        {
            Slice = CrowdBench.Arg("-crowd_wntslice", "1") != "0";
            CoverBudgetMs = float.Parse(CrowdBench.Arg("-crowd_wntcover", "0.5"),
                CultureInfo.InvariantCulture);
            WearBudgetMs = float.Parse(CrowdBench.Arg("-crowd_wntbudget", "1.5"),
                CultureInfo.InvariantCulture);
            try
            {
                f_sleepUntil = AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntil");
                f_sleepUntilNext = AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntilNext");
                f_index = AccessTools.FieldRefAccess<WearNTearUpdater, int>("m_index");
                f_upf = AccessTools.FieldRefAccess<WearNTearUpdater, int>("m_updatesPerFrame");
                // The static field holds an int shader id, read once here.
                s_texId = (int)AccessTools.Field(typeof(WearNTearUpdater), "s_ashlandsWearTexture").GetValue(null);

                MethodInfo mi = AccessTools.Method(typeof(WearNTearUpdater), "UpdateWearNTear");
                // The prefix runs first and the postfix last, so the measured time also covers
                // other mods' patches on the same method.
                h.Patch(mi,
                    prefix: new HarmonyMethod(typeof(CrowdBase), "Pre") { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(CrowdBase), "Post") { priority = Priority.Last });

                DestroyCap = CrowdBench.Arg("-crowd_destroycap", "1") != "0";
                FxPerFrame = int.Parse(CrowdBench.Arg("-crowd_fxframe", "3"));
                FxPerSec = float.Parse(CrowdBench.Arg("-crowd_fxsec", "40"), CultureInfo.InvariantCulture);
                FragPerSec = float.Parse(CrowdBench.Arg("-crowd_fragsec", "15"), CultureInfo.InvariantCulture);
                MethodInfo md = AccessTools.Method(typeof(WearNTear), "Destroy");
                // Destroy counts in Destroys and raises the depth; RPC_Damage below only raises
                // it, and both share DPost to lower it again.
                h.Patch(md,
                    prefix: new HarmonyMethod(typeof(CrowdBase), "DPre"),
                    postfix: new HarmonyMethod(typeof(CrowdBase), "DPost"));
                MethodInfo mdmg = AccessTools.Method(typeof(WearNTear), "RPC_Damage");
                h.Patch(mdmg,
                    prefix: new HarmonyMethod(typeof(CrowdBase), "HPre"),
                    postfix: new HarmonyMethod(typeof(CrowdBase), "DPost"));
                // Effect creation is only limited while the depth is above zero, so effects
                // outside destruction pass untouched.
                MethodInfo me = AccessTools.Method(typeof(EffectList), "Create");
                h.Patch(me, prefix: new HarmonyMethod(typeof(CrowdBase), "FxPre"));
                MethodInfo mf = AccessTools.Method(typeof(WearNTear), "RPC_CreateFragments");
                h.Patch(mf, prefix: new HarmonyMethod(typeof(CrowdBase), "FragPre"));
                CrowdPlugin.Log.LogInfo("Bauteile: Einsturz-Begrenzung "
                    + (DestroyCap
                        ? "AN (" + FxPerFrame + " Effekte/Frame, Truemmer " + FragPerSec + "/s bis " + FragNear + " m)"
                        : "aus"));

#pragma warning restore CS0618
                // Defaults are lower on low-end machines: shadows cut from 25 m once 5000 pieces
                // are loaded, against 40 m and 12000 otherwise.
                AutoShadowDist = float.Parse(CrowdBench.Arg("-crowd_pieceshadow", CrowdPlugin.LowEnd ? "25" : "40"), CultureInfo.InvariantCulture);
                AutoShadowMinPieces = int.Parse(CrowdBench.Arg("-crowd_pieceshadowmin", CrowdPlugin.LowEnd ? "5000" : "12000"));

                ZnsThrottle = CrowdBench.Arg("-crowd_znsthrottle", "1") != "0";
                ZnsRemoveEvery = int.Parse(CrowdBench.Arg("-crowd_znsremove", "4"));
                CrowdLod.MatFix = CrowdBench.Arg("-crowd_matfix", "1") != "0";

                {
                    // Binds the scene's private lists and methods; ZnsPre returns false, so the
                    // original CreateDestroyObjects no longer runs once this patch is in place.
                    f_near = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects");
                    f_distant = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentDistantObjects");
                    d_create = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(AccessTools.Method(typeof(ZNetScene), "CreateObjects"));
                    d_sorted = AccessTools.MethodDelegate<CreateDel>(AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted"));
                    d_distant = AccessTools.MethodDelegate<CreateDel>(AccessTools.Method(typeof(ZNetScene), "CreateDistantObjects"));
                    d_inLoading = AccessTools.MethodDelegate<Func<ZNetScene, bool>>(AccessTools.Method(typeof(ZNetScene), "InLoadingScreen"));
                    d_remove = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(AccessTools.Method(typeof(ZNetScene), "RemoveObjects"));
                    h.Patch(AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"), prefix: new HarmonyMethod(typeof(CrowdBase), "ZnsPre"));
                    CrowdPlugin.Log.LogInfo("Bauteile: ferne Bauteile ohne Schatten " + (AutoShadowDist > 0f ? "ab " + AutoShadowDist + " m, wenn mehr als " + AutoShadowMinPieces + " Teile geladen" : "aus"));
                    CrowdPlugin.Log.LogInfo("Bauteile: Objekt-Abgleich " + (ZnsThrottle ? "gedrosselt (Aufraeumen jeder " + ZnsRemoveEvery + ". Durchgang)" : "wie Vanilla (nur gemessen)"));
                }
                CrowdPlugin.Log.LogInfo("Bauteile: Messung an, Entlastung " + (Slice
                    ? "AN (Durchgang " + CoverBudgetMs + " ms, Stuetz-Rechnung " + WearBudgetMs + " ms pro Frame)"
                    : "aus"));
            }
            catch (Exception e)
            {
                // Logs the message only; the stack trace is dropped.
                CrowdPlugin.Log.LogWarning("Bauteile: Patch fehlgeschlagen: " + e.Message);
                Slice = false;
            }
        }

        /// <summary>
        /// Runs before every piece destroy: raises the effect-limiting depth and counts the
        /// destroy.
        /// </summary>
        private static void DPre()
        {
            s_destroyDepth++;
            Destroys++;
        }

        /// <summary>
        /// Runs before damage is applied, so effects spawned by the hit fall under the cap too.
        /// </summary>
        private static void HPre()
        {
            s_destroyDepth++;
        }

        /// <summary>
        /// Lowers the depth but never below zero.
        /// </summary>
        private static void DPost()
        {
            if (s_destroyDepth > 0)
            {
                s_destroyDepth--;
            }
        }

        /// <summary>
        /// Lets a destruction effect through only while both limits allow it; a skipped call
        /// returns an empty array, so callers get no objects instead of null. Example with 40 per
        /// second: a bucket at 0 at t = 1.0 s holds min(40, 0 + 0.1 × 40) = 4 tokens at t = 1.1 s,
        /// yet the fourth call in that frame is still refused by the per-frame cap of 3.
        /// </summary>
        private static bool FxPre(ref GameObject[] __result)
        {
            if (!DestroyCap || s_destroyDepth <= 0)
            {
                return true;
            }
            int frame = Time.frameCount;
            if (frame != s_fxFrame)
            {
                s_fxFrame = frame;
                s_fxCount = 0;
            }
            float now = Time.time;
            // Refills by elapsed game time before testing; the first call refills from time zero,
            // which the capacity caps.
            s_fxTokens = Mathf.Min(FxPerSec, s_fxTokens + (now - s_fxLast) * FxPerSec);
            s_fxLast = now;
            // The counter rises even for refused calls, so once the frame cap is reached every
            // further call in that frame is refused.
            if (++s_fxCount <= FxPerFrame && s_fxTokens >= 1f)
            {
                s_fxTokens -= 1f;
                return true;
            }
            FxSkipped++;
            __result = Array.Empty<GameObject>();
            return false;
        }

        /// <summary>
        /// Decides per piece whether its fragments spawn. Refill happens first, so far pieces still
        /// advance the clock. Distance is tested before tokens, so far pieces never spend one; with
        /// FragNear 35 the test is a squared distance above 1225. Without a camera only the token
        /// test applies.
        /// </summary>
        private static bool FragPre(WearNTear __instance)
        {
            if (!DestroyCap)
            {
                return true;
            }
            float now = Time.time;
            s_fragTokens = Mathf.Min(FragPerSec, s_fragTokens + (now - s_fragLast) * FragPerSec);
            s_fragLast = now;
            Camera cam = Utils.GetMainCamera();
            if (cam != null && (cam.transform.position - __instance.transform.position).sqrMagnitude > FragNear * FragNear)
            {
                FragSkipped++;
                return false;
            }
            if (s_fragTokens < 1f)
            {
                FragSkipped++;
                return false;
            }
            s_fragTokens -= 1f;
            FragDone++;
            return true;
        }

        /// <summary>
        /// Replaces the scene's create and remove pass and always returns false. It gathers near
        /// and distant objects for the current zone, creates up to a frame limit, and runs the
        /// costly removal only on a zone change or every ZnsRemoveEvery-th executed pass.
        /// </summary>
        private static bool ZnsPre(ZNetScene __instance)
        {
            int removeEvery = ZnsThrottle ? ZnsRemoveEvery : 1;
            List<ZDO> near = f_near(__instance);
            List<ZDO> distant = f_distant(__instance);
            Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            // The short-circuit means the parity counter only advances while throttling; then
            // every second call is skipped when the player stayed in the same zone.
            if (ZnsThrottle && (s_passIdx++ & 1) == 1 && zone.Equals(s_lastZone))
            {
                ZnsSkippedPasses++;
                return false;
            }
            // The reused lists are emptied first so this pass sees only objects found now.
            near.Clear();
            distant.Clear();
            SwFind.Start();
            ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), near, distant);
            SwFind.Stop();
            ZnsCalls++;

            List<ZDO> toCreate = near;
            CrowdLod lod = CrowdLod.I;
            // Diagnostic counts are gathered on calls 1, 61, 121 and so on.
            bool diag = ZnsCalls % 60 == 1;
            int uncreated = 0;
            int ghosts = 0;
            // When throttling, only objects not yet created and not reported by IsGhostOnly go to
            // creation, so ghost-only objects stay uncreated.
            if (ZnsThrottle && lod != null)
            {
                s_createList.Clear();
                for (int k = 0; k < near.Count; k++)
                {
                    ZDO zdo = near[k];
                    if (zdo.Created)
                    {
                        continue;
                    }
                    uncreated++;
                    if (lod.IsGhostOnly(zdo))
                    {
                        ghosts++;
                    }
                    else
                    {
                        s_createList.Add(zdo);
                    }
                }
                toCreate = s_createList;
            }
            else if (diag && lod != null)
            {
                // Without throttling the same counts are gathered for diagnostics, but the full
                // near list is still passed to creation.
                for (int k = 0; k < near.Count; k++)
                {
                    ZDO zdo = near[k];
                    if (zdo.Created)
                    {
                        continue;
                    }
                    uncreated++;
                    if (lod.IsGhostOnly(zdo))
                    {
                        ghosts++;
                    }
                }
            }
            if (diag)
            {
                DiagNear = near.Count;
                DiagDistant = distant.Count;
                DiagUncreated = uncreated;
                DiagGhosts = ghosts;
            }

            // Up to 100 creations per pass during the loading screen, otherwise 10; near creation
            // uses its share first and distant objects get what is left through the shared
            // counter.
            int max = d_inLoading(__instance) ? 100 : 10;
            int created = 0;
            SwCreate.Start();
            d_sorted(__instance, toCreate, max, ref created);
            SwCreate.Stop();
            SwDistant.Start();
            d_distant(__instance, distant, max, ref created);
            SwDistant.Stop();
            if (diag)
            {
                // Counts distant objects that are still not created after this pass.
                int distantUncreated = 0;
                for (int k = 0; k < distant.Count; k++)
                {
                    if (!distant[k].Created)
                    {
                        distantUncreated++;
                    }
                }
                DiagDistantUncreated = distantUncreated;
            }

            // Passes skipped at the parity test do not reach this counter. Example with
            // ZnsRemoveEvery 4 in one zone: removal runs on the fourth executed pass, about every
            // eighth call. A zone change resets the counter and removes at once.
            if (!zone.Equals(s_lastZone) || ++s_cdCount >= removeEvery)
            {
                s_cdCount = 0;
                SwRemove.Start();
                d_remove(__instance, near, distant);
                SwRemove.Stop();
            }
            else
            {
                ZnsSkippedRemoves++;
            }
            // Stored after the removal test so the test above compares against the previous pass.
            s_lastZone = zone;
            return false;
        }

        /// <summary>
        /// Switches back on every renderer the previous call turned off, then turns shadows off for
        /// all piece renderers at or beyond dist from the camera. Only renderers whose mode is On
        /// are changed and recorded, so restoring sets exactly those back to On. A dist of 0 or
        /// less, or no camera, leaves everything restored.
        /// </summary>
        public static void ApplyPieceShadows(float dist)
        {
            PieceShadowDist = dist;
            foreach (Renderer r in s_shadowOff)
            {
                if (r != null)
                {
                    r.shadowCastingMode = ShadowCastingMode.On;
                }
            }
            s_shadowOff.Clear();
            ShadowOffCount = 0;
            if (dist <= 0f)
            {
                return;
            }
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return;
            }
            Vector3 camPos = cam.transform.position;
            float distSq = dist * dist;
            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (wnt == null || (wnt.transform.position - camPos).sqrMagnitude < distSq)
                {
                    continue;
                }
                foreach (MeshRenderer mr in wnt.GetComponentsInChildren<MeshRenderer>())
                {
                    if (mr.shadowCastingMode == ShadowCastingMode.On)
                    {
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        s_shadowOff.Add(mr);
                    }
                }
            }
            ShadowOffCount = s_shadowOff.Count;
        }

        /// <summary>
        /// Called every frame through Frame. Below AutoShadowMinPieces it restores all renderers it
        /// turned off and stops. Otherwise it checks up to 1500 pieces per call with a cursor that
        /// wraps, so 12000 pieces take 8 frames per sweep. A 5 m gap avoids flicker: with 40 m,
        /// shadows go off beyond 40 m and come back below 35 m, and between the two nothing
        /// changes.
        /// </summary>
        public static void AutoShadowTick()
        {
            if (AutoShadowDist <= 0f)
            {
                return;
            }
            List<WearNTear> all = WearNTear.GetAllInstances();
            if (all.Count < AutoShadowMinPieces)
            {
                if (s_asActive)
                {
                    foreach (MeshRenderer mr in s_asOff)
                    {
                        if (mr != null)
                        {
                            mr.shadowCastingMode = ShadowCastingMode.On;
                        }
                    }
                    s_asOff.Clear();
                    s_asActive = false;
                }
                return;
            }
            s_asActive = true;
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return;
            }
            Vector3 camPos = cam.transform.position;
            float offSq = AutoShadowDist * AutoShadowDist;
            float onSq = (AutoShadowDist - 5f) * (AutoShadowDist - 5f);
            int steps = Mathf.Min(all.Count, 1500);
            for (int k = 0; k < steps; k++)
            {
                if (s_asCursor >= all.Count)
                {
                    s_asCursor = 0;
                }
                WearNTear wnt = all[s_asCursor++];
                if (wnt == null)
                {
                    continue;
                }
                float sq = (wnt.transform.position - camPos).sqrMagnitude;
                // Fills the reused buffer with this piece's mesh renderers.
                wnt.GetComponentsInChildren(s_rl);
                for (int r = 0; r < s_rl.Count; r++)
                {
                    MeshRenderer mr = s_rl[r];
                    if (sq > offSq)
                    {
                        if (mr.shadowCastingMode == ShadowCastingMode.On)
                        {
                            mr.shadowCastingMode = ShadowCastingMode.Off;
                            s_asOff.Add(mr);
                        }
                    }
                    else if (sq < onSq && s_asOff.Remove(mr))
                    {
                        mr.shadowCastingMode = ShadowCastingMode.On;
                    }
                }
            }
            // Destroyed renderers compare equal to null in Unity and are pruned once the set grows
            // very large.
            if (s_asOff.Count > 200000)
            {
                s_asOff.RemoveWhere(r => r == null);
            }
        }

        public static int AutoShadowOff
        {
            get { return s_asOff.Count; }
        }

        /// <summary>
        /// Turns GPU instancing on for each distinct shared material of loaded pieces; the seen set
        /// visits each material once, and only materials newly switched are counted. The change is
        /// made on shared materials and is never switched back.
        /// </summary>
        public static void EnableInstancing()
        {
            HashSet<Material> seen = new HashSet<Material>();
            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (wnt == null)
                {
                    continue;
                }
                foreach (MeshRenderer mr in wnt.GetComponentsInChildren<MeshRenderer>())
                {
                    foreach (Material mat in mr.sharedMaterials)
                    {
                        if (mat != null && seen.Add(mat) && !mat.enableInstancing)
                        {
                            mat.enableInstancing = true;
                            InstancingOn++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a one-line report about the n pieces nearest to the given point whose object name
        /// starts with woodwall, sorted by distance. For each it lists distance, active state,
        /// health, which of the new, worn and broken models are active, LOD setup, renderer counts
        /// and the first active mesh renderer's material.
        /// </summary>
        public static string WallDiag(Vector3 near, int n = 4)
        {
            StringBuilder sb = new StringBuilder();
            List<WearNTear> walls = new List<WearNTear>();
            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (wnt != null && wnt.gameObject.name.StartsWith("woodwall"))
                {
                    walls.Add(wnt);
                }
            }
            walls.Sort((a, b) => (a.transform.position - near).sqrMagnitude.CompareTo((b.transform.position - near).sqrMagnitude));
            sb.Append("Waende gesamt ").Append(walls.Count);
            for (int k = 0; k < walls.Count && k < n; k++)
            {
                WearNTear w = walls[k];
                sb.Append(" | #").Append(k).Append(" ")
                    .Append((w.transform.position - near).magnitude.ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" m, aktiv ").Append(w.gameObject.activeInHierarchy)
                    .Append(", HP ").Append(w.GetHealthPercentage().ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(", neu ").Append(w.m_new != null ? w.m_new.activeSelf.ToString() : "-")
                    .Append(" abg ").Append(w.m_worn != null ? w.m_worn.activeSelf.ToString() : "-")
                    .Append(" kap ").Append(w.m_broken != null ? w.m_broken.activeSelf.ToString() : "-");
                // Includes inactive children so a disabled LOD group is still reported.
                LODGroup lod = w.GetComponentInChildren<LODGroup>(true);
                if (lod != null)
                {
                    sb.Append(", LOD an ").Append(lod.enabled).Append(" Stufen ").Append(lod.lodCount);
                }
                int total = 0;
                int on = 0;
                int visible = 0;
                // Counts inactive renderers too, so total, enabled-and-active, and visible to a
                // camera can be compared.
                foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                {
                    total++;
                    if (r.enabled && r.gameObject.activeInHierarchy)
                    {
                        on++;
                    }
                    if (r.isVisible)
                    {
                        visible++;
                    }
                }
                sb.Append(", Renderer ").Append(total).Append(" an ").Append(on).Append(" sichtbar ").Append(visible);
                MeshRenderer mr = w.GetComponentInChildren<MeshRenderer>(false);
                if (mr != null)
                {
                    Material mat = mr.sharedMaterial;
                    sb.Append(", Material ")
                        .Append(mat != null
                            ? mat.name + "/" + (mat.shader != null ? mat.shader.name : "?") + " inst " + mat.enableInstancing
                            : "null")
                        .Append(", Mitte ").Append(mr.bounds.center.ToString("F1"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Totals the piece mesh renderers, those casting shadows, and pieces carrying an LOD
        /// group, plus the global shadow settings.
        /// </summary>
        public static string RenderInfo()
        {
            int renderers = 0;
            int shadowed = 0;
            int withLod = 0;
            foreach (WearNTear wnt in WearNTear.GetAllInstances())
            {
                if (wnt == null)
                {
                    continue;
                }
                foreach (MeshRenderer mr in wnt.GetComponentsInChildren<MeshRenderer>())
                {
                    renderers++;
                    // Counts any mode other than Off, including two-sided and shadows-only.
                    if (mr.shadowCastingMode != ShadowCastingMode.Off)
                    {
                        shadowed++;
                    }
                }
                if (wnt.GetComponentInChildren<LODGroup>() != null)
                {
                    withLod++;
                }
            }
            return "Bauteil-Renderer " + renderers + " (Schatten " + shadowed + "), Teile mit LOD " + withLod
                + ", Schattendistanz " + QualitySettings.shadowDistance.ToString("0", CultureInfo.InvariantCulture)
                + " m, Kaskaden " + QualitySettings.shadowCascades;
        }

        /// <summary>
        /// Coroutine that measures frame rate for each comma-separated phase. A phase starting with
        /// s sets that shadow distance, inst turns on instancing, base restores shadows, and any
        /// other name measures without a change. Each phase waits 2 s of real time, then samples 12
        /// s of frame times. Instancing is never undone by later phases.
        /// </summary>
        public static IEnumerator PhaseExperiment(string list)
        {
            List<float> ft = new List<float>(2000);
            foreach (string part in list.Split(','))
            {
                string ph = part.Trim();
                if (ph.StartsWith("s"))
                {
                    ApplyPieceShadows(float.Parse(ph.Substring(1), CultureInfo.InvariantCulture));
                }
                else if (ph == "inst")
                {
                    EnableInstancing();
                }
                else if (ph == "base")
                {
                    ApplyPieceShadows(0f);
                }
                yield return new WaitForSecondsRealtime(2f);
                ft.Clear();
                float end = Time.unscaledTime + 12f;
                while (Time.unscaledTime < end)
                {
                    ft.Add(Time.unscaledDeltaTime * 1000f);
                    yield return null;
                }
                // A phase with no frames sampled is skipped rather than dividing by zero.
                if (ft.Count == 0)
                {
                    continue;
                }
                float sum = 0f;
                foreach (float v in ft)
                {
                    sum += v;
                }
                ft.Sort();
                // The 1 % low comes from the 99th-percentile frame time. Example: 720 frames
                // summing 12000 ms give 1000 × 720 / 12000 = 60 FPS average, and the percentile
                // index is (int)(720 × 0.99) = 712 after sorting.
                float p99 = ft[Mathf.Clamp((int)(ft.Count * 0.99f), 0, ft.Count - 1)];
                CrowdPlugin.Log.LogInfo("Spieltest: Basis Phase " + ph + ": Ø "
                    + (1000f * ft.Count / sum).ToString("0.0", CultureInfo.InvariantCulture) + " FPS, 1 % "
                    + (1000f / p99).ToString("0.0", CultureInfo.InvariantCulture) + " FPS, Schatten aus bei "
                    + ShadowOffCount + " Renderern, Instancing an fuer " + InstancingOn + " Materialien | " + RenderInfo());
            }
        }

        /// <summary>
        /// One log line with average timings per executed pass and the latest diagnostic counts.
        /// </summary>
        public static string ZnsText()
        {
            return "Objekt-Abgleich " + ZnsCalls + "x: Suche " + Per(SwFind) + ", Erzeugen nah " + Per(SwCreate)
                + " / fern " + Per(SwDistant) + ", Aufraeumen " + Per(SwRemove) + " ms je Durchgang, Aufraeumen gespart "
                + ZnsSkippedRemoves + " (nah " + DiagNear + ", fern " + DiagDistant + ", nicht erzeugt " + DiagUncreated
                + ", davon Geister " + DiagGhosts + ", fern nicht erzeugt " + DiagDistantUncreated + ")";
        }

        /// <summary>
        /// Divides total stopwatch time by executed passes; skipped passes are not in ZnsCalls, and
        /// with no passes it reports 0.
        /// </summary>
        private static string Per(Stopwatch sw)
        {
            return (ZnsCalls > 0 ? sw.Elapsed.TotalMilliseconds / ZnsCalls : 0d).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clears the timing and pass counters; Destroys, effect and fragment counters, RaidHits
        /// and diagnostic snapshots keep counting.
        /// </summary>
        public static void ResetStats()
        {
            SwFind.Reset();
            SwCreate.Reset();
            SwDistant.Reset();
            SwRemove.Reset();
            ZnsCalls = 0;
            ZnsSkippedRemoves = 0;
            ZnsSkippedCreates = 0;
            ZnsSkippedPasses = 0;
            CycleMsMax = MsMax = MsSum = 0d;
            Cycles = Over16 = Over5 = Frames = 0;
            WearDone = 0;
            WearMs = 0d;
            PassesDone = 0;
            PassLenMax = 0f;
        }

        /// <summary>
        /// Always starts the timer and snapshots the index and update count, so Post can measure
        /// the original even with slicing off. Equal sleep values mark the frame that starts a new
        /// round. With slicing on, that frame is taken over: the next round is set one second
        /// ahead, the wear texture is set, a chunk of the cover pass runs, and the original is
        /// skipped. On other frames a chunk runs first, then the original may run with a capped
        /// update count.
        /// </summary>
        private static bool Pre(WearNTearUpdater __instance, float deltaTime, float time)
        {
            s_sw.Restart();
            ref float sleepUntil = ref f_sleepUntil(__instance);
            ref float sleepUntilNext = ref f_sleepUntilNext(__instance);
            s_cycleFrame = sleepUntilNext.Equals(sleepUntil);
            s_upfBefore = f_upf(__instance);
            s_idxBefore = f_index(__instance);
            if (!Slice)
            {
                return true;
            }
            List<WearNTear> all = WearNTear.GetAllInstances();
            if (s_cycleFrame)
            {
                sleepUntilNext = time + 1f;
                Shader.SetGlobalTexture(s_texId, __instance.m_ashlandsWearTexture);
                // A new pass starts only after the previous one finished, so a pass longer than
                // one second spans several rounds; PassLenMax records the longest.
                if (s_cursor >= s_passCount)
                {
                    s_cursor = 0;
                    s_passCount = all.Count;
                    s_passDt = deltaTime;
                    PassStart = Time.unscaledTime;
                }
                CoverChunk(all, CoverBudgetMs);
                return false;
            }
            CoverChunk(all, CoverBudgetMs);
            // Turns the time budget into a count from the measured average: 1.5 / 0.02 = 75, 1.5 /
            // 0.05 = 30, and 1.5 / 0.5 = 3 is raised to the floor of 5. The 0.002 floor gives at
            // most 750, clamped to 100.
            int maxUpf = Mathf.Clamp((int)(WearBudgetMs / Math.Max(0.002, s_wearAvgMs)), 5, 100);
            // The cap only lowers the count, never raises it.
            if (f_upf(__instance) > maxUpf)
            {
                f_upf(__instance) = maxUpf;
            }
            // Snapshot taken after capping, and s_sub starts last so it times only the original
            // body.
            s_upfBefore = f_upf(__instance);
            s_sub.Restart();
            return true;
        }

        /// <summary>
        /// Updates cover and material values for pieces from the cursor onward until the pass ends
        /// or the budget is used. If the list has shrunk below the frozen count, the pass ends
        /// early. Disabled pieces skip the cover check but still get their material values. A
        /// finished pass is counted once, because later calls return at once until Pre starts a new
        /// pass.
        /// </summary>
        private static void CoverChunk(List<WearNTear> all, float budgetMs)
        {
            if (s_cursor >= s_passCount)
            {
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            int n = 0;
            float now = Time.time;
            while (s_cursor < s_passCount)
            {
                if (s_cursor >= all.Count)
                {
                    s_cursor = s_passCount;
                    break;
                }
                WearNTear wnt = all[s_cursor++];
                if (wnt != null)
                {
                    if (wnt.enabled)
                    {
                        wnt.UpdateCover(s_passDt);
                    }
                    wnt.UpdateAshlandsMaterialValues(now);
                }
                // The clock is read only every 64 pieces (at n = 64, 128, and so on), so each call
                // handles at least 64 pieces unless the pass ends first.
                if ((++n & 63) == 0 && sw.Elapsed.TotalMilliseconds > budgetMs)
                {
                    break;
                }
            }
            if (s_cursor >= s_passCount)
            {
                PassesDone++;
                PassLenMax = Mathf.Max(PassLenMax, Time.unscaledTime - PassStart);
            }
        }

        /// <summary>
        /// Adds the call's time to the totals. Round frames are counted separately and return
        /// before the structural statistics. Otherwise the work done is read from the index change;
        /// if the index wrapped, only the pieces up to the list end count. Example: 12000 pieces,
        /// index 11980 before and 40 after gives 20.
        /// </summary>
        private static void Post(WearNTearUpdater __instance)
        {
            s_sw.Stop();
            double ms = s_sw.Elapsed.TotalMilliseconds;
            MsSum += ms;
            Frames++;
            if (ms > MsMax)
            {
                MsMax = ms;
            }
            if (ms > 5d)
            {
                Over5++;
            }
            if (ms > 16d)
            {
                Over16++;
            }
            if (s_cycleFrame)
            {
                Cycles++;
                if (ms > CycleMsMax)
                {
                    CycleMsMax = ms;
                }
                return;
            }
            int idx = f_index(__instance);
            int done = idx >= s_idxBefore ? idx - s_idxBefore : WearNTear.GetAllInstances().Count - s_idxBefore;
            if (done > 0)
            {
                // With slicing on, the sub-timer covers just the original; otherwise the whole
                // call time is used.
                double wearMs = Slice && s_sub.IsRunning ? s_sub.Elapsed.TotalMilliseconds : ms;
                WearDone += done;
                WearMs += wearMs;
                // Weights each new sample by a tenth. Example: an average of 0.02 and 30 updates
                // in 0.9 ms give 0.02 × 0.9 + 0.03 × 0.1 = 0.021.
                s_wearAvgMs = s_wearAvgMs * 0.9 + wearMs / done * 0.1;
            }
            s_sub.Reset();
        }

        /// <summary>
        /// Formats the updater timings, cover pass figures, test piece counts and destruction
        /// counters into one log line; per-update time is shown in microseconds as WearMs × 1000 /
        /// WearDone.
        /// </summary>
        public static string StatText()
        {
            int loaded = WearNTear.GetAllInstances().Count;
            return "Bauteile geladen " + loaded
                + ", Updater Ø " + (Frames > 0 ? MsSum / Frames : 0d).ToString("0.00", CultureInfo.InvariantCulture)
                + " ms/Frame, max " + MsMax.ToString("0.0", CultureInfo.InvariantCulture)
                + " ms, Runden-Start max " + CycleMsMax.ToString("0.0", CultureInfo.InvariantCulture)
                + " ms (" + Cycles + " Runden), Frames >5 ms " + Over5 + ", >16 ms " + Over16
                + ", Stuetz-Rechnung " + WearDone + "x Ø "
                + (WearDone > 0 ? WearMs * 1000d / WearDone : 0d).ToString("0", CultureInfo.InvariantCulture) + " us"
                + (Slice ? ", Durchgaenge " + PassesDone + " (laengster " + PassLenMax.ToString("0.0", CultureInfo.InvariantCulture) + " s)" : "")
                + ", eigene Teile lebend " + AliveCount() + "/" + Spawned.Count
                + ", abgerissen " + RaidHits + ", zerstoert " + Destroys
                + (DestroyCap ? " (Effekte gespart " + FxSkipped + ", Truemmer " + FragDone + " ja / " + FragSkipped + " nein)" : "");
        }

        /// <summary>
        /// Runs the cover check on every enabled piece in a single frame with a fixed delta of 5,
        /// returning the time taken and whether it is wet, as a contrast to the sliced pass.
        /// </summary>
        public static string RoofBench()
        {
            List<WearNTear> all = WearNTear.GetAllInstances();
            Stopwatch sw = Stopwatch.StartNew();
            int n = 0;
            for (int k = 0; k < all.Count; k++)
            {
                WearNTear wnt = all[k];
                if (wnt != null && wnt.enabled)
                {
                    wnt.UpdateCover(5f);
                    n++;
                }
            }
            return "Dach-Pruefung aller " + n + " Teile in einem Frame: "
                + sw.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture)
                + " ms (Regen " + EnvMan.IsWet() + ")";
        }

        /// <summary>
        /// Destroyed objects compare equal to null in Unity, so only live test pieces are counted.
        /// </summary>
        public static int AliveCount()
        {
            int n = 0;
            foreach (GameObject go in Spawned)
            {
                if (go != null)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Spawns a throwaway copy high above the world with network init forced off, then measures
        /// it. Bounds come from enabled solid colliders, else from renderers. bottom is how far the
        /// base lies below the pivot: a bounds minimum of 4999.9 gives 0.1. With nothing measurable
        /// it returns false and leaves 0 and a 2 m cube.
        /// </summary>
        private static bool Dim(GameObject prefab, out float bottom, out Vector3 size)
        {
            bottom = 0f;
            size = new Vector3(2f, 2f, 2f);
            GameObject probe = null;
            ZNetView.m_forceDisableInit = true;
            try
            {
                probe = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, 5000f, 0f), Quaternion.identity);
            }
            finally
            {
                // Reset in finally so the global flag is cleared even if Instantiate throws.
                ZNetView.m_forceDisableInit = false;
            }
            if (probe == null)
            {
                return false;
            }
            // Updates the physics transforms so the collider bounds reflect the copy's new
            // position.
            Physics.SyncTransforms();
            Bounds bounds = default(Bounds);
            bool found = false;
            foreach (Collider col in probe.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger || !col.enabled)
                {
                    continue;
                }
                if (!found)
                {
                    bounds = col.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(col.bounds);
                }
            }
            if (!found)
            {
                foreach (Renderer r in probe.GetComponentsInChildren<Renderer>())
                {
                    if (!found)
                    {
                        bounds = r.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(r.bounds);
                    }
                }
            }
            UnityEngine.Object.Destroy(probe);
            if (!found)
            {
                return false;
            }
            bottom = 5000f - bounds.min.y;
            size = bounds.size;
            return true;
        }

        /// <summary>
        /// Prefers the loaded ground height, falls back to the world generator, and keeps the input
        /// height when neither exists.
        /// </summary>
        private static float Ground(Vector3 p)
        {
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out height))
            {
                return height;
            }
            if (WorldGenerator.instance == null)
            {
                return p.y;
            }
            return WorldGenerator.instance.GetHeight(p.x, p.z);
        }

        /// <summary>
        /// Coroutine that plans a grid of small houses, then spawns the pieces within a time budget
        /// per frame. Each house has 16 floor tiles on a 4 × 4 grid at offsets of -3, -1, 1 and 3
        /// m, two levels of 16 walls, 16 roof tiles, and an optional chest and torch, for 64 to 66
        /// pieces. Example: 10000 pieces with 66 per house give 151 houses on a 13 × 13 grid of 10
        /// m cells.
        /// </summary>
        public static IEnumerator Build(Vector3 center, int count, float msPerFrame, Action<string> status)
        {
            ZNetScene zns = ZNetScene.instance;
            GameObject floor = zns != null ? zns.GetPrefab("wood_floor") : null;
            GameObject wall = zns != null ? zns.GetPrefab("woodwall") : null;
            GameObject chest = zns != null ? zns.GetPrefab("piece_chest_wood") : null;
            GameObject torch = zns != null ? zns.GetPrefab("piece_groundtorch_wood") : null;
            if (floor == null || wall == null)
            {
                BuildInfo = "Prefabs fehlen (wood_floor " + (floor != null) + ", woodwall " + (wall != null) + ")";
                CrowdPlugin.Log.LogWarning("Basis: " + BuildInfo);
                yield break;
            }

            float floorFoot;
            Vector3 floorSize;
            float wallFoot;
            Vector3 wallSize;
            Dim(floor, out floorFoot, out floorSize);
            Dim(wall, out wallFoot, out wallSize);
            // Clamped so odd prefab bounds cannot make a floor thicker than 1 m or a wall level
            // shorter than 1 m or taller than 4 m.
            float floorH = Mathf.Clamp(floorSize.y, 0.05f, 1f);
            float wallH = Mathf.Clamp(wallSize.y, 1f, 4f);
            float chestFoot = 0f;
            float torchFoot = 0f;
            Vector3 unusedSize;
            if (chest != null)
            {
                Dim(chest, out chestFoot, out unusedSize);
            }
            if (torch != null)
            {
                Dim(torch, out torchFoot, out unusedSize);
            }
            CrowdPlugin.Log.LogInfo("Basis: Masse Boden " + floorSize
                + " (Fuss " + floorFoot.ToString("0.00", CultureInfo.InvariantCulture)
                + "), Wand " + wallSize
                + " (Fuss " + wallFoot.ToString("0.00", CultureInfo.InvariantCulture) + ")");

            int perHouse = 64 + (chest != null ? 1 : 0) + (torch != null ? 1 : 0);
            int houses = Mathf.Max(1, count / perHouse);
            int side = Mathf.CeilToInt(Mathf.Sqrt(houses));
            List<Job> jobs = new List<Job>(houses * perHouse);
            float[] offs = new float[] { -3f, -1f, 1f, 3f };

            int house = 0;
            for (int x = 0; x < side && house < houses; x++)
            {
                for (int z = 0; z < side && house < houses; z++, house++)
                {
                    // Centres the grid on center: with side 13, x = 0 gives (0 - 6.5) × 10 + 5 =
                    // -60 and x = 12 gives 60.
                    Vector3 hc = center + new Vector3((x - side / 2f) * 10f + 5f, 0f, (z - side / 2f) * 10f + 5f);

                    float floorTop = float.MinValue;
                    float[,] tops = new float[4, 4];
                    for (int a = 0; a < 4; a++)
                    {
                        for (int b = 0; b < 4; b++)
                        {
                            Vector3 p = hc + new Vector3(offs[a], 0f, offs[b]);
                            // Each tile follows the ground below it, and tops keeps its upper face
                            // so the walls above sit on their own tile.
                            float y = Ground(p) - 0.05f;
                            tops[a, b] = y + floorH;
                            floorTop = Mathf.Max(floorTop, y + floorH);
                            // The outer ring of 12 tiles becomes raid targets.
                            bool edge = a == 0 || a == 3 || b == 0 || b == 3;
                            jobs.Add(new Job { Prefab = floor, Pos = new Vector3(p.x, y + floorFoot, p.z), Rot = Quaternion.identity, RaidTarget = edge });
                        }
                    }

                    float roofBase = float.MinValue;
                    for (int level = 0; level < 2; level++)
                    {
                        for (int a = 0; a < 4; a++)
                        {
                            for (int s = 0; s < 4; s++)
                            {
                                float o = offs[a];
                                Vector3 p;
                                Quaternion rot;
                                float baseY;
                                // The first two sides run along z = -4 and z = 4 on the first and
                                // last tile row; the other two run along x and are turned 90
                                // degrees.
                                if (s < 2)
                                {
                                    p = hc + new Vector3(o, 0f, s == 0 ? -4f : 4f);
                                    rot = Quaternion.identity;
                                    baseY = tops[a, s == 0 ? 0 : 3];
                                }
                                else
                                {
                                    p = hc + new Vector3(s == 2 ? -4f : 4f, 0f, o);
                                    rot = Quaternion.Euler(0f, 90f, 0f);
                                    baseY = tops[s == 2 ? 0 : 3, a];
                                }
                                float y = baseY + level * wallH;
                                // The roof rests on the highest wall top of the house, so uneven
                                // ground leaves no wall poking through.
                                roofBase = Mathf.Max(roofBase, y + wallH);
                                jobs.Add(new Job { Prefab = wall, Pos = new Vector3(p.x, y + wallFoot, p.z), Rot = rot });
                            }
                        }
                    }

                    for (int a = 0; a < 4; a++)
                    {
                        for (int b = 0; b < 4; b++)
                        {
                            Vector3 p = hc + new Vector3(offs[a], 0f, offs[b]);
                            // Roof tiles sit with their top face at roofBase, lifted 2 cm.
                            jobs.Add(new Job { Prefab = floor, Pos = new Vector3(p.x, roofBase - floorH + floorFoot + 0.02f, p.z), Rot = Quaternion.identity });
                        }
                    }

                    if (chest != null)
                    {
                        jobs.Add(new Job { Prefab = chest, Pos = new Vector3(hc.x + 1f, floorTop + chestFoot + 0.02f, hc.z + 1f), Rot = Quaternion.identity });
                    }
                    if (torch != null)
                    {
                        Vector3 tp = hc + new Vector3(4.6f, 0f, 4.6f);
                        jobs.Add(new Job { Prefab = torch, Pos = new Vector3(tp.x, Ground(tp) + torchFoot, tp.z), Rot = Quaternion.identity });
                    }
                }
            }

            // Nearest pieces spawn first, so central houses are complete before outer ones.
            jobs.Sort((a, b) => (a.Pos - center).sqrMagnitude.CompareTo((b.Pos - center).sqrMagnitude));

            int startCount = Spawned.Count;
            int failed = 0;
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch frame = new Stopwatch();
            float nextStatus = 0f;
            int i = 0;
            while (i < jobs.Count)
            {
                frame.Restart();
                // Spawns until the frame's budget is used, then yields so the game keeps
                // rendering.
                while (i < jobs.Count && frame.Elapsed.TotalMilliseconds < msPerFrame)
                {
                    Job job = jobs[i++];
                    try
                    {
                        GameObject go = UnityEngine.Object.Instantiate(job.Prefab, job.Pos, job.Rot);
                        Spawned.Add(go);
                        if (job.RaidTarget)
                        {
                            RaidTargets.Add(go);
                        }
                    }
                    catch (Exception e)
                    {
                        // Every failure is counted, but only the first three are logged.
                        if (failed++ < 3)
                        {
                            CrowdPlugin.Log.LogWarning("Basis: " + e.Message);
                        }
                    }
                }
                if (Time.unscaledTime > nextStatus)
                {
                    nextStatus = Time.unscaledTime + 3f;
                    if (status != null)
                    {
                        status("Basis wird gebaut: " + i + " / " + jobs.Count + " Teile");
                    }
                }
                yield return null;
            }

            // The summary counts pieces added by this run, not all pieces in Spawned.
            BuildInfo = (Spawned.Count - startCount) + " Teile (" + houses + " Haeuser, " + side + "x" + side + " Raster, "
                + (side * 10f).ToString("0", CultureInfo.InvariantCulture) + " m) in "
                + total.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, Fehler " + failed;
            CrowdPlugin.Log.LogInfo("Basis: gebaut " + BuildInfo);
        }

        /// <summary>
        /// Coroutine that hits a fraction of the live raid targets in a shuffled order at a fixed
        /// rate in real time. The fixed seed of 7 gives the same order for the same target list.
        /// Example: 20 per second at 60 FPS adds a third of a token each frame, one hit every third
        /// frame. A target destroyed before its turn still uses up its slot and token.
        /// </summary>
        public static IEnumerator Raid(float fraction, float perSec)
        {
            List<GameObject> targets = new List<GameObject>();
            foreach (GameObject go in RaidTargets)
            {
                if (go != null)
                {
                    targets.Add(go);
                }
            }
            // Rounded to the nearest count: 1812 targets at 0.25 give 453.
            int want = Mathf.RoundToInt(targets.Count * fraction);
            System.Random rng = new System.Random(7);
            for (int k = targets.Count - 1; k > 0; k--)
            {
                int j = rng.Next(k + 1);
                GameObject tmp = targets[k];
                targets[k] = targets[j];
                targets[j] = tmp;
            }
            CrowdPlugin.Log.LogInfo("Basis: Raid startet, " + want + " von " + targets.Count + " tragenden Bodenplatten, " + perSec + "/s");

            float acc = 0f;
            int idx = 0;
            while (idx < want)
            {
                acc += Time.unscaledDeltaTime * perSec;
                while (acc >= 1f && idx < want)
                {
                    acc -= 1f;
                    GameObject go = targets[idx++];
                    if (go == null)
                    {
                        continue;
                    }
                    WearNTear wnt = go.GetComponent<WearNTear>();
                    if (wnt == null)
                    {
                        continue;
                    }
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = 1e6f;
                    hit.m_damage.m_pickaxe = 1e6f;
                    hit.m_toolTier = 100;
                    hit.m_point = go.transform.position;
                    // Errors from the damage call are swallowed so one bad piece does not end the
                    // raid.
                    try
                    {
                        wnt.Damage(hit);
                        RaidHits++;
                    }
                    catch
                    {
                    }
                }
                yield return null;
            }
            CrowdPlugin.Log.LogInfo("Basis: Raid fertig, " + RaidHits + " Treffer");
        }

        /// <summary>
        /// Called each frame; errors from the shadow tick are swallowed so they cannot break the
        /// frame.
        /// </summary>
        public static void Frame()
        {
            try
            {
                AutoShadowTick();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs both status lines every 5 s of real time, and only after test pieces have been
        /// spawned.
        /// </summary>
        public static void Tick()
        {
            if (Spawned.Count == 0 || Time.unscaledTime < s_nextLog)
            {
                return;
            }
            s_nextLog = Time.unscaledTime + 5f;
            CrowdPlugin.Log.LogInfo("Spieltest: Basis " + StatText() + " | " + ZnsText());
        }
    }
}
