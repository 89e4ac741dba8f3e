// Stand-in for Steam's voice API and the game's SteamManager, over a microphone stand-in that the host
// feeds (a generated tone or a WAV file) in real time. Its "compression" is plain 16-bit PCM at 24 kHz.
using System;
using UnityEngine;

public static class SteamManager
{
    public static bool Initialized = true;
}

/// <summary>The microphone stand-in: samples at 24 kHz from the host's source, produced with real time.</summary>
public static class Microphone
{
    public const int Rate = 24000;
    /// <summary>The sound the user makes: sample n (at 24 kHz) in -1..1. The host sets it.</summary>
    public static Func<long, float> Source = n => 0.3f * MathF.Sin(2f * MathF.PI * 440f * n / Rate);
    public static long Produced;
    internal static double s_since = -1;
    internal static long s_taken;
    internal static long Available()
    {
        if (s_since < 0) return 0;
        long want = (long)((Time.realtimeSinceStartup - s_since) * Rate);
        return Math.Max(0, want - s_taken);
    }
}

namespace Steamworks
{
    public enum EVoiceResult
    {
        k_EVoiceResultOK = 0, k_EVoiceResultNotInitialized = 1, k_EVoiceResultNotRecording = 2, k_EVoiceResultNoData = 3,
        k_EVoiceResultBufferTooSmall = 4, k_EVoiceResultDataCorrupted = 5, k_EVoiceResultRestricted = 6,
    }
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public override string ToString() => m_SteamID.ToString();
    }
    public static class SteamUser
    {
        public static ulong LocalID = 76561190000000001UL;
        static bool s_recording;
        /// <summary>
        /// Always gives the fixed LocalID, not the ID of the signed-in Steam user.
        /// </summary>
        public static CSteamID GetSteamID() => new CSteamID(LocalID);
        public static void StartVoiceRecording()
        {
            if (s_recording) return;
            s_recording = true; Microphone.s_since = Time.realtimeSinceStartup; Microphone.s_taken = 0;
        }
        public static void StopVoiceRecording() { s_recording = false; }
        public static EVoiceResult GetAvailableVoice(out uint pcbCompressed)
        {
            pcbCompressed = 0;
            if (!s_recording) return EVoiceResult.k_EVoiceResultNotRecording;
            long n = Microphone.Available();
            if (n == 0) return EVoiceResult.k_EVoiceResultNoData;
            pcbCompressed = (uint)(n * 2);
            return EVoiceResult.k_EVoiceResultOK;
        }
        public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
        {
            nBytesWritten = 0;
            if (!s_recording) return EVoiceResult.k_EVoiceResultNotRecording;
            long n = Math.Min(Microphone.Available(), Math.Min(cbDestBufferSize, pDestBuffer.Length) / 2);
            if (n == 0) return EVoiceResult.k_EVoiceResultNoData;
            for (long i = 0; i < n; i++)
            {
                short s = (short)(Math.Clamp(Microphone.Source(Microphone.Produced + i), -1f, 1f) * 32767f);
                pDestBuffer[i * 2] = (byte)s; pDestBuffer[i * 2 + 1] = (byte)(s >> 8);
            }
            Microphone.Produced += n; Microphone.s_taken += n;
            nBytesWritten = (uint)(n * 2);
            return EVoiceResult.k_EVoiceResultOK;
        }
        /// <summary>16-bit PCM at 24 kHz to 16-bit PCM at the wanted rate; odd or empty data is corrupt.</summary>
        public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
        {
            nBytesWritten = 0;
            if (pCompressed == null || cbCompressed == 0 || cbCompressed % 2 != 0 || cbCompressed > pCompressed.Length)
                return EVoiceResult.k_EVoiceResultDataCorrupted;
            int inN = (int)cbCompressed / 2;
            long outN = (long)inN * nDesiredSampleRate / Microphone.Rate;
            // Steam reports the needed size in nBytesWritten when the buffer is too small; this
            // stub leaves it at zero.
            if (outN * 2 > cbDestBufferSize) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            for (long i = 0; i < outN; i++)
            {
                double src = (double)i * Microphone.Rate / nDesiredSampleRate;
                int a = Math.Min((int)src, inN - 1), b = Math.Min(a + 1, inN - 1);
                double t = src - a;
                short sa = (short)(pCompressed[a * 2] | (pCompressed[a * 2 + 1] << 8)), sb = (short)(pCompressed[b * 2] | (pCompressed[b * 2 + 1] << 8));
                short s = (short)(sa + (sb - sa) * t);
                pDestBuffer[i * 2] = (byte)s; pDestBuffer[i * 2 + 1] = (byte)(s >> 8);
            }
            nBytesWritten = (uint)(outN * 2);
            return EVoiceResult.k_EVoiceResultOK;
        }
    }
    public static class SteamFriends
    {
        public static bool Speaking;
        public static void SetInGameVoiceSpeaking(CSteamID id, bool speaking) { Speaking = speaking; }
    }
}
