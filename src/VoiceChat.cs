/*
 * Push-to-talk voice over Steam. Each frame, Tick reads the talk and announce keys, starts or
 * stops Steam recording, and drains compressed blocks into s_pend. Flush then packs those blocks
 * with flags and a 16-bit sequence number into a ZPackage and sends it as "RustyVoice" through
 * EventNet. Incoming packets reach OnPacket, which keeps one VoiceStream per sender uid, applies
 * the mute list and passes the data on. Decode turns a block into shared float samples. A test
 * mode swaps the microphone for a generated tone, and Loopback echoes your own audio to a local
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    /// <summary>
    /// Steam voice: hold a key, everybody near you hears you. Steam handles capture and the codec; we forward the
    /// compressed blocks over the event channel to others running this mod.
    /// Optional: open mic, per-player mute, group channel, and announcements to everyone.
    /// </summary>
    public class VoiceChat : MonoBehaviour
    {
        public const int Proto = 1;
        /// <summary>
        /// The output sample rate requested from DecompressVoice; it is also used to size the PCM
        /// buffers.
        /// </summary>
        public const int Rate = 24000;
        const int Len = 49152;
        const int Chunk = 2048;
        const byte CodecSteam = 1, CodecTest = 2;  // last byte after the audio: what produced it (test sends the tone)
        /// <summary>
        /// These are bit flags in the packet's first byte. Flush sets only F_Broadcast and F_End,
        /// and OnPacket reads a name string only when F_Name is set.
        /// </summary>
        const byte F_Broadcast = 1, F_Group = 2, F_Name = 4, F_End = 8;
        public static VoiceChat I;
        /// <summary>Everything on THIS machine (own block echoed to the local streams, local test tone). For testing without a second client.</summary>
        public static bool Loopback;
        /// <summary>Local test tone goes out as a public announcement (do not leave enabled).</summary>
        public static bool TestBroadcast;

        /// <summary>
        /// Counters used by StatusLine and the logs. MaxStreams is the highest number of sender
        /// streams held at once.
        /// </summary>
        public static int Sent, SentBytes, Recv, RecvBytes, Underruns, DecodeErrors, Spurts, MaxStreams;
        public static bool Talking, Broadcasting;
        /// <summary>
        /// True between a successful StartRec and the next StopRec.
        /// </summary>
        static bool s_rec;
        public static string SteamState = "";
        static float s_lastFlush = 0;
        static int s_seq;
        static bool s_pendBroadcast;
        /// <summary>
        /// Starting at -10 keeps the 0.6 s drain tail and the end flush from running at startup.
        /// </summary>
        static float s_stopAt = -10f;
        static bool s_endPending;
        static bool s_hintShown;
        static bool s_noSteamShown;
        static float s_nextStats;
        static float s_nextClean;
        /// <summary>
        /// s_pend collects outgoing bytes between flushes. s_cap is the GetVoice buffer.
        /// </summary>
        static readonly List<byte> s_pend = new List<byte>(4096);
        static readonly byte[] s_cap = new byte[16384];
        /// <summary>
        /// 16-bit PCM from DecompressVoice: Rate*6 = 144000 bytes, which is 72000 samples or 3 s at
        /// 24 kHz. The float buffer below holds 3 s and grows when a block needs more. Decode hands
        /// out this shared buffer, so callers must use the samples before the next Decode.
        /// </summary>
        static readonly byte[] s_pcmB = new byte[Rate * 6];
        static float[] s_pcmF = new float[Rate * 3];
        static readonly Dictionary<long, VoiceStream> s_streams = new Dictionary<long, VoiceStream>();
        /// <summary>
        /// Mute names are matched without regard to case.
        /// </summary>
        static readonly HashSet<string> s_muted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static bool s_mutedLoaded;
        GUIStyle m_style;
        GUIStyle m_small;
        static void LoadMuted()
        {
            // The config string is parsed only once, on first use; SetMuted keeps the set and the
            // config in step after that.
            if (s_mutedLoaded) { return; }
            s_mutedLoaded = true;
            foreach (var n in (CrowdPlugin.CfgVoiceMuted.Value ?? "").Split(',')) { if (n.Trim().Length > 0) { s_muted.Add(n.Trim()); } }
        }
        public static void SetMuted(string name, bool on)
        {
            LoadMuted();
            name = (name ?? "").Trim();
            if (name.Length == 0) { return; }
            if (on) { s_muted.Add(name); } else { s_muted.Remove(name); }
            // The whole set is written back as one comma-separated string, in the set's own order.
            CrowdPlugin.CfgVoiceMuted.Value = string.Join(",", new List<string>(s_muted).ToArray());
        }
        public static string MutedList()
        {
            LoadMuted();
            return s_muted.Count == 0 ? "(nobody)" : string.Join(", ", new List<string>(s_muted).ToArray());
        }

        public static void ResetAll()
        {
            foreach (var s in s_streams.Values) { s.Destroy(); }
            s_streams.Clear();
            StopRec();
            s_pend.Clear();
        }

        void Awake()
        {
            I = this;
            // The argument takes the form "on,off" in seconds. For example, "3,5" talks for 3 s
            // and pauses for 5 s; missing, unparsable or non-positive values fall back to 2 and 4.
            string t = CrowdBench.Arg("-crowd_voicetest", "");
            if (t != "")
            {
                var f = t.Split(',');
                float.TryParse(f[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s_testOn);
                if (f.Length > 1) { float.TryParse(f[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s_testOff); }
                if (s_testOn <= 0) { s_testOn = 2f; }
                if (s_testOff <= 0) { s_testOff = 4f; }
                CrowdPlugin.Log.LogInfo("Sprach-Test: spricht " + s_testOn + " s, Pause " + s_testOff + " s (Testton statt Mikro)");
            }
        }

        /// <summary>Local test tone instead of the microphone - needs no hardware. Talks for N s, pauses M s.</summary>
        static float s_testOn = -1f, s_testOff;
        /// <summary>
        /// These track announcement state for the start and end chimes in BroadcastTones.
        /// </summary>
        static float s_bcEnded = -10f;
        static bool s_bcOn;
        static float s_testPhase, s_testNext;
        static bool s_testTalking;

        /// <summary>Someone is making (or has just made) an announcement.</summary>
        public static bool BroadcastActive(out string who)
        {
            who = "";
            float now = Time.unscaledTime;
            foreach (var s in s_streams.Values)
            {
                // A remote announcement counts as active for 0.6 s after its last packet.
                if (s.Broadcast && now - s.LastPacket < 0.6f) { who = s.Name ?? ""; return true; }
            }
            if (Broadcasting) { who = "you are announcing to everyone"; return true; }
            return false;
        }

        static bool Typing()
        {
            try
            {
                // An open chat, console, text field, map text input or menu counts as typing, so
                // the keys cannot trigger recording. An exception counts as not typing.
                return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
                    || Minimap.InTextInput() || Menu.IsVisible();
            }
            catch { return false; }
        }

        static bool SteamOk()
        {
            try { return SteamManager.Initialized; } catch { return false; }
        }

        static void StartRec(bool broadcast)
        {
            // Calling again while recording does nothing. The broadcast choice is latched for the
            // whole spurt and copied to s_pendBroadcast as blocks are drained.
            if (s_rec) { return; }
            s_spurtBroadcast = broadcast;
            try
            {
                Steamworks.SteamUser.StartVoiceRecording();
                try { Steamworks.SteamFriends.SetInGameVoiceSpeaking(Steamworks.SteamUser.GetSteamID(), true); } catch { }
                // s_rec is set only after StartVoiceRecording returns. On an exception it stays
                // false, so Tick retries on the next frame and SteamState shows the error.
                s_rec = true;
                SteamState = "recording";
            }
            catch (Exception e) { SteamState = "steam error: " + e.Message; }
        }
        static void StopRec()
        {
            if (!s_rec) { return; }
            try { Steamworks.SteamUser.StopVoiceRecording(); try { Steamworks.SteamFriends.SetInGameVoiceSpeaking(Steamworks.SteamUser.GetSteamID(), false); } catch { } } catch { }
            s_rec = false;
            // s_stopAt starts the 0.6 s tail during which Tick keeps draining, and s_endPending
            // schedules the F_End packet for after that tail.
            s_stopAt = Time.unscaledTime;
            SteamState = "idle";
            s_endPending = true;
        }

        // ---- update ---------------------------------------------------------

        void Update()
        {
            // An exception is logged and the next frame runs Tick afresh.
            try { Tick(); } catch (Exception e) { CrowdPlugin.Log.LogWarning("Sprach-Chat: " + e.Message); }
        }

        void Tick()
        {
            float now = Time.unscaledTime;

            // on requires the server to enable voice and the event channel to be connected;
            // enabled is the local config switch.
            bool on = EventCfg.Voice && EventNet.Connected;
            bool enabled = CrowdPlugin.CfgVoiceEnabled.Value;

            if (on && enabled && !s_hintShown && Player.m_localPlayer != null)
            { s_hintShown = true; EventNet.Say("voice chat is on - hold " + CrowdPlugin.CfgVoiceKey.Value + " to talk (config: Voice)"); }

            bool typing = Typing();
            // Open mic counts as holding the talk key.
            bool talkKey = !typing && (CrowdPlugin.CfgVoiceOpenMic.Value || Input.GetKey(CrowdPlugin.CfgVoiceKey.Value));
            // Only admins can announce.
            bool bcKey = !typing && EventCfg.Admin && Input.GetKey(CrowdPlugin.CfgAnnounceKey.Value);
            // Loopback allows recording without a connection.
            bool wantRec = Player.m_localPlayer != null && enabled && (on || Loopback)
                && (talkKey || bcKey) && s_testOn < 0;
            // When both keys are held, the announce key wins.
            Talking = wantRec && !bcKey;
            Broadcasting = wantRec && bcKey;

            if (wantRec && !s_rec && SteamOk()) { StartRec(bcKey); }
            // The no-Steam notice appears only once.
            if (wantRec && !SteamOk() && !s_noSteamShown) { s_noSteamShown = true; EventNet.Say("voice chat needs steam (steam voice), it doesn´t work on this version of the game"); }
            if (!wantRec && s_rec) { StopRec(); }

            // keep draining the capture for 0.6 s after recording stops
            if (s_rec || now - s_stopAt < 0.6f) { Drain(bcKey); }

            // test tone instead of the microphone
            if (s_testOn > 0 && Player.m_localPlayer != null && on) { TestTalk(now); }

            // Pending audio is flushed every 80 ms, or sooner once more than 1000 bytes are
            // waiting.
            if (s_pend.Count > 0 && (now - s_lastFlush > 0.08f || s_pend.Count > 1000)) { Flush(false); }
            // The end marker goes out only after the drain tail, so it follows the last audio
            // block.
            if (s_endPending && !s_rec && now - s_stopAt > 0.6f) { s_endPending = false; Flush(true); }

            foreach (var s in s_streams.Values) { s.Tick(now); }
            BroadcastTones(now);

            // Every 5 s, senders silent for more than 60 s are destroyed. Their keys are collected
            // first because the dictionary cannot change during enumeration.
            if (now > s_nextClean)
            {
                s_nextClean = now + 5f;
                List<long> dead = null;
                foreach (var kv in s_streams)
                {
                    if (now - kv.Value.LastPacket > 60f) { if (dead == null) { dead = new List<long>(); } dead.Add(kv.Key); }
                }
                if (dead != null) { foreach (var id in dead) { s_streams[id].Destroy(); s_streams.Remove(id); } }
            }
            if (now > s_nextStats)
            {
                if (Sent > 0 || Recv > 0)
                {
                    // s_nextStats moves forward only when there was traffic, so the first traffic
                    // is logged at once. The interval is 10 s in test runs and 30 s otherwise.
                    s_nextStats = now + (s_testOn > 0 || CrowdBench.Arg("-crowd_eventtest", "0") != "0" ? 10f : 30f);
                    CrowdPlugin.Log.LogInfo("Sprach-Chat: " + StatusLine());
                    foreach (var s in s_streams.Values)
                    {
                        if (now - s.LastPacket < 15f) { CrowdPlugin.Log.LogInfo("Sprach-Chat: Sprecher " + (s.Name ?? "?") + " - Pakete " + s.Packets + ", Luecken " + s.Gaps + (s.Broadcast ? ", DURCHSAGE" : "") + (s.Group ? ", Gruppe" : "") + ", Figur " + (s.Pl != null && s.Pl ? "geladen" : "nicht geladen")); }
                    }
                }
            }
        }

        static void Drain(bool bcast)
        {
            if (!SteamOk()) { return; }
            // At most four GetVoice reads happen per frame. The loop stops on any result other
            // than OK or when nothing is available.
            for (int i = 0; i < 4; i++)
            {
                uint avail;
                var r = Steamworks.SteamUser.GetAvailableVoice(out avail);
                if (r != Steamworks.EVoiceResult.k_EVoiceResultOK || avail == 0)
                {
                    if (r == Steamworks.EVoiceResult.k_EVoiceResultNotRecording && !s_rec) { SteamState = "idle"; }
                    return;
                }
                uint written;
                r = Steamworks.SteamUser.GetVoice(true, s_cap, (uint)s_cap.Length, out written);
                if (r != Steamworks.EVoiceResult.k_EVoiceResultOK || written == 0) { return; }
                // Bytes are appended one at a time until Tick's size or time threshold flushes
                // them.
                for (int k = 0; k < (int)written; k++) { s_pend.Add(s_cap[k]); }
                s_pendBroadcast = s_spurtBroadcast;
                // The block is copied onward right away, because s_cap is overwritten by the next
                // read.
                if (Loopback) { PlayLocal(s_cap, (int)written, CodecSteam); }
            }
        }
        static bool s_spurtBroadcast;
        static VoiceStream s_local;

        static void Flush(bool end)
        {
            s_lastFlush = Time.unscaledTime;
            // With voice off or no connection, pending audio is dropped rather than kept.
            if (!EventCfg.Voice || !EventNet.Connected) { s_pend.Clear(); return; }
            // The payload is the audio bytes plus one trailing codec byte; s_testTalking at flush
            // time decides which codec is marked.
            var data = new byte[s_pend.Count + 1];
            s_pend.CopyTo(data, 0);
            data[data.Length - 1] = s_testTalking ? CodecTest : CodecSteam;
            s_pend.Clear();
            ZPackage pkg = new ZPackage();
            pkg.Write((byte)((s_pendBroadcast ? F_Broadcast : 0) | (end ? F_End : 0)));
            // The sequence wraps within 16 bits; for example, s_seq 65537 is sent as 1.
            pkg.Write(s_seq++ & 0xFFFF);
            pkg.Write(data);
            EventNet.Send("RustyVoice", new object[] { pkg });
            Sent++;
            SentBytes += data.Length;
        }

        static void TestTalk(float now)
        {
            float period = s_testOn + s_testOff;
            // With on 2 and off 4 the period is 6. At now 13, 13 % 6 = 1 < 2, so it talks; at now
            // 15 the remainder is 3, so it pauses.
            bool talking = now % period < s_testOn;
            if (talking && !s_testTalking) { s_testTalking = true; TestSpurts++; s_testNext = now; CrowdPlugin.Log.LogInfo("Sprach-Test: spreche (" + TestSpurts + ")"); }
            // The end of a talk phase flushes with F_End at once.
            if (!talking && s_testTalking) { Flush(true); s_testTalking = false; return; }
            if (!talking) { return; }
            // The loop catches up in 0.1 s steps, so a long frame produces several blocks.
            while (s_testNext <= now)
            {
                // the test tone runs at a quarter of the voice rate: 600 samples per 0.1 s
                s_testNext += 0.1f;
                for (int i = 0; i < 600; i++)
                {
                    // The phase advances 1/6000 per sample, so it counts seconds of tone. Phase
                    // mod 1 < 0.5 gives 440 Hz and the rest gives 660 Hz, so the pitch alternates
                    // every 0.5 s.
                    float f = (s_testPhase * 2 % 2) < 1 ? 440f : 660f;
                    s_testPhase += 1f / 6000f;
                    float v = Mathf.Sin(2 * Mathf.PI * f * s_testPhase) * 0.5f;
                    // Samples are stored as unsigned bytes centred on 128; amplitude 0.5 keeps
                    // them within about 64 to 191.
                    s_pend.Add((byte)Mathf.Clamp(128 + v * 127, 0, 255));
                }
                s_pendBroadcast = TestBroadcast || CrowdBench.Arg("-crowd_voicetestbc", "0") != "0";
            }
        }

        // ---- RPC ------------------------------------------------------------

        public static int TestSpurts;

        public static void OnPacket(ZPackage pkg)
        {
            try
            {
                // The read order fixes the wire layout: uid, flags, sequence, position, a name
                // only when F_Name is set, then data. Traffic is counted before the enabled check.
                long uid = pkg.ReadLong();
                byte flags = pkg.ReadByte();
                int seq = pkg.ReadInt();
                Vector3 pos = pkg.ReadVector3();
                string name = (flags & F_Name) != 0 ? pkg.ReadString() : null;
                var data = pkg.ReadByteArray();
                Recv++;
                RecvBytes += data.Length;
                if (!CrowdPlugin.CfgVoiceEnabled.Value) { return; }
                LoadMuted();

                VoiceStream s;
                // A stream is created on a sender's first packet and reused after that.
                if (!s_streams.TryGetValue(uid, out s)) { s = new VoiceStream(uid); s_streams[uid] = s; MaxStreams = Mathf.Max(MaxStreams, s_streams.Count); }
                if (name != null) { s.Name = name; }
                // announcements bypass the mute
                if (s.Name != null && s_muted.Contains(s.Name) && (flags & F_Broadcast) == 0) { return; }
                s.Receive(flags, seq, pos, data);
            }
            catch (Exception e) { DecodeErrors++; if (DecodeErrors < 10) { CrowdPlugin.Log.LogWarning("Sprach-Paket: " + e.Message); } }
        }

        static void PlayLocal(byte[] buf, int n, byte codec)
        {
            // uid -1 is kept for the local loopback stream. Blocks are fed to it with F_Group,
            // sequence 0 and a zero position.
            if (s_local == null || !s_streams.ContainsKey(-1)) { s_local = new VoiceStream(-1) { Name = "you (mic test)" }; s_streams[-1] = s_local; }
            // The block is copied into a fresh array with the codec byte appended, because s_cap
            // is reused.
            var d = new byte[n + 1]; Array.Copy(buf, d, n);
            d[n] = codec;
            s_local.Receive(F_Group, 0, Vector3.zero, d);
        }

        // ---- decompression --------------------------------------------------

        public static int Decode(byte[] data, out float[] pcm)
        {
            pcm = s_pcmF;
            // A valid block needs at least one audio byte plus the codec byte.
            if (data == null || data.Length < 2) { return 0; }
            byte codec = data[data.Length - 1];
            int n = data.Length - 1;
            if (codec == CodecTest)
            {
                // the test tone runs at a quarter of our rate - stretch it with 4 steps per sample
                int o = n * 4;
                if (s_pcmF.Length < o) { s_pcmF = new float[o]; }
                pcm = s_pcmF;
                // prev starts at the first byte, so the first four outputs all equal it.
                float prev = (data[0] - 128) / 128f;
                for (int i = 0; i < n; i++)
                {
                    float v = (data[i] - 128) / 128f;
                    for (int k = 0; k < 4; k++) { pcm[i * 4 + k] = Mathf.Lerp(prev, v, (k + 1) / 4f); }
                    prev = v;
                }
                return o;
            }
            // An unknown codec, or a missing Steam, yields 0 samples.
            if (codec != CodecSteam || !SteamOk()) { return 0; }
            uint size;
            var r = Steamworks.SteamUser.DecompressVoice(data, (uint)n, s_pcmB, (uint)s_pcmB.Length, out size, Rate);
            if (r != Steamworks.EVoiceResult.k_EVoiceResultOK) { DecodeErrors++; return 0; }
            // size is in bytes of 16-bit PCM. For example, 9600 bytes is 4800 samples, or 0.2 s at
            // 24 kHz.
            int samples = (int)size / 2;
            if (s_pcmF.Length < samples) { s_pcmF = new float[samples]; }
            pcm = s_pcmF;
            for (int i = 0; i < samples; i++)
            {
                // The sample is assembled little-endian: bytes 0x00 0x80 give -32768, which
                // becomes -1.0.
                short sample = (short)(s_pcmB[i * 2] | (s_pcmB[i * 2 + 1] << 8));
                pcm[i] = sample / 32768f;
            }
            return samples;
        }
        public static string StatusLine()
        {
            int n = 0;
            float now = Time.unscaledTime;
            // Counts senders heard within the last second.
            foreach (var s in s_streams.Values) { if (now - s.LastPacket < 1f) { n++; } }
            return "voice " + (EventCfg.Voice ? "on (" + EventCfg.VoiceRange.ToString("0") + " m)" : "off on this server")
                + ", key " + CrowdPlugin.CfgVoiceKey.Value + (CrowdPlugin.CfgVoiceOpenMic.Value ? " (open mic)" : "")
                + ", steam " + (SteamOk() ? "ok" : "missing") + " " + SteamState
                + ", sent " + Sent + " (" + (SentBytes / 1024) + " KB), received " + Recv + " (" + (RecvBytes / 1024) + " KB)"
                + ", speaking now " + n + ", underruns " + Underruns + ", decode errors " + DecodeErrors
                + (EventNet.GroupName.Length > 0 ? ", group " + EventNet.GroupName : "");
        }

        // ---- chime / label --------------------------------------------------
        /// <summary>On: start tone. Off: end tone.</summary>
        static void BroadcastTones(float now)
        {
            bool on = Broadcasting;
            // A remote announcement keeps the chime state on for 1.2 s after its last packet.
            if (!on) { foreach (var s in s_streams.Values) { if (s.Broadcast && now - s.LastPacket < 1.2f) { on = true; break; } } }
            // The start chime is skipped if the previous announcement ended less than 2 s ago, so
            // brief pauses do not chime twice. The end chime always plays.
            if (on && !s_bcOn) { s_bcOn = true; if (now - s_bcEnded > 2f) { Announcer.PlayChime(0.55f, false); CrowdPlugin.Log.LogInfo("Sprach-Durchsage: Start-Ton"); } }
            if (!on && s_bcOn) { s_bcOn = false; s_bcEnded = now; Announcer.PlayChime(0.5f, true); CrowdPlugin.Log.LogInfo("Sprach-Durchsage: Abschluss-Ton"); }
        }

        /// <summary>Own talking indicator, list of current speakers, and a marker above each nearby speaker's head.</summary>
        void OnGUI()
        {
            if (CrowdDirector.Clean) { return; }
            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
                m_small = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            }
            float now = Time.unscaledTime;
            if (Talking || Broadcasting || s_testTalking)
            {
                m_style.normal.textColor = Broadcasting ? new Color(1f, 0.75f, 0.3f) : new Color(0.4f, 1f, 0.5f);
                string label = Broadcasting ? "● ANNOUNCING TO EVERYONE"
                    : EventNet.GroupName.Length > 0 ? "● talking (group " + EventNet.GroupName + " + nearby)" : "● talking";
                GUI.Label(new Rect(20, Screen.height - 170, 600, 24), label, m_style);
            }
            int row = 0;
            var cam = Camera.main;
            foreach (var s in s_streams.Values)
            {
                // The loopback stream is shown only while Loopback is on.
                if (s.Uid == -1 && !Loopback) { continue; }
                // Only streams audible within the last 0.35 s are listed.
                if (now - s.LastAudible > 0.35f) { continue; }
                // The list stops at eight rows, but head markers are still drawn for the rest.
                if (row < 8)
                {
                    m_style.normal.textColor = s.Broadcast ? new Color(1f, 0.75f, 0.3f) : s.Group ? new Color(0.5f, 0.8f, 1f) : new Color(0.4f, 1f, 0.5f);
                    GUI.Label(new Rect(Screen.width - 330, 120 + row * 22, 320, 22), "● " + (s.Name ?? "?") + (s.Group ? " (group)" : ""), m_style);
                    row++;
                }
                // Announcements get no head marker.
                if (cam != null && s.Pl != null && !s.Broadcast)
                {
                    Vector3 head = s.Pl.GetHeadPoint() + Vector3.up * 0.55f;
                    Vector3 sp = cam.WorldToScreenPoint(head);
                    // sp.z is the distance in front of the camera, so only points 0 to 45 m ahead
                    // get a marker.
                    if (sp.z > 0 && sp.z < 45f)
                    {
                        m_small.normal.textColor = new Color(0.4f, 1f, 0.5f);
                        // Screen y counts up from the bottom but GUI y counts down from the top,
                        // so the y value is flipped.
                        GUI.Label(new Rect(sp.x - 40, Screen.height - sp.y - 12, 80, 24), "●))", m_small);
                    }
                }
            }
        }

    }
}
