/*
 * Polls a command file twice a second, queues its lines and runs them one at a time as coroutines,
 * so teleports, waits, environment changes, cleanup and filmed camera moves never overlap. Camera
 * moves are closures built by MakePath that map progress u from 0 to 1 and a frame delta onto the
 * public statics CamPos and CamRot. Shot drives such a closure in real time and, when recording,
 * grabs the screen at end of frame. It reads the image back asynchronously and hands JPEG encoding
 * and file writing to thread-pool workers. m_capPending counts unfinished frames, which throttles
 * capture and lets Shot wait for the last writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace MelteVan
{
    /// <summary>
    /// Spielleitung mit Kamerafahrt. Liest Befehle Zeile fuer Zeile aus einer Datei
    /// und arbeitet sie nacheinander ab. Alle Ziele sind echte Welt-Koordinaten, die
    /// Hoehe ermittelt das Spiel selbst ueber das Gelaende.
    ///
    /// Befehle (Winkel in Grad, Angaben in eckigen Klammern sind optional):
    ///   free                                 eigene Kamera ist aus
    ///   hud 0|1                              Oberflaeche aus/an
    ///   goto x z [Wartezeit]                 bringt den Spieler an die Stelle und haelt kurz an
    ///   wait s                               wartet s Sekunden
    ///   shot [-]name dauer fahrt ...         nimmt eine Fahrt auf, mit "-" ohne Bilder
    /// Fahrten:
    ///   orbit cx cz R Hoehe Winkel0 Winkel1 [Blickhoehe]
    ///   line x0 z0 u0 x1 z1 u1 lx0 lz0 l0 lx1 lz1 l1   Angaben als Hoehe ueber Grund
    ///   crane x z h0 h1 yaw p0 p1
    ///   pan x z h yaw0 yaw1 pitch
    ///   follow x z rad yaw dist h seite [lookAhead] [Blickhoehe]
    /// </summary>
    public class CrowdDirector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the instance that woke last.
        /// </summary>
        public static CrowdDirector I;
        /// <summary>
        /// Set true by Shot once the path has been primed and cleared by "free" and "stop"; a
        /// finished shot leaves it set, so the last pose stays in place.
        /// </summary>
        public static bool CamActive;
        /// <summary>
        /// Mirrors m_hideHud after every "hud" command.
        /// </summary>
        public static bool Clean;
        /// <summary>
        /// Written by the active path closure on every call; CamFov changes only through the "fov"
        /// command.
        /// </summary>
        public static Vector3 CamPos;
        public static Quaternion CamRot = Quaternion.identity;
        public static float CamFov = 60f;

        /// <summary>
        /// Lines from the command file that have not started yet; filled in Update and drained one
        /// per finished command.
        /// </summary>
        readonly Queue<string> m_q = new Queue<string>();
        string m_cmdFile;
        string m_outDir;
        string m_control;
        /// <summary>
        /// True while Run executes; Update starts nothing new until Run or "stop" clears it.
        /// </summary>
        bool m_busy;
        /// <summary>
        /// While set, Update calls Hide every frame, so hiding is reapplied continuously rather
        /// than once.
        /// </summary>
        bool m_hideHud;
        /// <summary>
        /// Real time of the next check for the command file.
        /// </summary>
        float m_nextPoll;
        /// <summary>
        /// Frames whose readback was requested but whose files are not written yet; raised on the
        /// main thread and lowered from the readback callback and pool threads, hence Interlocked.
        /// </summary>
        int m_capPending;
        /// <summary>
        /// The running shot's render texture, freed when the shot ends or is stopped.
        /// </summary>
        RenderTexture m_rt;

        void FreeRt()
        {
            if (m_rt != null) { m_rt.Release(); Destroy(m_rt); m_rt = null; }
        }

        // Bau-Reste der Bots, die junk entfernt
        static readonly HashSet<int> s_junk = new HashSet<int>
        {
            "stone_wall_4x2".GetStableHashCode(),
            "portal_wood".GetStableHashCode(),
            "Player_tombstone".GetStableHashCode(),
            "woodwall".GetStableHashCode(),
            "VikingShip".GetStableHashCode()
        };

        static void Log(string s) { CrowdPlugin.Log.LogInfo("Regie: " + s); }
        /// <summary>
        /// Invariant culture keeps "1.5" valid on any system locale; bad text throws, and so does a
        /// missing token when indexing, which Run's catch turns into a log line.
        /// </summary>
        static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Ground height at x,z: the world generator's height, replaced by ZoneSystem's ground
        /// height when that call succeeds, never below 30. Example: generator 12 and no ground
        /// result gives 30; with no generator the start value is 30.
        /// </summary>
        static float H(float x, float z)
        {
            float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 30f;
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(new Vector3(x, 500f, z), out float g)) h = g;
            return Mathf.Max(h, 30f);
        }

        /// <summary>
        /// Paths come from launch arguments; without -crowd_director the directory is empty and
        /// "director.txt" resolves against the working directory. Output defaults to that same
        /// directory, and an empty control path turns Control into a no-op.
        /// </summary>
        void Awake()
        {
            I = this;
            string d = CrowdBench.Arg("-crowd_director", "");
            m_cmdFile = Path.Combine(d, "director.txt");
            m_outDir = Path.Combine(CrowdBench.Arg("-crowd_out", d), "show");
            m_control = CrowdBench.Arg("-crowd_control", "");
            Directory.CreateDirectory(m_outDir);
            Log("bereit, Befehle aus " + m_cmdFile + ", Aufnahmen nach " + m_outDir);
        }

        void Update()
        {
            // Real time keeps polling independent of the game's time scale.
            float rt = Time.realtimeSinceStartup;
            if (rt >= m_nextPoll)
            {
                m_nextPoll = rt + 0.5f;
                try
                {
                    if (File.Exists(m_cmdFile))
                    {
                        // Deleting right after reading consumes the file, so every new batch of
                        // commands arrives as a fresh file.
                        string f = File.ReadAllText(m_cmdFile); File.Delete(m_cmdFile);
                        // Splitting on both \n and \r with empty entries dropped handles files
                        // with CRLF line endings.
                        foreach (string l in f.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string s = l.Trim();
                            if (s.Length == 0 || s.StartsWith("#")) continue;
                            // "stop" acts while reading instead of being queued: it empties the
                            // queue, ends every coroutine of this component including a running
                            // shot, frees its render texture and the camera. Lines after it in the
                            // same file are still queued.
                            if (s == "stop") { m_q.Clear(); StopAllCoroutines(); FreeRt(); m_busy = false; CamActive = false; Log("gestoppt"); continue; }
                            m_q.Enqueue(s);
                        }
                    }
                }
                catch (Exception e) { Log("Befehlsdatei: " + e.Message); }
            }
            // A command starts only when none is running and the local player exists, is past the
            // intro and is not teleporting; otherwise lines just wait.
            if (!m_busy && m_q.Count > 0 && Player.m_localPlayer != null &&
                !Player.m_localPlayer.InIntro() && !Player.m_localPlayer.IsTeleporting())
                StartCoroutine(Run(m_q.Dequeue()));
            if (m_hideHud) Hide();
        }

        /// <summary>
        /// Hides the player model, switches on ghost and god mode, hides the HUD and sets the chat
        /// hide delay to zero; any exception from the chat part is swallowed.
        /// </summary>
        void Hide()
        {
            var p = Player.m_localPlayer;
            if (p != null)
            {
                var v = p.GetVisual();
                if (v != null && v.activeSelf) v.SetActive(false);
                p.SetGhostMode(true);
                p.SetGodMode(true);
            }
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            try { if (Chat.instance != null) Chat.instance.m_hideDelay = 0f; } catch { }
        }

        /// <summary>Entfernt Bau-Reste der Bots im Bereich; vorher wird der Besitz
        /// des Objekts uebernommen.</summary>
        static int Junk(Vector3 center, float radius)
        {
            var zm = ZDOMan.instance; var zns = ZNetScene.instance;
            if (zm == null || zns == null) return 0;
            // Zones of the square around the circle: the corners center minus and plus radius give
            // the lowest and highest zone indices, and every zone between them is scanned.
            Vector2s c0 = ZoneSystem.GetZone(center - new Vector3(radius, 0, radius));
            Vector2s c1 = ZoneSystem.GetZone(center + new Vector3(radius, 0, radius));
            // Becomes the owner of objects that have no loaded instance, before they are
            // destroyed.
            long sess = ZDOMan.GetSessionID();
            var list = new List<ZDO>(); int n = 0;
            float r2 = radius * radius;
            for (int cx = c0.x; cx <= c1.x; cx++) for (int cz = c0.y; cz <= c1.y; cz++)
            {
                // The list is reused per zone, so it must be emptied before each fill.
                list.Clear();
                zm.FindSectorObjects(new Vector2s(cx, cz), new SimulationDistance(0, 0, false), list, null);
                foreach (var o in list)
                {
                    // Only objects whose creator id CrowdScenes reports as a bot and whose prefab
                    // hash is in s_junk are removed.
                    if (o == null || !o.IsValid() || !CrowdScenes.IsBotUid(o.m_uid.UserID)) continue;
                    if (!s_junk.Contains(o.GetPrefab())) continue;
                    var d = o.GetPosition() - center;
                    // Horizontal distance only, so height is ignored. Example: radius 10 and
                    // offset (6, y, 8) gives 36 + 64 = 100, which is not greater than 100, so the
                    // object is removed.
                    if (d.x * d.x + d.z * d.z > r2) continue;
                    try
                    {
                        // A loaded object is claimed and destroyed through the scene; otherwise
                        // the stored object is given to this session and destroyed directly. The
                        // count rises only when no exception occurs, and failures are silently
                        // skipped.
                        var nv = zns.FindInstance(o);
                        if (nv != null) { nv.ClaimOwnership(); zns.Destroy(nv.gameObject); }
                        else { o.SetOwner(sess); zm.DestroyZDO(o); }
                        n++;
                    }
                    catch { }
                }
            }
            return n;
        }

        // Steuerung des eingebetteten Rahmens – die Zeile wird an die Steuerdatei
        // angehaengt, nicht ueberschrieben
        void Control(string cmd)
        {
            if (string.IsNullOrEmpty(m_control)) return;
            try
            {
                // Rewrites the file with the new line appended; trailing whitespace of the old
                // text is trimmed so exactly one newline separates lines. Example: old "a\n\n"
                // plus "b" gives "a\nb\n".
                string old = File.Exists(m_control) ? File.ReadAllText(m_control) : "";
                File.WriteAllText(m_control, (old.Length > 0 ? old.TrimEnd() + "\n" : "") + cmd + "\n");
            }
            catch (Exception e) { Log("Steuerdatei: " + e.Message); }
        }

        /// <summary>
        /// Real-time wait checked once per frame, so it ends on the first frame past s; zero or
        /// negative s ends without yielding.
        /// </summary>
        IEnumerator Wait(float s) { float t = Time.realtimeSinceStartup + s; while (Time.realtimeSinceStartup < t) yield return null; }

        /// <summary>
        /// Teleports the player to the ground at x,z, waits for the teleport, corrects the height
        /// if needed, then waits settle seconds.
        /// </summary>
        IEnumerator Goto(float x, float z, float settle)
        {
            var p = Player.m_localPlayer;
            if (p == null) yield break;
            // Target is half a metre above H, so it is never below 30.5.
            Vector3 to = new Vector3(x, H(x, z) + 0.5f, z);
            // Straight-line distance over 120 m decides the third TeleportTo argument.
            bool far = (p.transform.position - to).magnitude > 120f;
            float tr0 = Time.realtimeSinceStartup;
            // Retries every half second of real time for up to 15 s while TeleportTo refuses,
            // fetching the local player again on each attempt.
            while (p != null && !p.TeleportTo(to, p.transform.rotation, far) &&
                   Time.realtimeSinceStartup - tr0 < 15f) { yield return new WaitForSecondsRealtime(0.5f); p = Player.m_localPlayer; }
            if (p == null) yield break;
            // Timing starts after the teleport is accepted, so the logged duration excludes
            // retries but includes the settle wait.
            float t0 = Time.realtimeSinceStartup;
            // One frame passes before IsTeleporting is checked; the wait then lasts at most 60 s.
            yield return null;
            while (p != null && p.IsTeleporting() && Time.realtimeSinceStartup - t0 < 60f) yield return null;
            // When the ground height is known and the player ends up more than 3 m above or below
            // it, the player is placed 0.3 m above that ground, with the same floor of 30.
            if (p != null && ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(new Vector3(x, 500, z), out float g) &&
                UnityEngine.Mathf.Abs(p.transform.position.y - g) > 3f)
            { p.transform.position = new Vector3(x, Mathf.Max(g, 30f) + 0.3f, z); }
            yield return Wait(settle);
            Log("angekommen bei " + (p != null ? p.transform.position.x.ToString("0") + "," + p.transform.position.z.ToString("0") : "?")
                + " (Ziel " + x.ToString("0") + "," + z.ToString("0") + ") nach "
                + (Time.realtimeSinceStartup - t0).ToString("0.0", CultureInfo.InvariantCulture) + " s");
        }

        /// <summary>
        /// Smoothstep 3u² − 2u³ on clamped u, so motion starts and ends with zero speed. Example:
        /// 0.25 gives 0.15625, 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float u) { u = Mathf.Clamp01(u); return u * u * (3f - 2f * u); }

        /// <summary>
        /// For targets closer than about 3 cm (squared length under 0.001) it returns identity
        /// instead of asking LookRotation for a zero direction.
        /// </summary>
        static Quaternion Look(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            return d.sqrMagnitude < 0.001f ? Quaternion.identity : Quaternion.LookRotation(d);
        }

        /// <summary>
        /// Horizontal unit vector for a compass yaw: 0 gives +z, 90 gives +x.
        /// </summary>
        static Vector3 Dir(float yawDeg)
        {
            float y = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(y), 0f, Mathf.Cos(y));
        }

        /// <summary>
        /// t holds the tokens and o the index of the path keyword; A(k) parses the k-th token after
        /// it. Ground under fixed points is sampled once here, and the returned closure always
        /// reports true; an unknown keyword gives null.
        /// </summary>
        Func<float, float, bool> MakePath(string[] t, int o)
        {
            float A(int k) { return F(t[o + k]); }
            switch (t[o])
            {
                case "orbit":
                {
                    // Look height lh defaults to 2 m above the ground at the centre.
                    float cx = A(1), cz = A(2), r = A(3), h = A(4), a0 = A(5), a1 = A(6), lh = t.Length > o + 7 ? A(7) : 2f;
                    float cy = H(cx, cz);
                    return (u, dt) =>
                    {
                        // Angle eased from a0 to a1; example cx=0, cz=0, r=50 and angle 90 puts
                        // the camera at x=50, z=0.
                        float a = Mathf.Lerp(a0, a1, Smooth(u));
                        Vector3 c = new Vector3(cx, 0, cz) + Dir(a) * r;
                        // Height is h above the centre's ground, but at least 2.5 m above the
                        // ground under the camera.
                        c.y = Mathf.Max(cy + h, H(c.x, c.z) + 2.5f);
                        CamPos = c; CamRot = Look(c, new Vector3(cx, cy + lh, cz));
                        return true;
                    };
                }
                case "line":
                {   // von Punkt zu Punkt, Kamera und Blickziel gleiten gemeinsam
                    float x0 = A(1), z0 = A(2), h0 = A(3), x1 = A(4), z1 = A(5), h1 = A(6);
                    float lx0 = A(7), lz0 = A(8), lh0 = A(9), lx1 = A(10), lz1 = A(11), lh1 = A(12);
                    // Heights are given relative to the ground at each end point and turned into
                    // absolute values once, then interpolated.
                    float y0 = H(x0, z0) + h0, y1 = H(x1, z1) + h1, ly0 = H(lx0, lz0) + lh0, ly1 = H(lx1, lz1) + lh1;
                    return (u, dt) =>
                    {
                        float a = Smooth(u);
                        Vector3 c = new Vector3(Mathf.Lerp(x0, x1, a), Mathf.Lerp(y0, y1, a), Mathf.Lerp(z0, z1, a));
                        // Keeps the moving camera at least 2 m above the ground under its current
                        // point.
                        c.y = Mathf.Max(c.y, H(c.x, c.z) + 2f);
                        Vector3 l = new Vector3(Mathf.Lerp(lx0, lx1, a), Mathf.Lerp(ly0, ly1, a), Mathf.Lerp(lz0, lz1, a));
                        CamPos = c; CamRot = Look(c, l);
                        return true;
                    };
                }
                case "crane":
                {
                    float x = A(1), z = A(2), h0 = A(3), h1 = A(4), yaw = A(5), p0 = A(6), p1 = A(7);
                    float gy = H(x, z);
                    return (u, dt) =>
                    {
                        float a = Smooth(u);
                        CamPos = new Vector3(x, gy + Mathf.Lerp(h0, h1, a), z);
                        // Pitch is Euler x, so positive values tilt the view downward; yaw stays
                        // fixed while height and pitch ease together.
                        CamRot = Quaternion.Euler(Mathf.Lerp(p0, p1, a), yaw, 0);
                        return true;
                    };
                }
                case "pan":
                {
                    float x = A(1), z = A(2), h = A(3), yaw0 = A(4), yaw1 = A(5), pitch = A(6);
                    float gy = H(x, z);
                    return (u, dt) =>
                    {
                        CamPos = new Vector3(x, gy + h, z);
                        // Position is fixed; only yaw eases, pitch stays constant.
                        CamRot = Quaternion.Euler(pitch, Mathf.Lerp(yaw0, yaw1, Smooth(u)), 0);
                        return true;
                    };
                }
                case "follow":
                {   // folgt dem Menschenpulk mit Versatz und leichter Verzoegerung
                    float cx = A(1), cz = A(2);
                    // Look-ahead defaults to 10 m and look height to 1.5 m; progress u is never
                    // used, so the shot's duration only sets its length.
                    float rad = A(3), yaw = A(4), dist = A(5), h = A(6), side = A(7), ahead = t.Length > o + 8 ? A(8) : 10f, lh = t.Length > o + 9 ? A(9) : 1.5f;
                    Vector3 center = new Vector3(cx, H(cx, cz), cz);
                    Vector3 smooth = center; bool first = true;
                    return (u, dt) =>
                    {
                        // Averages all other players within rad horizontally of the current
                        // centre; because the centre itself moves, the search window travels with
                        // the crowd.
                        Vector3 sum = Vector3.zero; int n = 0;
                        foreach (var p in Player.GetAllPlayers())
                        {
                            if (p == Player.m_localPlayer) continue;
                            Vector3 q = p.transform.position;
                            if (new Vector2(q.x - center.x, q.z - center.z).sqrMagnitude > rad * rad) continue;
                            sum += q; n++;
                        }
                        // The centre moves toward that average by dt·2 per frame, 4 % at dt 0.02;
                        // with nobody in range it stays put.
                        if (n > 0) center = Vector3.Lerp(center, sum / n, Mathf.Clamp01(dt * 2f));
                        // A second, slower stage (dt·1.5, 3 % at dt 0.02) trails the centre; the
                        // very first call snaps to it, which Shot's priming call already uses up.
                        smooth = first ? center : Vector3.Lerp(smooth, center, Mathf.Clamp01(dt * 1.5f));
                        first = false;
                        // s is perpendicular to the view direction, to its right: yaw 0 gives d
                        // (0,0,1) and s (1,0,0).
                        Vector3 d = Dir(yaw), s = new Vector3(d.z, 0, -d.x);
                        // Camera stands dist behind the smoothed point and side to the right, h
                        // above it but at least 2 m above ground.
                        Vector3 c = smooth - d * dist + s * side;
                        c.y = Mathf.Max(smooth.y + h, H(c.x, c.z) + 2f);
                        CamPos = c; CamRot = Look(c, smooth + d * ahead + Vector3.up * lh);
                        return true;
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// StartCoroutine runs this up to its first yield at once, so m_busy is set in the same
        /// frame the command is dequeued; commands without a sub finish in that frame.
        /// </summary>
        IEnumerator Run(string line)
        {
            m_busy = true;
            // The line is already trimmed and non-empty, so t[0] always exists.
            string[] t = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            Log("> " + line);
            IEnumerator sub = null;
            try
            {
                switch (t[0])
                {
                    case "free": CamActive = false; break;
                    // Any value other than "0", or none, shows the HUD again; showing restores the
                    // model and HUD flag but leaves ghost and god mode as Hide set them.
                    case "hud": m_hideHud = t.Length > 1 && t[1] == "0"; Clean = m_hideHud;
                        if (!m_hideHud)
                        {
                            var p = Player.m_localPlayer;
                            if (p != null && p.GetVisual() != null) p.GetVisual().SetActive(true);
                            if (Hud.instance != null) Hud.instance.m_userHidden = false;
                        }
                        break;
                    // Without an argument an empty environment name is passed.
                    case "env": if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(t.Length > 1 ? t[1] : ""); break;
                    // A number sets a fixed time of day; "off" or no argument releases it.
                    case "tod": if (EnvMan.instance != null)
                        { if (t.Length > 1 && t[1] != "off") { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = F(t[1]); } else EnvMan.instance.m_debugTimeOfDay = false; }
                        break;
                    case "fov": CamFov = F(t[1]); break;
                    // The value is truncated to an int; the FpsCap component is added at most once
                    // and only for a positive cap.
                    case "fps": FpsCap.Cap = (int)F(t[1]);
                        if (FpsCap.Cap > 0 && GetComponent<FpsCap>() == null) gameObject.AddComponent<FpsCap>();
                        Log("Bildrate begrenzt auf " + FpsCap.Cap); break;
                    // Everything after "ctl" and one separator is passed on; a bare "ctl" throws
                    // in Substring and ends up in the catch below.
                    case "ctl": Control(line.Substring(4).Trim()); break;
                    case "term":
                        // The console is preferred, the chat is used only when no console exists.
                        try { var tm = Console.instance != null ? (Terminal)Console.instance : Chat.instance;
                            if (tm != null) tm.TryRunCommand(line.Substring(5).Trim(), false, true);
                            Log("Befehl: " + line.Substring(5).Trim());
                        } catch (Exception e) { Log("Befehl fehlgeschlagen: " + e.Message); }
                        break;
                    case "info":
                    {
                        var p = Player.m_localPlayer;
                        Vector3 r = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
                        var tr = p != null ? p.GetComponent<Tracker>() : null;
                        Log("Info: Figur " + (p != null ? p.transform.position.ToString("0") : "-")
                            + ", ZNet-Bezug " + r.ToString("0") + ", Tracker " + (tr != null ? (tr.enabled ? "an" : "aus") : "fehlt")
                            + ", teleportiert " + (p != null && p.IsTeleporting())
                            + ", Geist " + (p != null && p.InGhostMode())
                            + ", Peers " + (ZNet.instance != null ? ZNet.instance.GetPeers().Count : -1)
                            + ", tot " + (p != null && p.IsDead())
                            + ", Intro " + (p != null && p.InIntro())
                            + ", angehaengt " + (p != null && p.IsAttached())
                            + ", TP-Abklingzeit " + (p != null ? HarmonyLib.Traverse.Create(p).Field("m_teleportCooldown").GetValue<float>().ToString("0.0") : "-")
                            + ", Koerper " + (p != null && p.GetComponent<Rigidbody>() != null ? (p.GetComponent<Rigidbody>().isKinematic ? "kinematisch" : "frei") : "-"));
                        break;
                    }
                    // Longer commands only create their coroutine here; C# forbids yield return
                    // inside a try that has a catch, so they run after the block.
                    case "wait": sub = Wait(F(t[1])); break;
                    case "goto": sub = Goto(F(t[1]), F(t[2]), t.Length > 3 ? F(t[3]) : 6f); break;
                    case "shot": sub = Shot(t); break;
                    case "junk":
                        // The y of 0 plays no role because Junk compares horizontal distance only.
                        int j = Junk(new Vector3(F(t[1]), 0, F(t[2])), F(t[3]));
                        Log("Bot-Reste weg: " + j);
                        break;
                    // Seven tokens select a rectangle from six numbers, otherwise three numbers
                    // describe a circle.
                    case "clear": // clear x z r, mit sieben Angaben als Rechteck
                        if (t.Length >= 7)
                        { int n = CrowdScenes.ClearRect(new Vector3(F(t[1]), 0, F(t[2])), F(t[3]), F(t[4]), F(t[5]), F(t[6])); Log("weggeraeumt " + n); }
                        else
                        { int n = CrowdScenes.ClearCircle(new Vector3(F(t[1]), 0, F(t[2])), F(t[3])); Log("weggeraeumt " + n); }
                        break;
                    default: Log("unbekannt: " + t[0]); break;
                }
            }
            catch (Exception e) { Log("Fehler bei '" + line + "': " + e.Message); sub = null; }
            // m_busy stays true until the sub-command has finished.
            if (sub != null) yield return StartCoroutine(sub);
            m_busy = false;
        }

        /// <summary>
        /// t[1] is the shot name, with a leading "-" for a rehearsal without images, t[2] the
        /// length in seconds and t[3] onward the path.
        /// </summary>
        IEnumerator Shot(string[] t)
        {
            var st = new Cap();
            st.owner = this;
            // A missing or bad argument ends the shot here with Run's error line, so Run goes on
            // and frees the queue.
            string name; bool cap; float dur; Func<float, float, bool> fn;
            try { name = t[1]; cap = !name.StartsWith("-"); if (!cap) name = name.Substring(1); dur = F(t[2]); fn = MakePath(t, 3); }
            catch (Exception e) { Log("Fehler bei '" + string.Join(" ", t) + "': " + e.Message); yield break; }
            if (fn == null) { Log("unbekannte Fahrt " + t[3]); yield break; }
            // Priming at the midpoint gives a representative camera position; with dt 0 the follow
            // centre does not move.
            fn(0.5f, 0f);
            var p = Player.m_localPlayer;
            Vector3 cs = CamPos;
            // More than 60 m horizontally between player and camera moves the player under the
            // camera, then waits up to 20 s for the teleport and 4 s more.
            if (p != null && new Vector2(p.transform.position.x - cs.x, p.transform.position.z - cs.z).magnitude > 60f)
            {
                Vector3 spot = new Vector3(cs.x, H(cs.x, cs.z) + 0.5f, cs.z);
                p.TeleportTo(spot, p.transform.rotation, false);
                float t0 = Time.realtimeSinceStartup;
                while (p != null && p.IsTeleporting() && Time.realtimeSinceStartup - t0 < 20f) yield return null;
                yield return Wait(4f);
                Log("Figur unter die Kamera gestellt (" + cs.x.ToString("0") + "," + cs.z.ToString("0") + ")");
            }
            // Sets the starting pose before the camera is switched on.
            fn(0f, 0f); CamActive = true;
            // Einschwingen der Ansicht, bevor die Aufnahme beginnt
            for (int i = 0; i < 20; i++) { fn(0f, Time.unscaledDeltaTime); yield return null; }
            st.dir = Path.Combine(m_outDir, name);
            if (cap)
            {
                // Only old JPEGs of the same take are removed; a rehearsal leaves the folder
                // untouched.
                if (Directory.Exists(st.dir)) foreach (var f in Directory.GetFiles(st.dir, "*.jpg")) File.Delete(f);
                Directory.CreateDirectory(st.dir);
            }
            float start = Time.realtimeSinceStartup;
            st.w = Screen.width; st.h = Screen.height;
            // Output runs at a fixed 30 frames per second; next is the next output index not yet
            // assigned.
            int next = 0, n = 0, rate = 30, frames = 0;
            var rt = m_rt = cap ? new RenderTexture(st.w, st.h, 0, RenderTextureFormat.ARGB32) : null;
            float worst = 0f, lastRt = start;
            while (true)
            {
                var fr = new Frame(); fr.cap = st;
                float elapsed = Time.realtimeSinceStartup - start;
                if (elapsed >= dur) break;
                fn(elapsed / dur, Time.unscaledDeltaTime);
                yield return new WaitForEndOfFrame();
                float now = Time.realtimeSinceStartup;
                worst = Mathf.Max(worst, now - lastRt); lastRt = now;
                frames++;
                if (cap)
                {
                    // Output index for the elapsed time. A slow game frame covers several indices
                    // and the same image is written count times: next 10 at 0.40 s gives target
                    // 12, so first 10, count 3, next 13. A second frame in the same slot, target
                    // 12 < next 13, is skipped.
                    int target = (int)((now - start) * rate);
                    if (target < next) continue;
                    fr.first = next; fr.count = target - next + 1; next = target + 1;
                    // Beyond 30 unfinished frames the indices are still consumed but no image is
                    // taken, so those numbers stay missing in the folder.
                    if (m_capPending > 30) continue; // Schreibwerk haengt: Bild auslassen
                    // Each loop has its own Frame, so every callback keeps its own index range.
                    ScreenCapture.CaptureScreenshotIntoRenderTexture(rt);
                    Interlocked.Increment(ref m_capPending);
                    n++;
                    AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, fr.Done);
                }
            }
            while (m_capPending > 0) yield return null; // letzte Bilder abwarten
            FreeRt();
            float took = Time.realtimeSinceStartup - start;
            // next is the number of output frames, n the number of captures actually requested.
            string summary = string.Format(CultureInfo.InvariantCulture,
                "{0} Bilder ({1} echte), {2}x{3}, Spiel-FPS {4:0.0}, laengstes Bild {5:0} ms, Spieler in der Naehe {6}",
                next, n, st.w, st.h, frames / Mathf.Max(0.01f, took), worst * 1000f, Player.GetAllPlayers().Count);
            Log("Aufnahme " + name + ": " + summary);
            // The .done file is written last, after all images, and holds the summary and the
            // clock time.
            if (cap) File.WriteAllText(Path.Combine(m_outDir, name + ".done"), summary + "\n" + DateTime.Now.ToString("HH:mm:ss"));
        }

        /// <summary>
        /// Shared by all frames of one shot: the owner for the counter, the image size and the
        /// target folder.
        /// </summary>
        class Cap { public CrowdDirector owner; public int w, h; public string dir; }

        /// <summary>
        /// One capture and the range of output indices it fills.
        /// </summary>
        class Frame
        {
            public int first, count;
            public Cap cap;

            /// <summary>
            /// The pixels are copied into a managed array here, because the readback data is only
            /// valid during the callback.
            /// </summary>
            internal void Done(AsyncGPUReadbackRequest rq)
            {
                // A failed readback only lowers the counter; its indices get no files.
                if (rq.hasError) { Interlocked.Decrement(ref cap.owner.m_capPending); return; }
                byte[] d = rq.GetData<byte>().ToArray();
                ThreadPool.QueueUserWorkItem((_) =>
                {
                    try
                    {
                        // Encoded once at quality 93 and written count times as f followed by a
                        // five-digit index.
                        byte[] j = UnityEngine.ImageConversion.EncodeArrayToJPG(d, GraphicsFormat.R8G8B8A8_UNorm, (uint)cap.w, (uint)cap.h, 0, 93);
                        for (int k = 0; k < count; k++)
                            File.WriteAllBytes(Path.Combine(cap.dir, "f" + (first + k).ToString("00000") + ".jpg"), j);
                    }
                    catch (Exception e) { CrowdPlugin.Log.LogWarning("Aufnahme: " + e.Message); }
                    // Decremented after the try, so failed encoding or writing still lowers the
                    // counter and Shot's final wait can end.
                    Interlocked.Decrement(ref cap.owner.m_capPending);
                });
            }
        }
    }
}
