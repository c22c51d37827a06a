using System.Collections.Generic;

namespace ALLATRO.Game
{
    /// <summary>The in-game Style page's state: which cards the player has marked for assignment
    /// and a THREE-DEEP ring navigation — Cards → Map Packs → Gallery.
    ///
    /// <para>Why three levels: the page shows ALL 54 cards at once, so cards never consume
    /// Left/Right. Choosing happens in two steps: mark cards with Enter (multi-select), then
    /// "Confirm / Change packs" enters the Map Packs level, which previews packs one at a time;
    /// OK assigns the pack to every marked card.</para>
    ///
    /// <para>The UnityEngine-free half: navigation and the write rule. The choice content stays
    /// the one framework-free <see cref="StyleChoices"/>.Picks everywhere.</para></summary>
    public sealed class StylePage
    {
        /// <summary>How deep the ring's navigation is — Cards, then the map packs, then the gallery.</summary>
        public enum Level
        {
            Cards,
            MapPacks,
            Gallery,
        }

        /// <summary>Display rows: the four suits plus the paper row.</summary>
        public const int Rows = 5;
        /// <summary>The paper row (blank + Joker) is always shown; it has no in-box face.</summary>
        public const int JokerRow = 4;

        /// <summary>Which level the ring is drawn at (one ring, three magnifications).</summary>
        public Level Current { get; private set; } = Level.Cards;

        /// <summary>The pack the map packs level would apply, unconfirmed — OK applies it,
        /// Cancel discards it. Null until the level has been opened.</summary>
        public string Pending { get; private set; }

        /// <summary>One-line result of the last assignment; null when nothing to say.</summary>
        public string Status { get; private set; }

        /// <summary>The discovered packs, in the order <see cref="MapStyles.Listed"/> gives them.</summary>
        private readonly List<MapStyles.Entry> _listed;

        /// <summary>
        /// Indexed by card index; Select keeps this array and _order in step, so a card is in
        /// _order exactly when its flag here is true.
        /// </summary>
        private readonly bool[] _selected = new bool[ALLATRO.Sim.Card.DeckSize];
        /// <summary>
        /// Marked cards in the order they were marked; Select's early return keeps it free of
        /// duplicates.
        /// </summary>
        private readonly List<int> _order = new List<int>();
        private int _focus;

        public StylePage()
        {
            _listed = MapStyles.Listed();
            // Focus starts on the first cell of the display (row 0, column 0).
            _focus = new Sim.Card(Sim.Suit.Hearts, 1).Index;
        }

        /// <summary>The discovered packs. Read-only view — use
        /// <see cref="RefreshPacks"/> to re-read at runtime.</summary>
        public IReadOnlyList<MapStyles.Entry> Packs => _listed;

        /// <summary>Re-read the discovered packs. Returns whether anything changed; a pick
        /// still in progress that names a pack that has vanished is discarded.</summary>
        public bool RefreshPacks()
        {
            List<MapStyles.Entry> now = MapStyles.Listed();
            bool same = now.Count == _listed.Count;
            // Compares ids position by position, so the same packs in a new order still count as a
            // change.
            for (int i = 0; same && i < now.Count; i++) { same = now[i].Id == _listed[i].Id; }
            if (same) { return false; }
            _listed.Clear();
            _listed.AddRange(now);
            // Keeps an in-progress preview from naming a pack that can no longer be assigned.
            if (Pending != null && !MapStyles.IsListed(Pending)) { Pending = null; }
            return true;
        }

        /// <summary>The card at one (row, column) cell of the display: columns 0-12 are the
        /// row's suit A..K, the paper row (4) takes column 0 = blank, 1 = Joker. Pure deck geometry.</summary>
        public static bool CardAt(int row, int column, out Sim.Card card)
        {
            card = default;
            if (row < 0 || row >= Rows || column < 0 || column >= 13)
            {
                return false;
            }

            if (row == JokerRow)
            {
                if (column > 1)
                {
                    return false;
                }

                // Column 0 is Joker rank 1 (the blank), column 1 is Joker rank 2 (the Joker).
                card = new Sim.Card(Sim.Suit.Joker, column == 0 ? 1 : 2);
                return true;
            }

            // Rows 0-3 are cast straight to Sim.Suit, so the display's row order follows that
            // enum's order. Column 0 gives rank 1 (A), column 12 gives rank 13 (K).
            card = new Sim.Card((Sim.Suit)row, column + 1);
            return true;
        }

