/*
 * Maps a card to theme keys: jokers get the joker ecosystem and no segment, other cards get an
 * ecosystem by suit and a segment by level.
 */
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>牌面到主题的映射：生态按花色，段位按等级。</summary>
    public static class ThemeTable
    {
        public const string JokerEcosystem = "joker";
        public const string NoSegment = "-";

        public static readonly Color NeutralBrass = new Color32(200, 162, 74, 255);
        public static readonly string[] Ecosystems = { "spades", "hearts", "diamonds", "clubs" };
        public static readonly string[] Segments = { "low", "mid", "high" };

        public static string SegmentOf(Card card)
        {
            if (card.IsJoker) return NoSegment;
            int level = WorldConfig.LevelIndex(card);
            // Levels 10 and up are high, 5–9 are mid, and everything below is low.
            if (level >= 10) return "high";
            if (level >= 5) return "mid";
            return "low";
        }

        /// <summary>
        /// The numeric Suit value indexes Ecosystems directly, so its order selects the name.
        /// </summary>
        public static string EcosystemOf(Card card) =>
            card.IsJoker ? JokerEcosystem : Ecosystems[(int)card.Suit];

        /// <summary>
        /// Returns six hex digits without alpha or a leading '#'.
        /// </summary>
        public static string ToHex(Color c) => ColorUtility.ToHtmlStringRGB(c);
    }
}
