using System.Diagnostics;

namespace Polyfills;

/// <summary>Environment.TickCount64, the one API HardwareMonitor uses that the Polyfill package
/// does not bring to net48; added the way that package adds the others.</summary>
static partial class Polyfill
{
    extension(Environment)
    {
        /// <summary>Milliseconds since the system started, from the monotonic clock.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }
}
