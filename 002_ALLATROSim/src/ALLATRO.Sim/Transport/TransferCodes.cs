using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ALLATRO.Sim.Transport
{
    /// <summary>
    /// Transfer codes: 8 CSPRNG digits, displayed 4+4, valid 10 minutes, five
    /// wrong tries allowed.
    /// </summary>
    public static class TransferCodes
    {
        public const int Digits = 8;

        /// <summary>The regulated 10 minutes.</summary>
        public const int ValidSeconds = 600;

        /// <summary>The regulated five wrong tries.</summary>
        public const int MaxWrongTries = 5;

        private const uint Modulus = 100_000_000u;

        /// <summary>Largest multiple of 10^8 below 2^32 (42 × 10^8): a draw at
        /// or above this would skew the low digits, so it is redrawn — the code
        /// stays exactly uniform over the hundred million values.</summary>
        private const uint Limit = 4_200_000_000u;

        private static readonly RandomNumberGenerator Source = RandomNumberGenerator.Create();

        /// <summary>A new code: eight CSPRNG decimal digits, zero-padded.</summary>
        public static string New()
        {
            byte[] raw = new byte[4];
            uint value;
            do
            {
                lock (Source)
                {
                    Source.GetBytes(raw);
                }
                value = (uint)(raw[0] | (raw[1] << 8) | (raw[2] << 16) | (raw[3] << 24));
            } while (value >= Limit);
            return (value % Modulus).ToString("D" + Digits, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The digit string itself, normalized by stripping spaces and dashes
        /// and accepting fullwidth digits, so a typed code reads the same as
        /// the minted one. Null for anything that is not exactly eight digits
        /// once cleaned.
        /// </summary>
        public static string Normalize(string typed)
        {
            if (typed == null) return null;
            StringBuilder digits = new StringBuilder(Digits);
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                if (c >= '0' && c <= '9') digits.Append(c);
                else if (c >= '\uFF10' && c <= '\uFF19') digits.Append((char)('0' + (c - '\uFF10')));
                else if (c == '-' || c == '\uFF0D' || char.IsWhiteSpace(c)) continue;
                else return null;
                if (digits.Length > Digits) return null;
            }
            return digits.Length == Digits ? digits.ToString() : null;
        }

        /// <summary>Display form: the eight digits grouped 4+4.</summary>
        public static string Format(string code) =>
            code == null || code.Length != Digits
                ? code
                : code.Substring(0, Digits / 2) + " " + code.Substring(Digits / 2);
    }

    /// <summary>A transfer code as received, with the moment it arrived.</summary>
    public sealed class TransferCodeGrant
    {
        public string Code;
        public int ValidSeconds;
        public long ReceivedAtMs;

        public long ExpiresAtMs => ReceivedAtMs + ValidSeconds * 1000L;

        /// <summary>Whole seconds left at <paramref name="nowMs"/>, rounded up, never below zero.</summary>
        public int SecondsLeft(long nowMs) => (int)Math.Max(0L, (ExpiresAtMs - nowMs + 999L) / 1000L);
    }
}
