/*
 * RoundRecorder counts per-seat match events and appends one CSV row per present player to a log
 * file when a round ends. ScaleTrial steps through a fixed list of body scale, camera preset and
 * box size settings and builds a localized description of the current one. Observe receives each
 * match event. A new Match object or a RoundStarted event rebuilds the counters, and RoundEnded
 * triggers Write, which combines those counters with the match's final player state. The bot flag
 * and the label text come from delegates given to the constructor, while ScaleTrial keeps its
 * position in static state.
 */
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    public sealed class RoundRecorder
    {
        /// <summary>
        /// The 24 columns must match the Append order in Write. The died column holds the death
        /// count, and killed holds 1 when that count is above zero.
        /// </summary>
        private const string Header = "time,map,label,round,seats,duration_s,outcome,winner,seat,name,bot,bombs,melts,traps_placed,trap_hits,trapped_by_author,died,killed,kills,loot,trap_kits,treasure,captured,survived";

        private readonly System.Func<int, bool> _isBot;
        private readonly System.Func<string> _label;
        private Match _match;
        private int _roundStartTick;
        private SeatStats[] _stats = new SeatStats[0];
        /// <summary>
        /// Holds the seat of the most recent explosion, which is credited with a kill when another
        /// seat dies; -1 means no explosion since the last reset.
        /// </summary>
        private int _lastBomber = -1;

        /// <summary>
        /// Resolves to a Logs folder beside the Unity data folder, normalized to an absolute path.
        /// </summary>
        public static string Path =>
            System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "Logs", "p0_rounds.csv"));

        /// <summary>
        /// Increases once per row as it is built, and keeps counting across rounds for this
        /// instance.
        /// </summary>
        public int RowsWritten { get; private set; }

        public RoundRecorder(System.Func<int, bool> isBot, System.Func<string> label)
        {
            _isBot = isBot;
            _label = label;
        }

        public void Observe(Match m, SimEvent e)
        {
            // Events from world-mode matches are ignored.
            if (m == null || e == null || m.WorldMode) return;
            // Seeing a different Match object resets the counters so the array matches that
            // match's player count.
            if (!ReferenceEquals(m, _match)) Reset(m);

            switch (e.Type)
            {
                case SimEventType.RoundStarted:
                    Reset(m);
                    break;
                case SimEventType.BombPlaced:
                    Bump(e.PlayerId, s => s.Bombs++);
                    break;
                case SimEventType.BombExploded:
                    _lastBomber = e.PlayerId;
                    break;
                case SimEventType.ModelBurned:
                    Bump(e.PlayerId, s => s.Melts++);
                    break;
                case SimEventType.TrapPlaced:
                    Bump(e.PlayerId, s => s.TrapsPlaced++);
                    break;
                case SimEventType.TrapTriggered:
                    // A trap with a negative OwnerId is counted as trapped by author as well as a
                    // hit.
                    Bump(e.PlayerId, s => { s.TrapHits++; if (e.OwnerId < 0) s.TrappedByAuthor++; });
                    break;
                case SimEventType.PlayerDied:
                    Bump(e.PlayerId, s => s.Died++);
                    // For example, if seat 2's bomb explodes and seat 0 dies, seat 2 gains a kill;
                    // if seat 2 itself dies, no kill is credited.
                    if (_lastBomber >= 0 && _lastBomber != e.PlayerId) Bump(_lastBomber, s => s.Kills++);
                    break;
                case SimEventType.LootCollected:
                    Bump(e.PlayerId, s => s.Loot++);
                    break;
                case SimEventType.TrapKitCollected:
                    Bump(e.PlayerId, s => s.TrapKits++);
                    break;
                case SimEventType.RoundEnded:
                    Write(m, e.Outcome);
                    break;
            }
        }

        private void Reset(Match m)
        {
            _match = m;
            _stats = new SeatStats[m.Players.Count];
            for (int i = 0; i < _stats.Length; i++) _stats[i] = new SeatStats();
            _roundStartTick = m.TickCount;
            _lastBomber = -1;
        }

        private void Bump(int seat, System.Action<SeatStats> f)
        {
            // Seat ids outside the array, such as negative ones, are dropped silently.
            if (seat < 0 || seat >= _stats.Length) return;
            f(_stats[seat]);
        }

        private void Write(Match m, RoundOutcome outcome)
        {
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                string path = Path;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // The header is written only when the file is missing or has zero length.
                bool empty = !System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length == 0;
                var sb = new System.Text.StringBuilder();
                if (empty) sb.Append(Header).Append('\n');

                string now = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv);
                // Countdown ticks are excluded and the result is clamped at zero; for example,
                // start 100, now 700 and countdown 180 give 420 ticks before conversion.
                float duration = RuleSet.ToSeconds(System.Math.Max(0, m.TickCount - _roundStartTick - m.Rules.CountdownTicks));
                int winner = -1;
                // The winner is the first seat that captured the target, or -1 if none did.
                for (int i = 0; i < m.Players.Count; i++) if (m.Players[i].CapturedTarget) { winner = i; break; }
                string label = Csv(_label != null ? (_label() ?? "") : "");

                for (int p = 0; p < m.Players.Count; p++)
                {
                    PlayerState s = m.Players[p];
                    if (!s.Present) continue;
                    // If the player list has grown past the counter array, zeroed counts are used.
                    SeatStats st = p < _stats.Length ? _stats[p] : new SeatStats();
                    sb.Append(now).Append(',')
                      .Append(Csv(m.Map.Name)).Append(',')
                      .Append(label).Append(',')
                      .Append(m.RoundNumber.ToString(inv)).Append(',')
                      .Append(m.PresentCount.ToString(inv)).Append(',')
                      .Append(duration.ToString("0.0", inv)).Append(',')
                      .Append(outcome).Append(',')
                      .Append(winner.ToString(inv)).Append(',')
                      .Append(p.ToString(inv)).Append(',')
                      .Append(Csv(s.Name)).Append(',')
                      .Append(((_isBot != null && _isBot(p)) ? 1 : 0)).Append(',')
                      .Append(st.Bombs).Append(',')
                      .Append(st.Melts).Append(',')
                      .Append(st.TrapsPlaced).Append(',')
                      .Append(st.TrapHits).Append(',')
                      .Append(st.TrappedByAuthor).Append(',')
                      .Append(st.Died).Append(',')
                      .Append(st.Died > 0 ? 1 : 0).Append(',')
                      .Append(st.Kills).Append(',')
                      .Append(st.Loot).Append(',')
                      .Append(st.TrapKits).Append(',')
                      .Append(s.TreasureCount).Append(',')
                      .Append(s.CapturedTarget ? 1 : 0).Append(',')
                      .Append(s.Alive ? 1 : 0).Append('\n');
                    RowsWritten++;
                }
                // All rows are written in one append. Any exception in Write is logged as a
                // warning, and no rows are appended for that round.
                System.IO.File.AppendAllText(path, sb.ToString());
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[ALLATRO] round log not written: " + ex.Message);
            }
        }

        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A field containing a comma, quote or newline is quoted and its quotes are doubled,
            // so a"b becomes "a""b".
            if (s.IndexOfAny(new[] { ',', '"', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private sealed class SeatStats
        {
            public int Bombs, Melts, TrapsPlaced, TrapHits, TrappedByAuthor;
            public int Died, Kills, Loot, TrapKits;
        }
    }

    public static class ScaleTrial
    {
        public struct Level
        {
            public float Body;   // 0 = leave body scale alone
            public int Camera;   // CameraRig preset index
            public float Box;    // box size
        }

        /// <summary>
        /// Entry 0 sets Body to 0, so it keeps the inspector's body scale.
        /// </summary>
        public static readonly Level[] Levels =
        {
            new Level { Body = 0f,    Camera = 0, Box = 1f },
            new Level { Body = 1f,    Camera = 0, Box = 1f },
            new Level { Body = 0.85f, Camera = 0, Box = 1f },
            new Level { Body = 1.15f, Camera = 1, Box = 1f },
            new Level { Body = 1f,    Camera = 1, Box = 1f },
            new Level { Body = 1f,    Camera = 0, Box = 0.8f },
        };

        /// <summary>
        /// Describe indexes this array with Current, so it needs one mark per entry in Levels.
        /// </summary>
        private static readonly string[] Marks = { "①", "②", "③", "④", "⑤", "⑥" };

        public static int Current { get; private set; }

        public static Level Now => Levels[Current];

        /// <summary>
        /// Running at subsystem registration returns Current to 0 at the start of each play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reset() { Current = 0; }

        /// <summary>
        /// Wraps around, so after the last level it returns to index 0.
        /// </summary>
        public static void Next() { Current = (Current + 1) % Levels.Length; }

        /// <summary>
        /// A Body of zero or less falls back to the inspector value.
        /// </summary>
        public static float BodyScale(float inspector) => Now.Body > 0f ? Now.Body : inspector;

        public static string Describe(float inspector)
        {
            Level l = Now;
            // Fills the scale.trial text with the level mark, the effective body scale, the chosen
            // camera preset's pitch and the box size.
            return Locale.L("scale.trial", Marks[Current], BodyScale(inspector).ToString("0.0#"),
                CameraRig.Presets[l.Camera].Pitch.ToString("0"), l.Box.ToString("0.0#"));
        }
    }
}
