using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Debug-only switches (G32.3): whether debug behaviour is in play, and which wording a
    /// key points at - its own, or the <c>.release</c> entry beside it (G32.3.1).
    /// </summary>
    public static class DebugTools
    {
        /// <summary>Makes a development build behave and word itself as a release build
        /// (G27.8.6-7, G32.3.3).</summary>
        public static bool SimulateRelease;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => SimulateRelease = false;

        /// <summary>Whether debug-only behaviour and wording are in play: a development build, and
        /// not the one a release mode is standing in for.</summary>
        public static bool On => Debug.isDebugBuild && !SimulateRelease;

        /// <summary>The wording a key points at - its own entry on a development build, and the
        /// <c>.release</c> entry beside it otherwise, where one exists (G32.3.1).</summary>
        public static string Text(string key) => On || !Locale.Has(key + ".release") ? key : key + ".release";
    }
}
