/*
 * Receives the server's boss and event settings and uses them to change how the game counts
 * players for boss fights. OnCfg stores the two boss values and passes every other key to
 * EventCfg. BossScale patches the game in two places. While a drop list is being generated, a call
 * to GetNrOfPlayers is replaced so that it counts only the players near the creature. While a boss
 * takes damage, the difficulty lookup returns a capped count of the players near the boss.
 * Prefixes set thread-static markers and finalizers clear them, so the replacement counts apply
 * only inside those calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    // Server-Einstellungen fuer alle Clients, passend zu diesem Mod:
    //  - bossnear:  Boss-Beute wird auf die ECHTEN Spieler im Umkreis skaliert.
    //  - bossmax:   Boss-Staerke folgt den echten Spielern im Umkreis,
    //               hoechstens bis bossmax.
    //  - die uebrigen Schluessel gehen an EventCfg.
    internal static class ServerCfg
    {
        public static float BossNear;
        public static int BossMaxPlayers;
        public static int Received;

        /// <summary>
        /// The package holds an int count followed by that many key/value string pairs. Both boss
        /// values are set back to 0 before the pairs are read, so a key the server leaves out falls
        /// back to vanilla. If parsing throws, the values read so far stay, while Received is not
        /// incremented and EventCfg.Applied is not called.
        /// </summary>
        public static void OnCfg(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                int count = pkg.ReadInt();
                EventCfg.Begin();
                BossNear = 0f;
                BossMaxPlayers = 0;
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    string val = pkg.ReadString();
                    switch (key)
                    {
                        case "bossnear":
                            // The invariant culture makes a value such as "40.5" parse with a
                            // decimal point on every client locale.
                            BossNear = float.Parse(val, CultureInfo.InvariantCulture);
                            break;
                        case "bossmax":
                            BossMaxPlayers = int.Parse(val);
                            break;
                        default:
                            EventCfg.Set(key, val);
                            break;
                    }
                }
                Received++;
                EventCfg.Applied();
                CrowdPlugin.Log.LogInfo("Server-Einstellungen: Boss-Beute "
                    + (BossNear > 0f ? ("Spieler im Umkreis " + BossNear.ToString("0") + " m")
                                     : "Vanilla")
                    + ", Boss-Staerke "
                    + (BossMaxPlayers > 0 ? ("bis " + BossMaxPlayers + " Spieler")
                                          : "Vanilla"));
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Server-Einstellungen: " + e.Message);
            }
        }

        /// <summary>
        /// Zero means vanilla for both boss settings. Received is left unchanged.
        /// </summary>
        public static void Reset()
        {
            BossNear = 0f;
            BossMaxPlayers = 0;
            EventCfg.Reset();
        }
    }

    internal static class BossScale
    {
        /// <summary>
        /// These markers are thread-static and are non-null only between a patch's prefix and its
        /// finalizer, so any other call to the patched methods sees null.
        /// </summary>
        [ThreadStatic] private static CharacterDrop s_drop; // Drop-Berechnung im Gange
        [ThreadStatic] private static Character s_hurt;     // Treffer laeuft
        public static long DropsScaled;
        public static long HitsScaled;

        /// <summary>
        /// Counts players within horizontal distance r of pos in two ways and returns the larger
        /// result. The first is the game's own count. The second tallies CrowdNetClient states that
        /// are not Gone and were updated within the last 15 s, plus the local player. Height is
        /// ignored. For example, a game count of 2 and a tally of 3 remote players plus the local
        /// player gives 4.
        /// </summary>
        public static int NearPlayers(Vector3 pos, float r)
        {
            int loaded = Player.GetPlayersInRangeXZ(pos, r);
            int near = 0;
            float r2 = r * r;
            float now = Time.time;
            foreach (KeyValuePair<ZDOID, CrowdNetClient.CState> kv in CrowdNetClient.States)
            {
                CrowdNetClient.CState s = kv.Value;
                if (s == null || s.Gone || now - s.Time > 15f) continue;
                float dx = s.Pos.x - pos.x, dz = s.Pos.z - pos.z;
                if (dx * dx + dz * dz <= r2) near++;
            }
            Player lp = Player.m_localPlayer;
            if (lp != null)
            {
                Vector3 d = lp.transform.position - pos;
                d.y = 0f;
                if (d.sqrMagnitude <= r2) near++;
            }
            // The maximum is taken rather than the sum because both counts can include the same
            // people.
            return Mathf.Max(loaded, near);
        }

        // Ersetzt den Aufruf von GetNrOfPlayers in der Drop-Berechnung: dort
        // zaehlen die Spieler im Umkreis des Bosses; ohne Server-Einstellung
        // bleibt alles Vanilla.
        public static int DropPlayers(ZNet znet)
        {
            // With no ZNet the online count is taken as 1.
            int nr = znet != null ? znet.GetNrOfPlayers() : 1;
            // Outside GenerateDropList, or when bossnear is 0 or less, the online count passes
            // through unchanged.
            if (ServerCfg.BossNear <= 0f || s_drop == null) return nr;
            DropsScaled++;
            // The floor of 1 keeps the count positive even when nobody is inside the radius, e.g.
            // 0 near becomes 1.
            int near = Mathf.Max(1, NearPlayers(s_drop.transform.position, ServerCfg.BossNear));
            CrowdPlugin.Log.LogInfo("Boss-Beute: " + s_drop.name + " zaehlt " + near
                + " Spieler im Umkreis " + ServerCfg.BossNear.ToString("0")
                + " m (online " + nr + ")");
            return near;
        }

        // Namens- und Mengenliste der letzten Boss-Beute.
        public static string LastBossDrops = "";

        /// <summary>
        /// Harmony runs the Prefix, then the original, then the Postfix, then the Finalizer. The
        /// Finalizer runs even when the original throws, so s_drop is never left set.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        internal static class DropPatch
        {
            private static void Prefix(CharacterDrop __instance)
            {
                s_drop = __instance;
            }

            private static void Finalizer()
            {
                s_drop = null;
            }

            /// <summary>
            /// Records the list only for bosses. Each entry becomes "name xN, ", so two entries
            /// give "A x1, B x3, " with a trailing separator. Entries with a null object are
            /// skipped.
            /// </summary>
            private static void Postfix(CharacterDrop __instance,
                System.Collections.Generic.List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    Character ch = __instance != null ? __instance.GetComponent<Character>() : null;
                    if (ch == null || !ch.IsBoss() || __result == null) return;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (KeyValuePair<GameObject, int> p in __result)
                    {
                        if (p.Key == null) continue;
                        sb.Append(p.Key.name).Append(" x").Append(p.Value).Append(", ");
                    }
                    // Rohzeichenfolge merken: jede Aufbereitung ist Sache eines
                    // Konsumenten
                    LastBossDrops = sb.ToString();
                    CrowdPlugin.Log.LogInfo("Boss-Beute-Liste: "
                        + __instance.name.Replace("(Clone)", "")
                        + ": " + LastBossDrops);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Each call or callvirt to ZNet.GetNrOfPlayers becomes a static call to DropPlayers.
            /// The ZNet instance already on the stack becomes its argument, so the stack stays
            /// balanced. MoveLabelsFrom keeps jumps that target the old call working. Every match
            /// is replaced, and a warning is logged when the number of matches is not exactly one.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                var target = AccessTools.Method(typeof(ZNet), "GetNrOfPlayers");
                var repl = AccessTools.Method(typeof(BossScale), "DropPlayers");
                int n = 0;
                foreach (CodeInstruction ins in code)
                {
                    if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                        && object.Equals(ins.operand, target))
                    {
                        n++;
                        yield return new CodeInstruction(OpCodes.Call, repl).MoveLabelsFrom(ins);
                    }
                    else
                    {
                        yield return ins;
                    }
                }
                if (n != 1) CrowdPlugin.Log.LogWarning("Boss-Beute: GetNrOfPlayers " + n + "x gefunden (erwartet 1)");
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        internal static class HurtPatch
        {
            /// <summary>
            /// Non-bosses, and a bossmax of 0, store null, so a boss marker from an earlier hit is
            /// never reused.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                s_hurt = ServerCfg.BossMaxPlayers > 0
                    && __instance != null && __instance.IsBoss() ? __instance : null;
            }

            private static void Finalizer()
            {
                s_hurt = null;
            }
        }

        [HarmonyPatch(typeof(Game), "GetPlayerDifficulty")]
        internal static class DifficultyPatch
        {
            // Waehrend ein Boss getroffen wird, geben wir die echten Spieler im
            // Umkreis zurueck, gedeckelt auf ServerCfg.BossMaxPlayers.
            private static bool Prefix(Game __instance, Vector3 pos, ref int __result)
            {
                if (s_hurt == null || ServerCfg.BossMaxPlayers <= 0) return true;
                HitsScaled++;
                __result = Mathf.Clamp(NearPlayers(pos, __instance.m_difficultyScaleRange),
                    1, ServerCfg.BossMaxPlayers);
                return false;
            }
        }
    }
}
