/*
 * Times named code sections using Stopwatch ticks. B stamps a section's start, and E adds the
 * elapsed ticks to that section's sum for the current frame and bumps its use count. FrameEnd runs
 * once per frame number: it folds each frame sum into a running total and a per-frame maximum,
 * then clears the frame sums. AvgMs divides the totals by the number of folded frames, while
 * Current reads the frame still in progress. For any index, B must run before E.
 */
using System.Diagnostics;

namespace MelteVan
{
    /// <summary>
    /// Silent per-section frame timing.
    /// Accumulates per-section ticks within a frame; FrameEnd folds them into totals and maxima, which are reported as
    /// averages and peaks.
    /// Cost: two Stopwatch reads per section use - negligible.
    /// </summary>
    static class Prof
    {
        /// <summary>
        /// The order of Names must match the index constants on the next line, because every array
        /// below is sized from Names.Length.
        /// </summary>
        public static readonly string[] Names = { "tiers", "refresh", "impbake", "budget", "latepre", "par", "submit", "coll", "net", "create" };
        public const int Tiers = 0, Refresh = 1, ImpBake = 2, Budget = 3, LatePre = 4, Par = 5, Submit = 6, Coll = 7, Net = 8, Create = 9;

        static readonly long[] s_start = new long[Names.Length];
        static readonly long[] s_frame = new long[Names.Length];
        static readonly long[] s_total = new long[Names.Length];
        static readonly long[] s_max = new long[Names.Length];
        static readonly int[] s_count = new int[Names.Length];
        static int s_lastFrame = -1;
        public static int Frames;

        public static void B(int i) { s_start[i] = Stopwatch.GetTimestamp(); }
        public static void E(int i) { s_frame[i] += Stopwatch.GetTimestamp() - s_start[i]; s_count[i]++; }

        public static void FrameEnd(int frame)
        {
            // A repeated frame number is ignored, so the same frame is never counted twice and
            // Frames stays a true count of folded frames.
            if (frame == s_lastFrame) { return; }
            s_lastFrame = frame;
            for (int i = 0; i < Names.Length; i++)
            {
                s_total[i] += s_frame[i];
                if (s_frame[i] > s_max[i]) { s_max[i] = s_frame[i]; }
                s_frame[i] = 0;
            }
            Frames++;
        }

        /// <summary>Current-frame breakdown (for watchdog/stall logging) - the frame right before a freeze is often representative.</summary>
        public static string Current()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Names.Length; i++)
            {
                double ms = Ms(s_frame[i]);
                // Sections under 0.5 ms are left out. For example, 12000 ticks at a Frequency of
                // 10,000,000 is 1.2 ms and appears as "par=1.2 ".
                if (ms >= 0.5) { sb.Append(Names[i]).Append('=').Append(ms.ToString("0.0")).Append(' '); }
            }
            return sb.ToString();
        }
        public static void Reset()
        {
            // s_frame is not cleared here, so the frame in progress still folds in at the next
            // FrameEnd.
            for (int i = 0; i < Names.Length; i++) { s_total[i] = 0; s_max[i] = 0; s_count[i] = 0; }
            Frames = 0;
        }
        /// <summary>
        /// For example, 25000 ticks at a Frequency of 10,000,000 gives 2.5 ms.
        /// </summary>
        static double Ms(long t) { return t * 1000.0 / Stopwatch.Frequency; }
        public static double AvgMs(int i) { return Frames > 0 ? Ms(s_total[i]) / Frames : 0; }
        public static double MaxMs(int i) { return Ms(s_max[i]); }
        public static int Count(int i) { return s_count[i]; }
    }
}
