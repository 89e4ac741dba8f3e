/*
 * Times game script methods by wrapping each one in a Harmony prefix that records a Stopwatch
 * timestamp and a postfix that adds the elapsed ticks to a total for that method. Install patches
 * the parameterless Update, LateUpdate and FixedUpdate methods that MonoBehaviour subclasses
 * declare in game assemblies. InstallNamed patches every declared overload of a requested method.
 * AddTo turns the totals into milliseconds per frame, and Reset starts a new window. While
 * PhaseTimer.CaptureSlow is set, a second table also collects one frame's times for FrameTop, and
 * FrameClear empties it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace MelteVan
{
    // Per-method script timing via Harmony prefix/postfix on Update/LateUpdate/FixedUpdate (+ named
    // methods on request).
    public static class ScriptProbe
    {
        /// <summary>
        /// Ticks summed per original method since the last Reset.
        /// </summary>
        private static readonly Dictionary<MethodBase, long> s_ticks = new Dictionary<MethodBase, long>();
        // per-FRAME slice; only fed while PhaseTimer.CaptureSlow is on
        private static readonly Dictionary<MethodBase, long> s_frame = new Dictionary<MethodBase, long>();
        /// <summary>
        /// Counts successful patches from both install methods and is never cleared here.
        /// </summary>
        public static int Patched;

        public static void Install(Harmony h)
        {
            var pre = new HarmonyMethod(typeof(ScriptProbe), "Pre");
            var post = new HarmonyMethod(typeof(ScriptProbe), "Post");
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = asm.GetName().Name;
                if (an.StartsWith("Unity") || an.StartsWith("System") || an.StartsWith("Mono") || an.StartsWith("BepInEx") || an.StartsWith("0Harmony")
                    || an.StartsWith("mscorlib") || an.StartsWith("netstandard") || an == "MelteVan")
                    continue;
                Type[] types;
                // GetTypes can throw when a type fails to load, and then the whole assembly is
                // skipped.
                try { types = asm.GetTypes(); } catch { continue; }
                foreach (var t in types)
                {
                    if (t == null || !typeof(MonoBehaviour).IsAssignableFrom(t) || t.IsGenericTypeDefinition) continue;
                    foreach (string name in new[] { "Update", "LateUpdate", "FixedUpdate" })
                    {
                        // DeclaredOnly with EmptyTypes matches only a parameterless method
                        // declared on this exact type, so an inherited Update is patched once, on
                        // the type that declares it.
                        MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                        // Methods without an IL body have nothing for Harmony to wrap.
                        if (m == null || m.IsAbstract || m.GetMethodBody() == null) continue;
                        // A patch that throws is ignored and not counted.
                        try { h.Patch(m, prefix: pre, postfix: post); Patched++; } catch { }
                    }
                }
            }
        }

        // Patch specific named methods, given as "Full.Type.Name" (all overloads).
        public static void InstallNamed(Harmony h, string[] names)
        {
            var pre = new HarmonyMethod(typeof(ScriptProbe), "Pre");
            var post = new HarmonyMethod(typeof(ScriptProbe), "Post");
            foreach (string full in names)
            {
                // The name is split at the last dot, so "A.B.Tick" gives type "A.B" and method
                // "Tick". A name with no dot, or with the dot first, is skipped.
                int dot = full.LastIndexOf('.'); if (dot <= 0) continue;
                Type t = AccessTools.TypeByName(full.Substring(0, dot));
                string mname = full.Substring(dot + 1);
                if (t == null) continue;
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                {
                    if (m.Name != mname || m.IsAbstract || m.IsGenericMethodDefinition || m.GetMethodBody() == null) continue;
                    try { h.Patch(m, prefix: pre, postfix: post); Patched++; } catch { }
                }
            }
        }

        /// <summary>
        /// Harmony gives each call its own __state, so recursive calls keep separate start times.
        /// </summary>
        private static void Pre(out long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void Post(MethodBase __originalMethod, long __state)
        {
            // The time includes callees, so a patched method called from another is counted in
            // both.
            long dt = Stopwatch.GetTimestamp() - __state;
            s_ticks.TryGetValue(__originalMethod, out long o); s_ticks[__originalMethod] = o + dt;
            if (PhaseTimer.CaptureSlow) { s_frame.TryGetValue(__originalMethod, out long f); s_frame[__originalMethod] = f + dt; }
        }
        // top-N patched MB methods by THIS frame's time
        public static string FrameTop(int n)
        {
            if (s_frame.Count == 0) return "";
            var l = new List<KeyValuePair<MethodBase, long>>(s_frame);
            l.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder();
            // Each entry reads " Type.Method=ms", largest first. For example, 25,000 ticks at a
            // frequency of 10,000,000 prints "2.5".
            for (int i = 0; i < l.Count && i < n; i++)
                sb.Append(' ').Append(l[i].Key.DeclaringType.Name).Append('.').Append(l[i].Key.Name)
                  .Append('=').Append((l[i].Value * 1000.0 / Stopwatch.Frequency).ToString("0.0"));
            return sb.ToString();
        }
        public static void FrameClear() => s_frame.Clear();
        public static void Reset() => s_ticks.Clear();
        public static void AddTo(List<KeyValuePair<string, double>> res, int frames)
        {
            // Converts ticks to milliseconds per frame, and frames of zero counts as one. For
            // example, 50,000 ticks over 5 frames at 10 MHz gives 1.0. Methods with parameters get
            // "/count" appended to tell overloads apart.
            double f = 1000.0 / Stopwatch.Frequency / Math.Max(1, frames);
            foreach (var kv in s_ticks)
                res.Add(new KeyValuePair<string, double>("mb." + kv.Key.DeclaringType.Name + "." + kv.Key.Name
                    + (kv.Key.GetParameters().Length > 0 ? "/" + kv.Key.GetParameters().Length.ToString() : ""), kv.Value * f));
        }
    }
}