        /// <summary>Whether a card is marked for assignment (checkbox on).</summary>
        public bool IsSelected(int card)
        {
            // Out-of-range indexes read as unmarked instead of throwing.
            return card >= 0 && card < _selected.Length && _selected[card];
        }

        /// <summary>The card under the Cards-level focus.</summary>
        public int Focus => _focus;

        /// <summary>How many cards are marked.</summary>
        public int SelectedCount => _order.Count;

        /// <summary>Mark (or unmark) one card. Page-level only: at any other level this is
        /// ignored — the page widget is not interactive there, and a blind toggle would
        /// mark cards nobody can see marked.</summary>
        public void Toggle(int card)
        {
            // Out-of-range indexes are ignored as well as other levels.
            if (Current != Level.Cards || card < 0 || card >= _selected.Length)
            {
                return;
            }

            // The focus follows the click whether the card was marked or unmarked.
            Select(card, !_selected[card]);
            _focus = card;
            Status = null;
        }

        /// <summary>Mark a whole deck row together (the paper row: blank AND Joker) — clicking
        /// an empty cell is the natural gesture for "all of this row". Unmarks instead when
        /// all of the row is already marked. Page-level only; ignored elsewhere.</summary>
        public void ToggleRow(int row)
        {
            if (Current != Level.Cards)
            {
                return;
            }

            List<int> cells = new List<int>();
            for (int column = 0; column < 13; column++)
            {
                if (CardAt(row, column, out Sim.Card card))
                {
                    cells.Add(card.Index);
                }
            }

            // Rows outside 0..4 yield no cells and change nothing.
            if (cells.Count == 0)
            {
                return;
            }

            // One unmarked cell is enough to mark the whole row; only a fully marked row is
            // cleared. With 12 of 13 marked, the click marks the 13th.
            bool all = true;
            foreach (int index in cells)
            {
                all &= _selected[index];
            }

            foreach (int index in cells)
            {
                Select(index, !all);
            }

            // The focus goes to the row's first cell whether the row was marked or cleared.
            _focus = cells[0];
            Status = null;
        }

        private void Select(int card, bool on)
        {
            // Skipping unchanged cards keeps _order free of duplicates and stops Remove from
            // running on a card that is absent.
            if (_selected[card] == on)
            {
                return;
            }

            _selected[card] = on;
            if (on)
            {
                _order.Add(card);
            }
            else
            {
                _order.Remove(card);
            }
        }

        /// <summary>A card's current pack id (its Resources style, else the canonical one) — used
        /// to decide whether a pick would change anything and how the picker displays.</summary>
        public static string PackOf(int card)
        {
            return MapStyles.IdFor(Sim.Card.FromIndex(card));
        }

        /// <summary>Whether a card has a REAL pick (its Resources style) — gates the styled/default
        /// badge, which a reset must clear even though PackOf would still say canonical.</summary>
        public static bool IsPicked(int card)
        {
            return MapStyles.PickFor(Sim.Card.FromIndex(card)) != null;
        }

        /// <summary>The pack every marked card currently uses, or null when they disagree — the
        /// map packs level opens previewing the shared pack (the common case: one default).</summary>
        public string CommonPack()
        {
            // Also null when nothing is marked.
            string common = null;
            foreach (int card in _order)
            {
                string pack = PackOf(card);
                if (common == null)
                {
                    common = pack;
                }
                else if (common != pack)
                {
                    return null;
                }
            }

            return common;
        }

