using ALLATRO.Sim;

namespace ALLATRO.Game;

public sealed partial class MatchToasts
{
    /// <summary>Whether the local player stands on a door it may not take, and the suit of the
    /// card behind it, the suit that opens it.</summary>
    static bool OnLockedGate(MatchView view, HudModel hud, out Suit gateSuit)
    {
        gateSuit = Suit.Joker;
        var m = view?.Match;
        int seat = hud.LocalSeat;
        if (m == null || seat < 0 || seat >= m.Players.Count || !m.Players[seat].InPlay) return false;
        if (!WorldTopology.TryParseBoardName(m.Map.Name, out var here, out _)) return false;
        foreach (var row in hud.Doors)
        {
            if (row.Usable || row.Cell != m.Players[seat].Pos || row.Door < 0 || row.Door >= WorldTopology.DoorCount) continue;
            gateSuit = WorldTopology.Exit(here, row.Door).To.Suit;
            return true;
        }
        return false;
    }
}
