/*
 * Harmony patches that let CrowdLod thin out per-frame work for other players and that cap chat
 * bubbles, name labels and map markers, plus frame stopwatches and test-character setup. Each LOD
 * patch asks the CrowdLod.I instance, through its ByPlayer, ByZsa and ByCae tables, whether to
 * skip. When there is no instance or the object is not tracked, the vanilla method runs. Skipping
 * is done by returning false from a prefix, and narrowing is done by editing the result in a
 * postfix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    internal static class LodPatches
    {
        /// <summary>
        /// Skips the vanilla equipment update whenever SkipVis answers true for this instance.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "CustomUpdate")]
        [HarmonyPrefix]
        private static bool VisPrefix(VisEquipment __instance)
        {
            CrowdLod lod = CrowdLod.I;
            return lod == null || !lod.SkipVis(__instance);
        }

        /// <summary>
        /// SkipIK returns the animator to quiet, or null to let the vanilla IK run. Hand and
        /// look-at weights are set to zero before skipping, so no IK goal moves the body on this
        /// pass.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorIK")]
        [HarmonyPrefix]
        private static bool IkPrefix(CharacterAnimEvent __instance)
        {
            CrowdLod lod = CrowdLod.I;
            Animator an = lod != null ? lod.SkipIK(__instance) : null;
            if (an == null) return true;
            an.SetIKPositionWeight(AvatarIKGoal.LeftHand, 0f);
            an.SetIKPositionWeight(AvatarIKGoal.RightHand, 0f);
            an.SetIKRotationWeight(AvatarIKGoal.LeftHand, 0f);
            an.SetIKRotationWeight(AvatarIKGoal.RightHand, 0f);
            an.SetLookAtWeight(0f);
            return false;
        }
    }

    /// <summary>
    /// Netz-Test: ResetCloth der Fremden leer machen.
    /// Fremde Spieler zaehlen in RemoteResetCloth. Mit netfix wird der
    /// Aufruf unterdrueckt: laufen die Cloths ueber die Umschaltung
    /// (Stufe ab ClothMinTier), bleibt alles wie es ist, sonst werden die
    /// eingeschalteten Cloths aus- und wieder eingeschaltet.
    /// Nur im Netz-Test (Schalter netfix).
    /// </summary>
    internal static class NetFixPatches
    {
        /// <summary>
        /// Counts ResetCloth calls on remote players, whether or not they are then suppressed.
        /// </summary>
        public static long RemoteResetCloth;

        [HarmonyPatch(typeof(Character), "ResetCloth")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ResetClothPrefix(Character __instance)
        {
            // The local player and non-player characters always get the vanilla ResetCloth.
            Player pl = __instance as Player;
            if (pl == null || pl == Player.m_localPlayer) return true;
            RemoteResetCloth++;
            CrowdLod lod = CrowdLod.I;
            // Without CrowdLod, or with NetFix off, only the counter changes and vanilla runs.
            if (lod == null || !lod.S.Any || !lod.S.NetFix) return true;
            lod.ResetClothSuppressed++;
            if (lod.S.Cloth)
            {
                // Untergrenze: ab ClothMinTier laeuft die Umschaltung
                CrowdLod.PState pm;
                // Players missing from ByPlayer, or below ClothMinTier, fall through to the toggle
                // below.
                if (lod.ByPlayer.TryGetValue(pl, out pm) && pm.Tier >= lod.S.ClothMinTier)
                    return false;
            }
            // Only cloths that are already enabled are toggled; disabled ones stay off.
            foreach (Cloth c in pl.GetComponentsInChildren<Cloth>())
            {
                if (!c.enabled) continue;
                c.enabled = false;
                c.enabled = true;
            }
            return false;
        }
    }

    /// <summary>
    /// Die CustomFixedUpdate-Patches am Figurenrumpf: der Basisteil der
    /// Fremden je Neustart einmal.
    /// Nur fremde Spieler; alles andere
    /// laeuft vanilla weiter.
    /// </summary>
    internal static class FixedGuardPatches
    {
        /// <summary>
        /// Each prefix passes SkipFixed the per-player counter and time fields that match its
        /// component. A true answer skips the vanilla step. Because fixedDeltaTime is passed by
        /// reference, SkipFixed may also change the step the original receives.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static bool CharPrefix(Humanoid __instance, ref float fixedDeltaTime)
        {
            CrowdLod lod = CrowdLod.I;
            if (lod == null) return true;
            // Only Players tracked in ByPlayer are handled; other humanoids run unchanged.
            Player p = __instance as Player;
            CrowdLod.PState st;
            if (p == null || !lod.ByPlayer.TryGetValue(p, out st)) return true;
            return !lod.SkipFixed(ref st.FxChar, ref st.FxCharT, ref fixedDeltaTime);
        }

        [HarmonyPatch(typeof(ZSyncAnimation), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static bool ZsaPrefix(ZSyncAnimation __instance, ref float fixedDeltaTime)
        {
            CrowdLod lod = CrowdLod.I;
            CrowdLod.PState st;
            if (lod == null || !lod.ByZsa.TryGetValue(__instance, out st)) return true;
            return !lod.SkipFixed(ref st.FxZsa, ref st.FxZsaT, ref fixedDeltaTime);
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static bool CaePrefix(CharacterAnimEvent __instance, ref float fixedDeltaTime)
        {
            CrowdLod lod = CrowdLod.I;
            CrowdLod.PState st;
            if (lod == null || !lod.ByCae.TryGetValue(__instance, out st)) return true;
            return !lod.SkipFixed(ref st.FxCae, ref st.FxCaeT, ref fixedDeltaTime);
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        [HarmonyPrefix]
        private static bool PlayerPrefix(Player __instance)
        {
            CrowdLod lod = CrowdLod.I;
            CrowdLod.PState st;
            if (lod == null || !lod.ByPlayer.TryGetValue(__instance, out st)) return true;
            // Player.FixedUpdate takes no time step, so throwaway zeros fill the time and delta
            // slots and whatever SkipFixed writes there is discarded; only FxPlayer is kept.
            float z1 = 0f, z2 = 0f;
            return !lod.SkipFixed(ref st.FxPlayer, ref z1, ref z2);
        }
    }

    internal static class TriggerPatches
    {
        [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
        [HarmonyPrefix]
        private static void Prefix(ZSyncAnimation __instance, string name)
        {
            // Only reports the trigger name to OnTrigger; the RPC itself always runs.
            CrowdLod lod = CrowdLod.I;
            CrowdLod.PState st;
            if (lod != null && lod.ByZsa.TryGetValue(__instance, out st))
                lod.OnTrigger(st, name);
        }
    }

    [HarmonyPatch(typeof(Chat), "AddInworldText")]
    internal static class ChatCapPatch
    {
        /// <summary>
        /// Read once, when the class is first used; a value of zero or less turns the cap off.
        /// </summary>
        public static int Cap = System.Int32.Parse(CrowdBench.Arg("-crowd_chatcap", "12"));
        public static long Skipped;

        /// <summary>
        /// Ab der Obergrenze werden Rufe und
        /// Pings neuer Quellen uebersprungen. Quellen mit vorhandenem Text und
        /// der nahe Kreis bleiben bis zur doppelten Obergrenze.
        /// </summary>
        private static bool Prefix(Chat __instance, long senderID,
            Vector3 position, Talker.Type type)
        {
            // Only shouts and pings are limited; normal talk always passes.
            if (Cap <= 0 || (type != Talker.Type.Shout && type != Talker.Type.Ping))
                return true;
            List<Chat.WorldTextInstance> wt = __instance.WorldTexts;
            if (wt == null || wt.Count < Cap) return true;
            for (int i = 0; i < wt.Count; i++) // ueberschreiben, damit neu bleibt
                if (wt[i].m_talkerID == senderID) return true;
            // Example with Cap 12: at 15 bubbles, a new shout 20 m from the local player still
            // shows and one 40 m away is skipped. At 24 bubbles even near ones are skipped.
            // Distances are compared squared against 30 m squared.
            Player lp = Player.m_localPlayer;
            if (lp != null && wt.Count < Cap * 2 && (position - lp.transform.position).sqrMagnitude < 30f * 30f)
                return true;
            Skipped++;
            return false;
        }
    }

    internal static class NamePatches
    {
        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        [HarmonyPostfix]
        private static void TestShowPostfix(Character c, ref bool __result)
        {
            // Only narrows the vanilla decision: labels vanilla hides stay hidden, and non-player
            // characters are untouched.
            if (!__result || !(c is Player)) return;
            CrowdLod lod = CrowdLod.I;
            if (lod == null || !lod.S.Any || !lod.S.LimitNames) return;
            // Players in NameAllowed keep their label; every other player's label is hidden while
            // LimitNames is on.
            if (lod.NameAllowed.Contains(c)) return;
            __result = false; // Übergang: Nahe mit Namen, der Rest wie Natur
        }
    }

    internal static class BenchPatches
    {
        /// <summary>
        /// Number of MonoUpdaters.FixedUpdate calls, counted alongside SwFixed.
        /// </summary>
        public static int FixedSteps;

        /// <summary>
        /// Stoppuhren um MonoUpdaters, ZNetScene und ZNet: wie lange diese
        /// Aufrufe je Messzeitraum laufen.
        /// </summary>
        public static readonly Stopwatch SwUpdate = new Stopwatch();
        public static readonly Stopwatch SwFixed = new Stopwatch();
        public static readonly Stopwatch SwLate = new Stopwatch();
        public static readonly Stopwatch SwScene = new Stopwatch();
        public static readonly Stopwatch SwNet = new Stopwatch();

        // Eigene Testfigur anlegen, falls es sie noch nicht gibt;
        // -crowd_char nennt einen anderen Namen
        [HarmonyPatch(typeof(FejdStartup), "ParseArguments")]
        [HarmonyPrefix]
        private static void ParseArgsPrefix()
        {
            try
            {
                // The profile name is lower-cased before the lookup, while the shown name is
                // always CrowdTest; an existing profile is left untouched.
                string name = CrowdBench.Arg("-crowd_char", "crowdtest").ToLowerInvariant();
                if (PlayerProfile.HaveProfile(name)) return;
                PlayerProfile prof = new PlayerProfile(name, FileHelpers.FileSource.Legacy);
                prof.SetName("CrowdTest");
                prof.m_firstSpawn = false;
                prof.Save();
                CrowdPlugin.Log.LogInfo("Crowd: Testfigur angelegt: " + name);
            }
            catch (Exception e)
            {
                // Any failure is only logged, so game startup carries on.
                CrowdPlugin.Log.LogWarning("Crowd: Testfigur: " + e);
            }
        }

        /// <summary>
        /// Each prefix and postfix pair starts and stops one stopwatch, so elapsed time adds up
        /// over all calls until that stopwatch is reset.
        /// </summary>
        [HarmonyPatch(typeof(MonoUpdaters), "Update")]
        [HarmonyPrefix]
        private static void UPre() { SwUpdate.Start(); }
        [HarmonyPatch(typeof(MonoUpdaters), "Update")]
        [HarmonyPostfix]
        private static void UPost() { SwUpdate.Stop(); }
        [HarmonyPatch(typeof(MonoUpdaters), "FixedUpdate")]
        [HarmonyPrefix]
        private static void FPre() { SwFixed.Start(); FixedSteps++; }
        [HarmonyPatch(typeof(MonoUpdaters), "FixedUpdate")]
        [HarmonyPostfix]
        private static void FPost() { SwFixed.Stop(); }
        [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
        [HarmonyPrefix]
        private static void LPre() { SwLate.Start(); }
        [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
        [HarmonyPostfix]
        private static void LPost() { SwLate.Stop(); }
        [HarmonyPatch(typeof(ZNetScene), "Update")]
        [HarmonyPrefix]
        private static void SPre() { SwScene.Start(); }
        [HarmonyPatch(typeof(ZNetScene), "Update")]
        [HarmonyPostfix]
        private static void SPost() { SwScene.Stop(); }
        [HarmonyPatch(typeof(ZNet), "Update")]
        [HarmonyPrefix]
        private static void NPre() { SwNet.Start(); }
        [HarmonyPatch(typeof(ZNet), "Update")]
        [HarmonyPostfix]
        private static void NPost() { SwNet.Stop(); }
    }

    // Auf dem Client die Aufholliste ueber CrowdNetClient filtern
    [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
    internal static class UpSyncPatch
    {
        private static void Postfix(List<ZDO> toSync)
        {
            // Only clients filter; on the server, or without ZNet, the list stays as built.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            // An exception from FilterSync is dropped, so the sync goes on with the list as it
            // stands.
            try { CrowdNetClient.FilterSync(toSync); } catch { }
        }
    }

    // Karten-Spielerliste auf die naechsten CfgMapPins Spieler kuerzen
    [HarmonyPatch(typeof(ZNet), "GetOtherPublicPlayers")]
    internal static class MapPinPatch
    {
        private static void Postfix(List<ZNet.PlayerInfo> playerList)
        {
            // Falls back to 40 when the config entry is missing; zero or less turns the limit off.
            int cap = CrowdPlugin.CfgMapPins != null ? CrowdPlugin.CfgMapPins.Value : 40;
            if (cap <= 0 || playerList.Count <= cap) return;
            Player pl = Player.m_localPlayer;
            // Without a local player there is no reference point, so the first cap entries are
            // kept in their given order.
            if (pl == null) { playerList.RemoveRange(cap, playerList.Count - cap); return; }
            Vector3 me = pl.transform.position;
            // Sorts nearest first by squared distance, which gives the same order as true
            // distance. Example: 55 players with cap 40 drops the 15 farthest.
            playerList.Sort((a, b) => (a.m_position - me).sqrMagnitude.CompareTo((b.m_position - me).sqrMagnitude));
            playerList.RemoveRange(cap, playerList.Count - cap);
        }
    }
}