        /// <summary>Whether any marked card actually ships a pack (the ⟲ reset's enabled gate).</summary>
        public bool AnyPicked()
        {
            foreach (int card in _order)
            {
                if (IsPicked(card))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Drop the marked cards' REAL picks (the ⟲ reset), back to canonical.
        /// Page-level only.</summary>
        public void RestoreDefaults()
        {
            if (Current != Level.Cards || SelectedCount == 0)
            {
                return;
            }

            // Edits go into a fresh Picks built by Copy; the instance Read returned is left
            // untouched until Write stores the result.
            StyleChoices.Picks picks = Copy(StyleChoices.Read());
            int reset = 0;
            foreach (int card in _order)
            {
                if (picks.Cards.Remove(card))
                {
                    reset++;
                }
            }

            StyleChoices.Write(picks);
            Status = null;
            // reset counts only cards that actually had a pick, so it can be 0 even with cards
            // marked.
            Toast.Show(ToastKind.Success, "style.page.restored", reset);
        }

        /// <summary>Confirm the selection and move to the map packs level (the
        /// "Confirm / Change packs" button). Needs at least one marked card.</summary>
        public void OpenMapPacks()
        {
            if (Current != Level.Cards)
            {
                return;
            }

            if (SelectedCount == 0)
            {
                Toast.Show(ToastKind.Warning, "style.page.pick_cards_first");
                return;
            }

            // Toggle moves the focus even when it unmarks, so the focus can rest on an unmarked
            // card; it then jumps to the most recently marked one so the preview shows on a card
            // the OK will change. _order is non-empty here because SelectedCount was checked
            // above.
            if (!_selected[_focus])
            {
                _focus = _order[_order.Count - 1];
            }

            Current = Level.MapPacks;
            // Null when the marked cards use different packs; Use then writes nothing unless a
            // Pick sets a pack first.
            Pending = CommonPack();
            Status = null;
        }

        /// <summary>Preview one pack — no state change until OK.</summary>
        public void Pick(string id)
        {
            if (Current == Level.MapPacks && MapStyles.IsListed(id))
            {
                Pending = id;
            }
        }

        /// <summary>Open the map packs level's gallery over the page.</summary>
        public void OpenGallery()
        {
            if (Current != Level.MapPacks)
            {
                return;
            }

            Current = Level.Gallery;
            Status = null;
        }

        /// <summary>OK from the packs level: assign the pending pack to every marked card and
        /// return to the Cards level. Assigning a card's CANONICAL pack removes its pick (the
        /// override-only rule), so a card's badge honestly reads "styled" vs "default".</summary>
        public void Use()
        {
            if (Current != Level.MapPacks)
            {
                return;
            }

            // With no pending pack, OK simply returns to the Cards level and writes nothing.
            if (Pending != null)
            {
                Assign(Pending);
            }

            Current = Level.Cards;
            Pending = null;
        }

        /// <summary>Cancel from the packs level: discard the preview, keep the marks. Cancel from
        /// the gallery: back to the packs level (the discard belongs to that level).</summary>
        public void Cancel()
        {
            // Leaving the gallery keeps Pending; only leaving the packs level discards it.
            if (Current == Level.Gallery)
            {
                Current = Level.MapPacks;
                return;
            }

            Leave();
        }

        /// <summary>Return to the Cards level, discarding any pending preview; the marks stay.</summary>
        public void Leave()
        {
            Current = Level.Cards;
            Pending = null;
            Status = null;
        }

        private void Assign(string packId)
        {
            // Captured before the write for the toast's card count.
            int count = SelectedCount;
            // An id that is not listed writes nothing and shows no toast.
            if (count == 0 || !MapStyles.IsListed(packId))
            {
                return;
            }

            StyleChoices.Picks picks = Copy(StyleChoices.Read());
            foreach (int card in _order)
            {
                // Override-only rule: picking a card's canonical pack deletes its entry instead of
                // storing it, so IsPicked turns false.
                if (MapStyles.DefaultIdFor(Sim.Card.FromIndex(card)) == packId)
                {
                    picks.Cards.Remove(card);
                }
                else
                {
                    picks.Cards[card] = packId;
                }
            }

            StyleChoices.Write(picks);
            Status = null;
            // count includes cards whose entry was removed because the pack was their canonical
            // one.
            Toast.Show(ToastKind.Success, "style.page.applied", count, PackName(packId));
        }

        /// <summary>The pack the page's stage should currently show: the pending preview while in
        /// the packs level, else the focused card's own pack.</summary>
        public string PreviewPack => Current != Level.Cards && Pending != null ? Pending : PackOf(_focus);

        /// <summary>The card the page's stage previews (the focused one — its face changes with
        /// the pending pack, so the player sees the preview on the box they ask about).</summary>
        public Sim.Card PreviewCard => Sim.Card.FromIndex(_focus);

        /// <summary>A pack id's display name (the Resources-declared "name", verbatim).</summary>
        public static string PackName(string id)
        {
            foreach (MapStyles.Entry entry in MapStyles.Index)
            {
                if (entry.Id == id)
                {
                    return entry.DisplayName;
                }
            }

            // An id missing from the index shows as the id itself.
            return id;
        }

        private static StyleChoices.Picks Copy(StyleChoices.Picks from)
        {
            StyleChoices.Picks copy = new StyleChoices.Picks();
            foreach (KeyValuePair<int, string> pick in from.Cards)
            {
                copy.Cards[pick.Key] = pick.Value;
            }

            return copy;
        }
    }
}
