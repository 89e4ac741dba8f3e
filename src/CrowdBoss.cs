/*
 * Runs a boss test as a Unity coroutine that is advanced one step per yield. First it logs which
 * registered prefabs contain grappling blockers or grappling points. Then it spawns the named boss
 * 14 m east of the centre, logs its health, per-player drops, server settings and player counts,
 * and strikes it every 0.1 s with fixed blunt damage. It stops when the boss dies, the time runs
 * out or a newer test starts. It then stores the result in Info and logs the loot that was
 * collected.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MelteVan
{
    /// <summary>
    /// Boss-Test: stellt einen Boss-Prefab hin, schlaegt mit festem stumpfen Schaden auf ihn ein
    /// und misst, wie viele Treffer er braucht.
    /// </summary>
    internal static class CrowdBoss
    {
        /// <summary>
        /// Holds the latest result text for other code to read; it is overwritten when the prefab
        /// is missing and when the test ends.
        /// </summary>
        public static string Info = "";

        public static IEnumerator Run(Vector3 center, string prefabName, float hitDamage, float seconds)
        {
            ZNetScene scene = ZNetScene.instance;
            // Prefab-Liste im Log: welche Teile den Enterhaken blocken, welche ein Punkt sind.
            try
            {
                List<string> blockers = new List<string>();
                List<string> points = new List<string>();
                foreach (GameObject pf in scene.m_prefabs)
                {
                    if (pf == null) continue;
                    // The true argument also searches inactive children, so disabled grappling
                    // parts are counted too.
                    if (pf.GetComponentInChildren<GrapplingBlocker>(true) != null) blockers.Add(pf.name);
                    if (pf.GetComponentInChildren<GrapplingPoint>(true) != null) points.Add(pf.name);
                }
                CrowdPlugin.Log.LogInfo("Enterhaken: blocken " + blockers.Count + ": " + string.Join(", ", blockers.ToArray()));
                CrowdPlugin.Log.LogInfo("Enterhaken: Punkte " + points.Count + ": " + string.Join(", ", points.ToArray()));
            }
            catch (System.Exception ex) { CrowdPlugin.Log.LogWarning("Enterhaken: " + ex.Message); }

            GameObject pfab = scene != null ? scene.GetPrefab(prefabName) : null;
            if (pfab == null || pfab.GetComponent<Character>() == null)
            {
                Info = "Boss " + prefabName + " fehlt"; CrowdPlugin.Log.LogWarning("Boss-Test: " + Info);
                yield break;
            }
            Player me = Player.m_localPlayer;
            Vector3 pos = center + new Vector3(14f, 0f, 0f);
            // The height comes from the world generator's terrain height, not from a raycast, and
            // 0.5 m is added so the boss spawns just above the ground.
            pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z) + 0.5f;

            GameObject go = Object.Instantiate(pfab, pos, Quaternion.identity);
            Character boss = go.GetComponent<Character>();
            CharacterDrop cdrop = go.GetComponent<CharacterDrop>();
            // Cleared before the fight so that the final loot line shows only what is written into
            // it after this boss appears.
            BossScale.LastBossDrops = "";
            // Prefab-Stand der Beute: was jeder Spieler einzeln bekommt.
            List<string> onePer = new List<string>();
            if (cdrop != null)
                foreach (var dr in cdrop.m_drops)
                    if (dr != null && dr.m_prefab != null && dr.m_onePerPlayer) onePer.Add(dr.m_prefab.name);
            BaseAI ai = go.GetComponent<BaseAI>();
            // The generation number is captured before the first wait; if another test raises
            // CrowdPlay.TestGen, the strike loop below ends at its next check.
            int gen = CrowdPlay.TestGen;   // alte Tests (ihre Coroutinen) zaehlen nicht weiter
            yield return new WaitForSeconds(1f);
            // The AI is switched off only after one second of scaled game time, once the boss has
            // stood for that second.
            if (ai != null) ai.enabled = false;   // Boss steht still, das Prefab bleibt echt
            float hp0 = boss.GetMaxHealth();
            CrowdPlugin.Log.LogInfo("Boss-Test: " + prefabName + " steht, Lebenspunkte " + hp0.ToString("0")
                + ", Beute pro Spieler: " + (onePer.Count > 0 ? string.Join(", ", onePer.ToArray()) : "-")
                + " | Server-Einstellung Beute " + (ServerCfg.BossNear > 0 ? ServerCfg.BossNear.ToString("0") + " m" : "Vanilla")
                + ", Staerke " + (ServerCfg.BossMaxPlayers > 0 ? "bis " + ServerCfg.BossMaxPlayers : "Vanilla")
                + " | Spieler in 100 m: " + BossScale.NearPlayers(pos, 100f)
                + ", Player-Objekte in 100 m: " + Player.GetPlayersInRangeXZ(pos, 100f)
                + ", online: " + (ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 0));

            int hits = 0;
            // The time limit uses unscaled time, while each 0.1 s pause uses scaled time, so a
            // changed timeScale changes how many hits fit into the limit.
            float t0 = Time.unscaledTime;
            while (boss != null && !boss.IsDead() && Time.unscaledTime - t0 < seconds && gen == CrowdPlay.TestGen)
            {
                HitData hd = new HitData();
                hd.m_damage.m_blunt = hitDamage;
                hd.m_point = boss.transform.position + Vector3.up;
                hd.m_dir = Vector3.forward;
                if (me != null) hd.SetAttacker(me);
                // A hit is counted only when Damage returns normally; an exception logs a warning
                // and ends the loop.
                try { boss.Damage(hd); hits++; }
                catch (System.Exception ex) { CrowdPlugin.Log.LogWarning("Boss-Test: " + ex.Message); break; }
                yield return new WaitForSeconds(0.1f);
            }

            // A destroyed boss object also counts as dead.
            bool dead = boss == null || boss.IsDead();
            float secsNeeded = Time.unscaledTime - t0;
            Info = prefabName + (dead ? " tot nach " + hits + " Treffern (" + secsNeeded.ToString("0") + " s)"
                                      : " lebt noch nach " + hits + " Treffern");
            CrowdPlugin.Log.LogInfo("Boss-Test: " + Info + ", je Treffer " + hitDamage.ToString("0")
                                    + " stumpf -> Vanilla ohne Skalierung waeren " + Mathf.CeilToInt(hp0 / hitDamage) + " Treffer");

            if (!dead) yield break;
            // A surviving boss ends the test here; after a kill the loot is logged only after a
            // further two seconds.
            yield return new WaitForSeconds(2f);
            CrowdPlugin.Log.LogInfo("Boss-Test: Beute laut Spiel: "
                + (BossScale.LastBossDrops.Length > 0 ? BossScale.LastBossDrops : "-")
                + " (Beute pro Spieler: " + string.Join(", ", onePer.ToArray()) + ")");
        }
    }
}
