using System.Globalization;

namespace ALLATRO.Sim.Transport
{
    /// <summary>
    /// The host's note on how its tick collection went for a seat.
    /// </summary>
    public sealed class LinkReport
    {
        /// <summary>Slack value meaning no command arrived on time.</summary>
        public const int NoCommand = 127;
        public int Tick;
        public int Late;
        public int Missing;
        public int Dropped;
        public int LateInWindow;
        public int MissingInWindow;
        public int CommandsInWindow;
        /// <summary>Smallest slack over the seat's on-time commands in the
        /// window; <see cref="NoCommand"/> when there were none.</summary>
        public int MinSlackInWindow = NoCommand;
    }

    /// <summary>
    /// What the link did — the running line, for diagnostics.
    /// </summary>
    public sealed class LinkStats
    {
        public const int SilentMs = 2000;

        public const double CalmJitterMs = 10;

        public const double RoughJitterMs = 30;

        public const int StallMissing = 3;

        public double JitterMs;
        public int LateLastSecond;
        public int MissingLastSecond;
        public int LateTotal;
        public int MissingTotal;
        public int DroppedTotal;
        public int Behind;
        public int InputDelayTicks;
        public int RenderBufferTicks;
        public int Bars;
        public long MsSinceLastFrame;
        public int Reports;
        public int Pongs;

        /// <summary>Round-trip estimate in milliseconds; negative while unknown.</summary>
        public double RttEstimateMs = -1;

        /// <summary>The newest minimum slack; <see cref="LinkReport.NoCommand"/>
        /// when none of the commands arrived on time.</summary>
        public int MinSlackLastSecond = LinkReport.NoCommand;
        public int DelayRaises;
        public int DelayDrops;
        public int HeldBack;
        public int HolesFilled;

        /// <summary>The running line, for diagnostics and the journal.</summary>
        public string Describe() => string.Format(
            CultureInfo.InvariantCulture,
            "bars {0}, rtt {1}, jitter {2:0.0} ms, delay {3}, buffer {4}, " +
            "behind {5}, last second late {6} / missing {7} / min slack {8}, " +
            "totals late {9} / missing {10} / dropped {11}, delay up {12} / down {13}, " +
            "held back {14}, holes filled {15}",
            Bars,
            RttEstimateMs < 0 ? "?" : RttEstimateMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms",
            JitterMs, InputDelayTicks, RenderBufferTicks, Behind,
            LateLastSecond, MissingLastSecond,
            MinSlackLastSecond == LinkReport.NoCommand ? "-" : MinSlackLastSecond.ToString(CultureInfo.InvariantCulture),
            LateTotal, MissingTotal, DroppedTotal,
            DelayRaises, DelayDrops, HeldBack, HolesFilled);
    }
}
