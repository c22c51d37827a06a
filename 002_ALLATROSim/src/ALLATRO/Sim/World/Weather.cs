namespace ALLATRO.Sim
{
    /// <summary>The weather over a board; the look of each kind is the game's.</summary>
    public enum Weather { Clear, Rain, DirectionalRain, Snow, Windy, Fog }
}
