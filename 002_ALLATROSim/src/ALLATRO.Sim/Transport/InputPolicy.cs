namespace ALLATRO.Sim.Transport
{
    /// <summary>
    /// Rules for combining and filtering sampled player input.
    /// </summary>
    public static class InputPolicy
    {
        /// <summary>Merges two samples taken in one play frame: movement of the
        /// later (the earlier's when the later has none), presses of either;
        /// the newer melt target wins.</summary>
        public static PlayerCommand Merge(PlayerCommand earlier, PlayerCommand later)
        {
            PlayerCommand merged = later;
            if (!merged.HasMove && earlier.HasMove)
            {
                merged.HasMove = true;
                merged.Move = earlier.Move;
            }
            merged.StruggleTap |= earlier.StruggleTap;
            merged.PlaceBomb |= earlier.PlaceBomb;
            merged.PlaceTrap |= earlier.PlaceTrap;
            merged.Extract |= earlier.Extract;
            if (!merged.Melt && earlier.Melt)
            {
                merged.Melt = true;
                merged.MeltIndex = earlier.MeltIndex;
            }
            return merged;
        }

        /// <summary>Strips everything from a command except movement.</summary>
        public static PlayerCommand MoveOnly(PlayerCommand command) => new PlayerCommand
        {
            HasMove = command.HasMove,
            Move = command.Move,
            MeltIndex = -1
        };

        public static bool HasPress(PlayerCommand c) =>
            c.StruggleTap || c.PlaceBomb || c.PlaceTrap || c.Extract || c.Melt;
    }
}
