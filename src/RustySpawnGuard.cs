/*
 * Protects the local player in three ways. Each frame, Update spots a new local Player instance
 * and starts a spawn-protection deadline, re-enables PVP once a second when forced, and refreshes
 * the shared InZone flag. The Harmony patches read that state: the RPC_Damage prefix drops hits
 * while the player is protected or when a player attacks across the safe zone, a started attack
 * ends protection early, and CheckAccess refuses building at points inside the zone. OnGUI shows
 * the remaining seconds and the zone status.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    /// <summary>
    /// Spawn protection: no damage until you attack or the timer runs out.
    /// Safe zone: no pvp damage and no building inside the configured radius.
    /// Forced pvp: keeps pvp switched on for the local player when the server asks for it.
    /// </summary>
    public class SpawnGuard : MonoBehaviour
    {
        /// <summary>
        /// Holds a Time.time deadline. At -1 nobody is protected, so IsProtected is false until a
        /// player has been seen.
        /// </summary>
        public static float ProtectedUntil = -1f;
        public static bool IsProtected { get { return Time.time < ProtectedUntil; } }
        /// <summary>Configured safe zone (if any).</summary>
        public static bool InSafeZone(Vector3 p, float extra = 0)
        {
            if (EventCfg.SafeRadius <= 0) { return false; }
            float dx = p.x - EventCfg.SafeCenter.x, dz = p.z - EventCfg.SafeCenter.z;
            float r = EventCfg.SafeRadius + extra;
            // The zone is a circle tested on x and z only, and extra widens it. For example, with
            // radius 50, dx 30 and dz 30, 1800 < 2500 means inside, but a point at y 3000 or
            // higher always counts as outside.
            return dx * dx + dz * dz < r * r && p.y < 3000f; // height ceiling
        }

        public static void End(string why)
        {
            // The early return makes the chat notice appear only when protection actually ends.
            if (!IsProtected) { return; }
            ProtectedUntil = -1f;
            EventNet.Say("spawn protection ended (" + why + ")");
        }

        /// <summary>Local player is inside the safe zone (updated every frame).</summary>
        public static bool InZone;
        /// <summary>
        /// These count dropped damage hits and refused build checks. They are only ever
        /// incremented.
        /// </summary>
        public static int Blocked;
        public static int BuildBlocked;
        static Player s_last;
        static bool s_wasZone;
        static float s_nextZoneMsg;
        static float s_nextPvp;
        static bool s_pvpTold;

        void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null) { s_last = null; return; }
            // A different Player instance, such as after a respawn or a character change, restarts
            // the protection timer.
            if (player != s_last)
            {
                s_last = player;
                if (EventCfg.SpawnProtect > 0)
                {
                    // For example, SpawnProtect 30 at Time.time 100 gives a deadline of 131.
                    ProtectedUntil = Time.time + EventCfg.SpawnProtect + 1f; // +1 s slack
                    CrowdPlugin.Log.LogInfo("Spawn-Schutz: " + EventCfg.SpawnProtect.ToString("0") + " s");
                }
            }
            // This check runs at most once per second. s_pvpTold is never reset, so the notice
            // appears only once while the mod is loaded.
            if (EventCfg.PvpForce && Time.time > s_nextPvp && !player.InIntro() && !player.IsDead())
            {
                s_nextPvp = Time.time + 1f;
                try
                {
                    if (!player.IsPVPEnabled())
                    {
                        player.SetPVP(true);
                        if (!s_pvpTold)
                        {
                            s_pvpTold = true;
                            EventNet.Say("pvp is on for everyone on this server, you can't turn it off (safe zones still protect you)");
                        }
                    }
                }
                catch { }
            }
            // While the intro plays, the timer does not run out.
            if (IsProtected && player.InIntro()) { ProtectedUntil = Mathf.Max(ProtectedUntil, Time.time + EventCfg.SpawnProtect); }

            InZone = InSafeZone(player.transform.position);
            // s_wasZone is updated even while the message is throttled, so a crossing that falls
            // inside the 8 s window is never announced later.
            if (InZone != s_wasZone && Time.time > s_nextZoneMsg && !player.InIntro())
            {
                s_nextZoneMsg = Time.time + 8f;
                try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, InZone ? "you entered the spawn zone - no pvp, no building" : "you left the spawn zone"); }
                catch { }
            }
            s_wasZone = InZone;
        }

        GUIStyle m_style;
        void OnGUI()
        {
            if (CrowdDirector.Clean || Player.m_localPlayer == null) { return; }
            // Protection stays active during the intro, but the countdown is hidden until the
            // intro ends.
            bool prot = IsProtected && !Player.m_localPlayer.InIntro();
            if (!prot && !InZone) { return; }
            if (m_style == null) { m_style = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter }; }
            // CeilToInt rounds up, so 0.2 s left shows as "1 s".
            string t = prot ? "spawn protection " + Mathf.CeilToInt(ProtectedUntil - Time.time) + " s" : "";
            if (InZone) { t += (t.Length > 0 ? "  |  " : "") + "spawn zone"; }
            m_style.normal.textColor = new Color(0.6f, 0.9f, 1f);
            GUI.Label(new Rect(0, Screen.height - 210, Screen.width, 24), t, m_style);
        }
    }

    public static class SpawnGuardPatches
    {
        [HarmonyPatch(typeof(Player), "CanSwitchPVP")]
        [HarmonyPostfix]
        static void NoPvpSwitch(Player __instance, ref bool __result)
        {
            // Reporting that the local player cannot switch keeps the game from turning PVP off.
            // Other players' results are left alone.
            if (EventCfg.PvpForce && object.ReferenceEquals(__instance, Player.m_localPlayer)) { __result = false; }
        }

        /// <summary>CheckAccess is called often while building; show the message rarely.</summary>
        static float s_nextMsg;

        /// <summary>Drop damage to the local player while protected, or from other players when either side is in the safe zone.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        static bool Damage(Character __instance, HitData hit)
        {
            try
            {
                // Only hits on the local player are filtered. Returning false skips the original
                // RPC_Damage, so no damage is applied. Any exception falls through to true and
                // lets the hit land.
                if (__instance == null || !object.ReferenceEquals(__instance, Player.m_localPlayer) || hit == null) { return true; }
                if (SpawnGuard.IsProtected) { SpawnGuard.Blocked++; return false; }
                if (EventCfg.SafeRadius > 0)
                {
                    var atk = hit.GetAttacker();
                    // Only player-versus-player hits are dropped: the attacker must be a different
                    // player, and either the victim (InZone from the last Update) or the attacker
                    // must stand in the zone.
                    if (atk != null && atk.IsPlayer() && atk != __instance
                        && (SpawnGuard.InZone || SpawnGuard.InSafeZone(atk.transform.position)))
                    { SpawnGuard.Blocked++; return false; }
                }
            }
            catch { }
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        static void Attack(Humanoid __instance, bool __result)
        {
            // __result is true only when the attack actually started, so a failed attack start
            // leaves protection running.
            if (__result && object.ReferenceEquals(__instance, Player.m_localPlayer) && SpawnGuard.IsProtected) { SpawnGuard.End("you attacked"); }
        }

        /// <summary>No building inside the safe zone.</summary>
        [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
        [HarmonyPostfix]
        static void Access(Vector3 point, float radius, bool flash, ref bool __result)
        {
            // A check that is already denied stays denied; the zone can only add refusals.
            if (!__result || EventCfg.SafeRadius <= 0 || EventCfg.Admin) { return; } // admins may build
            // The build radius is passed as extra, so a build whose radius reaches the zone edge
            // is refused too.
            if (!SpawnGuard.InSafeZone(point, radius)) { return; }
            __result = false;
            SpawnGuard.BuildBlocked++;
            // The message appears only when flash is set, and at most once every 2 s.
            if (flash && Time.time > s_nextMsg) { s_nextMsg = Time.time + 2f; try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "not in the spawn zone"); } catch { } }
        }
    }
}
