/*
 * Validates, clamps and parses integer or text values into BodyArchetype, treating only 0 to 4 as
 * valid.
 */
namespace ALLATRO.Sim
{
    /// <summary>
    /// Helpers for the five body archetypes, numbered 0..4.
    /// </summary>
    public static class BodyArchetypes
    {
        public const int Count = 5;

        public static bool IsValid(int value) { return value >= 0 && value < Count; }

        public static BodyArchetype Sanitize(int value)
        {
            // Out-of-range values such as -1 or 5 fall back to Standard rather than becoming an
            // undefined enum value.
            return IsValid(value) ? (BodyArchetype)value : BodyArchetype.Standard;
        }

        /// <summary>"0".."4" or the archetype name, case-insensitive; null when neither.</summary>
        public static BodyArchetype? Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // A numeric string never reaches name matching, so "7" returns null.
            if (int.TryParse(text, out var number))
                return IsValid(number) ? (BodyArchetype?)(BodyArchetype)number : null;
            for (int i = 0; i < Count; i++)
                if (string.Equals(((BodyArchetype)i).ToString(), text, System.StringComparison.OrdinalIgnoreCase))
                    return (BodyArchetype)i;
            return null;
        }
    }
}
