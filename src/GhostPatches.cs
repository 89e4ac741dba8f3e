/*
 * Handles remote crowd players that exist only in CrowdNetClient.States and have no scene
 * instance. Their damage RPCs are either dropped under PvP or spawn protection, or passed on with
 * the attacker cleared. Object creation first asks CrowdLod whether to skip a ZDO, then hands each
 * created object to CrowdMounts and CrowdLod.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    /// <summary>Treffer von Geistern: PvP- und Spawnschutz beachten, Angreifer danach entfernen.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class GhostHitPatch
    {
        public static long Counted;
        public static long PvpBlocked;
        private static int s_err;

        /// <summary>
        /// Runs before other prefixes on RPC_Damage; returning true lets the original run, false
        /// drops the hit entirely.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit, ZNetView ___m_nview)
        {
            try
            {
                if (hit == null || hit.m_attacker.IsNone() || !CrowdNetClient.Active) return true;
                if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return true;
                ZNetScene scene = ZNetScene.instance;
                // An attacker that has a scene instance is a normal object and keeps the vanilla
                // path.
                if (scene == null || scene.FindInstance(hit.m_attacker) != null) return true;
                CrowdNetClient.CState state;
                if (!CrowdNetClient.States.TryGetValue(hit.m_attacker, out state)) return true;
                if (__instance.IsPlayer())
                {
                    if (!__instance.IsPVPEnabled() && !hit.m_ignorePVP)
                    {
                        PvpBlocked++;
                        return false;
                    }
                    if (ReferenceEquals(__instance, Player.m_localPlayer))
                    {
                        // The local player is also spared while SpawnGuard protects it or the
                        // ghost's position lies in a safe zone.
                        if (SpawnGuard.IsProtected || SpawnGuard.InZone ||
                            state != null && SpawnGuard.InSafeZone(state.Pos, 0f))
                        {
                            SpawnGuard.Blocked++;
                            PvpBlocked++;
                            return false;
                        }
                    }
                }
                // From here the hit is applied, but with no attacker id attached.
                hit.m_attacker = ZDOID.None;
                Counted++;
            }
            catch (Exception e)
            {
                // Only the first three failures are logged; the hit still goes to the original.
                if (s_err++ < 3) CrowdPlugin.Log.LogWarning("Geister-Treffer: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class GhostCreatePatch
    {
        /// <summary>
        /// When BlockCreate agrees, the original is skipped and a null result is returned, so no
        /// GameObject exists for that ZDO.
        /// </summary>
        private static bool Prefix(ZDO zdo, ref GameObject __result)
        {
            CrowdLod lod = CrowdLod.I;
            if (lod != null && lod.BlockCreate(zdo))
            {
                __result = null;
                return false;
            }
            return true;
        }

        private static void Postfix(ZDO zdo, GameObject __result)
        {
            if (__result == null) return;
            try
            {
                // Mount failures are swallowed so the LOD registration below still runs.
                CrowdMounts.OnCreated(zdo, __result);
            }
            catch
            {
            }
            try
            {
                CrowdLod.I?.OnCreated(zdo, __result);
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Crowd: OnCreated: " + e.Message);
            }
        }
    }
}
