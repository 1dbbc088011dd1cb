using System;
using System.Collections.Generic;

namespace ItemStats
{
    /// <summary>Logs exceptions from callbacks the game invokes, at most a few times per place and exception type.</summary>
    internal static class Errors
    {
        const int MaxReportsPerPlace = 3;
        static readonly Dictionary<string, int> Counts = new();

        public static void Report(string place, Exception e)
        {
            try
            {
                // The key pairs the place with the exception type name, so each exception type at
                // one place gets its own three reports.
                var key = place + "|" + e.GetType().Name;
                Counts.TryGetValue(key, out var n);
                if (n >= MaxReportsPerPlace)
                {
                    return;
                }

                n++;
                Counts[key] = n;
                Plugin.Log.LogError($"{place}: {e}");
                // Runs only on the report that reaches the limit, so the warning is written once
                // per key until the counts are cleared.
                if (n == MaxReportsPerPlace)
                {
                    Plugin.Log.LogWarning($"{place}: further {e.GetType().Name} errors from this place will not be logged in this level.");
                }
            }
            catch { }
        }

        /// <summary>Called for every new level.</summary>
        public static void ResetCounts() => Counts.Clear();
    }
}
