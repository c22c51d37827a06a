using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Dance clips for the stage: the clips, which of them are steps, and how
    /// much each pose relaxes.
    /// </summary>
    public sealed class StageClips : ScriptableObject
    {
        public AnimationClip[] Clips = new AnimationClip[0];

        public bool[] Steps = new bool[0];

        public float[] Slip = new float[0];

        public bool Stepping(int index) =>
            Steps != null && index >= 0 && index < Steps.Length && Steps[index];
    }
}
