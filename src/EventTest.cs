/*
 * Runs a one-time scripted self-check on the client and logs each result. Init creates a
 * persistent object and registers the evtest_hit console command. Update waits for a local player
 * who is past the intro while EventNet reports a connection, then starts Run once. Run logs the
 * settings and probes build access around the safe zone. It hits the player from a player attacker
 * during and after spawn protection, checks that PvP cannot be switched off, and for admins cycles
 * the spectator camera modes. Each hit turns god mode off and PvP on, reads health 1.5 s later,
 * heals the loss back and restores both flags.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelteVan
{
    /// Runs event checks against a live server. Starts on the client when the -crowd_eventtest argument is not 0.
    public class EventTest : MonoBehaviour
    {
        /// <summary>
        /// The single instance whose coroutines the console command starts.
        /// </summary>
        private static EventTest s_i;
        private bool m_started;

        public static void Init()
        {
            // A missing argument defaults to "0", so nothing is created and the command is not
            // registered.
            if (CrowdBench.Arg("-crowd_eventtest", "0") == "0") return;
            GameObject go = new GameObject("RustyEventTest");
            Object.DontDestroyOnLoad(go);
            s_i = go.AddComponent<EventTest>();
            // "evtest_hit zone" takes the attacker only from players standing in the safe zone.
            new Terminal.ConsoleCommand("evtest_hit", "[test] hit yourself as a player and log the result", delegate (Terminal.ConsoleEventArgs args)
            {
                if (s_i != null)
                    s_i.StartCoroutine(s_i.HitNow(args.Length >= 2 && args[1] == "zone"));
            });
            CrowdPlugin.Log.LogInfo("Event-Test: aktiv");
        }

        /// <summary>
        /// Invariant culture and one decimal, so 93.456 logs as "93.5" with a dot in every locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }

        private IEnumerator HitNow(bool fromZone = false)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                L("Treffer jetzt: keine Figur");
                yield break;
            }
            // Saves god mode and PvP so they can be restored on both exit paths.
            bool god = p.InGodMode();
            p.SetGodMode(false);
            bool pvp = p.IsPVPEnabled();
            p.SetPVP(true);
            // Snapshots the block counter so the log shows only blocks counted during this hit.
            int blocked0 = SpawnGuard.Blocked;
            float hp0 = p.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 7f;
            hit.m_point = p.GetCenterPoint();
            // Who counts as the attacker? zone: only another player who is in the protection zone counts.
            Character att = p;
            // Takes the first other player, and in zone mode only one inside the zone with no
            // margin. Without one, the player stays their own attacker.
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && (object)o != (object)p
                    && (!fromZone || SpawnGuard.InSafeZone(o.transform.position, 0f)))
                { att = o; break; }
            // Zone mode with no qualifying player restores the flags and stops without hitting.
            if (fromZone && att == p)
            {
                L("Treffer jetzt: kein anderer Spieler in der Schutzzone geladen (" + Player.GetAllPlayers().Count + " Spieler-Objekte)");
                p.SetPVP(pvp);
                p.SetGodMode(god);
                yield break;
            }
            hit.SetAttacker(att);
            try { p.Damage(hit); } catch (System.Exception e) { L("Treffer-Fehler " + e.Message); }
            // Gives the damage time to take effect before health is read again.
            yield return new WaitForSeconds(1.5f);
            float hp = p.GetHealth();
            // Distance to the spawn is measured flat, with both heights set to 0, and rounded to
            // whole metres.
            L("Treffer jetzt: Leben " + F(hp0) + " -> " + F(hp) + ", Angreifer " + (att == p ? "selbst" : fromZone ? "anderer Spieler in der Zone" : "anderer Spieler") + ", Schutz " + SpawnGuard.IsProtected + ", in Zone " + SpawnGuard.InZone + ", geblockt +" + (SpawnGuard.Blocked - blocked0) + ", Abstand zum Spawn " + Vector3.Distance(new Vector3(p.transform.position.x, 0f, p.transform.position.z), new Vector3(EventCfg.SafeCenter.x, 0f, EventCfg.SafeCenter.z)).ToString("0") + " m");
            // Heals exactly what was lost, so a drop from 100 to 93 heals 7.
            if (hp < hp0) p.Heal(hp0 - hp, false);
            p.SetPVP(pvp);
            p.SetGodMode(god);
        }

        private static void L(string s) { CrowdPlugin.Log.LogInfo("Event-Test: " + s); }

        private void Update()
        {
            // After Run has started, Update does nothing for the rest of the session.
            if (m_started) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.InIntro() || !EventNet.Connected) return;
            m_started = true;
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            yield return new WaitForSeconds(12f);
            Player p = Player.m_localPlayer;
            if (p == null) { L("keine Figur"); yield break; }
            L("Einstellungen: Version " + EventCfg.Version + ", voice " + EventCfg.Voice + " " + EventCfg.VoiceRange + " m, spawnprot " + EventCfg.SpawnProtect + ", safe " + EventCfg.SafeRadius + " bei " + EventCfg.SafeCenter.x.ToString("0") + "," + EventCfg.SafeCenter.z.ToString("0") + ", admin " + EventCfg.Admin + ", motd '" + EventCfg.Motd + "'");
            // The protection zone: in the middle, inside the edge and outside.
            if (EventCfg.SafeRadius > 0f)
            {
                // Probes sit at height 40. For a radius of 50 they are at the centre, 45 m east
                // and 350 m east.
                Vector3 c = EventCfg.SafeCenter; c.y = 40f;
                bool mid = PrivateArea.CheckAccess(c, 0f, false, false);
                bool edge = PrivateArea.CheckAccess(c + new Vector3(EventCfg.SafeRadius - 5f, 0f, 0f), 0f, false, false);
                bool outside = PrivateArea.CheckAccess(c + new Vector3(EventCfg.SafeRadius + 300f, 0f, 0f), 0f, false, false);
                // Expected: an admin may build everywhere, anyone else only outside.
                L("Schutzzone: bauen in der Mitte " + mid + ", am Rand innen " + edge + ", 300 m draussen " + outside + " (erwartet: " + (EventCfg.Admin ? "True True True (Admin)" : "False False True") + ")");
            }
            // A player hit while the spawn protection may still be active.
            bool godBefore = p.InGodMode();
            p.SetGodMode(false);
            bool pvpBefore = p.IsPVPEnabled();
            p.SetPVP(true);
            float hp0 = p.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 7f;
            hit.m_point = p.GetCenterPoint();
            // attacker must be a player object: another player if there is one, otherwise we take ourselves as an attacker
            Character att = p;
            // Unlike the zone variant, this takes any other player regardless of position.
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && (object)o != (object)p) { att = o; break; }
            hit.SetAttacker(att);
            L("Angreifer fuer den Test: " + (att == p ? "ich selbst (kein zweiter Spieler da)" : "anderer Spieler"));
            try { p.Damage(hit); } catch (System.Exception e) { L("Treffer-Fehler " + e.Message); }
            yield return new WaitForSeconds(1.5f);
            float hp1 = p.GetHealth();
            L("Treffer (7 stumpf, Angreifer = Spieler): Leben " + F(hp0) + " -> " + F(hp1) + ", Schutz " + SpawnGuard.IsProtected + ", in Zone " + SpawnGuard.InZone + ", geblockt " + SpawnGuard.Blocked);
            if (hp1 < hp0) p.Heal(hp0 - hp1, false);
            // wait for the protection to run out
            float until = Time.time + 60f;
            while (SpawnGuard.IsProtected && Time.time < until) yield return new WaitForSeconds(1f);
            // after the protection: a hit from another player is blocked only inside the zone
            Player other = null;
            // This hit needs a real second player, with no fallback to self.
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && (object)o != (object)p) { other = o; break; }
            if (other != null)
            {
                hp0 = p.GetHealth();
                HitData hit2 = new HitData();
                hit2.m_damage.m_blunt = 7f;
                hit2.m_point = p.GetCenterPoint();
                hit2.SetAttacker(other);
                try { p.Damage(hit2); } catch (System.Exception e) { L("Treffer-Fehler " + e.Message); }
                yield return new WaitForSeconds(1.5f);
                hp1 = p.GetHealth();
                // Here the block count is the running total, not the difference for this hit.
                L("PvP-Treffer nach dem Schutz: Leben " + F(hp0) + " -> " + F(hp1) + ", in Zone " + SpawnGuard.InZone + " (erwartet: in Zone gleich, draussen weniger), geblockt " + SpawnGuard.Blocked);
                if (hp1 < hp0) p.Heal(hp0 - hp1, false);
            }
            else L("PvP-Test uebersprungen: kein zweiter Spieler geladen");
            // Restores the flags before the PvP lock check, which switches PvP off itself.
            p.SetPVP(pvpBefore);
            p.SetGodMode(godBefore);
            // PvP toggle lock: try to switch PvP off while it is forced
            if (EventCfg.PvpForce)
            {
                // Reads whether the switch is allowed before trying to turn PvP off. After 2.5 s,
                // PvP should still be on.
                bool can = p.CanSwitchPVP();
                p.SetPVP(false);
                yield return new WaitForSeconds(2.5f);
                L("PvP-Zwang: Schalter frei " + can + ", nach Abschalten-Versuch PvP an " + p.IsPVPEnabled() + " (erwartet: False, True)");
            }
            else L("PvP-Zwang: aus (Server)");
            // The camera part runs only for admins.
            if (EventCfg.Admin)
            {
                // Turns the camera on, then waits 6 s so it can gather player and hotspot data
                // before the counts are logged.
                Cinema.Toggle();
                L("Kino an: " + Cinema.Active);
                yield return new WaitForSeconds(6f);
                L("Kino-Daten: " + Cinema.Feeds + " mal, Spieler " + Cinema.Players.Count + ", Hotspots " + Cinema.Spots.Count);
                // Sample the camera in each mode.
                for (int m = 1; m <= 3; m++)
                {
                    // Needs a non-public static SetMode taking one int. If no such method exists,
                    // GetMethod returns null and the coroutine ends with an exception.
                    typeof(Cinema).GetMethod("SetMode", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(null, new object[] { m });
                    for (int i = 0; i < 4; i++)
                    {
                        // Four samples per mode: modes 1 and 2 take 16 s each, mode 3 takes 40 s.
                        yield return new WaitForSeconds(m == 3 ? 10f : 4f);
                        // Logs the zero vector when there is no game camera.
                        Vector3 cam = GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
                        L("Kino Modus " + m + ": Kamera " + cam.ToString("F0") + ", Figur " + p.transform.position.ToString("F0") + ", freie Kamera " + GameCamera.InFreeFly() + ", HUD aus " + (Hud.instance != null && Hud.instance.m_userHidden));
                    }
                }
                // Stop restores the player.
                Cinema.Toggle();
                // The second toggle turns the camera off. After 2 s, position, flying and god mode
                // are logged to check that the player was restored.
                yield return new WaitForSeconds(2f);
                L("Kino aus: " + !Cinema.Active + ", Figur wieder bei " + p.transform.position.ToString("F0") + ", fliegt " + p.IsDebugFlying() + ", god " + p.InGodMode());
            }
            L("fertig");
        }
    }
}
