/*
 * Runs an automated crowd benchmark as a Unity behaviour. A state machine in Update waits for a
 * connected client and fixes the local player in the air, facing a chosen direction. For each
 * crowd size it asks an external bot controller for bots by appending commands to a control file,
 * then steps through every optimisation setting. Each setting gets a settle period and a
 * measurement window, in which Sample collects frame times, profiler recorder values and
 * crowd-manager counters. EndMeasure turns these into one JSON line, a markdown summary row, log
 * lines and a screenshot. NextAfterFrame then advances the setting, then the crowd size, and at
 * the end resets the bots and can quit.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace MelteVan
{
    // Crowd measurement: bots form a wedge ahead, the client holds the camera at a fixed position
    // and looks into the wedge. Bots are requested through the control file. Then each setting is
    // measured for N seconds: frame times, script times, tick runs, draw calls, batches, shadow
    // casters, network rate. Settings cycle in one run; JSONL and a summary table land in results.
    public class CrowdBench : MonoBehaviour
    {
        /// <summary>
        /// States run in the order WaitGame, WaitBots, BotSettle, CfgSettle, CfgMeasure. Done is
        /// held between a finished measurement and the coroutine that starts the next step, and
        /// after the last one; Update does nothing for it.
        /// </summary>
        private enum St { WaitGame, WaitBots, BotSettle, CfgSettle, CfgMeasure, Done }
        private St m_st = St.WaitGame;

        /// <summary>
        /// Crowd sizes and setting names come from the command line. m_countIdx and m_cfgIdx index
        /// into them, and settings cycle fastest: every setting is measured for one crowd size
        /// before the next size is requested.
        /// </summary>
        private int[] m_counts;
        private string[] m_cfgs;
        /// <summary>
        /// Durations in seconds: settle and measure time per setting, settle time after the bots
        /// arrive, and the longest wait for the bots before measuring anyway.
        /// </summary>
        private float m_cfgSettle, m_cfgMeasure, m_botSettle, m_botTimeout;
        // A separate file for commands to the bots (count, formation, time of day).
        private string m_control;
        /// <summary>
        /// The run id is a local timestamp of the form yyyyMMdd_HHmmss. It prefixes every result
        /// file, so runs only share files if they start in the same second.
        /// </summary>
        private string m_outDir, m_runId;
        private bool m_quit;
        /// <summary>
        /// Opened in Awake with AutoFlush on, so each JSON line reaches disk as soon as EndMeasure
        /// writes it, even if the game is closed later.
        /// </summary>
        private StreamWriter m_out;
        /// <summary>
        /// Counts frames for delayed one-off work. It is reset to zero when the player is prepared,
        /// so the focus hand-off runs again about 30 frames after setup.
        /// </summary>
        private int m_frames;

        private int m_countIdx, m_cfgIdx;
        /// <summary>
        /// m_until is the deadline of the current timed state in realtimeSinceStartup seconds.
        /// m_botsAsked is when the last bot count was requested and drives the bot timeout.
        /// </summary>
        private float m_until, m_botsAsked;
        private float m_yaw;       // wedge axis
        /// <summary>
        /// Used only by SpotScore as the assumed platform height under the eyes when rating a spot.
        /// </summary>
        private const float PlatformHgt = 4f;
        private float m_pitch = 6f; // camera pitch, from -crowd_pitch
        /// <summary>
        /// Once m_hasHover is set, Update pins the player body to this point every frame. It is
        /// first set above the start spot and may later be moved into the crowd by PlaceCamInCrowd.
        /// </summary>
        private Vector3 m_hover;
        private bool m_hasHover;
        // Mobs in front of the player: -crowd_mobs N keeps N alive, -crowd_mobtypes
        private readonly List<Character> m_mobs = new List<Character>();
        /// <summary>
        /// Becomes true after the WaitGame setup and never turns false. It gates the per-frame view
        /// pinning and mob spawning.
        /// </summary>
        private bool m_prepped;
        /// <summary>
        /// Counts frame captures waiting for GPU readback or JPEG encoding. It is changed from
        /// readback callbacks and worker threads, so all updates go through Interlocked.
        /// </summary>
        private int m_capPending;

        // -crowd_novsync 1 keeps vSync and the frame cap off during each measurement
        private readonly bool m_noVsync = Arg("-crowd_novsync", "1") == "1";

        private bool m_focusDone;
        /// <summary>
        /// Holds the whole markdown table. Every EndMeasure appends a row and rewrites the summary
        /// file from it in full.
        /// </summary>
        private readonly StringBuilder m_summary = new StringBuilder();

        /// <summary>
        /// Harmony field reference to a private field, written every frame in Update to hold the
        /// look direction on the wedge axis.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Quaternion> s_lookYaw =
            AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");

        /// <summary>
        /// Pitch and fly flag of the local player, set through private-field references. The pitch
        /// is rewritten every frame, the fly flag once when a hover point is set.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> s_lookPitch =
            AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
        private static readonly AccessTools.FieldRef<Player, bool> s_debugFly =
            AccessTools.FieldRefAccess<Player, bool>("m_debugFly");

        /// <summary>
        /// Camera follow distance, overwritten every frame from -crowd_camdist (default 6).
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> s_camDist =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

        /// <summary>
        /// Windows user32 imports, used only by GiveFocusBack.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();

        /// <summary>
        /// Returns the token after the first argument that matches name case-insensitively, or def.
        /// The last token is never read as a name, so a flag at the very end of the command line
        /// falls back to def. For example, args "-crowd_counts 50,100" give "50,100". Nothing is
        /// cached, so callers in Update scan the command line every frame.
        /// </summary>
        public static string Arg(string name, string def)
        {
            var a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return def;
        }
        /// <summary>
        /// Invariant culture makes "0.5" parse the same under any system locale. Malformed text
        /// throws FormatException.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the run parameters, opens the JSONL writer and writes the summary header before
        /// the first Update. A malformed number in -crowd_counts or in a duration flag throws out
        /// of Awake.
        /// </summary>
        private void Awake()
        {
            // For example, "100, 300" becomes [100, 300]; the entries are trimmed before parsing.
            m_counts = Arg("-crowd_counts", "100,300,500").Split(',').Select(s => int.Parse(s.Trim())).ToArray();
            // Names are lower-cased, so the checks in EndMeasure against "vanilla", "lod..." and
            // "hidden" see lower case. A -crowd_video value is not lower-cased, so it must be
            // given in lower case to match.
            m_cfgs = Arg("-crowd_configs", "vanilla,lodb,lodb_nopart,lodb_notrail,lodb_all,lodb_freeze,lodb_hidefar,vanilla2")
                .Split(',').Select(s => s.Trim().ToLowerInvariant()).ToArray();
            m_cfgSettle = F(Arg("-crowd_settle", "3"));
            m_cfgMeasure = F(Arg("-crowd_measure", "8"));
            m_botSettle = F(Arg("-crowd_botsettle", "12"));
            m_botTimeout = F(Arg("-crowd_bottimeout", "90"));
            // An empty control path turns Control into a no-op. No bot, day or formation commands
            // are sent, and WaitBots can then only end on its timeout unless players arrive by
            // other means.
            m_control = Arg("-crowd_control", "");
            m_outDir = Arg("-crowd_out", Path.Combine(DefaultOutRoot(), "results"));
            m_quit = Arg("-crowd_quit", "1") != "0";
            m_runId = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            Directory.CreateDirectory(m_outDir);
            // The second argument false overwrites any file of the same name. UTF-8 without a
            // byte-order mark keeps the first line readable as plain JSON.
            m_out = new StreamWriter(Path.Combine(m_outDir, "crowd_" + m_runId + ".jsonl"), false, new UTF8Encoding(false)) { AutoFlush = true };
            m_summary.AppendLine("# Crowd-Messung " + m_runId);
            m_summary.AppendLine();
            m_summary.AppendLine("Client mit MelteVan, Bots als Keil vor der Kamera.");
            m_summary.AppendLine();
            // The column order here must match the row that EndMeasure appends.
            m_summary.AppendLine("| Bots | Einstellung | Spieler geladen | im Bild | FPS | Frame p50 / p95 ms | Skripte ms (Update / Fixed / Late) | Fixed-Schritte pro Frame | Warten+Physik ms | Draw Calls | Batches | Schatten-Caster | Netz rein KB/s |");
            m_summary.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|");
            Log("Bench bereit: Bots " + string.Join(",", m_counts) + ", Einstellungen " + string.Join(",", m_cfgs) + ", Steuerdatei " + m_control);
            // Recorders are started at load, so they already hold values when the first
            // measurement begins.
            StartRecorders();
            // If PhaseTimer cannot install, the message is logged and the run continues; only
            // phase data is affected.
            try { PhaseTimer.Install(); Log("Phasen-Messung aktiv"); } catch (Exception e) { Log("Phasen-Messung: " + e.Message); }
        }

        /// <summary>
        /// Default results root under the user profile folder, used only when -crowd_out is absent.
        /// </summary>
        private static string DefaultOutRoot() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "source", "repos", "ValheimScale");

        private void Log(string s) => CrowdPlugin.Log.LogInfo("Bench: " + s);

        // --- Recorders -----------------------------------------------------

        private readonly Dictionary<string, ProfilerRecorder> m_rec = new Dictionary<string, ProfilerRecorder>();

        /// <summary>
        /// Starts one profiler recorder per counter with capacity 1, so each keeps only the last
        /// frame's value. Sample reads LastValue every frame and sums it. A recorder that throws is
        /// logged and left out. Sample also skips recorders that are not Valid, so an unavailable
        /// counter gets no rec_ key and shows "-" in the summary.
        /// </summary>
        private void StartRecorders()
        {
            var want = new (ProfilerCategory cat, string name)[]
            {
                (ProfilerCategory.Render, "Draw Calls Count"),
                (ProfilerCategory.Render, "Batches Count"),
                (ProfilerCategory.Render, "SetPass Calls Count"),
                (ProfilerCategory.Render, "Triangles Count"),
                (ProfilerCategory.Render, "Shadow Casters Count"),
                (ProfilerCategory.Render, "Visible Skinned Meshes Count"),
                (ProfilerCategory.Internal, "CPU Main Thread Frame Time"),
                (ProfilerCategory.Internal, "CPU Render Thread Frame Time"),
                (ProfilerCategory.Internal, "GPU Frame Time"),
                (ProfilerCategory.Memory, "GC Allocated In Frame"),
            };
            foreach (var w in want)
            {
                try
                {
                    m_rec[w.name] = ProfilerRecorder.StartNew(w.cat, w.name, 1, ProfilerRecorderOptions.Default);
                }
                catch (Exception e) { Log("Recorder " + w.name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Disposes the native recorder handles and closes the JSONL writer when the behaviour is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var r in m_rec.Values) r.Dispose();
            m_out?.Dispose();
        }

        // --- Control ----------------------------------------------------

        private void Control(string cmd)
        {
            // Appends cmd as a new line and keeps all earlier commands. The file therefore grows
            // over the run, and its lines follow the order of the calls.
            if (string.IsNullOrEmpty(m_control)) return;
            try
            {
                // Read-modify-write: trailing whitespace of the old text is trimmed so exactly one
                // newline separates commands. An I/O error is logged and that command is dropped,
                // not retried.
                var old = File.Exists(m_control) ? File.ReadAllText(m_control) : "";
                File.WriteAllText(m_control, (old.Length > 0 ? old.TrimEnd() + "\n" : "") + cmd + "\n");
                Log("Steuerbefehl: " + cmd);
            }
            catch (Exception e) { Log("Steuerdatei: " + e.Message); }
        }

        // --- Client settings for the measurement -----------------

        private void LateUpdate()
        {
            // Uncapped frame rate, no vSync, no sound
            Application.targetFrameRate = -1;
            // Set in every LateUpdate, not once, so a change made elsewhere during the frame is
            // overridden before the frame renders.
            QualitySettings.vSyncCount = 0;
            AudioListener.volume = 0f;
        }

        /// <summary>
        /// Set before MountInfo does any work, so its report runs at most once, even if a lookup
        /// fails.
        /// </summary>
        private bool m_mountInfo;

        // Logs saddle animation, seat point, speeds and stable hash of the mounts once.
        private void MountInfo()
        {
            // Runs on the first frame after frame 200 in which the scene exists.
            if (m_mountInfo || ZNetScene.instance == null) return;
            m_mountInfo = true;
            // InverseTransformPoint gives the seat position in the prefab's own local space. Each
            // name is handled in its own try, so one failing prefab does not hide the other.
            foreach (var name in new[] { "Lox", "Asksvin" })
            {
                try
                {
                    var p = ZNetScene.instance.GetPrefab(name);
                    if (p == null) { Log("Reittier " + name + ": nicht gefunden"); continue; }
                    var sa = p.GetComponentInChildren<Sadle>(true);
                    var mc = p.GetComponent<Character>();
                    var att = sa != null && sa.m_attachPoint != null
                        ? p.transform.InverseTransformPoint(sa.m_attachPoint.position).ToString("F2") : "-";
                    Log("Reittier " + name + ": Sattel-Animation " + (sa != null ? sa.m_attachAnimation : "-")
                        + ", Sitzpunkt " + att + ", Tempo laufen/rennen " + (mc != null ? mc.m_walkSpeed + "/" + mc.m_runSpeed : "-")
                        + ", Hash " + StringExtensionMethods.GetStableHashCode(name));
                }
                catch (Exception e) { Log("Reittier " + name + ": " + e.Message); }
            }
        }

        // -crowd_mobs N keeps N mobs alive in front of the camera, as extra load from the game's own
        // creature AI next to the crowd.
        private int m_mobsSpawned, m_mobsDied;
        private float m_nextMobTick, m_nextMobLog;
        /// <summary>
        /// Keeps the number of live mobs at -crowd_mobs. It checks at most every 0.1 s and spawns
        /// up to four per check, so a target of 20 fills in about 0.5 s. Before spawning, dead or
        /// destroyed mobs are dropped from the list and counted as died.
        /// </summary>
        private void TickMobs(float now)
        {
            // Read and parsed on every call. A value of 0 or less turns mob upkeep off.
            int want = (int)F(Arg("-crowd_mobs", "0"));
            if (want <= 0 || !m_prepped || Player.m_localPlayer == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            if (now < m_nextMobTick) return;
            m_nextMobTick = now + 0.1f;
            // The loop runs backwards so RemoveAt does not shift entries that are still to be
            // checked.
            for (int i = m_mobs.Count - 1; i >= 0; i--)
                if (m_mobs[i] == null || m_mobs[i].IsDead()) { m_mobs.RemoveAt(i); m_mobsDied++; }
            // Types cycle with m_mobsSpawned. With the three default types, spawns go Troll,
            // Greydwarf_Elite, Draugr, Troll, and so on.
            string[] types = Arg("-crowd_mobtypes", "Troll,Greydwarf_Elite,Draugr").Split(',');
            // Spawn in front of the camera, within 45 degrees of the view direction.
            Vector3 center = m_hasHover ? m_hover : Player.m_localPlayer.transform.position;
            for (int k = 0; k < 4 && m_mobs.Count < want; k++)
            {
                var prefab = ZNetScene.instance.GetPrefab(types[m_mobsSpawned % types.Length].Trim());
                // A missing prefab ends this tick's spawning but still advances the counter, so
                // the next tick tries the next type. Only the very first failure is logged, and it
                // names the first listed type.
                if (prefab == null) { if (m_mobsSpawned == 0) Log("Mob-Prefab fehlt: " + types[0]); m_mobsSpawned++; return; }
                // The angle is within 45 degrees of the wedge axis and the distance 24 to 60 m,
                // measured from the hover point or from the player.
                float a = m_yaw + UnityEngine.Random.Range(-45f, 45f);
                float r = UnityEngine.Random.Range(24f, 60f);
                var pos = center + (Quaternion.Euler(0f, a, 0f) * Vector3.forward) * r;
                // If the ground height lookup fails, the mob keeps the height of the centre point.
                if (ZoneSystem.instance.GetGroundHeight(pos, out float g)) pos.y = g + 0.2f;
                // Spawned facing m_yaw + 180, back toward the camera.
                var mob = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, m_yaw + 180f, 0f)).GetComponent<Character>();
                if (mob != null) m_mobs.Add(mob);
                m_mobsSpawned++;
            }
            // The status line is logged at most once every 10 s.
            if (now >= m_nextMobLog)
            {
                m_nextMobLog = now + 10f;
                Log("Mobs: lebend " + m_mobs.Count + ", gespawnt " + m_mobsSpawned + ", gestorben " + m_mobsDied + ", FPS " + (1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)).ToString("0")
                    + ", Gegnersuche " + CrowdFindEnemyPatch.Calls + "x / " + CrowdFindEnemyPatch.Checks + " Pruefungen"
                    + ", Spieler-Objekte " + Player.GetAllPlayers().Count + ", Charaktere " + Character.GetAllCharacters().Count);
            }
        }

        /// <summary>
        /// Each frame: mob upkeep and one-off tasks first, then pinning of the prepared player,
        /// then one step of the state machine. Pinning runs before the switch, so the view is held
        /// in every state after setup, including during measurement.
        /// </summary>
        private void Update()
        {
            m_frames++;
            try { TickMobs(Time.realtimeSinceStartup); } catch (Exception e) { Log("Mobs: " + e.Message); }
            if (!m_mountInfo && m_frames > 200) MountInfo();
            if (!m_focusDone && m_frames > 30) GiveFocusBack();
            // Real time ignores the game's time scale, so settle and measure windows count
            // wall-clock seconds.
            float now = Time.realtimeSinceStartup;
            var p = Player.m_localPlayer;

            if (p != null && m_prepped)
            {
                // Look yaw and pitch are overwritten every frame, so input cannot turn the view
                // during a run.
                s_lookYaw(p) = Quaternion.Euler(0f, m_yaw, 0f);
                s_lookPitch(p) = m_pitch;
                p.SetMoveDir(Vector3.zero);
                // The player is snapped back once it has drifted more than 0.5 m. The rigidbody
                // position and velocity are set as well as the transform, so the next physics step
                // does not carry the old motion on.
                if (m_hasHover && Vector3.Distance(p.transform.position, m_hover) > 0.5f)
                {
                    var rb = p.GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = m_hover; rb.velocity = Vector3.zero; }
                    p.transform.position = m_hover;
                }
                if (GameCamera.instance != null)
                    s_camDist(GameCamera.instance) = F(Arg("-crowd_camdist", "6"));
                if (Arg("-crowd_hideself", "0") == "1")
                {
                    var visual = p.GetVisual();
                    if (visual != null && visual.activeSelf) visual.SetActive(false);
                    if (Hud.instance != null) Hud.instance.m_userHidden = true;
                }
            }

            // While bots or settings are settling, a sample of dormant players is logged every 3
            // s.
            if (m_st == St.BotSettle || m_st == St.CfgSettle)
            {
                if (now >= m_nextDbg) { m_nextDbg = now + 3f; DbgDormant(); }
            }

            switch (m_st)
            {
                case St.WaitGame:
                    // Setup needs a local player, a client that is not also the server, and a
                    // connected status.
                    if (p != null && ZNet.instance != null && !ZNet.instance.IsServer()
                        && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
                    {
                        // m_gameSince stays at -1 until the first frame that meets these
                        // conditions. Setup then waits more than 6 s from that moment.
                        if (m_gameSince < 0) m_gameSince = now;
                        // Give the world a few seconds after connecting before setting up.
                        if (now - m_gameSince > 6f)
                        {
                            p.SetGodMode(true);
                            p.SetGhostMode(true);

                            // Keil-Richtung: auf 15 Grad gerundete Blickrichtung, ein fester Winkel aus
                            // -crowd_yaw, oder mit -crowd_yaw best der beste Bodenplatz in der Naehe.
                            m_yaw = Mathf.Round(p.transform.rotation.eulerAngles.y / 15f) * 15f;
                            // m_yaw now holds the view direction rounded to 15 degrees, for
                            // example 97 → 6.47 → 6 → 90. "best" searches nearby for a spot and
                            // direction and teleports there. "auto" keeps the rounded direction
                            // for the camera but lets the bots choose their own. Any other
                            // non-empty value is a fixed angle in degrees.
                            string yawArg = Arg("-crowd_yaw", "");
                            bool autoPos = yawArg == "auto";
                            Vector3 spot = p.transform.position;
                            if (yawArg == "best")
                                BestSpot(spot, out spot, out m_yaw);
                            else if (yawArg != "" && !autoPos) m_yaw = F(yawArg);
                            // A height of 0 or less sets no hover point. The player then stays
                            // where it is, pitch keeps its default of 6 and -crowd_pitch is
                            // ignored.
                            float height = F(Arg("-crowd_height", "14"));
                            if (height > 0f)
                            {
                                s_debugFly(p) = true;
                                float fwd = F(Arg("-crowd_fwd", "0"));
                                // With the defaults (fwd 0, height 14) the hover point is 14 m
                                // straight above the spot. In "best" mode the spot's y is the
                                // terrain height; otherwise it is the player's own position.
                                m_hover = spot + Quaternion.Euler(0f, m_yaw, 0f) * Vector3.forward * fwd + Vector3.up * height;
                                m_hasHover = true;
                                string pa = Arg("-crowd_pitch", "22");
                                // "auto" computes the pitch from the terrain 200 m ahead; any
                                // other value is degrees.
                                m_pitch = pa == "auto" ? AutoPitch(m_hover) : F(pa);
                                Log("Kamera: Richtung " + m_yaw + ", Neigung " + m_pitch.ToString("0.0", CultureInfo.InvariantCulture));
                                // The sun report is informational only, so any failure in it is
                                // ignored.
                                try
                                {
                                    if (EnvMan.instance != null && EnvMan.instance.m_dirLight != null)
                                        Log("Sonne: Lichtrichtung " + EnvMan.instance.m_dirLight.transform.forward
                                            + ", Tageszeit " + EnvMan.instance.GetDayFraction().ToString("0.00", CultureInfo.InvariantCulture));
                                } catch { }
                            }
                            // Setup is complete: pinning starts, and the frame counter restarts so
                            // the focus hand-off runs again about 30 frames later.
                            m_prepped = true;
                            m_focusDone = false;
                            m_frames = 0;
                            Log("Im Spiel als " + p.GetPlayerName() + " bei " + p.transform.position + ", Blickrichtung " + m_yaw);
                            // LOD on before the bots come in, when -crowd_lod_early names a setting.
                            string lodEarly = Arg("-crowd_lod_early", "");
                            // LodSettings.Single receives the name exactly as given, without the
                            // lower-casing applied to -crowd_configs.
                            if (lodEarly != "" && CrowdLod.I != null) { CrowdLod.I.Apply(LodSettings.Single(lodEarly)); Log("Optimierung sofort an: " + lodEarly); }
                            if (Arg("-crowd_day", "1") == "1") Control("day");
                            // Wetter: -crowd_env erzwingt eine Lage, Standard ist Clear; leer laesst das Wetter.
                            string env = Arg("-crowd_env", "Clear");
                            // An empty -crowd_env leaves the weather to the game.
                            if (env != "" && EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(env);
                            string form = Arg("-crowd_formation", "front");
                            // "auto" schickt nur die Formation; die Blickrichtung zieht der Bot daraus ab.
                            // Sonst geht ein fester Winkel mit und der Keil steht nicht im Blickbereich.
                            Control(autoPos ? "formation " + form : "formation " + form + " " + m_yaw.ToString(CultureInfo.InvariantCulture));
                            // Requests the first crowd size and moves to WaitBots.
                            AskBots(now);
                        }
                    }
                    break;

                case St.WaitBots:
                {
                    int want = m_counts[m_countIdx];
                    int here = CountNearPlayers();
                    // Tolerance is the larger of 3 and 3 % of the target. For 100 bots that is 3;
                    // for 500 bots it is 15, so 485 to 515 counts as close.
                    bool close = Mathf.Abs(here - want) <= Mathf.Max(3, want * 0.03f);
                    // Any reading outside the tolerance restarts the stability clock.
                    if (!close) m_stableSince = -1f;
                    else if (m_stableSince < 0) m_stableSince = now;
                    // The count must stay within tolerance for more than 4 s. Otherwise, once
                    // m_botTimeout seconds have passed since the request, measuring begins with
                    // however many players are there.
                    if ((close && now - m_stableSince > 4f) || now - m_botsAsked > m_botTimeout)
                    {
                        Log("Bots da: " + here + " von " + want + " nach " + (now - m_botsAsked).ToString("0") + " s");
                        m_st = St.BotSettle;
                        m_until = now + m_botSettle;
                    }
                    break;
                }

                case St.BotSettle:
                    if (now >= m_until)
                    {
                        // The camera move happens only once per crowd size, after the bots have
                        // settled and before the first setting is applied.
                        PlaceCamInCrowd();
                        BeginCfg(now);
                    }
                    break;

                case St.CfgSettle:
                    // The measurement starts only after the new setting has had m_cfgSettle
                    // seconds to take effect.
                    if (now >= m_until) BeginMeasure(now);
                    break;

                case St.CfgMeasure:
                    if (m_noVsync) { QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1; }
                    // Every frame up to and including the one that passes the deadline is sampled.
                    Sample();
                    if (now >= m_until) EndMeasure(now);
                    break;
            }
        }

        // --- Dormant players ---------------------------------------

        private float m_nextDbg;
        /// <summary>
        /// Logs the 1st, 251st, 501st and so on of the dormant players with a crowd record and a
        /// network object, comparing drawn, predicted, recorded and networked positions. Any
        /// exception, including a missing crowd manager, is logged and the pass ends.
        /// </summary>
        private void DbgDormant()
        {
            try
            {
                int n = 0;
                // Time.time is the game clock that the prediction and record age are computed
                // against, not the real-time clock used by the state machine.
                float t = Time.time;
                foreach (var ps in CrowdLod.I.States)
                {
                    if (!ps.Dormant || ps.Crowd == null || ps.Zdo == null) continue;
                    if ((n++ % 250) != 0) continue;
                    var cs = ps.Crowd;
                    Log("  dbg schlaf: draw " + ps.DrawPos + " vorh " + cs.Predict(t) + " rec " + cs.Pos + " v " + cs.Vel + " alt " + (t - cs.Time).ToString("0.00") + " zdo " + ps.Zdo.GetPosition() + " tr " + ps.P.transform.position);
                }
            }
            catch (Exception e) { Log("dbg: " + e.Message); }
        }

        // --- Nearest players -----------

        // Logs the six players closest to the camera with their LOD state.
        private void DumpNearest()
        {
            // Sorts a copy of the player states by squared distance to the camera, which gives the
            // same order without square roots, and logs up to six of the nearest.
            try
            {
                var me = Player.m_localPlayer;
                var cam = Utils.GetMainCamera();
                if (me == null || cam == null) return;
                var cp = cam.transform.position;
                var all = new List<CrowdLod.PState>(CrowdLod.I.States);
                all.Sort((a, b) => (a.P.transform.position - cp).sqrMagnitude.CompareTo((b.P.transform.position - cp).sqrMagnitude));
                Log("  Kamera " + cp + ", Spieler " + me.transform.position);
                for (int i = 0; i < all.Count && i < 6; i++)
                {
                    var ps = all[i];
                    var z = ps.Zdo;
                    Log("    nah " + i + ": " + Vector3.Distance(ps.P.transform.position, cp).ToString("0.0") + " m, pos " + ps.P.transform.position
                        + (z != null ? " zdo " + z.GetPosition() : "")
                        + (ps.Crowd != null ? " crowd " + ps.Crowd.Predict(Time.time) : "")
                        + " imp=" + ps.ImpOn + " schlaf=" + ps.Dormant + " tier=" + ps.Tier
                        + " sicht=" + (ps.Body != null && ps.Body.isVisible) + " visAktiv=" + (ps.Anim != null && ps.Anim.gameObject.activeInHierarchy)
                        + " draw=" + ps.DrawPos);
                }
            }
            catch (Exception e) { Log("DumpNearest: " + e.Message); }
        }

        // --- Camera from a position inside the crowd ---

        // -crowd_cam mitte:D:H sets the camera at the crowd's centre of mass, D metres behind it
        // towards the wedge direction, H above the ground. The player character stays where it is.
        private void PlaceCamInCrowd()
        {
            // Only specs starting with "mitte" do anything. Back distance defaults to 0 and height
            // above ground to 1.8. For example, "mitte:10:3" places the camera 10 m behind the
            // anchor along the wedge axis and 3 m above the ground there.
            string spec = Arg("-crowd_cam", "");
            if (!spec.StartsWith("mitte")) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            string[] a = spec.Split(':');
            float back = a.Length > 1 ? F(a[1]) : 0f;
            float up = a.Length > 2 ? F(a[2]) : 1.8f;

            var pos = new Vector3();
            int n = 0;
            var pts = new List<Vector3>(CrowdLod.I.AllPositions());
            foreach (var pt in pts) { pos += pt; n++; }
            // With no known player positions, the hover point stays unchanged.
            if (n == 0) return;
            var axis = Quaternion.Euler(0f, m_yaw, 0f) * Vector3.forward; // wedge axis from the start
            var mean = pos / n;
            var centre = mean;
            float best = float.MaxValue;
            // The anchor is the real player position closest to the mean, not the mean itself, so
            // it lies on a player even when the crowd forms a ring.
            foreach (var pt in pts) { float d = (pt - mean).sqrMagnitude; if (d < best) { best = d; centre = pt; } }
            var cam = centre - axis * back;
            // Without a zone system, the height is measured from the point's own y.
            float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(cam) : cam.y;
            cam.y = g + up;
            // Update pins the body to the new point from the next frame on.
            s_debugFly(p) = true;
            m_hover = cam;
            m_hasHover = true;
            Log("Kamera mitten in die Menge: " + cam + " (Schwerpunkt aus " + n + " Spielern)");
        }

        /// <summary>
        /// Counts other players within 150 m of the local player, used by WaitBots to decide when
        /// the requested crowd is present.
        /// </summary>
        private int CountNearPlayers()
        {
            // Players within 150 m, counted by the crowd manager where it is active.
            var me = Player.m_localPlayer;
            if (me == null) return 0;
            // Uses the crowd manager's count when it reports any state. Otherwise it counts loaded
            // Player objects other than the local one.
            if (CrowdLod.I != null && CrowdLod.I.S.Any) return CrowdLod.I.CountNear(me.transform.position, 150f);
            int n = 0;
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && pl != me && Vector3.Distance(pl.transform.position, me.transform.position) < 150f) n++;
            return n;
        }

        /// <summary>
        /// Sends the current target count, starts the timeout clock and clears stability tracking,
        /// so WaitBots always starts from a fresh check.
        /// </summary>
        private void AskBots(float now)
        {
            int want = m_counts[m_countIdx];
            Control("bots " + want);
            m_botsAsked = now;
            m_stableSince = -1f;
            m_st = St.WaitBots;
        }

        // --- March --------------------------------------------

        // With -crowd_march 1 the bots march in with the march formation once per setting.
        private bool March => Arg("-crowd_march", "0") == "1";

        /// <summary>
        /// Sends the march formation with the wedge angle, for example "formation march 90".
        /// </summary>
        private void StartMarch()
        {
            Control("formation " + Arg("-crowd_marchform", "march") + " "
                + m_yaw.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// -1 marks "not yet seen" for both clocks. m_gameSince is never reset, so setup runs only
        /// once.
        /// </summary>
        private float m_gameSince = -1f;
        private float m_stableSince = -1f;

        // --- Picking a spot from the map data --------------

        private float H(float x, float z) => WorldGenerator.instance.GetHeight(x, z);

        // How good is this spot for the shot: the line of sight from the camera to the ground ahead
        // must be clear up to 300 m, the ground ahead and to the sides should stay high and in the
        // meadows, and higher ground at the far end counts for it.
        private float SpotScore(Vector3 at, float yaw)
        {
            // side is fwd turned 90 degrees in the horizontal plane; for yaw 0, fwd is (0,0,1) and
            // side is (1,0,0).
            var fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            var side = new Vector3(fwd.z, 0f, -fwd.x);
            // Camera height is terrain plus the platform height plus 1.6 m.
            float camY = H(at.x, at.z) + PlatformHgt + 1.6f; // platform height + eye height
            // The test expression equals the terrain height, so spots on ground below 33 are
            // rejected with -999.
            if (camY - PlatformHgt - 1.6f < 33f) return -999f;

            // Points run every 10 m from 40 to 300 m: 27 targets, of which 17 (40 to 200 m) count
            // as near and 10 as far.
            int ok = 0, n = 0, okFar = 0, nFar = 0;
            for (float d = 40f; d <= 300f; d += 10f)
            {
                var p = at + fwd * d;
                float gy = H(p.x, p.z) + 1f;
                bool blocked = false;
                // Terrain is sampled every 10 m along the sight line to each target. For a target
                // at d = 100 and s = 50, the line height is halfway between camera height and
                // target ground plus 1. Terrain within 0.3 below that line counts as blocking.
                for (float s = 10f; s < d - 5f; s += 10f)
                {
                    var q = at + fwd * s;
                    float line = camY + (gy - camY) * (s / d);
                    if (H(q.x, q.z) > line - 0.3f) { blocked = true; break; }
                }
                if (d <= 200f) { n++; if (!blocked) ok++; }
                else { nFar++; if (!blocked) okFar++; }
            }
            // also to the sides: up to 85 m to each side, widening with distance out to 330 m;
            // low ground and other biomes count against the spot.
            float under = 0f;
            // A grid of 12 distances (0 to 330 m) by 6 side offsets (-85 to 85 m, 34 apart) gives
            // 72 samples. Each sample below 31.5 adds 1, and each outside meadows adds 0.5.
            for (float d = 0f; d <= 330f; d += 30f)
                for (float t = -85f; t <= 85f; t += 34f)
                {
                    // The side spread widens with distance: at d = 0 the factor is 0.2, giving ±17
                    // m; from d = 160 on it is 1, giving the full ±85 m.
                    var p = at + fwd * d + side * t * Mathf.Clamp01((d + 40f) / 200f);
                    if (H(p.x, p.z) < 31.5f) under += 1f;
                    if (WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f) != Heightmap.Biome.Meadows) under += 0.5f;
                }
            var far = at + fwd * 205f;
            float farH = H(far.x, far.z);
            // Clear sight up close counts most; far points that are not visible, the height of the
            // far end against the camera and low or foreign ground to the sides follow
            return ((float)ok / n) * 30f + (1f - (float)okFar / Mathf.Max(1, nFar)) * 8f
                + Mathf.Clamp(farH - camY, -8f, 10f) * 0.6f - under * 3f;
        }

        /// <summary>
        /// Tries a 21 by 21 grid of centres, 50 m apart within ±500 m of the start, each in 18
        /// directions 20 degrees apart, and keeps the highest score. Non-meadow centres are
        /// skipped. If no world generator exists or no centre qualifies, pos stays at the start and
        /// yaw keeps m_yaw.
        /// </summary>
        private void BestSpot(Vector3 start, out Vector3 pos, out float yaw)
        {
            pos = start; yaw = m_yaw;
            if (WorldGenerator.instance == null) return;
            float best = float.MinValue;
            for (float ox = -500f; ox <= 500f; ox += 50f)
                for (float oz = -500f; oz <= 500f; oz += 50f)
                {
                    var c = start + new Vector3(ox, 0f, oz);
                    if (WorldGenerator.instance.GetBiome(c.x, c.z, 0.02f) != Heightmap.Biome.Meadows) continue;
                    for (int a = 0; a < 360; a += 20)
                    {
                        // The distance penalty is 0.004 per metre, so a centre 500 m away loses 2
                        // points.
                        float s = SpotScore(c, a) - new Vector2(ox, oz).magnitude * 0.004f; // prefers staying close
                        if (s > best) { best = s; pos = c; yaw = a; }
                    }
                }
            // The chosen spot is dropped to terrain height, so a hover height is then counted from
            // the ground.
            pos.y = H(pos.x, pos.z);
            Log("Drehort: " + pos + ", Richtung " + yaw + ", Wertung " + best.ToString("0.0", CultureInfo.InvariantCulture));
            var me = Player.m_localPlayer;
            // The player is teleported 1 m above the chosen spot, facing the chosen direction.
            if (me != null) me.TeleportTo(pos + Vector3.up * 1f, Quaternion.Euler(0f, yaw, 0f), false);
        }

        // Tilts the camera down towards the ground 200 m ahead along the wedge axis.
        private float AutoPitch(Vector3 cam)
        {
            // Without a world generator the pitch falls back to 6 degrees.
            if (WorldGenerator.instance == null) return 6f;
            var far = cam + Quaternion.Euler(0f, m_yaw, 0f) * Vector3.forward * 200f;
            float g = H(far.x, far.z) + 2f;
            // Example: camera at 50 over ground 30 gives a target of 32. atan2(19.6, 200) is about
            // 5.6 degrees, and adding 4 gives about 9.6, inside the clamp of -10 to 20.
            return Mathf.Clamp(Mathf.Atan2(cam.y + 1.6f - g, 200f) * Mathf.Rad2Deg + 4f, -10f, 20f);
        }

        // --- A smooth video -----------------------------------------

        // Renders and reads back on the GPU (no JPEG on the game thread), encodes in a thread pool
        private IEnumerator SmoothCapture(string dir, float seconds, int fps)
        {
            // The render texture is sized once from the screen at the start, and every encode uses
            // that width and height.
            int w = Screen.width, h = Screen.height;
            var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            float start = Time.realtimeSinceStartup;
            int idx = 0, captured = 0;
            while (Time.realtimeSinceStartup - start < seconds)
            {
                // Captures happen after the frame has been rendered.
                yield return new WaitForEndOfFrame();
                // Maps elapsed time to video frame numbers at the given rate. For example, at 30
                // fps and 0.21 s elapsed, due is 6. If idx was 4, frames 4 to 6 all receive this
                // image, which keeps playback timing even when the game runs slower than 30 fps.
                int due = (int)((Time.realtimeSinceStartup - start) * fps);
                // A game frame faster than the video rate has no new frame number and is skipped.
                if (due < idx) continue;
                int first = idx, count = due - idx + 1;
                idx = due + 1;
                // With more than 24 captures in flight, the capture is skipped. idx has already
                // advanced, so those frame numbers get no file.
                if (m_capPending > 24) continue;
                ScreenCapture.CaptureScreenshotIntoRenderTexture(rt);
                // Incremented before the request. It is decremented on readback error or after the
                // worker has finished writing.
                Interlocked.Increment(ref m_capPending);
                captured++;
                AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
                {
                    if (req.hasError) { Interlocked.Decrement(ref m_capPending); return; }
                    // The pixel data is copied to a managed array inside the callback, because the
                    // readback buffer is only valid during the callback.
                    var raw = req.GetData<byte>().ToArray();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // Encodes RGBA pixels at quality 92 and writes the same JPEG under
                            // every frame number this capture covers.
                            var jpg = ImageConversion.EncodeArrayToJPG(raw, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, (uint)w, (uint)h, 0, 92);
                            for (int k = 0; k < count; k++)
                                File.WriteAllBytes(Path.Combine(dir, "f" + (first + k).ToString("00000") + ".jpg"), jpg);
                        }
                        catch (Exception e) { CrowdPlugin.Log.LogWarning("Aufnahme: " + e.Message); }
                        Interlocked.Decrement(ref m_capPending);
                    });
                });
            }
            while (m_capPending > 0) yield return null;
            rt.Release();
            // idx is the number of frame numbers covered; captured is the number of images
            // actually taken.
            Log("Fluessige Aufnahme: " + idx + " Bilder (" + captured + " echte), " + w + "x" + h);
            var jumps = new System.Text.StringBuilder("  nach Aufnahme: Schweif-Spruenge " + CrowdLod.TrailJumps
                + " (Anprobe " + CrowdLod.TrailJumpsProbe + ", eigene " + CrowdLod.TrailJumpsLocal
                + ", aktiv " + CrowdLod.TrailInstances + "), Lox-Sync aus " + CrowdMounts.SyncOff + ":");
            foreach (var kv in CrowdLod.TrailJumpRoots) jumps.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
            Log(jumps.ToString());
        }

        // --- Sequence -------------------------------------------------

        private void BeginCfg(float now)
        {
            // Applies the next setting as the only active optimisation. With march on, the bots
            // are sent to march in, and the settle timer starts.
            string cfg = m_cfgs[m_cfgIdx];
            CrowdLod.I.Apply(LodSettings.Single(cfg));
            if (March)
            {
                StartMarch();
                Log("Armee marschiert aus ~260 m heran");
            }
            m_st = St.CfgSettle;
            m_until = now + m_cfgSettle;
        }

        /// <summary>
        /// Clears every accumulator so each measurement window starts from zero. Counters kept
        /// elsewhere for the whole run are stored as start values here and subtracted in
        /// EndMeasure.
        /// </summary>
        private void BeginMeasure(float now)
        {
            try
            {
                if (EnvMan.instance != null && EnvMan.instance.m_dirLight != null && Camera.main != null)
                    Log("Sonne beim Messen: Licht " + EnvMan.instance.m_dirLight.transform.forward
                        + ", Kamera schaut " + Camera.main.transform.forward
                        + ", Tageszeit " + EnvMan.instance.GetDayFraction().ToString("0.00", CultureInfo.InvariantCulture));
            } catch { }
            m_frameMs.Clear();
            m_gapMs.Clear();
            m_cpuMs.Clear();
            m_allocSum = 0;
            m_lastMono = 0;
            // Only generation-0 collections are counted.
            m_gcStart = GC.CollectionCount(0);
            m_upd = m_fix = m_late = m_scene = m_net = m_crowd = 0;
            m_fixedSteps = m_animUpdates = m_visSum = m_remoteSum = m_samples = 0;
            Array.Clear(m_tierSum, 0, 4);
            m_recSum.Clear();
            ResetSw();
            // Phase times are reset together with the other timers, so phases cover the same
            // window as the frame list.
            PhaseTimer.Reset();
            m_netInStart = NetIn();
            m_rcStart = NetFixPatches.RemoteResetCloth;
            m_crStart = CrowdNetClient.Records;
            m_cbStart = CrowdNetClient.Bytes;
            m_measureStart = now;
            m_secStart = now;
            m_secFrames = 0;
            m_secMax = 0;
            m_timeline.Clear();
            m_st = St.CfgMeasure;
            m_until = now + m_cfgMeasure;
        }

        /// <summary>
        /// Resets the stopwatches owned by other components and records start values of cumulative
        /// crowd counters. Slow-frame capture turns on here and stays on until EndMeasure turns it
        /// off.
        /// </summary>
        private void ResetSw()
        {
            BenchPatches.SwUpdate.Reset();
            BenchPatches.SwFixed.Reset();
            BenchPatches.SwLate.Reset();
            BenchPatches.SwScene.Reset();
            BenchPatches.SwNet.Reset();
            CrowdLod.I.Sw.Reset();
            CrowdLod.I.SwImpPar.Reset();
            ImpostorSystem.I.SwDraw.Reset();
            ImpostorSystem.I.SwBake.Reset();
            Prof.Reset();
            m_heavyStart = CrowdLod.I.HeavyRefreshes;
            m_impSwitchStart = CrowdLod.I.ImpSwitches;
            m_relStart = CrowdLod.I.Released;
            PhaseTimer.Slow.Clear();
            PhaseTimer.CaptureSlow = true;
            BenchPatches.FixedSteps = 0;
        }

        /// <summary>
        /// Per-frame values in milliseconds, one entry per sampled frame.
        /// </summary>
        private readonly List<float> m_frameMs = new List<float>();
        private readonly List<float> m_gapMs = new List<float>();
        /// <summary>
        /// Read from FrameStartProbe in Sample.
        /// </summary>
        private readonly List<float> m_cpuMs = new List<float>();   // thread work before Unity presents
        /// <summary>
        /// Sums of the four entries of the crowd manager's per-tier counts, summed across frames.
        /// </summary>
        private readonly int[] m_tierSum = new int[4];
        /// <summary>
        /// Per-recorder sum of LastValue over all sampled frames, keyed by counter name.
        /// </summary>
        private readonly Dictionary<string, double> m_recSum = new Dictionary<string, double>();
        private double m_upd, m_fix, m_late, m_scene, m_net, m_crowd;
        private int m_fixedSteps, m_animUpdates, m_visSum, m_remoteSum, m_samples;
        private long m_netInStart;
        private float m_measureStart;
        private long m_rcStart, m_crStart, m_cbStart;
        private long m_heavyStart, m_impSwitchStart, m_relStart;

        /// <summary>
        /// Records one frame: unscaled delta in ms (16.7 at 60 fps), one-second timeline rows, heap
        /// growth, probe times, crowd counters and recorder values.
        /// </summary>
        private void Sample()
        {
            m_frameMs.Add(Time.unscaledDeltaTime * 1000f);
            m_secFrames++;
            m_secMax = Mathf.Max(m_secMax, Time.unscaledDeltaTime * 1000f);
            float now = Time.realtimeSinceStartup;
            // Once at least a second has passed, a timeline row is built with the frame rate over
            // that second and the worst frame in it, and the per-second counters restart.
            if (now - m_secStart >= 1f)
            {
                // Distance of the nearest player state; 9999 when there are none.
                float nearestDist = 9999f;
                foreach (var s in CrowdLod.I.States) if (s.Dist < nearestDist) nearestDist = s.Dist;
                var cl = CrowdLod.I;
                m_timeline.Add("t=" + (now - m_measureStart).ToString("0") + " fps=" + (m_secFrames / (now - m_secStart)).ToString("0")
                    + " max=" + m_secMax.ToString("0") + " spieler=" + cl.Remote + " objekte=" + cl.InstCount + " geister=" + cl.GhostCount
                    + " imp=" + cl.ImpCount + " looks=" + cl.LooksBuilt + "/" + cl.LookAttempts + " to=" + cl.LookTimeouts + " zeichenbar=" + cl.GhostsDrawable + " hashes=" + cl.GhostHashes
                    + " abgebaut=" + cl.Released + " naechster=" + nearestDist.ToString("0") + "m");
                m_secStart = now;
                m_secFrames = 0;
                m_secMax = 0;
            }
            long mono = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();
            // Only heap growth counts. For example, 100 MB to 101 MB adds 1 MB, while a drop after
            // a collection adds nothing and just becomes the new baseline.
            if (m_lastMono > 0 && mono > m_lastMono) m_allocSum += mono - m_lastMono;
            m_lastMono = mono;
            m_gapMs.Add(FrameStartProbe.Gap * 1000f);
            m_cpuMs.Add(FrameStartProbe.Cpu * 1000f);
            var cs = CrowdLod.I;
            m_visSum += cs.Visible;
            m_remoteSum += cs.Remote;
            for (int i = 0; i < 4; i++) m_tierSum[i] += cs.TierCount[i];
            m_animUpdates += cs.AnimUpdatesFrame;
            m_samples++;
            // Recorders that are not Valid contribute nothing and get no summed key.
            foreach (var kv in m_rec)
                if (kv.Value.Valid)
                {
                    m_recSum.TryGetValue(kv.Key, out var v);
                    m_recSum[kv.Key] = v + kv.Value.LastValue;
                }
        }

        private long m_netAcc;

        private long m_allocSum;
        private long m_lastMono;
        private float m_secStart;
        private float m_secMax;
        private int m_secFrames;
        private readonly List<string> m_timeline = new List<string>();
        private int m_gcStart;

        private long NetIn() => m_netAcc;

        /// <summary>
        /// Outbound rate from the server peer's connection quality, in bytes per second divided by
        /// 1024, so KB/s. With no peer, no socket, or any exception, the result is 0.
        /// </summary>
        private float NetOutRate()
        {
            try
            {
                var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (peer?.m_socket == null) return 0f;
                peer.m_socket.GetConnectionQuality(out _, out _, out _, out float outBps, out _);
                return outBps / 1024f;
            }
            catch { return 0f; }
        }

        // Inbound rate from the server socket's connection quality
        private float NetInRate()
        {
            try
            {
                var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (peer?.m_socket == null) return 0f;
                peer.m_socket.GetConnectionQuality(out _, out _, out _, out _, out float inBps);
                return inBps / 1024f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Sorts a copy and takes the element at index (int)(q × (count - 1)). For example, 100
        /// frames at q 0.95 give index 94. An empty list gives 0.
        /// </summary>
        private static float Pct(List<float> l, float q)
        {
            if (l.Count == 0) return 0;
            var s = l.OrderBy(x => x).ToList();
            return s[Mathf.Clamp((int)(q * (s.Count - 1)), 0, s.Count - 1)];
        }

        private void EndMeasure(float now)
        {
            string cfg = m_cfgs[m_cfgIdx];
            int bots = m_counts[m_countIdx];
            float secs = now - m_measureStart;
            // Per-frame averages divide by the number of sampled frames, at least 1, so an empty
            // window yields totals instead of dividing by zero.
            int n = Mathf.Max(1, m_frameMs.Count);
            // FPS is sampled frames divided by real elapsed seconds, for example 480 frames in 8 s
            // gives 60.
            float fps = m_frameMs.Count / Mathf.Max(0.001f, secs);
            double upd = BenchPatches.SwUpdate.Elapsed.TotalMilliseconds / n;
            double fix = BenchPatches.SwFixed.Elapsed.TotalMilliseconds / n;
            double late = BenchPatches.SwLate.Elapsed.TotalMilliseconds / n;
            double scene = BenchPatches.SwScene.Elapsed.TotalMilliseconds / n;
            double net = BenchPatches.SwNet.Elapsed.TotalMilliseconds / n;
            double crowd = CrowdLod.I.Sw.Elapsed.TotalMilliseconds / n;
            float fixedPerFrame = (float)BenchPatches.FixedSteps / n;

            int sm = Mathf.Max(1, m_samples);
            // Recorder sums become per-frame averages over the sample count.
            var rec = m_recSum.ToDictionary(kv => kv.Key, kv => kv.Value / sm);
            float netIn = NetInRate();

            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // The JSON line is built by hand. The run id and setting name are inserted without
            // escaping, and each later value is appended as key and number.
            sb.Append("{\"run\":\"").Append(m_runId).Append("\",\"bots\":").Append(bots).Append(",\"cfg\":\"").Append(cfg).Append('"');
            // Numbers use invariant culture with up to three decimals, for example 16.66667
            // becomes "16.667" and 3.0 becomes "3".
            void Add(string k, double v) => sb.Append(",\"").Append(k).Append("\":").Append(v.ToString("0.###", inv));
            Add("secs", secs);
            Add("frames", m_frameMs.Count);
            Add("fps", fps);
            Add("frame_p50", Pct(m_frameMs, 0.50f));
            Add("frame_p95", Pct(m_frameMs, 0.95f));
            Add("frame_p99", Pct(m_frameMs, 0.99f));
            Add("gap_p50", Pct(m_gapMs, 0.50f));
            Add("cpu_p50", Pct(m_cpuMs, 0.50f));
            Add("upd_ms", upd);
            Add("fixed_ms", fix);
            Add("late_ms", late);
            Add("scene_ms", scene);
            Add("net_ms", net);
            Add("crowd_ms", crowd);
            Add("fixed_steps", fixedPerFrame);
            Add("remote", (double)m_remoteSum / sm);
            Add("visible", (double)m_visSum / sm);
            for (int t = 0; t < 4; t++) Add("tier" + t, (double)m_tierSum[t] / sm);
            Add("anim_updates_frame", (double)m_animUpdates / sm);
            Add("net_in_kbs", netIn);
            Add("net_out_kbs", NetOutRate());
            // Event rates are the counter change during the window divided by its seconds, floored
            // at 0.001 s.
            Add("resetcloth_per_s", (NetFixPatches.RemoteResetCloth - m_rcStart) / Math.Max(0.001, secs));
            Add("crowd_active", CrowdNetClient.Active ? 1 : 0);
            Add("crowd_rec_s", (CrowdNetClient.Records - m_crStart) / Math.Max(0.001, secs));
            Add("crowd_kbs", (CrowdNetClient.Bytes - m_cbStart) / Math.Max(0.001, secs) / 1024.0);
            Add("imp_drawn", ImpostorSystem.I.DrawnPlayers);
            Add("imp_drawcalls", ImpostorSystem.I.DrawCalls);
            Add("imp_parts_ready", ImpostorSystem.I.PartsReady);
            Add("imp_ms_par", CrowdLod.I.SwImpPar.Elapsed.TotalMilliseconds / n);
            Add("imp_ms_submit", ImpostorSystem.I.SwDraw.Elapsed.TotalMilliseconds / n);
            Add("imp_ms_bake", ImpostorSystem.I.SwBake.Elapsed.TotalMilliseconds / n);
            // Each profiled section contributes an average key and a maximum key.
            for (int i = 0; i < Prof.Names.Length; i++)
            {
                Add("prof_" + Prof.Names[i] + "_avg", Prof.AvgMs(i));
                Add("prof_" + Prof.Names[i] + "_max", Prof.MaxMs(i));
            }
            Add("heavy_refresh_s", (CrowdLod.I.HeavyRefreshes - m_heavyStart) / Math.Max(0.001, secs));
            Add("imp_switch_s", (CrowdLod.I.ImpSwitches - m_impSwitchStart) / Math.Max(0.001, secs));
            Add("released_s", (CrowdLod.I.Released - m_relStart) / Math.Max(0.001, secs));
            Add("frame_max", m_frameMs.Count > 0 ? m_frameMs.Max() : 0);
            // 25 ms and 33.4 ms correspond to about 40 and 30 frames per second.
            Add("frames_over_25", m_frameMs.Count(x => x > 25f));
            Add("frames_over_33", m_frameMs.Count(x => x > 33.4f));
            // Heap growth summed over the window, in KB per sampled frame.
            Add("alloc_kb_frame", m_allocSum / 1024.0 / n);
            Add("ghosts", CrowdLod.I.GhostCount);
            Add("instances", CrowdLod.I.InstCount);
            Add("looks_built", CrowdLod.I.LooksBuilt);
            Add("released", CrowdLod.I.Released);
            Add("up_sent", CrowdNetClient.UpSent);
            Add("full_held", CrowdNetClient.FullHeld);
            Add("up_ok", CrowdNetClient.UpOk ? 1 : 0);
            Add("gc_count", GC.CollectionCount(0) - m_gcStart);
            // Spaces in counter names become underscores, for example "rec_Draw_Calls_Count".
            foreach (var kv in rec) Add("rec_" + kv.Key.Replace(' ', '_'), kv.Value);
            // PhaseTimer.Top receives the frame count and a limit of 40; its entries become a
            // nested object whose keys are phase names.
            var phases = PhaseTimer.Top(n, 40);
            sb.Append(",\"phases\":{");
            for (int i = 0; i < phases.Count; i++)
                sb.Append(i > 0 ? "," : "").Append('"').Append(phases[i].Key).Append("\":").Append(phases[i].Value.ToString("0.###", inv));
            sb.Append('}');
            sb.Append('}');

            // Logs at most the first 30 phases with one decimal.
            Log("  Phasen: " + string.Join(", ", phases.GetRange(0, Math.Min(30, phases.Count)).Select(kv => kv.Key + " " + kv.Value.ToString("0.0", inv))));
            // Slow-frame capture stops before the report, so the logged list covers only the
            // measurement window.
            PhaseTimer.CaptureSlow = false;
            DumpNearest();
            // The per-second timeline is logged when marching or when -crowd_timeline is 1.
            if (m_timeline.Count > 0 && (March || Arg("-crowd_timeline", "0") == "1"))
                foreach (var t in m_timeline) Log("  " + t);
            // The "+" is shown once the list has reached 40 entries.
            Log("  Langsame Frames: " + PhaseTimer.Slow.Count + (PhaseTimer.Slow.Count >= 40 ? "+" : ""));
            foreach (var s in PhaseTimer.Slow) Log("    " + s);
            m_out.WriteLine(sb.ToString());

            // "Players loaded" and "in view" use integer division and are whole numbers. The
            // column order follows the header written in Awake.
            m_summary.AppendLine("| " + bots + " | " + cfg + " | " + (m_remoteSum / sm) + " | " + (m_visSum / sm) + " | " + fps.ToString("0.0", inv)
                + " | " + Pct(m_frameMs, 0.50f).ToString("0.0", inv) + " / " + Pct(m_frameMs, 0.95f).ToString("0.0", inv)
                + " | " + upd.ToString("0.0", inv) + " / " + fix.ToString("0.0", inv) + " / " + late.ToString("0.0", inv)
                + " | " + fixedPerFrame.ToString("0.0", inv) + " | " + Pct(m_gapMs, 0.50f).ToString("0.0", inv)
                + " | " + (rec.TryGetValue("Draw Calls Count", out var dc) ? dc.ToString("0", inv) : "-")
                + " | " + (rec.TryGetValue("Batches Count", out var bt) ? bt.ToString("0", inv) : "-")
                + " | " + (rec.TryGetValue("Shadow Casters Count", out var sc) ? sc.ToString("0", inv) : "-")
                + " | " + netIn.ToString("0", inv) + " |");
            // The whole summary file is rewritten after every measurement, so it is complete up to
            // the last finished setting.
            File.WriteAllText(Path.Combine(m_outDir, "crowd_" + m_runId + "_summary.md"), m_summary.ToString());

            Log(bots + " Bots, " + cfg + ": " + fps.ToString("0.0", inv) + " FPS, sichtbar " + (m_visSum / sm) + ", Skripte " + (upd + fix + late).ToString("0.0", inv));
            Log("  Starrteile mit flachen Normalen " + ImpostorSystem.RigidFlat + ", nicht lesbar " + ImpostorSystem.RigidNotReadable
                + ", Reittiere " + CrowdMounts.Count + " (Sync aus " + CrowdMounts.SyncOff + ", Schweife aus " + CrowdMounts.TrailsOff
                + "), Schweif-Spruenge geleert " + CrowdLod.TrailJumps + " (Anprobe " + CrowdLod.TrailJumpsProbe
                + ", eigene " + CrowdLod.TrailJumpsLocal + ", Schweife aktiv " + CrowdLod.TrailInstances + ")");
            {
                var jumps = new StringBuilder("  Schweif-Spruenge nach Objekt:");
                foreach (var kv in CrowdLod.TrailJumpRoots) jumps.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
                Log(jumps.ToString());
            }
            // Screenshots are only taken for "vanilla", names starting with "lod", and "hidden".
            // The capture is written at the end of the frame.
            if (cfg == "vanilla" || cfg.StartsWith("lod") || cfg == "hidden")
                ScreenCapture.CaptureScreenshot(Path.Combine(m_outDir, "crowd_" + m_runId + "_" + bots + "_" + cfg + ".png"));
            // Done keeps Update idle while the next step is scheduled by a coroutine.
            m_st = St.Done;

            // Only a setting whose name equals -crowd_video gets a video; the next step then runs
            // after the video.
            if (Arg("-crowd_video", "") == cfg)
            {
                StartCoroutine(Video(bots, cfg));
                return;
            }
            StartCoroutine(NextAfterFrame());
        }

        // Frames for a video of the setting named by -crowd_video, during the march if one runs
        private IEnumerator Video(int bots, string name)
        {
            // Number of frames for the stepped modes; the smooth mode is limited by duration
            // instead.
            int n = int.Parse(Arg("-crowd_video_frames", "60"));
            string dir = Path.Combine(m_outDir, "video_" + m_runId + "_" + bots + "_" + name);
            Directory.CreateDirectory(dir);
            // Smooth capture needs both march and -crowd_video_smooth 1. March alone takes JPEGs
            // about every 0.1 s plus encode time. Without march, PNGs are taken 1/15 s apart.
            if (March && Arg("-crowd_video_smooth", "0") == "1")
            {
                // Smooth variant: frames are read back from the GPU and encoded on worker threads,
                // so the game itself does not stall.
                StartMarch();
                // The delay lets the march get under way before frames are recorded.
                yield return new WaitForSecondsRealtime(F(Arg("-crowd_video_delay", "3")));
                yield return SmoothCapture(dir, F(Arg("-crowd_video_secs", "40")), 30);
            }
            else if (March)
            {
                StartMarch();
                yield return new WaitForSecondsRealtime(float.Parse(Arg("-crowd_video_delay", "12"), CultureInfo.InvariantCulture));
                for (int i = 0; i < n; i++)
                {
                    yield return new WaitForEndOfFrame();
                    var tex = ScreenCapture.CaptureScreenshotAsTexture();
                    // Encoding runs on the main thread; only the file write goes to the thread
                    // pool.
                    byte[] jpg = tex.EncodeToJPG(85);
                    UnityEngine.Object.Destroy(tex);
                    var fn = Path.Combine(dir, "f" + i.ToString("0000") + ".jpg");
                    ThreadPool.QueueUserWorkItem(_ => File.WriteAllBytes(fn, jpg));
                    yield return new WaitForSecondsRealtime(0.10f);
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    // Each CaptureScreenshot writes its PNG at the end of its frame.
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, "f" + i.ToString("000") + ".png"));
                    yield return new WaitForSecondsRealtime(1f / 15f);
                }
            }
            Log("Video-Bilder: " + dir);
            // After the video, the run continues with the next setting or crowd size.
            yield return NextAfterFrame();
        }

        private IEnumerator NextAfterFrame()
        {
            // Two frames pass before the next setting changes the scene, so the screenshot queued
            // in EndMeasure is taken with the measured setting still in place.
            yield return null;
            yield return null;
            float now = Time.realtimeSinceStartup;
            // Advances the setting. Past the last setting, it wraps to the first and moves to the
            // next crowd size.
            m_cfgIdx++;
            if (m_cfgIdx < m_cfgs.Length) { BeginCfg(now); yield break; }
            m_cfgIdx = 0;
            m_countIdx++;
            // Optimisations are switched off before the new crowd is requested. The first setting
            // is applied again by BeginCfg after BotSettle.
            CrowdLod.I.Apply(LodSettings.Off());
            if (m_countIdx < m_counts.Length) { AskBots(now); yield break; }

            Log("Messlauf fertig");
            m_st = St.Done;
            // After the last size, the bots return to a ring of -crowd_endbots (default 300), and
            // a marker file shows that the run finished.
            Control("formation ring");
            Control("bots " + Arg("-crowd_endbots", "300"));
            File.WriteAllText(Path.Combine(m_outDir, "crowd_" + m_runId + "_done.txt"), "fertig");
            // With -crowd_quit not "0", the game quits 3 s later, leaving time for the last
            // writes.
            if (m_quit) StartCoroutine(QuitSoon());
        }

        private IEnumerator QuitSoon()
        {
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        // Puts the client window to the back and hands focus to the window handle given by -crowd_focus.
        private void GiveFocusBack()
        {
            // The flag is set first, so each arming runs this at most once, even on failure.
            m_focusDone = true;
            try
            {
                string keep = Arg("-crowd_focus", "");
                var me = GetActiveWindow();
                // GetActiveWindow returns zero when this thread has no active window, and then the
                // reorder is skipped.
                if (me != IntPtr.Zero) SetWindowPos(me, new IntPtr(1), 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001);
                // -crowd_focus holds a raw window handle number. Text that does not parse as a
                // non-zero integer leaves focus unchanged.
                if (long.TryParse(keep, out long h) && h != 0) SetForegroundWindow(new IntPtr(h));
                Log("Fenster nach hinten, Fokus zurueck an " + keep);
            }
            catch (Exception e) { Log("Fokus: " + e.Message); }
        }
    }
}
