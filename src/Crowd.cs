/*
 * Replaces three per-monster searches with cheaper versions. Enemy search sorts candidates by
 * squared distance and stops at the first one the monster can sense. Closest-player and noise
 * searches read player positions from a cache that is rebuilt at most once per frame and fixed
 * step. The area-ready check ignores player ZDOs owned elsewhere. Below the count thresholds, or
 * when a prerequisite is missing, each prefix returns true and the original method runs, and the
 * public counters only accumulate statistics.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    // BaseAI.FindEnemy scans ALL characters, three times per monster. Sorted by
    // distance and stopping at the first target currently sensed gives the same
    // answer (first strictly-greater sense distance in index order) for the cost
    // of only a few raycasts.
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    internal static class CrowdFindEnemyPatch
    {
        private static readonly AccessTools.FieldRef<BaseAI, Character> s_char = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        /// <summary>
        /// This buffer is shared by every monster's call and is cleared at the start of each scan.
        /// </summary>
        private static readonly List<KeyValuePair<float, Character>> s_cand = new List<KeyValuePair<float, Character>>(256);
        private static readonly System.Comparison<KeyValuePair<float, Character>> s_cmp =
            (a, b) => a.Key.CompareTo(b.Key);
        public static long Calls, Checks;

        private static bool Prefix(BaseAI __instance, ref Character __result)
        {
            List<Character> all = Character.GetAllCharacters();
            if (all.Count < 40) return true;
            Character self = s_char(__instance);
            if (self == null) return true;
            Calls++;
            Vector3 pos = __instance.transform.position;
            bool cine = CinematicsManager.IsPlaying();
            s_cand.Clear();
            foreach (Character c in all)
            {
                if (c == null || !BaseAI.IsEnemy(self, c) || c.IsDead() || c.m_aiSkipTarget) continue;
                if (cine && c == Player.m_localPlayer) continue;
                BaseAI tb = c.GetBaseAI();
                if (tb != null && tb.IsSleeping()) continue;
                // Keys are squared distances, so a target 3 m away sorts by 9 and one 4 m away by
                // 16, which keeps the order without a square root.
                s_cand.Add(new KeyValuePair<float, Character>((c.transform.position - pos).sqrMagnitude, c));
            }
            if (s_cand.Count > 1) s_cand.Sort(s_cmp);
            for (int i = 0; i < s_cand.Count; i++)
            {
                Checks++;
                // CanSenseTarget is called only until the first hit, so farther candidates are
                // never tested, and Checks counts the calls actually made.
                if (__instance.CanSenseTarget(s_cand[i].Value)) { __result = s_cand[i].Value; return false; }
            }
            __result = null;
            if (__instance.HuntPlayer())
            {
                // Closest player within 200 m, skipping debug-flight and ghost players.
                Player p = Player.GetClosestPlayer(pos, 200f);
                if (p != null && (p.InDebugFlyMode() || p.InGhostMode())) return false; // __result stays null
                __result = p;
            }
            return false;
        }
    }

    // Player.GetClosestPlayer / GetPlayerNoiseRange are equally per-player scans
    // and run per monster (NPCs, animals, raids). Player positions are cached
    // once per frame and fixed step, in the order of the player list.
    [HarmonyPatch]
    internal static class CrowdClosestPlayerPatch
    {
        private static Player[] s_pl = new Player[256];
        private static Vector3[] s_pos = new Vector3[256];
        private static int s_n, s_frame = -1, s_fixed = -1;
        public static long Calls;

        private static void Refresh()
        {
            // This is the index of the current fixed step: fixedTime 1.0 with a step of 0.02 gives
            // 50, and the 0.001 floor avoids dividing by zero.
            int fixedFrame = Mathf.RoundToInt(Time.fixedTime / Mathf.Max(0.001f, Time.fixedDeltaTime));
            // The cache is rebuilt when either the render frame or the fixed step changes, so
            // positions moved in a fixed update are picked up.
            if (Time.frameCount == s_frame && fixedFrame == s_fixed) return;
            s_frame = Time.frameCount; s_fixed = fixedFrame;
            List<Player> all = Player.GetAllPlayers();
            // Both arrays grow to twice the current player count and never shrink, and null
            // players are dropped, so s_n can be below the list count.
            if (s_pl.Length < all.Count) { s_pl = new Player[all.Count * 2]; s_pos = new Vector3[all.Count * 2]; }
            s_n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null) continue;
                s_pl[s_n] = p; s_pos[s_n] = p.transform.position; s_n++;
            }
        }

        [HarmonyPatch(typeof(Player), "GetClosestPlayer")]
        [HarmonyPrefix]
        private static bool Closest(Vector3 point, float maxRange, ref Player __result)
        {
            if (Player.GetAllPlayers().Count < 48) return true;
            Refresh();
            Calls++;
            Player best = null;
            float r2 = maxRange * maxRange;
            for (int i = 0; i < s_n; i++)
            {
                Vector3 d = s_pos[i] - point;
                float d2 = d.x * d.x + d.y * d.y + d.z * d.z;
                // The radius shrinks to the best squared distance found. With maxRange 10 (r2
                // 100), a player at d2 49 wins and a later one at 64 is ignored. Ties keep the
                // earlier player, and a player exactly at maxRange is excluded.
                if (d2 < r2) { r2 = d2; best = s_pl[i]; }
            }
            __result = best;
            return false;
        }

        [HarmonyPatch(typeof(Player), "GetPlayerNoiseRange")]
        [HarmonyPrefix]
        private static bool Noise(Vector3 point, float maxNoiseRange, ref Player __result)
        {
            if (Player.GetAllPlayers().Count < 48) return true;
            Refresh();
            Calls++;
            // Returns the first player in list order whose cached position lies within that
            // player's live noise range capped at maxNoiseRange, not the nearest one. With a noise
            // range of 30 and a cap of 20, the test is d2 < 400.
            for (int i = 0; i < s_n; i++)
            {
                Player p = s_pl[i];
                if (p == null) continue;
                float r = Mathf.Min(p.GetNoiseRange(), maxNoiseRange);
                Vector3 d = s_pos[i] - point;
                if (d.x * d.x + d.y * d.y + d.z * d.z < r * r) { __result = p; return false; }
            }
            __result = null;
            return false;
        }
    }

    // ZNetScene.IsAreaReady scans EVERY ZDO in zone AND neighbours for prefab
    // validity. Player ZDOs owned by other machines may have no local instance,
    // which keeps the zone from being reported ready. Remote player ZDOs are
    // skipped; everything else is checked as before.
    [HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
    internal static class CrowdAreaReadyPatch
    {
        /// <summary>
        /// Stable hash of the name, compared against each ZDO's prefab hash.
        /// </summary>
        private static readonly int s_playerHash = StringExtensionMethods.GetStableHashCode("Player");
        private static readonly List<ZDO> s_tmp = new List<ZDO>();
        public static int Skipped;

        private static bool Prefix(ZNetScene __instance, Vector3 point, ref bool __result)
        {
            // The original check runs when CrowdLod.I is null, when its S.Any is false, or when
            // either system instance is missing.
            if (CrowdLod.I == null || !CrowdLod.I.S.Any ||
                ZoneSystem.instance == null || ZDOMan.instance == null) return true;
            Vector2s zone = ZoneSystem.GetZone(point);
            if (!ZoneSystem.instance.IsZoneLoaded(zone)) { __result = false; return false; }
            s_tmp.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), s_tmp, null);
            foreach (ZDO zdo in s_tmp)
            {
                // Locally owned player ZDOs are still checked; only remote ones are counted in
                // Skipped and ignored.
                if (zdo.GetPrefab() == s_playerHash && !zdo.IsOwner()) { Skipped++; continue; }
                if (!__instance.IsPrefabZDOValid(zdo)) continue;
                // A single valid ZDO without a local instance makes the area not ready, while an
                // empty object list yields ready.
                if (__instance.FindInstance(zdo) == null) { __result = false; return false; }
            }
            __result = true;
            return false;
        }
    }
}
