// Stand-in for the EZMetrology framework's PerformanceGauge (outside library, not available):
// Start and Stop time a named section; Stop writes the elapsed time to the trace listeners.
using System.Collections.Generic;
using System.Diagnostics;

namespace EZMetrology.Debugging
{
    public static class PerformanceGauge
    {
        private static readonly Dictionary<string, Stopwatch> Running = new Dictionary<string, Stopwatch>();

        public static void Start(string name)
        {
            lock (Running)
            {
                Running[name] = Stopwatch.StartNew();
            }
        }

        public static void Stop(string name)
        {
            lock (Running)
            {
                if (Running.TryGetValue(name, out Stopwatch watch))
                {
                    Running.Remove(name);
                    Trace.WriteLine($"{name}: {watch.Elapsed.TotalMilliseconds:F1} ms");
                }
            }
        }
    }
}
