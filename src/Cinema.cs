/*
 * Provides an admin-only camera that runs as a MonoBehaviour, with all of its state held in static
 * fields. Toggle saves the local player's god, ghost, flying and HUD state before changing them,
 * and Off restores that state. OnFeed refills the player and hotspot lists from server packages.
 * Update handles keys, the fade and pending jumps, and runs AutoDirector in mode 3.
 * UpdateOwnCamera places the GameCamera in modes 2 and 3, LateUpdate parks the body high above the
 * camera, and OnGUI draws the black overlay and the info panel. A jump fades to black, moves the
 * camera, then fades back once the area is ready or 4 s have passed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MelteVan
{
    // Kino-Modus (nur Admins): drei Blickmodi.
    //  1 Free:      freie Vanilla-Kamera, der Spielercharakter schwebt
    //               unsichtbar ueber der Kamera.
    //  2 Verfolgen: die Kamera haengt hinter einem Spieler; Pfeiltasten
    //               schalten den Zielspieler durch.
    //  3 Direktor:  zeigt eine Gegend nach der anderen, bevorzugt Hotspots
    //               mit vielen Treffern (Daten vom Server).
    public class Cinema : MonoBehaviour
    {
        /// <summary>
        /// Uid is compared with ZDO owners and with the local session ID.
        /// </summary>
        public struct PInfo
        {
            public long Uid;
            public string Name;
            public Vector3 Pos;
        }

        public struct Spot
        {
            public Vector3 Pos;
            public int Players;
            public float Hits;
        }

        public static bool Active;
        public static int Mode = 1; // 1 free, 2 follow, 3 director

        public static readonly List<PInfo> Players = new List<PInfo>();
        public static readonly List<Spot> Spots = new List<Spot>();
        /// <summary>
        /// The start value of -100 keeps the panel showing "no data" until the first feed, because
        /// the panel checks for a 6 s gap.
        /// </summary>
        public static float FeedAt = -100f; // Zeit der letzten Kino-Daten

        /// <summary>
        /// CamPos and CamRot hold the pose that modes 2 and 3 write. In mode 1, LateUpdate copies
        /// the free camera's position into CamPos. Sorting by distance and the panel's distances
        /// also use CamPos.
        /// </summary>
        public static Vector3 CamPos;
        public static Quaternion CamRot = Quaternion.identity;
        public static int Feeds;

        /// <summary>
        /// A value of 0 means there is no follow target.
        /// </summary>
        private static long s_target;
        private static int s_spot;
        private static float s_yaw;
        private static Vector3 s_vel;
        private static Vector3 s_bodyHome;
        /// <summary>
        /// The angle in degrees and the centre of the orbit shot used when no target is followed.
        /// </summary>
        private static float s_orbitA;
        private static Vector3 s_orbitC;
        /// <summary>
        /// The player and HUD state saved by Toggle and restored by Off.
        /// </summary>
        private static bool s_hadGod, s_hadGhost, s_hadFly, s_hadHudHidden, s_hadClean;
        /// <summary>
        /// Fade values run from 0 (clear) to 1 (black), and s_fade moves toward s_fadeTarget.
        /// </summary>
        private static float s_fade, s_fadeTarget;
        /// <summary>
        /// Time limit after a jump, after which the fade lifts even if the area has not loaded.
        /// </summary>
        private static float s_loadUntil;
        private static Vector3 s_pendingJump;
        private static bool s_jumpPending;
        private static float s_nextShot;
        private static int s_autoRound;
        private static readonly System.Random s_rnd = new System.Random();
        private static string s_targetName = "";
        private static float s_dist = 9f;
        private static float s_pitch = 18f;
        private static bool s_panel = true;
        private UnityEngine.GUIStyle m_style;
        private UnityEngine.Texture2D m_black;

        public static bool OwnCam { get { return Active && Mode != 1; } }

        /// <summary>
        /// The body state and the camera pose are saved before anything changes. The camera pose is
        /// captured before SetMode(1) turns on free fly, so the view starts where the game camera
        /// was.
        /// </summary>
        public static void Toggle()
        {
            if (Active) { Off(); return; }
            if (!EventCfg.Admin)
            {
                EventNet.Say("cinema mode is only for admins (adminlist.txt on the server)");
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null || GameCamera.instance == null) return;
            Active = true;
            s_bodyHome = p.transform.position;
            s_hadGod = p.InGodMode(); s_hadGhost = p.InGhostMode(); s_hadFly = p.IsDebugFlying();
            p.SetGodMode(true);
            p.SetGhostMode(true);
            // ToggleDebugFly flips the state, so it is called only when the player is not already
            // flying.
            if (!p.IsDebugFlying()) p.ToggleDebugFly(); // Gravitation aus, liegt still
            try
            {
                s_hadHudHidden = Hud.instance != null && Hud.instance.m_userHidden;
                if (Hud.instance != null) Hud.instance.m_userHidden = true;
            }
            catch { }
            s_hadClean = CrowdDirector.Clean;
            CrowdDirector.Clean = true;
            Transform t = GameCamera.instance.transform;
            CamPos = t.position; CamRot = t.rotation;
            SetMode(1);
            // The same message is sent with false from Off.
            EventNet.Send("RustyCinema", true);
            CrowdPlugin.Log.LogInfo("Kinomodus an");
            EventNet.Say("cinema: 1 free  2 follow  3 auto director  arrows switch  P list  " + CrowdPlugin.CfgCinemaKey.Value + " exit");
        }

        public static void ForceOff()
        {
            if (Active) Off();
        }

        /// <summary>
        /// Active is cleared first. A body more than 300 m from home (90000 = 300²) is teleported;
        /// a closer one is moved directly. Flying is toggled only if it differs from the saved
        /// state. Both fade values return to 0 and a pending jump is dropped, so no black screen is
        /// left and the next start can jump again.
        /// </summary>
        private static void Off()
        {
            Active = false;
            if (GameCamera.InFreeFly()) GameCamera.instance.ToggleFreeFly();
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                if ((p.transform.position - s_bodyHome).sqrMagnitude > 90000f)
                    p.TeleportTo(s_bodyHome, p.transform.rotation, true);
                else MoveBody(p, s_bodyHome);
                p.SetGodMode(s_hadGod);
                p.SetGhostMode(s_hadGhost);
                if (p.IsDebugFlying() != s_hadFly) p.ToggleDebugFly();
            }
            try { if (Hud.instance != null) Hud.instance.m_userHidden = s_hadHudHidden; }
            catch { }
            CrowdDirector.Clean = s_hadClean;
            s_fade = 0f;
            s_fadeTarget = 0f;
            s_jumpPending = false;
            EventNet.Send("RustyCinema", false);
            CrowdPlugin.Log.LogInfo("Kinomodus aus");
        }

        /// <summary>
        /// Free fly is on only in mode 1. Mode 2 picks the nearest player if no target is set. Mode
        /// 3 clears s_nextShot so the director picks a shot on the next update. The pose is re-read
        /// from the camera so the new mode continues from the current view.
        /// </summary>
        private static void SetMode(int m)
        {
            Mode = m;
            bool f = GameCamera.InFreeFly();
            if (m == 1 && !f) { GameCamera.instance.ToggleFreeFly(); GameCamera.instance.SetFreeFlySmoothness(0.45f); }
            if (m != 1 && f) GameCamera.instance.ToggleFreeFly();
            if (m == 2 && s_target == 0) NextTarget(1);
            if (m == 3) s_nextShot = 0f;
            Transform t = GameCamera.instance.transform;
            CamPos = t.position; CamRot = t.rotation;
        }

        /// <summary>
        /// Picks the first listed player whose name contains the text, ignoring case. Turning
        /// cinema on sets mode 1 first, then mode 2 and a jump to that player follow; when cinema
        /// stays off (no admin, no camera), nothing more changes.
        /// </summary>
        public static void FollowName(string name)
        {
            foreach (PInfo p in Players)
            {
                if (p.Name != null && p.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    s_target = p.Uid; s_targetName = p.Name;
                    if (!Active) Toggle();
                    if (Active) { SetMode(2); Jump(p.Pos); }
                    return;
                }
            }
            EventNet.Say("no player '" + name + "' (cinema list updates every 2 s)");
        }

        /// <summary>
        /// The package holds an int player count, then a nested package of (long, string, Vector3)
        /// entries, then an int hotspot count, then a nested package of (Vector3, int, float)
        /// entries. Each list is cleared before it is filled, so a failure partway leaves it partly
        /// filled. The log is written on the first feed and on every 30th.
        /// </summary>
        public static void OnFeed(ZPackage pkg)
        {
            try
            {
                int np = pkg.ReadInt();
                ZPackage pp = pkg.ReadPackage();
                Players.Clear();
                for (int i = 0; i < np; i++)
                    Players.Add(new PInfo { Uid = pp.ReadLong(), Name = pp.ReadString(), Pos = pp.ReadVector3() });
                int ns = pkg.ReadInt();
                ZPackage sp = pkg.ReadPackage();
                Spots.Clear();
                for (int i = 0; i < ns; i++)
                    Spots.Add(new Spot { Pos = sp.ReadVector3(), Players = sp.ReadInt(), Hits = sp.ReadSingle() });
                FeedAt = Time.unscaledTime;
                Feeds++;
                if (Feeds == 1 || Feeds % 30 == 0)
                    CrowdPlugin.Log.LogInfo("Kinomodus: " + np + " Spieler, " + ns + " Hotspots" + (ns > 0 ? " (bester: " + Spots[0].Players + " Spieler, Treffer " + Spots[0].Hits.ToString("0") + ")" : ""));
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("Kino-Daten: " + e.Message);
            }
        }

        // Position des Verfolgungsziels aus den echten Spielern oder dem Feed.
        private static bool TargetPos(out Vector3 pos)
        {
            pos = Vector3.zero;
            if (s_target == 0) return false;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl == Player.m_localPlayer) continue;
                ZNetView nv = pl.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == s_target)
                {
                    pos = pl.transform.position;
                    return true;
                }
            }
            foreach (PInfo p in Players)
            {
                if (p.Uid == s_target)
                {
                    pos = p.Pos;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works on a copy that leaves out the local session, sorted from nearest to farthest from
        /// the camera. An unknown target gives index 0, the nearest player. The index wraps: with 3
        /// players, index 2 and dir 1 give (2+1+3)%3 = 0. Targets farther than 150 m trigger a
        /// jump.
        /// </summary>
        private static void NextTarget(int dir)
        {
            if (Players.Count == 0) { EventNet.Say("no player list yet"); return; }
            List<PInfo> list = new List<PInfo>(Players);
            long myUid = ZDOMan.GetSessionID();
            list.RemoveAll(x => x.Uid == myUid);
            if (list.Count == 0) return;
            list.Sort((a, b) => (a.Pos - CamPos).sqrMagnitude.CompareTo((b.Pos - CamPos).sqrMagnitude));
            int i = list.FindIndex(x => x.Uid == s_target);
            i = i < 0 ? 0 : (i + dir + list.Count) % list.Count;
            s_target = list[i].Uid; s_targetName = list[i].Name;
            if ((list[i].Pos - CamPos).sqrMagnitude > 150f * 150f) Jump(list[i].Pos);
        }

        /// <summary>
        /// The index wraps in both directions: 4 spots, index 0 and dir -1 give 3.
        /// </summary>
        private static void NextSpot(int dir, bool jump)
        {
            if (Spots.Count == 0) { EventNet.Say("no hotspots yet"); return; }
            s_spot = (s_spot + dir + Spots.Count) % Spots.Count;
            if (jump) Jump(Spots[s_spot].Pos);
        }

        // Springt abgeblendet zum Ziel.
        private static void Jump(Vector3 to)
        {
            // This only queues the jump. Update moves the camera once the screen is fully black.
            s_pendingJump = to;
            s_jumpPending = true;
            s_fadeTarget = 1f;
        }

        private static float Ground(Vector3 p)
        {
            // If the ground cannot be read, the point's own height is used.
            try { return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y; }
            catch { return p.y; }
        }

        /// <summary>
        /// The rigidbody is moved and stopped as well as the transform, so physics does not pull
        /// the body back.
        /// </summary>
        private static void MoveBody(Player p, Vector3 to)
        {
            p.transform.position = to;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
        }

        private void Update()
        {
            // The toggle key is ignored while chat, the console, a text input or a menu is open.
            if (Input.GetKeyDown(CrowdPlugin.CfgCinemaKey.Value) && !TypingNow()) Toggle();
            if (!Active) return;
            if (Player.m_localPlayer == null || GameCamera.instance == null) { Off(); return; }
            if (!TypingNow())
            {
                if (Input.GetKeyDown(KeyCode.Alpha1)) SetMode(1);
                if (Input.GetKeyDown(KeyCode.Alpha2)) SetMode(2);
                if (Input.GetKeyDown(KeyCode.Alpha3)) SetMode(3);
                if (Input.GetKeyDown(KeyCode.RightArrow))
                {
                    // Choosing a spot by hand delays the director's next shot by 25 s.
                    if (Mode == 3) { NextSpot(1, true); s_nextShot = Time.unscaledTime + 25f; }
                    else NextTarget(1);
                }
                if (Input.GetKeyDown(KeyCode.LeftArrow))
                {
                    if (Mode == 3) { NextSpot(-1, true); s_nextShot = Time.unscaledTime + 25f; }
                    else NextTarget(-1);
                }
                if (Input.GetKeyDown(KeyCode.UpArrow)) NextSpot(1, true);
                if (Input.GetKeyDown(KeyCode.DownArrow)) NextSpot(-1, true);
                if (Input.GetKeyDown(KeyCode.P)) s_panel = !s_panel;
                // Each wheel step scales the distance by 0.88 or 1.14, clamped to 3–120 m. From 9
                // m this gives 7.92 m in and 10.26 m out.
                float wheel = ZInput.GetMouseScrollWheel();
                if (Mode != 1 && Mathf.Abs(wheel) > 0.01f)
                    s_dist = Mathf.Clamp(s_dist * (wheel > 0f ? 0.88f : 1.14f), 3f, 120f);
            }
            float dt = Time.unscaledDeltaTime;
            // At 3 per second, a full fade takes about a third of a second.
            s_fade = Mathf.MoveTowards(s_fade, s_fadeTarget, dt * 3f);
            // At full black the camera is placed 25 m back on both x and z and 18 m above the
            // ground, looking at a point 2 m above the target's ground. Free fly reads its own
            // transform, so that transform is set directly.
            if (s_jumpPending && s_fade >= 0.99f)
            {
                s_jumpPending = false;
                Vector3 to = s_pendingJump;
                float g = Ground(to);
                CamPos = new Vector3(to.x - 25f, g + 18f, to.z - 25f);
                CamRot = Quaternion.LookRotation(new Vector3(to.x, g + 2f, to.z) - CamPos);
                if (GameCamera.InFreeFly())
                {
                    GameCamera.instance.transform.position = CamPos;
                    GameCamera.instance.transform.rotation = CamRot;
                }
                s_orbitC = new Vector3(to.x, g, to.z);
                s_loadUntil = Time.unscaledTime + 4f;
            }
            // The fade lifts once the area around the camera is ready or the 4 s limit has passed.
            // An exception counts as ready.
            if (!s_jumpPending && s_fadeTarget > 0f && s_fade >= 0.99f)
            {
                bool ready;
                try { ready = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(CamPos); }
                catch { ready = true; }
                if (ready || Time.unscaledTime > s_loadUntil) s_fadeTarget = 0f;
            }
            if (Mode == 3) AutoDirector();
        }

        private static bool TypingNow()
        {
            try
            {
                // An exception counts as not typing.
                return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                    || TextInput.IsVisible() || Menu.IsVisible();
            }
            catch { return false; }
        }

        /// <summary>
        /// A new shot is picked only after 22 s, with no jump pending and the screen clear. With no
        /// hotspots it jumps to a random other player. Even rounds use the spot with more than 4
        /// hits; other rounds cycle through the first four spots. Example: round 3 with 6 spots
        /// gives 3/2 % 4 = 1. If no spot passes 4 hits, every round cycles: rounds 0, 1, 2 give
        /// spots 0, 0, 1.
        /// </summary>
        private static void AutoDirector()
        {
            float now = Time.unscaledTime;
            if (now < s_nextShot || s_jumpPending || s_fade > 0.01f) return;
            s_nextShot = now + 22f;
            if (Spots.Count == 0)
            {
                // The local session is left out: its body is parked above the camera.
                List<PInfo> others = Players.FindAll(x => x.Uid != ZDOMan.GetSessionID());
                if (others.Count > 0)
                {
                    PInfo pick = others[s_rnd.Next(others.Count)];
                    s_target = pick.Uid; s_targetName = pick.Name;
                    Jump(pick.Pos);
                }
                return;
            }
            int best = -1;
            float bestHits = 4f;
            for (int i = 0; i < Spots.Count; i++)
            {
                if (Spots[i].Hits > bestHits) { bestHits = Spots[i].Hits; best = i; }
            }
            s_spot = best >= 0 && s_autoRound % 2 == 0 ? best : s_autoRound / 2 % Mathf.Min(4, Spots.Count);
            s_autoRound++;
            Spot spot = Spots[s_spot];
            s_target = 0;
            // In half the shots a player within 40 m (1600 = 40²) is followed. Each candidate is
            // taken with a one-in-three chance, and only if it is closer than the last one taken.
            if (s_rnd.Next(2) == 0)
            {
                PInfo near = default(PInfo);
                float nearD = 1600f;
                bool found = false;
                foreach (PInfo p in Players)
                {
                    float d = (p.Pos - spot.Pos).sqrMagnitude;
                    if (d < nearD && s_rnd.Next(3) == 0) { near = p; found = true; nearD = d; }
                }
                if (found) { s_target = near.Uid; s_targetName = near.Name; }
            }
            s_orbitA = (float)(s_rnd.NextDouble() * 360d);
            // Followed shots use 7–13 m, and orbit shots use 28–48 m.
            s_dist = s_target != 0 ? 7f + (float)s_rnd.NextDouble() * 6f : 28f + (float)s_rnd.NextDouble() * 20f;
            // Spots more than 120 m away are reached by a jump, which sets the orbit centre when
            // it lands. Closer spots only move the centre, and the camera glides there.
            if ((spot.Pos - CamPos).sqrMagnitude > 120f * 120f) { Jump(spot.Pos); return; }
            s_orbitC = new Vector3(spot.Pos.x, Ground(spot.Pos), spot.Pos.z);
        }

        /// <summary>
        /// A chase view is used in mode 2, or in mode 3 when the target's position is known.
        /// Otherwise the camera orbits s_orbitC, which also happens in mode 2 when the target
        /// cannot be found.
        /// </summary>
        public static void UpdateOwnCamera(GameCamera gc, float dt)
        {
            Vector3 center = s_orbitC;
            bool hasTarget = false;
            Vector3 tp;
            if (s_target != 0 && TargetPos(out tp)) { center = tp; hasTarget = true; }
            if (Mode == 2 || (Mode == 3 && hasTarget))
            {
                if (Mode == 2)
                {
                    Vector2 md = ZInput.GetMouseDelta();
                    s_yaw += md.x * 0.12f;
                    s_pitch = Mathf.Clamp(s_pitch - md.y * 0.12f, -10f, 75f);
                }
                else
                {
                    s_yaw += dt * 6f;
                }
                // The camera looks 1.6 m above the target from s_dist behind it and stays at least
                // 1.2 m above the ground. The slerp factor 1-exp(-6dt) keeps the smoothing the
                // same at any frame rate.
                Vector3 look = center + Vector3.up * 1.6f;
                Quaternion rot = Quaternion.Euler(s_pitch, s_yaw, 0f);
                Vector3 want = look - rot * Vector3.forward * s_dist;
                float g = Ground(want);
                if (want.y < g + 1.2f) want.y = g + 1.2f;
                CamPos = Vector3.SmoothDamp(CamPos, want, ref s_vel, 0.35f, 999f, dt);
                CamRot = Quaternion.Slerp(CamRot, Quaternion.LookRotation(look - CamPos), 1f - Mathf.Exp(-dt * 6f));
            }
            else
            {
                // The orbit turns 5° per second at a height of 12 + 0.35·dist above the higher of
                // the ground and the centre. For example, dist 28 gives 21.8 m.
                s_orbitA += dt * 5f;
                float radius = s_dist;
                float height = 12f + s_dist * 0.35f;
                Vector3 want = s_orbitC + Quaternion.Euler(0f, s_orbitA, 0f) * new Vector3(0f, 0f, -radius);
                float g = Ground(want);
                want.y = Mathf.Max(g, s_orbitC.y) + height;
                CamPos = Vector3.SmoothDamp(CamPos, want, ref s_vel, 0.8f, 999f, dt);
                CamRot = Quaternion.Slerp(CamRot, Quaternion.LookRotation(s_orbitC + Vector3.up * 2f - CamPos), 1f - Mathf.Exp(-dt * 3f));
            }
            gc.transform.position = CamPos;
            gc.transform.rotation = CamRot;
        }

        /// <summary>
        /// The body sits at the greater of 150 m above the ground and 40 m above the camera. For
        /// example, a camera at 30 over ground at 10 gives max(160, 70) = 160.
        /// </summary>
        void LateUpdate()
        {
            if (!Active) return;
            Player p = Player.m_localPlayer;
            if (p == null || GameCamera.instance == null) return;
            Vector3 camPos = GameCamera.instance.transform.position;
            if (Mode == 1) CamPos = camPos;
            float ground = Ground(camPos);
            Vector3 to = new Vector3(camPos.x, Mathf.Max(ground + 150f, camPos.y + 40f), camPos.z);
            MoveBody(p, to);
        }

        /// <summary>
        /// The black texture and the label style are created once and reused. The overlay's alpha
        /// follows s_fade. The panel lists up to six hotspots and marks the current one. A hotspot
        /// with 3 or more hits is shown as a fight, and "no data" appears after 6 s without a feed.
        /// </summary>
        private void OnGUI()
        {
            if (!Active) return;
            if (s_fade > 0.001f)
            {
                if (m_black == null) { m_black = new Texture2D(1, 1); m_black.SetPixel(0, 0, Color.black); m_black.Apply(); }
                Color c = GUI.color; GUI.color = new Color(1, 1, 1, s_fade);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), m_black); GUI.color = c;
            }
            if (!s_panel) return;
            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label) { fontSize = 14 };
                m_style.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            }
            string mode = Mode == 1 ? "free camera"
                : Mode == 2 ? "follow " + s_targetName
                : "auto director" + (s_target != 0 ? " - " + s_targetName : "");
            List<string> lines = new List<string>();
            lines.Add("CINEMA  " + mode + "   (1 free, 2 follow, 3 auto, arrows switch,"
                + " wheel distance, P hide, " + CrowdPlugin.CfgCinemaKey.Value + " exit)");
            lines.Add("players " + Players.Count + (Time.unscaledTime - FeedAt > 6f ? "  (no data from server)" : ""));
            for (int i = 0; i < Spots.Count && i < 6; i++)
            {
                Spot s = Spots[i];
                lines.Add((i == s_spot ? "> " : "  ") + "hotspot " + (i + 1) + ": " + s.Players + " players"
                    + (s.Hits >= 3f ? ", fight (" + s.Hits.ToString("0") + " hits)" : "")
                    + ", " + (s.Pos - CamPos).magnitude.ToString("0") + " m");
            }
            for (int i = 0; i < lines.Count; i++)
                GUI.Label(new Rect(14f, 10 + i * 18, 900f, 20f), lines[i], m_style);
        }
    }
}
