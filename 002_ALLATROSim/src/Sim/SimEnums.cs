namespace ALLATRO.Sim
{
    /// <summary>Card suits; the order fixes <see cref="Card.Index"/> and the world's suit bits.</summary>
    public enum Suit : byte { Spades, Hearts, Diamonds, Clubs, Joker }

    /// <summary>Copy grades, lowest first; fusion climbs one step.</summary>
    public enum MaterialGrade { Wood, Silver, Gold, Crystal }

    /// <summary>The five bodies, numbered as <see cref="BodyPool.Keys"/>.</summary>
    public enum BodyArchetype { Standard, Tall, Stout, Legless, Armless }

    public enum MatchPhase { Countdown, Playing, Ended }

    public enum RoundOutcome { None, Captured, TimeUp, AllOut }

    public enum SimEventType
    {
        RoundStarted, RoundEnded,
        PlayerJoined, PlayerLeft, PlayerMoved, PlayerRespawned, PlayerDied, PlayerExtracted,
        TargetRestocked, TargetCaptured, TargetRevealed,
        TrapTriggered, TrapKitCollected, TrapReleased, TrapRearmed, TrapPlaced, TrapDestroyed,
        LootCollected, LootDropped, LootDestroyed,
        BombPlaced, BombExploded, ModelBurned, BoxDestroyed
    }

    /// <summary>Why a trapped player came free; 0 on events that are not releases.</summary>
    public enum ReleaseCause { None, Timeout, Blast, Left }

    public enum LeaveReason { None, Seam }

    /// <summary>How blast shapes are handed out; <see cref="Fixed"/> gives everyone the cross.</summary>
    public enum ShapeAssignment { Fixed, PerPlayerRandom, RoundRandom, PlayerPick }

    /// <summary>What sits on a cell; stored as a byte in snapshots and hashes.</summary>
    public enum CellContent : byte { None, Box, TargetBoxed, TargetRevealed, Loot, Trap, Bomb }

    public enum LayoutStyle { Corridors, Maze, Open, Organic, Halls }

    public enum BotTemper : byte { Balanced, Aggressive, Collector, Cautious }

    public enum CameraMode { Fixed, Follow }

    /// <summary>One player's input for one tick.</summary>
    public struct PlayerCommand
    {
        public bool HasMove;
        public Direction Move;
        public bool StruggleTap;
        public bool PlaceBomb;
        public bool PlaceTrap;
        public bool Extract;
        public bool Melt;
        /// <summary>Haul slot to melt; -1 = the body's suggested slot.</summary>
        public int MeltIndex;
    }

    /// <summary>Drives a seat from inside the host: one command per tick.</summary>
    public interface IBotDriver
    {
        PlayerCommand Think();
    }
}
