using UnityEngine;

namespace UOClone.Server
{
    /// <summary>Times sections of a server frame and warns about the ones that run long.</summary>
    public static class ServerProfiler
    {
        /// <summary>A section longer than this is logged.</summary>
        public const double SlowMs = 50;

        /// <summary>The start of a section, to hand back to <see cref="End"/>.</summary>
        public static long Begin() => System.Diagnostics.Stopwatch.GetTimestamp();

        public static void End(string section, long begin)
        {
            double ms = System.Diagnostics.Stopwatch.GetElapsedTime(begin).TotalMilliseconds;
            if (ms > SlowMs) Debug.LogWarning($"server: {section} took {ms:0.0} ms");
        }
    }
}
