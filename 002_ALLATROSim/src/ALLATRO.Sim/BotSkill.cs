/*
 * Holds a bot's skill budget and an inclusive range from which one is drawn at random. The full
 * BotSkill constructor clamps every input, so Parse, Draw and Middle all yield in-range skills,
 * and Parse reads back what ToString writes. BotSkillRange.Draw calls the random source four times
 * in a fixed order (reaction, error, hesitate, temper), so one seed always gives the same draw
 * sequence.
 */
using System;

namespace ALLATRO.Sim {
    /// <summary>One bot's skill budget: reaction time in ticks, the chance in percent of a blundered move,
    /// the chance in percent to hesitate, its attention in cells and its temper.</summary>
    public struct BotSkill : IEquatable<BotSkill> {
        public int ReactionTicks;
        public int ErrorPercent;
        public int HesitatePercent;

        public int AttentionCells;

        /// <summary>Playstyle bent (<see cref="BotTemper"/>); default <see cref="BotTemper.Balanced"/>.</summary>
        public BotTemper Temper;

        public const int HesitateMinTicks = 5;
        public const int HesitateMaxTicks = 15;

        public const int MaxReactionTicks = 60;

        /// <summary>
        /// Chains to the full constructor with no hesitation, no attention and Balanced temper, so
        /// the same clamping applies.
        /// </summary>
        public BotSkill(int reactionTicks, int errorPercent)
            : this(reactionTicks, errorPercent, 0, 0, BotTemper.Balanced) { }

        public BotSkill(int reactionTicks, int errorPercent, int hesitatePercent, int attentionCells,
                        BotTemper temper) {
            // Reaction is clamped to 0..60 (75 becomes 60, -3 becomes 0), error and hesitate to
            // 0..100, and attention is only floored at 0.
            ReactionTicks = Math.Max(0, Math.Min(MaxReactionTicks, reactionTicks));
            ErrorPercent = Math.Max(0, Math.Min(100, errorPercent));
            HesitatePercent = Math.Max(0, Math.Min(100, hesitatePercent));
            AttentionCells = Math.Max(0, attentionCells);
            Temper = temper;
        }

        public static BotSkill Perfect { get { return new BotSkill(0, 0); } }
        public bool IsPerfect { get {
            // A reaction of 1 still counts as perfect, although Perfect itself uses 0.
            return ReactionTicks <= 1 && ErrorPercent == 0 && HesitatePercent == 0
                && AttentionCells == 0 && Temper == BotTemper.Balanced;
        } }

        /// <summary>"REACTION:ERROR" or "REACTION:ERROR:HESITATE:ATTENTION[:TEMPER]"; empty means
        /// <see cref="Perfect"/>.</summary>
        public static BotSkill Parse(string spec) {
            // Null or empty returns Perfect; whitespace-only text splits into one part and throws
            // below.
            if (string.IsNullOrEmpty(spec)) return Perfect;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string[] parts = spec.Split(':');
            // Only 2, 4 or 5 parts are accepted, so "10:5:3" throws.
            if (parts.Length != 2 && parts.Length != 4 && parts.Length != 5)
                throw new FormatException("bot skill wants REACTION:ERROR or REACTION:ERROR:HESITATE:ATTENTION"
                    + "[:TEMPER], got '" + spec + "'");
            // Invariant culture makes the digits parse the same under any locale; out-of-range
            // numbers are clamped by the constructor, so "90:150" gives 60:100.
            int reaction = int.Parse(parts[0].Trim(), inv), error = int.Parse(parts[1].Trim(), inv);
            if (parts.Length == 2) return new BotSkill(reaction, error);
            int hesitate = int.Parse(parts[2].Trim(), inv), attention = int.Parse(parts[3].Trim(), inv);
            BotTemper temper = BotTemper.Balanced;
            // The temper name is matched ignoring case, so the lower-case form that ToString
            // writes parses back; an unknown name throws from Enum.Parse.
            if (parts.Length == 5) temper = (BotTemper)Enum.Parse(typeof(BotTemper), parts[4].Trim(), true);
            return new BotSkill(reaction, error, hesitate, attention, temper);
        }

