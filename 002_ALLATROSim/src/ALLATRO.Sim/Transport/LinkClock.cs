using System.Diagnostics;

namespace ALLATRO.Sim.Transport
{
    /// <summary>
    /// A monotonic stopwatch-backed clock in milliseconds for everything the
    /// network layer times, immune to wall-clock steps.
    /// </summary>
    public static class LinkClock
    {
        private static readonly long Origin = Stopwatch.GetTimestamp();

        public static long NowMs() =>
            (Stopwatch.GetTimestamp() - Origin) * 1000L / Stopwatch.Frequency;
    }
}
