/*
 * Enumerations for the collection and social features: item kinds, leaderboard metric and scope,
 * reward kinds, fusion outcomes, and a flag set of achievements. Several of them travel on the
 * wire as a single byte.
 */
using System;

namespace ALLATRO.Sim.Collection
{
    public enum CollectionKind { Card, Figurine }

    /// <summary>The boards, in the order the board draws its tabs.</summary>
    public enum LeaderboardMetric : byte { Completion, Rarity, Captures, Hands }

    public enum LeaderboardScope : byte { Global, Friends, Self }

    /// <summary>Achievement bits, SuitSpades .. EcosystemClubs; persisted as an int.</summary>
    [Flags]
    public enum Achievement
    {
        None = 0,
        SuitSpades = 1 << 0,
        SuitHearts = 1 << 1,
        SuitDiamonds = 1 << 2,
        SuitClubs = 1 << 3,
        DeckAny = 1 << 4,
        DeckSilver = 1 << 5,
        DeckGold = 1 << 6,
        DeckCrystal = 1 << 7,
        FourOfAKind = 1 << 8,
        StraightFlush = 1 << 9,
        EcosystemSpades = 1 << 10,
        EcosystemHearts = 1 << 11,
        EcosystemDiamonds = 1 << 12,
        /// <summary>
        /// The fourteen flags use bits 0 through 13, so all of them together make 16383 and fit
        /// easily in an int.
        /// </summary>
        EcosystemClubs = 1 << 13,
    }

    public enum RewardKind : byte { Preset, Decal, Colour, Accessory }

    /// <summary>
    /// Read back from a single byte in WireFormat.ReadFuseResult.
    /// </summary>
    public enum FuseResult { Fused, NotEnoughCopies, TopGrade, InvalidItem, UnknownAccount }
}
