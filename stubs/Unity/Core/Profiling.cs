// Stand-in for Unity (Unity.Profiling): not Unity's code; only what ALLATRO's scripts call. Markers measure nothing.
using System;

namespace Unity.Profiling
{
    public readonly partial struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;
        public readonly struct AutoScope : IDisposable { public void Dispose() { } }
    }
}