        public override string ToString() {
            // The short form is written only when the extra fields hold their defaults, which is
            // exactly what two-part Parse restores, so Parse(ToString()) equals the original.
            return HesitatePercent == 0 && AttentionCells == 0 && Temper == BotTemper.Balanced
                ? ReactionTicks + ":" + ErrorPercent
                : ReactionTicks + ":" + ErrorPercent + ":" + HesitatePercent + ":" + AttentionCells
                    + ":" + Temper.ToString().ToLowerInvariant();
        }
        public bool Equals(BotSkill other) { return ReactionTicks == other.ReactionTicks && ErrorPercent == other.ErrorPercent && HesitatePercent == other.HesitatePercent && AttentionCells == other.AttentionCells && Temper == other.Temper; }
        public override bool Equals(object obj) { return obj is BotSkill && Equals((BotSkill)obj); }
        public override int GetHashCode() {
            // Mixes all five fields that Equals compares, so equal skills hash equal.
            return ((ReactionTicks * 397 ^ ErrorPercent) * 31 + HesitatePercent) * 31 + AttentionCells * 7
                + (byte)Temper;
        }
    }

    /// <summary>An inclusive range a roster bot's skill randomises inside; the skill type clamps.</summary>
    public struct BotSkillRange : IEquatable<BotSkillRange> {
        public int ReactionMin, ReactionMax, ErrorMin, ErrorMax;

        public BotSkillRange(int reactionMin, int reactionMax, int errorMin, int errorMax) {
            ReactionMin = reactionMin;
            ReactionMax = reactionMax;
            ErrorMin = errorMin;
            ErrorMax = errorMax;
        }

        public const int HesitateMin = 10, HesitateMax = 20;

        /// <summary>Attention span every randomised draw gets.</summary>
        public const int Attention = 6;

        /// <summary>
        /// Balanced is not in this list, so a drawn bot never has a Balanced temper; only Middle
        /// gives Balanced.
        /// </summary>
        private static readonly BotTemper[] Tempers = { BotTemper.Aggressive, BotTemper.Collector, BotTemper.Cautious };

        /// <summary>One bot's skill, drawn from the given random source, so the same seed is the same team.</summary>
        public BotSkill Draw(System.Random rng) {
            if (rng == null) throw new ArgumentNullException("rng");
            // Next(n) returns 0..n-1, so the +1 includes the maximum: 8..12 calls Next(5) and
            // yields 8..12. A reversed range has span 0 and yields the minimum.
            int reaction = ReactionMin + rng.Next(Math.Max(0, ReactionMax - ReactionMin) + 1);
            int error = ErrorMin + rng.Next(Math.Max(0, ErrorMax - ErrorMin) + 1);
            // Hesitation is always drawn from 10..20, whatever the range fields hold.
            int hesitate = HesitateMin + rng.Next(HesitateMax - HesitateMin + 1);
            BotTemper temper = Tempers[rng.Next(Tempers.Length)];
            return new BotSkill(reaction, error, hesitate, Attention, temper);
        }

        /// <summary>Midpoint skill, for direct engine calls without a draw.</summary>
        public BotSkill Middle { get {
            // Midpoints use integer division: reaction 8..13 gives 10, and hesitation gives
            // (10+20)/2 = 15.
            return new BotSkill((ReactionMin + ReactionMax) / 2, (ErrorMin + ErrorMax) / 2,
                (HesitateMin + HesitateMax) / 2, Attention, BotTemper.Balanced);
        } }

        /// <summary>Whether a skill's reaction and error lie inside this range.</summary>
        public bool Contains(BotSkill skill) {
            // Only reaction and error are compared; hesitation, attention and temper are ignored.
            return skill.ReactionTicks >= ReactionMin && skill.ReactionTicks <= ReactionMax
                && skill.ErrorPercent >= ErrorMin && skill.ErrorPercent <= ErrorMax;
        }

        public override string ToString() {
            return ReactionMin + "-" + ReactionMax + ":" + ErrorMin + "-" + ErrorMax;
        }
        public bool Equals(BotSkillRange other) { return ReactionMin == other.ReactionMin && ReactionMax == other.ReactionMax && ErrorMin == other.ErrorMin && ErrorMax == other.ErrorMax; }
        public override bool Equals(object obj) { return obj is BotSkillRange && Equals((BotSkillRange)obj); }
        public override int GetHashCode() { return ((ReactionMin * 61 + ReactionMax) * 101 + ErrorMin) * 101 + ErrorMax; }
    }
}
