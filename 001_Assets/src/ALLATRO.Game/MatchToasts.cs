using ALLATRO.Sim;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Game;

/// <summary>
/// The transient feedback that makes the match's rules visible — each one fires only on the transition into its state.
/// A remind (no bombs, empty hands, trapped, restocked, gate) goes through a shared quota.
/// A hint answers one keypress of the local player.
/// </summary>
public sealed partial class MatchToasts
{
    // Per-state latches; a toast fires on the state's false→true edge.
    // The first frame after a reset only records the baseline.
    bool _primed;
    bool _noBombs;
    bool _urgent;
    bool _empty;
    bool _trapped;
    bool _gate;
    bool _locked;
    bool _restocking;
    bool _onTakenCard;

    int _board = -1;   // the boardsBuilt value last seen; a change primes the next read
    int _seat = -2;    // the local seat; a change primes the next read

    public void Reset() => _primed = false;

    /// <summary>Once a frame, after the shell has moved the sim.</summary>
    public void Observe(HudModel hud, int boardsBuilt, MatchView? view)
    {
        if (hud == null || hud.Lobby)
        {
            _primed = false;
            return;
        }

        if (boardsBuilt != _board || hud.LocalSeat != _seat)
        {
            _board = boardsBuilt;
            _seat = hud.LocalSeat;
            _primed = false;
        }

        HudModel.SeatRow row = null;
        foreach (var s in hud.Seats)
        {
            if (s.Local && s.Seat == hud.LocalSeat) { row = s; break; }
        }
        if (row == null || !row.Present)
        {
            _primed = false;
            return;
        }

        bool alive    = row.Alive && !row.Extracted;
        bool noBombs  = alive && row.NoBombs;
        bool urgent   = noBombs && row.MeltUrgent;
        bool empty    = alive && row.Bombs == 0 && row.BagCount == 0;
        bool trapped  = alive && row.Stunned;

        bool gate = false;
        foreach (var d in hud.Doors)
        {
            if (d.Gate && d.LocalDwelling) { gate = true; break; }
        }

        // Restocking is read off RestockSeconds.
        bool restocking = hud.WorldMode && hud.RestockSeconds > 0f;

        // Standing on a locked gate also names the suit that opens it.
        Suit gateSuit = Suit.Joker;
        bool locked = alive && hud.WorldMode && OnLockedGate(view, hud, out gateSuit);
        // Standing on the revealed centre card while it is still locked.
        bool onTakenCard = alive && hud.WorldMode && hud.CentreLockSeconds > 0f && OnRevealedCard(view, hud.LocalSeat);

        if (_primed)
        {
            if (noBombs   && !_noBombs)   Remind(ToastKind.Info,    "toast.match.no_bombs");
            if (empty     && !_empty)     Remind(ToastKind.Info,    "toast.match.empty");
            if (trapped   && !_trapped)   Remind(ToastKind.Warning, "toast.match.trapped");
            if (gate      && !_gate)      Remind(ToastKind.Info,    "toast.match.gate");
            if (locked && !_locked && HintQuota.Take("toast.match.gate_locked", 3))
                Toast.Show(ToastKind.Info, "toast.match.gate_locked", Card.SuitSymbol(gateSuit), SuitCards(view, gateSuit));
            if (!restocking && _restocking && alive) Remind(ToastKind.Success, "toast.match.restocked");
            if (onTakenCard && !_onTakenCard)
                Toast.Hint(ToastKind.Info, "toast.match.card_locked", BoardCardName(view), UiNodes.Clock(hud.CentreLockSeconds));
        }

        _noBombs    = noBombs;
        _urgent     = urgent;
        _empty      = empty;
        _trapped    = trapped;
        _gate       = gate;
        _locked     = locked;
        _restocking = restocking;
        _onTakenCard = onTakenCard;
        _primed     = true;
    }

    /// <summary>A remind is dropped once its quota is spent.</summary>
    static void Remind(ToastKind kind, string key)
    {
        if (!HintQuota.Take(key, 3)) return;
        Toast.Show(kind, key);
    }

    /// <summary>
    /// The local player pressed a key — answer with a hint naming what blocked it, if anything did.
    /// </summary>
    public static void KeyPressed(Match m, int seat, PlayerCommand keys, bool meltComing)
    {
        if (m == null || seat < 0 || seat >= m.Players.Count) return;
        var p = m.Players[seat];
        if (!p.InPlay) return;

        var reason = Refusal(m, p, keys, meltComing);
        if (reason == null) return;
        Toast.Hint(ToastKind.Info, reason);
    }

    /// <summary>
    /// The key of the reason a command is refused, read off the player's cell — or null when nothing blocks it.
    /// </summary>
    static string Refusal(Match m, PlayerState p, PlayerCommand keys, bool meltComing)
    {
        var cell = m.Grid[p.Pos.X, p.Pos.Y];
        bool stunned = p.StunRemaining > 0;

        if (keys.Melt && p.Haul.Count == 0) return "toast.key.no_melt";

        if (keys.PlaceBomb)
        {
            if (stunned)
            {
                if (!m.Rules.BlastOutAllowed)        return "toast.key.blast_off";
                if (cell.BombId >= 0)                return "toast.key.bomb_here";
                if (p.Bombs <= 0 && !(meltComing && p.Haul.Count > 0)) return "toast.key.blast_none";
            }
            else if (p.Bombs <= 0 && !(meltComing && p.Haul.Count > 0))
            {
                if (p.Haul.Count <= 0)               return "toast.match.empty";
                return "toast.match.no_bombs";
            }
            else
            {
                if (cell.BombId >= 0)                return "toast.key.bomb_here";
                if (cell.IsEntrance)                 return "toast.key.bomb_door";
                if (cell.Content != CellContent.None) return "toast.key.bomb_cell";
            }
        }

        if (keys.PlaceTrap)
        {
            if (stunned)                             return "toast.key.trap_trapped";
            if (p.Traps <= 0)                        return "toast.key.no_traps";
            if (cell.IsEntrance)                     return "toast.key.trap_door";
            if (p.Pos == m.Map.Target)               return "toast.key.trap_centre";
            if (cell.Content != CellContent.None)    return "toast.key.trap_here";
        }

        if (keys.Extract)
        {
            if (m.WorldMode)                         return "toast.key.door";
            if (!cell.IsEntrance)                    return "toast.key.door_e";
        }

        return null;
    }

    /// <summary>Whether the seat's player stands on the map's target cell while it holds the key layer.</summary>
    static bool OnRevealedCard(MatchView view, int seat)
    {
        var m = view?.Match;
        if (m == null || seat < 0 || seat >= m.Players.Count) return false;
        var p = m.Players[seat];
        var c = m.Map.Target;
        return p.InPlay && p.Pos == c && m.Grid[c.X, c.Y].Content == CellContent.TargetRevealed;
    }

    /// <summary>The short card name of the board, or empty when the map name doesn't parse as one.</summary>
    static string BoardCardName(MatchView view)
        => view?.Match == null || !WorldTopology.TryParseBoardName(view.Match.Map.Name, out var c, out _)
            ? "" : CardNames.Short(c);

    /// <summary>How many values of a suit the local book holds at least one copy of.</summary>
    static int SuitCards(MatchView view, Suit suit)
    {
        CollectionBook book = view?.Client != null && view.Client.Collection != null ? view.Client.Collection.Book : null;
        if (book == null || suit == Suit.Joker) return 0;
        int n = 0;
        for (int v = 1; v <= 13; v++) if (book.CopiesOf(new Card(suit, v)) > 0) n++;
        return n;
    }
}
