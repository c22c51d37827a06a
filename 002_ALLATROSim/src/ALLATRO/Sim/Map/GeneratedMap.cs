namespace ALLATRO.Sim
{
    // One generated map together with how it was made.
    public sealed class GeneratedMap
    {
        public MapDefinition Map;
        public LayoutKnobs Knobs;
        public string Text;
        public int Seed;
        public int Attempts;
        public string Verdict;
        public int[] EntranceCosts;
    }
}
