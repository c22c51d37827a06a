using ALLATRO.Sim;

namespace ALLATRO.Game
{
    // Tracked, not owned: the object is handed back unchanged.
    public static class PlayScoped
    {
        public static T Track<T>(T obj) where T : UnityEngine.Object => obj;
    }
}
