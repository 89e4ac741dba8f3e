/*
 * Receives compact crowd packets from the server, decodes fixed-size per-slot records into
 * position, heading, animation values and health, and writes them into the local ZDO data so
 * remote figures are shown without full synchronisation. Tick drives everything each frame: on a
 * new server connection it registers the handlers and says hello; on the current one it fires
 * delayed triggers, checks for own teleports and, once the server accepts it, uploads the own
 * movement at most every 0.05 s and only when it changed enough. Each remote object keeps a CState
 * that OnCrowd updates and that Predict reads later, placing it with a distance-dependent delay
 * along a chord and then by extrapolation. Figures standing on a carrier are kept relative to it
 * through SetRel and RefreshRel. Reset clears all shared tables whenever the connection changes or
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    // Client-Seite: nimmt die kompakten Paekete vom Server an und schreibt sie in die eigene ZDO-Verwaltung.
    public static class CrowdNetClient
    {
        /// <summary>
        /// Set once the handlers are registered on the current server connection and cleared by
        /// Reset; the upload and FilterSync both require it.
        /// </summary>
        public static bool Active;

        /// <summary>Die aktuelle Spielverbindung (null wenn nicht verbunden). Fuer andere Module.</summary>
        public static ZRpc Rpc => s_rpc;
        /// <summary>
        /// Doubles as the connection marker: Tick compares it with the server peer's RPC each frame
        /// and registers everything anew when they differ.
        /// </summary>
        private static ZRpc s_rpc;
        /// <summary>
        /// Records name objects by small slot numbers instead of full ids; entries change only
        /// through the slot table at the head of each packet, and a record whose slot is unknown
        /// here is skipped.
        /// </summary>
        private static readonly Dictionary<int, ZDOID> s_ids = new();         // Slot -> echte ZDO-Id (Server -> Client)
        /// <summary>
        /// Index 0 keeps an empty entry that never fires, because OnCrowd only triggers numbers
        /// above zero; Reset restores this single entry.
        /// </summary>
        private static readonly List<string> s_trig = [""];                   // Codewort-Nummer -> Name

        /// <summary>
        /// Startup options read once; the delay values are parsed with the invariant culture so a
        /// decimal point works under any system locale.
        /// </summary>
        public static bool Interp = CrowdBench.Arg("-crowd_interp", "1") != "0"; // zwischen den Paketen gleitend, mit Verzoegerung
        public static float DelayBase = float.Parse(CrowdBench.Arg("-crowd_delay_base", "0.07"), CultureInfo.InvariantCulture);
        public static float DelayScale = float.Parse(CrowdBench.Arg("-crowd_delay_scale", "1"), CultureInfo.InvariantCulture);
        /// <summary>
        /// Estimated server packet interval in seconds, nudged by measured gaps in OnCrowd and kept
        /// between 0.1 and 0.2; TargetDelay scales with it.
        /// </summary>
        public static float TickEst = 0.133f;
        /// <summary>
        /// Starts at -1 so the first packet does not feed the gap estimate.
        /// </summary>
        private static float s_lastPkt = -1;
        /// <summary>
        /// A trigger held back so its animation starts when the delayed display reaches the point
        /// at which the server sent it.
        /// </summary>
        private struct PendTrig { public float At; public ZDOID Id; public string Name; }
        private static readonly List<PendTrig> s_pendTrig = [];
        /// <summary>
        /// Chord counters filled by CState.Arrive and cleared by NetText.
        /// </summary>
        public static int StChords, StFast, StLate;
        // Wie gut rechnet das Gleiten: wie weit liegt die Hochrechnung beim neuen Paket daneben und nach
        // welcher Zeit eine Geschwindigkeitsaenderung bekannt ist. Je Entfernung (nah, mittel, fern).
        private static readonly int[] s_stN = new int[3];
        /// <summary>
        /// Sum of extrapolation errors per distance class; divided by s_stN for the average.
        /// </summary>
        private static readonly double[] s_stE = new double[3];
        /// <summary>
        /// Histograms of how long a speed change went unnoticed, 24 bins of 0.05 s each; s_stDn
        /// counts their entries.
        /// </summary>
        private static readonly int[][] s_stD = [new int[24], new int[24], new int[24]]; // 0..1.2 s in 0.05er
        private static readonly int[] s_stDn = new int[3];

        // Pakete, deren Pose nicht angewandt wurde, weil das Objekt ruht.
        public static long SkippedApply;

        // Fehler der Vorhersage beim Eintreffen eines Pakets, nah (unter 50 m) und fern, dazu der Hoehenfehler.
        private static double s_cN, s_cSum, s_cFarN, s_cFarSum, s_yMax;
        private static int s_cBig, s_cFarBig;
        private static float s_cMax;

        /// <summary>Anzeige-Zustand je ZDOID.</summary>
        public static readonly Dictionary<ZDOID, CState> States = new();
        /// <summary>
        /// Running totals over all packets, never reset here.
        /// </summary>
        public static long Records;
        public static long Packets;
        public static long Bytes;

        // Rotation direkt in die ZDO schreiben, Animationswerte ueber ihre Hashes.
        private static readonly AccessTools.FieldRef<ZDO, Vector3> s_rot = AccessTools.FieldRefAccess<ZDO, Vector3>("m_rotation");
        /// <summary>
        /// Keys are the animator hash plus a fixed constant; SendUp reads and ApplyFull writes the
        /// same keys, so both sides agree only while they share this offset.
        /// </summary>
        private static readonly int s_fwd = 438569 + Animator.StringToHash("forward_speed");
        private static readonly int s_side = 438569 + Animator.StringToHash("sideway_speed");
        private static readonly int s_onGround = 438569 + Animator.StringToHash("onGround");
        private static readonly int s_blocking = 438569 + Animator.StringToHash("blocking");
        private static readonly int s_crouch = 438569 + Animator.StringToHash("crouching");
        private static readonly int s_inWater = 438569 + Animator.StringToHash("inWater");
        /// <summary>
        /// Read in OnCrowd; an int value of 1 counts as mounted.
        /// </summary>
        private static readonly int s_attachLox = 438569 + Animator.StringToHash("attach_lox");
        private static readonly int s_encumbered = 438569 + Animator.StringToHash("encumbered");

        /// <summary>Kompakte Bewegung an den Server; an, sobald der Server sie annimmt.</summary>
        public static bool UpOk;
        /// <summary>
        /// UpSent counts uploads, FullHeld full syncs of the own ZDO held back, UpSkipped upload
        /// checks that found nothing worth sending.
        /// </summary>
        public static long UpSent, FullHeld, UpSkipped;
        /// <summary>
        /// Values of the last upload; SendUp compares the current state against them. s_upTime at
        /// -99 and s_upFlags at -1 make the very first check always send.
        /// </summary>
        private static Vector3 s_upPos, s_upVel;
        private static float s_upTime = -99, s_upYaw, s_upFwd, s_upSide, s_upHp;
        private static int s_upFlags = -1;
        private static float s_nextUp;
        private static float s_nextFull;
        private static int s_lastEquip;
        private static bool s_lastDead;
        /// <summary>
        /// Reused for every upload and cleared before writing.
        /// </summary>
        private static readonly ZPackage s_up = new();

        // Mitfahren auf anderen Objekten: Stellung relativ zu diesen uebertragen.
        public static bool RelOn = CrowdBench.Arg("-crowd_rel", "1") != "0";
        private static ZDOID s_upPar = ZDOID.None;                 // was der eigene Spieler absetzt
        private static ZDOID s_stickPar = ZDOID.None;              // selbst gemerkt, bis das Feld wieder steht
        private static Vector3 s_upRel;
        private static float s_upRelYaw, s_stickUntil;
        /// <summary>
        /// Each pair keeps the CState instance from the time it was added, so RefreshRel can tell
        /// when States later holds another instance for that id.
        /// </summary>
        private static readonly List<KeyValuePair<ZDOID, CState>> s_rel = []; // was auf etwas steht (vollstaendig)
        /// <summary>
        /// Carrier poses gathered during one RefreshRel pass, so several riders on the same carrier
        /// look it up only once.
        /// </summary>
        private static readonly Dictionary<ZDOID, Base> s_bases = new();
        /// <summary>
        /// Holds the frame of the last RefreshRel pass; -1 forces the next call to run even within
        /// the same frame.
        /// </summary>
        private static int s_relFrame = -1;
        public static long RelEntries;
        public static int RelCount => s_rel.Count;

        private static int s_fpsFrame;           // an welchem Bild der Startzeitpunkt lag
        private static float s_fpsReal;          // Startzeitpunkt der Messung
        private static byte s_fpsVal;

        // Verzoegerung nach Entfernung: Grundwert plus ein bis acht Takte.
        public static float TargetDelay(float d)
        {
            // Multiplier in server ticks: 1 up to 20 m, rising to 2 at 30 m, flat to 60 m, rising
            // to 4 at 80 m, flat to 130 m, rising to 8 at 160 m and flat beyond. Example: d = 25
            // gives k = 1.5, so with defaults (0.07 + 0.133 × 1.5) × 1 ≈ 0.27 s.
            float k = d < 20 ? 1f : d < 30 ? 1 + (d - 20) / 10 : d < 60 ? 2f : d < 80 ? 2 + (d - 60) / 10 : d < 130 ? 4f : d < 160 ? 4 + (d - 130) / 7.5f : 8f;
            return (DelayBase + TickEst * k) * DelayScale;
        }

        /// <summary>
        /// Compacts the list in place: due entries fire, later ones move forward in order, and the
        /// tail is cut once at the end instead of removing inside the loop.
        /// </summary>
        private static void FirePending(float now)
        {
            if (s_pendTrig.Count == 0) return;
            int keep = 0;
            for (int i = 0; i < s_pendTrig.Count; i++)
            {
                PendTrig p = s_pendTrig[i];
                if (p.At <= now)
                {
                    // A failing handler is swallowed so one bad trigger neither stops the others
                    // nor breaks the frame.
                    try { CrowdLod.I?.OnTrigger(p.Id, p.Name); }
                    catch { }
                }
                else s_pendTrig[keep++] = p;
            }
            s_pendTrig.RemoveRange(keep, s_pendTrig.Count - keep);
        }

        /// <summary>
        /// err is the distance between the old extrapolation and the new position, dv the change in
        /// reported horizontal speed.
        /// </summary>
        private static void NetStat(float err, float dv, float dist)
        {
            int k = dist < 30 ? 0 : dist < 80 ? 1 : 2;
            s_stN[k]++;
            s_stE[k] += err;
            if (dv > 2f)
            {
                int bin = Mathf.Clamp((int)(err / dv / 0.05f), 0, 23);
                s_stD[k][bin]++;
                s_stDn[k]++;
            }
        }

        /// <summary>
        /// Walks the histogram until the running sum reaches the ceiling of n·q and returns that
        /// bin's upper edge in seconds. Example: n = 10, q = 0.9 needs 9 entries; reached in bin 3
        /// this gives 0.20. If the bins hold fewer than needed, &gt;1.2 is returned.
        /// </summary>
        private static string Pct(int[] h, int n, float q)
        {
            if (n == 0) return "-";
            int need = Mathf.CeilToInt(n * q);
            int sum = 0;
            for (int i = 0; i < h.Length; i++)
            {
                sum += h[i];
                if (sum >= need) return ((i + 1) * 0.05f).ToString("0.00", CultureInfo.InvariantCulture);
            }
            return ">1.2";
        }

        /// <summary>
        /// Builds one summary per distance class and clears every counter it reports, so each call
        /// covers only the time since the previous call.
        /// </summary>
        public static string NetText()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] names = { "nah", "mittel", "fern" };
            StringBuilder sb = new StringBuilder("Netz (Takt " + TickEst.ToString("0.000", inv) + "):");
            for (int k = 0; k < 3; k++)
            {
                sb.Append(' ').Append(names[k]).Append(" n=").Append(s_stN[k])
                  .Append(" daneben Ø ").Append(s_stN[k] > 0 ? (s_stE[k] / s_stN[k]).ToString("0.00", inv) : "-")
                  .Append(" m, Aenderung bekannt nach 50%/90% ").Append(Pct(s_stD[k], s_stDn[k], 0.5f)).Append('/')
                  .Append(Pct(s_stD[k], s_stDn[k], 0.9f)).Append(" s (").Append(s_stDn[k]).Append(");");
                s_stN[k] = 0;
                s_stE[k] = 0;
                s_stDn[k] = 0;
                Array.Clear(s_stD[k], 0, 24);
            }
            sb.Append(" Strecken ").Append(StChords).Append(", davon schneller ").Append(StFast).Append(", verspaetet ").Append(StLate);
            StLate = StFast = StChords = 0;
            return sb.ToString();
        }

        /// <summary>
        /// The near cutoff is 50 m here, unlike the 30/80 m classes of NetStat, and the maxima span
        /// both classes.
        /// </summary>
        private static void CorrStat(float err, float errY, float dist)
        {
            if (dist < 50)
            {
                s_cN++;
                s_cSum += err;
                if (err > 2f) s_cBig++;
            }
            else
            {
                s_cFarN++;
                s_cFarSum += err;
                if (err > 4f) s_cFarBig++;
            }
            if (err > s_cMax) s_cMax = err;
            if (errY > s_yMax) s_yMax = errY;
        }

        /// <summary>
        /// Reports and then resets all correction statistics, so each line covers only the time
        /// since the last call.
        /// </summary>
        public static string CorrText()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string text = "Vorhersage daneben: nah Ø " + (s_cN > 0 ? (s_cSum / s_cN).ToString("0.00", inv) : "-") +
                " m (" + s_cBig + "/" + s_cN + " > 2 m), fern Ø " + (s_cFarN > 0 ? (s_cFarSum / s_cFarN).ToString("0.00", inv) : "-") +
                " m (" + s_cFarBig + "/" + s_cFarN + " > 4 m), max " + s_cMax.ToString("0.0", inv) +
                " m, Hoehe max " + s_yMax.ToString("0.0", inv) + " m";
            s_yMax = s_cFarSum = s_cFarN = s_cSum = s_cN = 0;
            s_cBig = s_cFarBig = 0;
            s_cMax = 0f;
            return text;
        }

        /// <summary>Stellung der Traeger einmal je Bild holen und die Mitfahrenden daran ausrichten.</summary>
        public static void RefreshRel()
        {
            // At most one pass per frame; several callers in the same frame share it, unless
            // SetRel has cleared the guard.
            if (s_rel.Count == 0 || s_relFrame == Time.frameCount) return;
            s_relFrame = Time.frameCount;
            s_bases.Clear();
            ZNetScene scene = ZNetScene.instance;
            ZDOMan man = ZDOMan.instance;
            // Runs backwards so RemoveAt does not skip the following entry.
            for (int i = s_rel.Count - 1; i >= 0; i--)
            {
                ZDOID id = s_rel[i].Key;
                CState st = s_rel[i].Value;
                // Dropped when the carrier was cleared, the object is gone, or the id is missing
                // from States or maps to another instance; clearing Parent lets a later SetRel add
                // it afresh.
                if (st.Parent.IsNone() || st.Gone || !States.TryGetValue(id, out CState cur) || cur != st)
                {
                    st.RelOk = false;
                    st.Parent = ZDOID.None;
                    s_rel.RemoveAt(i);
                    continue;
                }
                // The carrier pose comes from the live scene object if there is one, else from its
                // ZDO; if neither exists the entry stays not Ok and its riders fall back to normal
                // prediction for this frame.
                if (!s_bases.TryGetValue(st.Parent, out Base b))
                {
                    b = default;
                    GameObject go = scene != null ? scene.FindInstance(st.Parent) : null;
                    if (go != null)
                    {
                        b.Ok = true;
                        b.Pos = go.transform.position;
                        b.Rot = go.transform.rotation;
                    }
                    else
                    {
                        ZDO pz = man != null ? man.GetZDO(st.Parent) : null;
                        if (pz != null)
                        {
                            b.Ok = true;
                            b.Pos = pz.GetPosition();
                            b.Rot = pz.GetRotation();
                        }
                    }
                    s_bases[st.Parent] = b;
                }
                st.RelOk = b.Ok;
                if (!b.Ok) continue;
                st.RelBasePos = b.Pos;
                st.RelBaseRot = b.Rot;
                st.RelBaseYaw = b.Rot.eulerAngles.y;
                // RelShow trails RelPos smoothly; a gap above 3 m (9 squared) or a new attachment
                // snaps it. The factor 1 − e^(−12·dt) is frame-rate independent: at 60 fps about
                // 0.18 of the remaining gap per frame.
                if (!st.RelShowSet || (st.RelShow - st.RelPos).sqrMagnitude > 9f)
                {
                    st.RelShow = st.RelPos;
                    st.RelShowSet = true;
                }
                else st.RelShow = Vector3.Lerp(st.RelShow, st.RelPos, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 12f));
                ZDO z = man != null ? man.GetZDO(id) : null;
                // Only for ZDOs this client does not own: the carrier link and relative pose are
                // written into the extra data every frame, with velocity zeroed.
                if (z != null && !z.IsOwner())
                {
                    ZDOExtraData.SetConnection(id, ZDOExtraData.ConnectionType.SyncTransform, st.Parent);
                    ZDOExtraData.Set(id, ZDOVars.s_relPosHash, st.RelPos);
                    ZDOExtraData.Set(id, ZDOVars.s_relRotHash, Quaternion.Euler(0f, st.RelYaw, 0f));
                    ZDOExtraData.Set(id, ZDOVars.s_velHash, Vector3.zero);
                }
            }
        }

        /// <summary>
        /// Applies one relative entry from a packet. A carrier of None detaches: RelOk is cleared
        /// and, if there was a carrier, the sync link of a foreign ZDO is removed; the s_rel entry
        /// itself is left for RefreshRel to drop.
        /// </summary>
        private static void SetRel(ZDOID id, CState st, ZDOID par, Vector3 rel, float yaw)
        {
            bool had = !st.Parent.IsNone();
            st.Parent = par;
            st.RelPos = rel;
            st.RelYaw = yaw;
            RelEntries++;
            if (par.IsNone())
            {
                st.RelOk = false;
                if (had)
                {
                    ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                    if (z != null && !z.IsOwner()) ZDOExtraData.SetConnection(id, ZDOExtraData.ConnectionType.SyncTransform, ZDOID.None);
                }
                return;
            }
            // A new attachment joins the list and makes the next smoothing step snap instead of
            // blend.
            if (!had)
            {
                s_rel.Add(new KeyValuePair<ZDOID, CState>(id, st));
                st.RelShowSet = false;
            }
            // Clears the frame guard so the next RefreshRel recomputes even within this frame.
            s_relFrame = -1;
        }

        /// <summary>Gemessene Bildrate, geht mit jeder Bewegung an den Server.</summary>
        private static byte RealFps()
        {
            float real = Time.realtimeSinceStartup;
            int frame = Time.frameCount;
            // Counts frames over windows of at least 0.75 s of real time; the first call only sets
            // the start. Example: 45 frames in 0.75 s gives 60.
            if (s_fpsReal <= 0) { s_fpsReal = real; s_fpsFrame = frame; }
            else if (real - s_fpsReal >= 0.75f)
            {
                s_fpsVal = (byte)Mathf.Clamp(Mathf.RoundToInt((frame - s_fpsFrame) / (real - s_fpsReal)), 1, 255);
                s_fpsReal = real;
                s_fpsFrame = frame;
            }
            if (s_fpsVal == 0) // erste Sekunde noch nichts gemessen: Augenblickswert statt 0
                return (byte)Mathf.Clamp(Mathf.RoundToInt(1f / Mathf.Max(0.004f, Time.unscaledDeltaTime)), 1, 255);
            return s_fpsVal;
        }

        private static void SendUp()
        {
            Player pl = Player.m_localPlayer;
            // Needs both a local player and a connection, and only the owner of the player's ZDO
            // uploads.
            if (pl == null || s_rpc == null) return;
            ZNetView v = pl.GetComponent<ZNetView>();
            ZDO own = v != null ? v.GetZDO() : null;
            if (own == null || !own.IsOwner()) return; // nicht Besitzer: nichts zu senden

            Rigidbody rb = pl.GetComponent<Rigidbody>();
            Vector3 vel = rb != null ? rb.linearVelocity : Vector3.zero;
            // Vertical speed is dropped; the packet carries only x and z.
            vel.y = 0;
            float now = Time.time;
            Vector3 pos = pl.transform.position;
            float yaw = pl.transform.rotation.eulerAngles.y;
            float fwd = own.GetFloat(s_fwd, 0);
            float side = own.GetFloat(s_side, 0);
            // -1 when no health value is stored.
            float hp = own.GetFloat(ZDOVars.s_health, -1);
            // Bits: 1 on ground (counted as set when missing), 2 blocking, 4 crouching, 8 in
            // water, 16 encumbered; 32 is added below when relative data follows.
            int flg = 0;
            if (own.GetInt(s_onGround, 1) != 0) flg |= 1;
            if (own.GetInt(s_blocking, 0) != 0) flg |= 2;
            if (own.GetInt(s_crouch, 0) != 0) flg |= 4;
            if (own.GetInt(s_inWater, 0) != 0) flg |= 8;
            if (own.GetInt(s_encumbered, 0) != 0) flg |= 16;
            // Steht der Spieler auf etwas, die Stelle relativ dazu; kurz nach dem Verlassen selbst weiter gemerkt.
            ZDOID par = ZDOID.None;
            Vector3 rpos = Vector3.zero;
            float ryaw = 0;
            if (RelOn)
            {
                try
                {
                    ZDOID parent; string attachJoint; Vector3 relPos; Quaternion relRot;
                    // Relative data is taken only when the player reports a parent with an empty
                    // second value; each such hit renews the remembered carrier for 1.5 s.
                    if (pl.GetRelativePosition(out parent, out attachJoint, out relPos, out relRot, out _) &&
                        !parent.IsNone() && string.IsNullOrEmpty(attachJoint))
                    {
                        par = parent; rpos = relPos; ryaw = relRot.eulerAngles.y;
                        s_stickPar = parent; s_stickUntil = now + 1.5f;
                    }
                    else if (!s_stickPar.IsNone() && now < s_stickUntil && ZNetScene.instance != null)
                    {
                        // das Feld hat sich gerade verzogen: was nicht aus dem Feld kommt, wird selbst gemerkt
                        GameObject carrier = ZNetScene.instance.FindInstance(s_stickPar);
                        if (carrier != null)
                        {
                            Vector3 r = carrier.transform.InverseTransformPoint(pos);
                            // The remembered carrier is used only while the player stays within 30
                            // m of it, measured in its local space.
                            if (r.sqrMagnitude < 30 * 30)
                            {
                                par = s_stickPar; rpos = r;
                                ryaw = (Quaternion.Inverse(carrier.transform.rotation) * pl.transform.rotation).eulerAngles.y;
                            }
                        }
                    }
                }
                catch { }
            }
            if (!par.IsNone()) flg |= 32;

            // nur senden, wenn die Hochrechnung merklich daneben laege oder sich etwas geaendert hat, sonst spaetestens nach einer Sekunde
            float dt = now - s_upTime;
            Vector3 pred = s_upPos + s_upVel * dt;
            pred.y = 0;
            Vector3 posH = pos;
            posH.y = 0;
            // Example: walking straight at a steady 4 m/s keeps the horizontal prediction within
            // 10 cm, so nothing is sent until a second has passed; stopping changes velocity by
            // more than 0.3 m/s (0.09 squared) and sends at once.
            bool need = dt >= 1f || flg != s_upFlags || Mathf.Abs(hp - s_upHp) > 0.01f ||
                        (vel - s_upVel).sqrMagnitude > 0.09f ||
                        Mathf.Abs(Mathf.DeltaAngle(yaw, s_upYaw)) > 3f ||
                        Mathf.Abs(fwd - s_upFwd) > 0.3f || Mathf.Abs(side - s_upSide) > 0.3f ||
                        (posH - pred).sqrMagnitude > 0.01f || // 10 cm daneben
                        Mathf.Abs(pos.y - s_upPos.y) > 0.35f || par != s_upPar ||
                        (!par.IsNone() && ((rpos - s_upRel).sqrMagnitude > 0.0025f || Mathf.Abs(Mathf.DeltaAngle(ryaw, s_upRelYaw)) > 5f));
            if (!need) { UpSkipped++; return; }
            // The reference values change only when sending, so small drifts accumulate until they
            // cross a threshold.
            s_upPar = par; s_upRel = rpos; s_upRelYaw = ryaw;
            s_upTime = now; s_upPos = pos; s_upVel = vel; s_upYaw = yaw; s_upFwd = fwd; s_upSide = side; s_upFlags = flg; s_upHp = hp;
            s_up.Clear();
            // The write order forms the upload format the server reads; the relative trio follows
            // only when bit 32 is set.
            s_up.Write(own.m_uid);
            s_up.Write(pos);
            s_up.Write(yaw);
            s_up.Write(fwd);
            s_up.Write(side);
            s_up.Write(flg);
            s_up.Write(vel.x);
            s_up.Write(vel.z);
            s_up.Write(hp);
            s_up.Write(RealFps());
            if (!par.IsNone())
            {
                s_up.Write(par);
                s_up.Write(rpos);
                s_up.Write(ryaw);
            }

            s_rpc.Invoke("MelteVanUp", s_up);
            UpSent++;
        }

        // Die eigene Spieler-ZDO wird nicht voll synchronisiert, solange die kompakte Bewegung laeuft:
        // voll nur alle 0,5 s oder wenn sich Ausruestung oder Tod aendern.
        public static void FilterSync(List<ZDO> toSync)
        {
            // Works on the list of ZDOs about to be fully synced and leaves it untouched unless
            // compact movement is active and accepted.
            if (!Active || !UpOk || toSync.Count == 0) return;
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            ZNetView v = pl.GetComponent<ZNetView>();
            ZDO own = v != null ? v.GetZDO() : null;
            if (own == null) return;
            int i = toSync.IndexOf(own);
            if (i < 0) return; // eigene ZDO steht nicht an
            float now = Time.time;
            int eq = CrowdLod.EquipHashOf(own);
            bool dead = own.GetBool(ZDOVars.s_dead);
            // A full sync passes at most every 0.5 s, or at once when the equipment hash or the
            // dead state changed; otherwise the own ZDO is taken out of this round's list.
            if (now >= s_nextFull || eq != s_lastEquip || dead != s_lastDead)
            {
                s_nextFull = now + 0.5f;
                s_lastEquip = eq; s_lastDead = dead;
                return;
            }
            toSync.RemoveAt(i);
            FullHeld++;
        }

        // Springt der eigene Spieler weit (Teleport), alle fernen Zustaende als weg markieren;
        // sie kehren mit dem naechsten Paket zurueck.
        private static Vector3 s_ownLast;
        private static bool s_ownHas;
        public static long OwnJumps;
        private static readonly List<ZDOID> s_goneTmp = [];

        /// <summary>
        /// A move of more than 80 m between two calls counts as a jump; states farther than 320 m
        /// horizontally or 400 m vertically from the new position are marked gone. Ids are
        /// collected first and marked after the loop.
        /// </summary>
        private static void OwnJumpCheck()
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) { s_ownHas = false; return; }
            Vector3 p = pl.transform.position;
            if (s_ownHas && (p - s_ownLast).sqrMagnitude > 80 * 80)
            {
                OwnJumps++;
                s_goneTmp.Clear();
                foreach (KeyValuePair<ZDOID, CState> kv in States)
                {
                    CState q = kv.Value;
                    if (q.Gone) continue;
                    float dx = q.Pos.x - p.x, dy = q.Pos.y - p.y, dz = q.Pos.z - p.z;
                    if (dy > 400 || dy < -400 || (dx * dx + dz * dz) > 320 * 320) s_goneTmp.Add(kv.Key);
                }
                foreach (ZDOID id in s_goneTmp) MarkGone(id);
            }
            s_ownLast = p; s_ownHas = true;
        }

        /// <summary>
        /// Sent in the hello on every new connection.
        /// </summary>
        public const int ProtoVersion = 5;

        // Pflege alle 60 s: alte geloeschte ZDOs vergessen, lange verschwundene Zustaende entfernen, Speicher protokollieren.
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, long>> f_dead = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, long>>("m_deadZDOs");
        private static readonly List<ZDOID> s_deadOld = [];
        private static readonly List<ZDOID> s_statesOld = [];
        private static float s_nextCare;
        private static float s_nextMemLog;
        public static long DeadPruned, StatesPruned;
        public static int DeadCount;
        public static long GoneSeen;

        /// <summary>
        /// Runs at most once per 60 s of real time, or 600 s after a failure.
        /// </summary>
        private static void Care(ZNet zn)
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextCare) return;
            s_nextCare = now + 60f;
            try
            {
                ZDOMan zm = ZDOMan.instance;
                if (zm != null)
                {
                    // Reads the manager's private table of deleted ids directly.
                    Dictionary<ZDOID, long> dead = f_dead(zm);
                    DeadCount = dead.Count;
                    // Trimmed only at 20000 or more remembered ids; entries older than two minutes
                    // by network time go. Ticks are 100 ns, so 12 × 10^8 ticks are 120 s.
                    if (dead.Count >= 20000)
                    {
                        long cut = zn.GetTime().Ticks - 12L * 100000000L; // 2 min
                        s_deadOld.Clear();
                        foreach (KeyValuePair<ZDOID, long> kv in dead)
                            if (kv.Value < cut) s_deadOld.Add(kv.Key);
                        foreach (ZDOID id in s_deadOld) dead.Remove(id);
                        DeadPruned += s_deadOld.Count;
                        DeadCount = dead.Count;
                        s_deadOld.Clear();
                    }
                }
                float t = Time.time;
                s_statesOld.Clear();
                foreach (KeyValuePair<ZDOID, CState> kv in States)
                    if (kv.Value.Gone && t - kv.Value.GoneAt > 300) s_statesOld.Add(kv.Key);
                foreach (ZDOID id in s_statesOld) States.Remove(id);
                StatesPruned += s_statesOld.Count;
                s_statesOld.Clear();
                if (now >= s_nextMemLog)
                {
                    // Voll-GC nur auf Wunsch (-crowd_memgc)
                    s_nextMemLog = now + (CrowdBench.Arg("-crowd_memgc", "0") != "0" ? 60f : 120f);
                    long managed = GC.GetTotalMemory(false) >> 20;
                    string live = "";
                    if (CrowdBench.Arg("-crowd_memgc", "0") != "0")
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        long survive = GC.GetTotalMemory(true) >> 20;
                        live = ", davon lebend " + survive + " MB (GC " + sw.ElapsedMilliseconds + " ms)";
                    }
                    long unity = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() >> 20;
                    long res = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() >> 20;
                    long ws = 0;
                    try { ws = Process.GetCurrentProcess().WorkingSet64 >> 20; } catch { }
                    CrowdPlugin.Log.LogInfo("CrowdNet: Speicher: Prozess " + ws + " MB, Unity " + unity + " (reserviert " + res +
                        ") MB, Skripte " + managed + " MB" + live +
                        ", Objekte " + (ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : 0) +
                        ", geloeschte gemerkt " + DeadCount + " (aufgeraeumt " + DeadPruned + "), Spieler bekannt " + States.Count +
                        " (vergessen " + StatesPruned + ")");
                }
            }
            catch (Exception e)
            {
                CrowdPlugin.Log.LogWarning("CrowdNet Pflege: " + e.Message);
                // After a failure the next pass waits ten minutes.
                s_nextCare = now + 600f;
            }
        }

        public static void Tick()
        {
            ZNet zn = ZNet.instance;
            // On the server or without a network, any earlier connection is reset and nothing else
            // runs.
            if (zn == null || zn.IsServer()) { if (s_rpc != null) Reset(); return; }
            Care(zn);

            ZNetPeer peer = zn.GetServerPeer();
            if (peer == null || !peer.IsReady()) return;               // noch nicht verbunden
            // Same connection as before: only the per-frame work runs.
            if (peer.m_rpc == s_rpc)
            {
                FirePending(Time.time);
                OwnJumpCheck();
                if (Active && UpOk && Time.time >= s_nextUp)
                {
                    s_nextUp = Time.time + 0.05f;
                    try { SendUp(); }
                    catch (Exception e) { CrowdPlugin.Log.LogWarning("CrowdUp: " + e.Message); UpOk = false; }
                }
                return;
            }

            // A new or changed connection: old state is dropped, handlers are registered, then the
            // hello carries the protocol version.
            Reset();
            s_rpc = peer.m_rpc;
            s_rpc.Register<ZPackage>("MelteVan", OnCrowd);
            ServerCfg.Reset();
            s_rpc.Register<ZPackage>("MelteVanCfg", ServerCfg.OnCfg);
            EventNet.OnConnect(s_rpc);
            s_rpc.Invoke("MelteVanHello", ProtoVersion);
            Active = true;
            CrowdPlugin.Log.LogInfo("CrowdNet: beim Server angemeldet");
        }

        private static void Reset()
        {
            // EventNet hears of the disconnect only if a connection existed.
            if (s_rpc != null) EventNet.OnDisconnect();
            s_rpc = null; Active = false; UpOk = false;
            s_ids.Clear(); s_pendTrig.Clear(); States.Clear();
            s_rel.Clear(); s_upPar = ZDOID.None; s_stickPar = ZDOID.None;
            s_trig.Clear(); s_trig.Add("");
        }

        /// <summary>
        /// Reads three little-endian bytes and sign-extends bit 23. Example: 10 27 00 gives 10000,
        /// i.e. 100 m after division by 100; FF FF FF gives -1.
        /// </summary>
        private static int I24(byte[] b, int o)
        {
            int x = b[o] | (b[o + 1] << 8) | (b[o + 2] << 16);
            if ((x & 0x800000) != 0) x |= unchecked((int)0xff000000);
            return x;
        }

        /// <summary>Volle Pose aus dem Zustand in die ZDO schreiben.</summary>
        public static void ApplyFull(ZDO zdo, ZDOID id, CState st)
        {
            // Rotation is written straight into the ZDO field, as yaw only.
            s_rot(zdo) = new Vector3(0, st.Yaw, 0);
            ZDOExtraData.Set(id, s_fwd, st.Fwd);
            ZDOExtraData.Set(id, s_side, st.Side);
            int f = st.Flags;
            ZDOExtraData.Set(id, s_onGround, (f & 1) != 0 ? 1 : 0);
            ZDOExtraData.Set(id, s_blocking, (f & 2) != 0 ? 1 : 0);
            ZDOExtraData.Set(id, s_crouch, (f & 4) != 0 ? 1 : 0);
            ZDOExtraData.Set(id, s_inWater, (f & 8) != 0 ? 1 : 0);
            ZDOExtraData.Set(id, s_encumbered, (f & 16) != 0 ? 1 : 0);
            ZDOExtraData.Set(id, ZDOVars.s_velHash, Vector3.zero);
            // Health travels as a 0..1 fraction and is scaled by the ZDO's max health, 25 when
            // none is stored.
            float max = zdo.GetFloat(ZDOVars.s_maxHealth, 25f);
            ZDOExtraData.Set(id, ZDOVars.s_health, st.Hp * max);
        }

        /// <summary>Das Objekt ist fuer die eigene Sicht weg.</summary>
        private static void MarkGone(ZDOID id)
        {
            // Counted even when the id has no state.
            GoneSeen++;
            if (!States.TryGetValue(id, out CState st)) return;
            st.Gone = true;
            st.GoneAt = Time.time;
            st.Time = -1000f; // kehrt ab einem frischen Paket normal als neuer Stand zurueck
            st.PoseDue = false;
            try // fremde ZDO aus ihrem Sektor nehmen
            {
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                // Only foreign ZDOs are taken out of their sector; errors are ignored.
                if (z != null && !z.IsOwner()) z.InvalidateSector();
            }
            catch { }
        }

        private static void OnCrowd(ZRpc rpc, ZPackage pkg)
        {
            Prof.B(Prof.Net);
            try
            {
                Packets++;
                Bytes += pkg.Size();
                int ver = pkg.ReadInt();
                // Version 3 or newer means the server accepts uploads, which switches them on.
                if (ver >= 3 && !UpOk)
                {
                    UpOk = true;
                    CrowdPlugin.Log.LogInfo("CrowdNet: Server nimmt kompakte Bewegung an (v" + ver + ")");
                }
                // From version 2 on, records carry two extra velocity bytes.
                int recLen = ver >= 2 ? 19 : 17;

                // Slot-Tabelle: neue Zuordnungen, None = Slot frei
                int nIds = pkg.ReadInt();
                // A None id frees the slot and marks its old object gone.
                for (int k = 0; k < nIds; k++)
                {
                    int slot = pkg.ReadInt();
                    ZDOID zid = pkg.ReadZDOID();
                    if (!zid.IsNone()) s_ids[slot] = zid;
                    else if (s_ids.TryGetValue(slot, out ZDOID old))
                    {
                        MarkGone(old);
                        s_ids.Remove(slot);
                    }
                }
                // Codewoerter fuer Ausloeser
                int nTrig = pkg.ReadInt();
                for (int k = 0; k < nTrig; k++)
                {
                    int num = pkg.ReadInt();
                    string name = pkg.ReadString();
                    while (s_trig.Count <= num) s_trig.Add("");
                    s_trig[num] = name;
                }
                byte[] data = pkg.ReadByteArray();
                float now = Time.time;
                if (s_lastPkt > 0)
                {
                    float gap = now - s_lastPkt;
                    // Gaps between 0.05 and 0.3 s move the estimate 3% toward the gap. Example:
                    // TickEst 0.133 and a gap of 0.2 give 0.135.
                    if (gap > 0.05f && gap < 0.3f) TickEst = Mathf.Clamp(Mathf.Lerp(TickEst, gap, 0.03f), 0.1f, 0.2f);
                }
                // Packets arriving within 0.05 s of the last do not restart the gap, so a burst
                // counts once.
                if (now - s_lastPkt > 0.05f) s_lastPkt = now;
                CrowdGround.Refresh(now);
                // Without a local player a point far below is used, which puts every figure into
                // the far classes.
                Vector3 me = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : new Vector3(0, -9999f, 0);
                ZDOMan man = ZDOMan.instance;
                if (man == null) { Prof.E(Prof.Net); return; }
                CrowdLod lod = CrowdLod.I;
                // Trailing bytes shorter than a whole record are ignored.
                for (int o = 0; o + recLen <= data.Length; o += recLen)
                {
                    // Layout: 0-1 slot, 2-4 x and 5-7 z as signed 24-bit centimetres, 8-9 y as
                    // signed 16-bit fiftieths of a metre, 10 yaw in 256 steps, 11-12 forward and
                    // sideways speed in tenths, 13 flags, 14 health 0..255, 15 trigger number, 16
                    // trigger sequence, 17-18 velocity x and z in tenths.
                    int slot = data[o] | (data[o + 1] << 8);
                    if (!s_ids.TryGetValue(slot, out ZDOID id)) continue;
                    Records++;
                    Vector3 pos = new Vector3(I24(data, o + 2) / 100f, (short)(data[o + 8] | (data[o + 9] << 8)) / 50f, I24(data, o + 5) / 100f);
                    float yaw = data[o + 10] / 256f * 360f;
                    float fwd = (sbyte)data[o + 11] / 10f;
                    float side = (sbyte)data[o + 12] / 10f;
                    int flags = data[o + 13];
                    if ((flags & 64) != 0) pos.y += 5000f;
                    float hp = data[o + 14] / 255f;
                    int trig = data[o + 15];
                    byte trigSeq = data[o + 16];
                    float ground = float.NaN;
                    // With a known ground height and the on-ground bit set, the height error is
                    // logged and, if enabled, a position more than 15 cm below ground is lifted
                    // onto it.
                    if (CrowdGround.Height(pos.x, pos.z, out float gh))
                    {
                        if ((flags & 1) != 0) CrowdGround.Err(pos.y - gh);
                        if (CrowdGround.Enabled && (flags & 1) != 0 && pos.y < gh - 0.15f)
                        {
                            pos.y = gh;
                            CrowdGround.Clamped++;
                        }
                        ground = gh;
                    }
                    bool known = States.TryGetValue(id, out CState st);
                    if (!known)
                    {
                        st = new CState { Pos = pos, Time = now };
                        States[id] = st;
                    }
                    // Fresh means an update within the last 9 s; gone states carry Time -1000, so
                    // they are never fresh and cut in.
                    bool fresh = known && now - st.Time < 9f;
                    // The point shown right now becomes the start of the new chord.
                    Vector3 shown = fresh ? st.Predict(now) : pos;
                    Vector3 oldVel = st.Vel;
                    float dist = Mathf.Sqrt((pos - me).sqrMagnitude);
                    float ex = 0, ez = 0;
                    if (fresh)
                    {
                        // Elapsed time is capped at 5 s; ex and ez are the old extrapolation's
                        // horizontal error.
                        float el = Mathf.Min(now - st.Time, 5f);
                        ex = st.Pos.x + st.Vel.x * el - pos.x;
                        ez = st.Pos.z + st.Vel.z * el - pos.z;
                        if (dist < 200) CorrStat(Mathf.Sqrt(ex * ex + ez * ez), Mathf.Abs(shown.y - pos.y), dist);
                    }
                    st.G0 = ground;
                    st.ResetGround();
                    ZDO zdo = man.GetZDO(id);
                    // The mount flag is re-read only when the ZDO's data revision changed;
                    // MountRev starts at the largest uint so the first look reads it.
                    if (zdo != null && zdo.DataRevision != st.MountRev)
                    {
                        st.MountRev = zdo.DataRevision;
                        st.MountZdo = zdo.GetInt(s_attachLox, 0) == 1;
                    }
                    // Without a ZDO, riding is assumed when the figure sits 3.44 m ± 0.6 m above
                    // the ground.
                    st.Mounted = zdo != null ? st.MountZdo : !float.IsNaN(ground) && Mathf.Abs(pos.y - ground - 3.44f) < 0.6f;
                    if (st.Mounted && ImpostorSystem.I != null && ImpostorSystem.I.RideClip < 0) ImpostorSystem.I.EnsureRideClip();
                    if (recLen >= 19)
                        st.Vel = new Vector3((sbyte)data[o + 17] / 10f, 0, (sbyte)data[o + 18] / 10f);
                    else
                    {
                        // ohne mitgesandte Geschwindigkeit aus dem Weg seit dem letzten Paket schaetzen
                        float dt = now - st.Time;
                        // Example: 0.5 m moved in 0.133 s estimates 3.76 m/s; estimates above 20
                        // m/s (400 squared) count as zero, and the result is blended 60% toward
                        // the estimate.
                        if (dt > 0.03f && dt < 1.5f)
                        {
                            Vector3 est = (pos - st.Pos) / dt;
                            est.y = 0;
                            if (est.sqrMagnitude > 400f) est = Vector3.zero;
                            st.Vel = Vector3.Lerp(st.Vel, est, 0.6f);
                        }
                        else if (dt >= 1.5f) st.Vel = Vector3.zero;
                    }
                    st.Pos = pos;
                    st.Time = now;
                    st.Gone = false;
                    st.Yaw = yaw;
                    st.Fwd = fwd;
                    st.Side = side;
                    st.Flags = flags;
                    st.Hp = hp;
                    bool holdPose = false;
                    if (Interp)
                    {
                        if (fresh && dist < 200)
                        {
                            float dvx = st.Vel.x - oldVel.x, dvz = st.Vel.z - oldVel.z;
                            NetStat(Mathf.Sqrt(ex * ex + ez * ez), Mathf.Sqrt(dvx * dvx + dvz * dvz), dist);
                        }
                        st.Arrive(now, shown, fresh, oldVel, dist);
                        // The pose is held when speed dropped clearly (squared speed by more than
                        // 1) and the chord takes time, so a stopping figure keeps moving its legs
                        // until the display arrives.
                        holdPose = fresh && st.Vel.sqrMagnitude + 1f < oldVel.sqrMagnitude && st.TA > st.B;
                    }
                    ZDO target = man.GetZDO(id);
                    if (target != null && !target.IsOwner())
                    {
                        // The ZDO position follows the display point; dormant objects skip pose
                        // writes.
                        target.SetPosition(Interp ? st.Predict(now) : pos);
                        if (lod != null && lod.IsDormant(id))
                        {
                            SkippedApply++;
                            st.PoseDue = false;
                        }
                        else if (holdPose)
                        {
                            st.PoseDue = true;
                            // The display reaches TA when now - Delay equals TA, hence the pose
                            // time TA + Delay.
                            st.PoseAt = st.TA + st.Delay;
                        }
                        else
                        {
                            ApplyFull(target, id, st);
                            st.PoseDue = false;
                        }
                    }
                    // Fires only when the sequence changed since an earlier record of this state
                    // and the number is known.
                    if (st.HasTrig && trigSeq != st.TrigSeq && trig > 0 && trig < s_trig.Count)
                    {
                        // Waits until the display reaches the chord end, at most 1.5 s; under 0.03
                        // s fires at once.
                        float wait = Interp ? Mathf.Min(st.TA - st.B, 1.5f) : 0f;
                        if (wait < 0.03f) CrowdLod.I?.OnTrigger(id, s_trig[trig]);
                        else s_pendTrig.Add(new PendTrig { At = now + wait, Id = id, Name = s_trig[trig] });
                    }
                    st.TrigSeq = trigSeq;
                    st.HasTrig = true;
                }
                // Mitfahrende: Slot, Traeger und Stellung relativ dazu
                if (pkg.GetPos() < pkg.Size())
                {
                    int nRel = pkg.ReadInt();
                    for (int k = 0; k < nRel; k++)
                    {
                        // Each entry is read fully even when unused, so the stream stays aligned
                        // for the next one.
                        int slot = pkg.ReadUShort();
                        ZDOID par = pkg.ReadZDOID();
                        float rx = pkg.ReadShort() / 100f;
                        float ry = pkg.ReadShort() / 100f;
                        float rz = pkg.ReadShort() / 100f;
                        float ryaw = pkg.ReadByte() / 256f * 360f;
                        if (RelOn && s_ids.TryGetValue(slot, out ZDOID id) && States.TryGetValue(id, out CState st))
                            SetRel(id, st, par, new Vector3(rx, ry, rz), ryaw);
                    }
                }
            }
            catch (Exception e)
            {
                // Any decode error drops the rest of the packet.
                CrowdPlugin.Log.LogWarning("CrowdNet: Paket kaputt: " + e.Message);
            }
            Prof.E(Prof.Net);
        }

        /// <summary>
        /// Per-object display state: OnCrowd writes it per packet, RefreshRel adds the carrier
        /// pose, and Predict and DrawSpeed read it every frame.
        /// </summary>
        public class CState
        {
            public Vector3 Pos;
            public Vector3 Vel;
            public float Time;
            public byte TrigSeq;
            public bool HasTrig;
            public float Yaw, Fwd, Side, Hp;
            public int Flags;
            // Bodenhoehe unter der Stelle des letzten Pakets (NaN wenn unbekannt).
            public float G0 = float.NaN;
            public bool Mounted;
            public bool Gone;
            // Zeit (Time.time), seit der der Stand weg ist; Care entfernt ihn nach 300 s.
            public float GoneAt;
            // Reiten laut ZDO, nur neu gelesen wenn sich deren Stand aendert.
            public bool MountZdo;
            public uint MountRev = 0xffffffff;
            private float m_gx = float.NaN, m_gz, m_gy;
            private bool m_gc;
            /// <summary>Boden unter dem Punkt zwischenspeichern; true wenn die Höhe bekannt ist.</summary>
            private bool Ground(Vector3 p, out float gy)
            {
                gy = m_gy;
                const float STEP = 0.15f; // so weit (m) gilt der gemerkte Boden noch
                if (!float.IsNaN(m_gx) && Mathf.Abs(p.x - m_gx) + Mathf.Abs(p.z - m_gz) <= (m_gc ? 1f : STEP)) return true;
                if (!CrowdGround.Height(p.x, p.z, out gy, out bool cl)) return false;
                m_gx = p.x; m_gz = p.z; m_gy = gy; m_gc = cl;
                return true;
            }
            /// <summary>
            /// Called on each packet so the first Predict after it reads fresh ground.
            /// </summary>
            public void ResetGround() => m_gx = float.NaN;

            // An etwas abgesetzt: die eigene Stelle ergibt sich daraus zu jedem Bild neu, das eigene Laufen.
            public ZDOID Parent = ZDOID.None;
            public Vector3 RelPos;
            public float RelYaw;
            public bool RelOk;
            public Vector3 RelBasePos;
            public Quaternion RelBaseRot = Quaternion.identity;
            public float RelBaseYaw;
            public Vector3 RelShow;
            public bool RelShowSet;
            /// <summary>Blickrichtung für die Anzeige: mit dem Absetz-Feld, sonst wie bisher.</summary>
            public float DrawYaw => RelOk ? RelBaseYaw + RelYaw : Yaw;

            /// <summary>Reine Stelle für die Anzeige (Absetz-Stand, Hochrechnung, Boden).</summary>
            public Vector3 Predict(float now)
            {
                if (Gone) return Pos;
                if (RelOk) return RelBasePos + RelBaseRot * RelShow;
                if (!CrowdNetClient.Interp) return PredictOld(now);
                float eval = now - Delay;
                Vector3 v;
                float off, gy;
                // Past the chord end: extrapolate from Pos, elapsed time clamped to -2..6.5 s.
                if (eval >= TA)
                {
                    float el = Mathf.Clamp(eval - Time, -2f, 6.5f);
                    v = Pos + Vel * el;
                    off = OffP;
                    if (float.IsNaN(off) || (Vel.x == 0 && Vel.z == 0)) return v;
                }
                else
                {
                    // On the chord: linear from A to PA. Example: B = 10, TA = 10.2, eval = 10.05
                    // gives u = 0.25; u cannot exceed 1 because eval < TA here.
                    float u = (eval - B) / (TA - B);
                    if (u < 0) u = 0;
                    v = A + (PA - A) * u;
                    if (float.IsNaN(OffA) || float.IsNaN(OffP)) return v;
                    off = OffA + (OffP - OffA) * u;
                }
                if (!Ground(v, out gy)) return v;
                // Height follows the ground under the computed point at the chosen offset.
                v.y = gy + off;
                return v;
            }
            public float ChordSpeed;

            // Pose erst anwenden, wenn die Anzeige das Ziel der Strecke erreicht (PoseAt).
            public bool PoseDue;
            public float PoseAt;
            public float Delay = 0.25f;

            /// <summary>Gezeigte Geschwindigkeit: auf der Strecke deren Tempo, sonst die gemeldete.</summary>
            public float DrawSpeed(float now)
            {
                // On the chord the shown speed is the chord's own, so animation matches the
                // travelled distance.
                if (!CrowdNetClient.Interp || now - Delay >= TA) return Mathf.Sqrt(Vel.x * Vel.x + Vel.z * Vel.z);
                return ChordSpeed;
            }

            // Gleiten: von A (Zeit B) nach PA (Zeit TA), danach Hochrechnung ab Pos.
            public Vector3 A;          // Abfahrtspunkt: das, was der Anzeige vorher zuletzt zugrunde lag
            public Vector3 PA;         // eigene Vorhersage zur Zielzeit TA
            public float B;
            public float TA = float.NegativeInfinity;
            public float OffA = float.NaN, OffP = float.NaN; // Hoehe ueber dem Boden je Endpunkt

            /// <summary>Neues Paket eingetroffen: Strecke von der gezeigten Stelle zum Ziel neu anlegen.</summary>
            public void Arrive(float now, Vector3 cur, bool fresh, Vector3 oldVel, float distToMe)
            {
                // Verzoegerung folgt der Entfernung, bei laufender Anzeige nur schrittweise
                float want = CrowdNetClient.TargetDelay(distToMe);
                Delay = fresh ? Mathf.MoveTowards(Delay, want, 0.05f) : want;
                float To = now - Delay;

                // Ground following applies only when enabled, on ground, ground known and height
                // within 1.2 m of expected (3.44 m higher when mounted).
                bool followGround = CrowdGround.Enabled && (Flags & 1) != 0 && !float.IsNaN(G0) && Mathf.Abs(Pos.y - G0 - (Mounted ? 3.44f : 0f)) <= 1.2f;
                OffP = followGround ? Pos.y - G0 : float.NaN;
                float dx = Pos.x - cur.x, dz = Pos.z - cur.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // A cut happens when not fresh or the new point lies over 30 m horizontally or 12
                // m vertically from the shown one.
                if (!fresh || dist > 30f || Mathf.Abs(Pos.y - cur.y) > 12f)
                {
                    // erstes Mal oder Sprung: Schnitt statt Gleiten
                    B = TA = To;
                    A = PA = Pos;
                    OffA = OffP;
                    ChordSpeed = 0;
                    return;
                }
                A = cur;
                B = To;
                OffA = float.NaN;
                if (followGround && CrowdGround.Height(cur.x, cur.z, out float ga))
                {
                    float ha = cur.y - ga;
                    // The start offset is kept only if within 1.5 m of the target's, else the
                    // chord height stays unadjusted.
                    if (Mathf.Abs(ha - OffP) <= 1.5f) OffA = ha; // über einer Kluft / vom Brett gestiegen: am Eigenen bleiben
                }
                float pvx = Vel.x, pvz = Vel.z;
                // Hoechsttempo auf der Strecke: ist das Ziel damit nicht in der Verzoegerung erreichbar, spaeter ankommen.
                float spd = Mathf.Sqrt(Mathf.Max(pvx * pvx + pvz * pvz, oldVel.x * oldVel.x + oldVel.z * oldVel.z));
                // Allowed chord speed: the faster of old and new speed times 1.3 plus 0.5, or
                // enough to cover dist in 1.2 s. Example: speed 4, dist 1, Delay 0.3: maxD 5.7
                // reaches 1.71 m, so the chord ends at Pos at time now.
                float maxD = Mathf.Max(spd * 1.3f + 0.5f, dist / 1.2f);
                if (dist <= maxD * Delay)
                {
                    TA = now; PA = Pos;
                }
                else
                {
                    // Solves |r + Vel·w| = maxD·w, the time w after To at which a point moving at
                    // maxD meets the target moving at Vel; sa is positive because maxD exceeds the
                    // speed, then w is clamped to Delay..3 s.
                    float rx = Pos.x - pvx * Delay - cur.x, rz = Pos.z - pvz * Delay - cur.z;
                    float sa = maxD * maxD - (pvx * pvx + pvz * pvz), pb = rx * pvx + rz * pvz;
                    float w = (pb + Mathf.Sqrt(pb * pb + sa * (rx * rx + rz * rz))) / sa;
                    w = Mathf.Clamp(w, Delay, 3f);
                    TA = To + w;
                    // The end point is the target extrapolated to TA, lifted to the ground plus
                    // OffP when ground following applies.
                    PA = Pos + Vel * (TA - now); PA.y = Pos.y;
                    if (followGround && CrowdGround.Height(PA.x, PA.z, out float gb)) PA.y = gb + OffP;
                    CrowdNetClient.StLate++;
                }
                float lx = PA.x - A.x, lz = PA.z - A.z;
                // Duration is floored at 0.02 s to avoid dividing by zero.
                ChordSpeed = Mathf.Sqrt(lx * lx + lz * lz) / Mathf.Max(0.02f, TA - B);
                CrowdNetClient.StChords++;
                // Counted as fast when chord speed exceeds 1.25 times the larger of speed and 2
                // m/s, plus 0.3.
                if (ChordSpeed > Mathf.Max(spd, 2f) * 1.25f + 0.3f) CrowdNetClient.StFast++;
            }

            /// <summary>Reine Stelle für die Anzeige, alte Hochrechnung ohne Verzoegerung.</summary>
            public Vector3 PredictOld(float now)
            {
                float el = Mathf.Min(now - Time, 5f);
                Vector3 v = Pos + Vel * el;
                if (!CrowdGround.Enabled || (Flags & 1) == 0 || float.IsNaN(G0) || el < 0.02f || (Vel.x == 0 && Vel.z == 0)) return v;
                // beim Reiten liegt der Boden 3,44 m tiefer
                if (Mathf.Abs(Pos.y - G0 - (Mounted ? 3.44f : 0f)) > 1.2f) return v; // über einer Kluft: Paket stimmt, nicht rechnen
                // der Hoehe des Bodens folgen
                if (!Ground(v, out float g)) return v;
                // Keeps the height above ground seen at the packet point. Example: y 10 over
                // ground 9.9, ground 11 at the new point gives 11.1.
                v.y = Pos.y + (g - G0);
                return v;
            }
        }
        /// <summary>
        /// One carrier pose in the per-pass cache; Ok is false when neither a scene object nor a
        /// ZDO was found.
        /// </summary>
        private struct Base { public bool Ok; public Vector3 Pos; public Quaternion Rot; }
    }
}
