/*
 * Delays one socket's network traffic on purpose, to test how the game copes with lag and stalls.
 * Init binds delegates to ZSteamSocket.Recv and Send and patches both. After that, RecvPost pulls
 * every waiting packet into a queue for that socket and hands back at most one packet that is due.
 * SendPre parks outgoing packets in a second queue, which RecvPost flushes once they are due. Due
 * stamps each packet's due time from the fixed delay, random jitter and the stall window it
 * schedules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelteVan
{
    /// <summary>
    /// Netz-Test: fügt ZSteamSocket per Harmony-Patch eine
    /// Verzögerung ein. Gelesene Pakete warten zuerst in einer Schlange,
    /// gesendete werden erst verschickt wenn sie fällig sind. -crowd_netlag "40 20 30 0.5":
    /// 40 ms fest, 20 ms Schwankung, alle ~30 s 0,5 s Stillstand (0 aus).
    /// </summary>
    internal static class NetLag
    {
        /// <summary>
        /// One queued packet and the realtimeSinceStartup second from which it may be delivered or
        /// sent.
        /// </summary>
        private struct Item
        {
            public ZPackage P;
            public float At;
        }

        private static readonly Dictionary<ZSteamSocket, Queue<Item>> s_in
            = new Dictionary<ZSteamSocket, Queue<Item>>();
        private static readonly Dictionary<ZSteamSocket, Queue<Item>> s_out
            = new Dictionary<ZSteamSocket, Queue<Item>>();
        /// <summary>
        /// The seed is fixed, so the same sequence of calls gives the same jitter and stall spacing
        /// on every run.
        /// </summary>
        private static readonly System.Random s_rng = new System.Random(4711);
        public static bool On;
        private static float s_delay, s_jitter, s_stallEvery, s_stallLen, s_nextStall, s_stallUntil;
        public static int Stalls;
        public static long Delayed;

        /// <summary>
        /// Set while the patches call Recv or Send themselves; the patches then return at once, so
        /// those calls are not queued a second time.
        /// </summary>
        private static bool s_pass;
        private static Func<ZSteamSocket, ZPackage> s_recv;
        private static Action<ZSteamSocket, ZPackage> s_send;

        /// <summary>
        /// Example: "40 20 30 0.5" gives s_delay 0.04 s, s_jitter 0.02 s and a 0.5 s stall about
        /// every 30 s; missing trailing figures count as 0. A parse error or a missing method is
        /// only logged and On stays false, so any patch already applied passes everything through.
        /// </summary>
        public static void Init(Harmony h, string arg)
        {
            if (string.IsNullOrEmpty(arg)) return;
            try
            {
                string[] p = arg.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                var inv = CultureInfo.InvariantCulture;
                s_delay = float.Parse(p[0], inv) / 1000f;
                s_jitter = p.Length > 1 ? float.Parse(p[1], inv) / 1000f : 0f;
                s_stallEvery = p.Length > 2 ? float.Parse(p[2], inv) : 0f;
                s_stallLen = p.Length > 3 ? float.Parse(p[3], inv) : 0f;
                MethodInfo mr = AccessTools.Method(typeof(ZSteamSocket), "Recv");
                MethodInfo ms = AccessTools.Method(typeof(ZSteamSocket), "Send");
                s_recv = AccessTools.MethodDelegate<Func<ZSteamSocket, ZPackage>>(mr);
                s_send = AccessTools.MethodDelegate<Action<ZSteamSocket, ZPackage>>(ms);
                h.Patch(mr, postfix: new HarmonyMethod(typeof(NetLag), "RecvPost"));
                h.Patch(ms, prefix: new HarmonyMethod(typeof(NetLag), "SendPre"));
                // The first stall comes 45 s after setup, whatever the period.
                s_nextStall = Time.realtimeSinceStartup + 45f;
                On = true;
                CrowdPlugin.Log.LogInfo("Netz-Test: Verzoegerung " + (s_delay * 1000f).ToString()
                    + " ms, Schwankung " + (s_jitter * 1000f).ToString() + " ms, Haenger alle "
                    + s_stallEvery.ToString() + " s fuer " + s_stallLen.ToString() + " s");
            }
            catch (Exception e) { CrowdPlugin.Log.LogWarning("Netz-Test: " + e.Message); }
        }

        /// <summary>
        /// A stall starts when its time is reached, and the next one is spaced 0.6 to 1.4 periods
        /// after it ends: with 30 s and 0.5 s, that is 18.5 to 42.5 s later. Any packet that would
        /// fall due inside a stall is held until the stall ends.
        /// </summary>
        private static float Due()
        {
            float now = Time.realtimeSinceStartup;
            if (s_stallEvery > 0f && s_stallLen > 0f && now >= s_nextStall)
            {
                s_stallUntil = now + s_stallLen;
                s_nextStall = now + s_stallLen + s_stallEvery * (0.6f + 0.8f * (float)s_rng.NextDouble());
                Stalls++;
            }
            float t = now + s_delay + (float)s_rng.NextDouble() * s_jitter;
            return t < s_stallUntil ? s_stallUntil : t;
        }

        private static Queue<Item> QueueFor(Dictionary<ZSteamSocket, Queue<Item>> d, ZSteamSocket s)
        {
            Queue<Item> q;
            if (!d.TryGetValue(s, out q)) { q = new Queue<Item>(); d[s] = q; }
            return q;
        }

        private static void RecvPost(ZSteamSocket __instance, ref ZPackage __result)
        {
            if (!On || s_pass) return;
            Queue<Item> q = QueueFor(s_in, __instance);
            if (__result != null)
            {
                q.Enqueue(new Item { P = __result, At = Due() });
                Delayed++;
                s_pass = true;
                try
                {
                    ZPackage p;
                    int guard = 0;
                    // Drains everything the socket already holds, up to 5000 packets per call, so
                    // each due time is stamped at arrival rather than when the packet is handed
                    // out.
                    while (guard++ < 5000 && (p = s_recv(__instance)) != null)
                    {
                        q.Enqueue(new Item { P = p, At = Due() });
                        Delayed++;
                    }
                }
                finally { s_pass = false; }
            }
            else Due(); // auch leere Runden starten faellige Haenger
            // Outgoing packets only leave while Recv is being called on the same socket.
            float now = Time.realtimeSinceStartup;
            Queue<Item> so;
            if (s_out.TryGetValue(__instance, out so) && so.Count > 0)
            {
                s_pass = true;
                try
                {
                    while (so.Count > 0 && so.Peek().At <= now)
                        s_send(__instance, so.Dequeue().P);
                }
                finally { s_pass = false; }
            }
            // At most one packet is returned per call, and only once its due time has passed;
            // otherwise null is returned even while packets wait.
            __result = (q.Count > 0 && q.Peek().At <= now) ? q.Dequeue().P : null;
        }

        /// <summary>
        /// Returning false skips the original Send; null or empty packets go straight through.
        /// </summary>
        private static bool SendPre(ZSteamSocket __instance, ZPackage pkg)
        {
            if (!On || s_pass) return true;
            if (pkg == null || pkg.Size() == 0) return true;
            // Kopie anlegen, der Aufrufer kippt sein Paket direkt danach
            QueueFor(s_out, __instance).Enqueue(new Item { P = new ZPackage(pkg.GetArray()), At = Due() });
            return false;
        }

        public static string Text()
        {
            return On ? ", Netz-Test: " + Stalls + " Haenger, " + Delayed + " Pakete verzoegert" : "";
        }
    }
}
