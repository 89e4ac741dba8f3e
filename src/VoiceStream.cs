/*
 * VoiceStream plays one incoming voice stream through a looping two-second AudioClip that serves
 * as a ring buffer. Receive updates packet statistics, decodes the payload, applies auto-gain and
 * hands the samples to Push, which writes them at the write head and starts playback once enough
 * audio is buffered. Tick reads the engine's play position to advance the read head, zeroes audio
 * that has already played, stops on underrun and moves the source to the speaker or the camera.
 * The m_written, m_read and m_zeroed counters are absolute sample counts that are mapped into the
 * clip modulo Len, and the jitter target adapts between 120 and 350 ms.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelteVan
{
    /// <summary>
    /// Playback of one incoming voice stream. Received PCM is queued in a looping clip behind an
    /// adaptive jitter buffer; broadcast streams get a radio-style filter chain, and per-player
    /// voice follows the speaker's head or last announced position.
    /// </summary>
    public class VoiceStream
    {
        private const int Len = 49152; // 2 s looping ring at 24 kHz mono
        private const int Chunk = 2048; // 85 ms zeroing step
        // Shared scratch for zero-filled pads and conversions.
        private static readonly float[] s_zero = new float[Chunk];
        /// <summary>
        /// Push reassigns these to arrays returned by Buf, so the one-element arrays only exist
        /// until the first write.
        /// </summary>
        private static float[] s_tmpA = new float[1], s_tmpB = new float[1];

        public long Uid;
        public string Name;
        public bool Broadcast, Group;
        public Player Pl;
        public Vector3 NetPos;     // last timestamped sender position (relayed speech)
        public bool HasNetPos;
        public float LastPacket = -100f;
        public float LastAudible = -100f;
        public int Packets, Gaps;
        private int m_lastSeq = -1;

        private GameObject m_go;
        private AudioSource m_src;
        private AudioClip m_clip;
        /// <summary>
        /// The unplayed backlog is m_written minus m_read; a clip index is always the counter
        /// modulo Len.
        /// </summary>
        private long m_written, m_read, m_zeroed;
        private int m_lastPos;
        private bool m_started;
        /// <summary>
        /// m_jitterMs is the backlog Push waits for before starting playback; Tick raises it and
        /// Push lowers it, keeping it within 120 to 350 ms.
        /// </summary>
        private float m_nextFind, m_jitterMs = 120f, m_lastUnder;
        private float m_gain = 1f;
        private bool m_fx;
        // Silent clip contents used to clear a freshly created clip.
        private static float[] s_zeroLen;

        public VoiceStream(long uid) { Uid = uid; }

        // Conversion buffers, reused across frames so steady traffic allocates nothing.
        private static readonly Dictionary<int, float[]> s_bufs = new Dictionary<int, float[]>();

        /// <summary>
        /// One shared array is kept per exact length, so s_tmpA and s_tmpB can be the same array
        /// when both halves of a wrapped write are equal in length; Push copies the first half into
        /// the clip before it fills the second.
        /// </summary>
        private static float[] Buf(int len)
        {
            float[] b;
            if (s_bufs.TryGetValue(len, out b)) return b;
            // Once more than 512 distinct lengths are cached, the whole cache is dropped and
            // rebuilt on demand.
            if (s_bufs.Count > 512) s_bufs.Clear(); // sweep if peers ever churn distinct sizes
            b = new float[len];
            s_bufs[len] = b;
            return b;
        }

        /// <summary>
        /// Ensure builds the GameObject, source and clip only when m_go is null, so it runs once
        /// and again after Destroy.
        /// </summary>
        private void Ensure()
        {
            if (m_go != null) return;
            m_go = new GameObject("RustyVoice_" + Uid);
            UnityEngine.Object.DontDestroyOnLoad(m_go);
            m_src = m_go.AddComponent<AudioSource>();
            m_clip = AudioClip.Create("voice_" + Uid, Len, 1, VoiceChat.Rate, false);
            if (s_zeroLen == null || s_zeroLen.Length != Len) s_zeroLen = new float[Len];
            m_clip.SetData(s_zeroLen, 0);
            m_src.clip = m_clip;
            m_src.loop = true;
            m_src.playOnAwake = false;
            m_src.dopplerLevel = 0;
            m_src.priority = 0;        // highest priority so voices are not culled
            m_src.spread = 0;          // point source; avoids the multichannel path entirely
            m_src.rolloffMode = AudioRolloffMode.Linear;
            m_src.minDistance = 4f;
            // The audible range follows EventCfg.VoiceRange, with a floor of 10 units.
            m_src.maxDistance = Mathf.Max(10f, EventCfg.VoiceRange);
        }

        private void SetMode(bool broadcast, bool group)
        {
            Ensure();
            Broadcast = broadcast; Group = group;
            // Stream id -1 is non-spatial; per-player relayed voice stays 3D at the sender's avatar.
            m_src.spatialBlend = (broadcast || group || Uid == -1L) ? 0 : 1;
            // m_fx guards the filter chain so it is added once however often SetMode runs.
            if (broadcast && !m_fx)
            {
                m_fx = true;
                var hp = m_go.AddComponent<AudioHighPassFilter>();
                hp.cutoffFrequency = 320; // walkie shape: kill the low rumble
                hp.highpassResonanceQ = 1.1f;
                var lp = m_go.AddComponent<AudioLowPassFilter>();
                lp.cutoffFrequency = 3600;
                lp.lowpassResonanceQ = 1.4f;
                m_go.AddComponent<AudioDistortionFilter>().distortionLevel = 0.18f;
                var echo = m_go.AddComponent<AudioEchoFilter>();
                echo.delay = 260; echo.decayRatio = 0.38f; echo.wetMix = 0.42f; echo.dryMix = 1;
                var rv = m_go.AddComponent<AudioReverbFilter>();
                rv.reverbPreset = AudioReverbPreset.Arena;
            }
            // Leaving broadcast mode removes exactly the five filter types added above.
            if (!broadcast && m_fx)
            {
                m_fx = false;
                foreach (var c in m_go.GetComponents<Behaviour>())
                    if (c is AudioHighPassFilter || c is AudioLowPassFilter || c is AudioDistortionFilter ||
                        c is AudioEchoFilter || c is AudioReverbFilter) UnityEngine.Object.Destroy(c);
            }
        }

        public void Receive(byte flags, int seq, Vector3 pos, byte[] data)
        {
            float now = Time.unscaledTime;
            // Bit 0 of flags marks broadcast and bit 1 marks group speech.
            bool bc = (flags & 1) != 0, gr = (flags & 2) != 0;
            // A null m_go also forces SetMode, which creates the source on the first packet or
            // after Destroy.
            if (bc != Broadcast || gr != Group || m_go == null) SetMode(bc, gr);
            if (now - LastPacket > 1.5f) VoiceChat.Spurts++;
            LastPacket = now; Packets++;
            // Sequence numbers wrap at 16 bits, so after 65535 the expected number is 0; stream -1
            // is never counted for gaps.
            if (m_lastSeq >= 0 && seq != ((m_lastSeq + 1) & 0xFFFF) && Uid != -1L) Gaps++;
            m_lastSeq = seq;
            if (!bc && !gr) { NetPos = pos; HasNetPos = true; }
            float[] pcm;
            int n = VoiceChat.Decode(data, out pcm);
            // Statistics and position are updated even when decoding yields no samples.
            if (n <= 0) return;
            // Auto-gain: trim loud mics so nobody's voice blows out the shared clip,
            // and let quiet ones build back gradually.
            float peak = 0f;
            for (int i = 0; i < n; i++) { float a = pcm[i] < 0 ? -pcm[i] : pcm[i]; if (a > peak) peak = a; }
            // Worked example: a peak of 1.6 gives a target of 0.5, and gain drops to it at once;
            // later packets with target 1 raise gain by only 0.04 each, so recovery takes about 13
            // packets.
            float target = peak > 0.8f ? 0.8f / peak : 1f;
            m_gain = target < m_gain ? target : Mathf.Min(target, m_gain + 0.04f);
            // The configured volume is clamped to 0 to 3, and broadcasts get a 1.15 boost.
            float vol = Mathf.Clamp(CrowdPlugin.CfgVoiceVolume.Value, 0f, 3f) * (bc ? 1.15f : 1f) * m_gain;
            Push(pcm, n, vol);
        }

        private void Push(float[] pcm, int n, float vol)
        {
            Ensure();
            // After 20 s without an underrun, the target shrinks by 10 percent, for example from
            // 350 to 315 ms, and the timer restarts so the next shrink waits another 20 s.
            if (Time.unscaledTime - m_lastUnder > 20f && m_jitterMs > 120f)
            {
                m_jitterMs = Mathf.Max(120f, m_jitterMs * 0.9f);
                m_lastUnder = Time.unscaledTime;
            }
            // At 120 ms this is 24000 × 0.12 = 2880 samples.
            int target = (int)(VoiceChat.Rate * m_jitterMs / 1000f);
            int cap = 12000;
            // While playing, a backlog above 12000 samples (0.5 s) makes the read head jump so
            // only the target amount remains, and older queued audio is skipped.
            if (m_started && m_written - m_read > cap)
            {
                long newRead = m_written - target;
                m_src.timeSamples = (int)(newRead % Len);
                m_lastPos = m_src.timeSamples;
                m_read = newRead;
            }
            // Before playback starts, the write head is never allowed to fall behind the read
            // head.
            if (!m_started && m_written < m_read) m_written = m_read;
            int pos = (int)(m_written % Len);
            // A write that crosses the clip end is split; for example pos 48000 with n 2000 gives
            // 1152 samples at the end and 848 at index 0.
            int first = Math.Min(n, Len - pos);
            s_tmpA = Buf(first);
            for (int i = 0; i < first; i++) s_tmpA[i] = Mathf.Clamp(pcm[i] * vol, -1f, 1f);
            m_clip.SetData(s_tmpA, pos);
            if (first < n)
            {
                int rest = n - first;
                s_tmpB = Buf(rest);
                for (int i = 0; i < rest; i++) s_tmpB[i] = Mathf.Clamp(pcm[first + i] * vol, -1f, 1f);
                m_clip.SetData(s_tmpB, 0);
            }
            m_written += n;
            LastAudible = Time.unscaledTime;
            // Playback starts only once the backlog reaches the target, so the first packets build
            // up the jitter buffer.
            if (!m_started && (m_written - m_read) >= target)
            {
                m_src.timeSamples = (int)(m_read % Len);
                m_lastPos = m_src.timeSamples;
                m_src.Play();
                m_started = true;
            }
        }

        public void Tick(float now)
        {
            if (m_src == null) return;
            // Track and clear what the engine has already played, so a loop-around plays silence.
            if (m_started)
            {
                // The advance is measured modulo Len, so it is only correct if less than one full
                // loop plays between Tick calls.
                int p = m_src.timeSamples;
                int adv = p - m_lastPos;
                if (adv < 0) adv += Len;
                m_lastPos = p;
                m_read += adv;
                if (m_read < m_written) LastAudible = now;
                // If zeroing has fallen more than a loop behind, it jumps forward to a
                // chunk-aligned point one loop behind the read head.
                if (m_zeroed < m_read - Len) m_zeroed = (m_read - Len) / Chunk * Chunk;
                // Only whole 2048-sample chunks behind the read head are cleared; a partial
                // remainder waits for a later Tick.
                while (m_read - m_zeroed >= Chunk)
                {
                    m_clip.SetData(s_zero, (int)(m_zeroed % Len));
                    m_zeroed += Chunk;
                }
                if (m_read >= m_written)
                {
                    m_src.Stop();
                    m_started = false;
                    // A run-dry counts as an underrun only if a packet arrived within the last 0.3
                    // s; it grows the target by 30 percent, for example from 120 to 156 ms, up to
                    // 350.
                    if (now - LastPacket < 0.3f) { VoiceChat.Underruns++; m_jitterMs = Mathf.Min(350f, m_jitterMs * 1.3f); m_lastUnder = now; }
                    // The read head may have passed the write head within one frame, so it is
                    // pulled back to m_written.
                    m_read = m_written;
                }
            }
            if (!Broadcast && !Group && Uid != -1L)
            {
                // The player lookup is throttled to once per second while no live Player is known;
                // the bool test also catches destroyed Unity objects.
                if (Pl == null || !Pl) { if (now > m_nextFind) { m_nextFind = now + 1f; Pl = Find(Uid); } }
                if (Pl != null && Pl)
                    m_go.transform.position = Pl.GetHeadPoint();
                else if (HasNetPos)
                    // Relayed speech from somebody whose model isn't in our view: keep the source
                    // at their announced head point so it still lands on the right side
                    // instead of dead-centre in your head.
                    m_go.transform.position = Vector3.Lerp(m_go.transform.position,
                        NetPos + Vector3.up * 1.6f, 0.2f);
                m_src.maxDistance = Mathf.Max(10f, EventCfg.VoiceRange);
            }
            else
            {
                // Broadcast, group and stream -1 audio is non-spatial, and the source simply
                // follows the main camera.
                if (Camera.main != null) m_go.transform.position = Camera.main.transform.position;
            }
        }

        /// <summary>
        /// A player matches when the owner of its network object equals uid, and null is returned
        /// when none does.
        /// </summary>
        private static Player Find(long uid)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                var nv = p.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == uid) return p;
            }
            return null;
        }

        public void Destroy()
        {
            if (m_go != null) UnityEngine.Object.Destroy(m_go);
            if (m_clip != null) UnityEngine.Object.Destroy(m_clip);
            // The sample counters are kept, so a later Receive rebuilds the source through Ensure
            // and continues from the same positions; the filter chain goes with the object, so
            // m_fx is cleared for SetMode to add it again.
            m_go = null; m_src = null; m_clip = null; m_started = false; m_fx = false;
        }
    }
}
