// Stand-in for Unity (UnityEngine.SceneManagement): not Unity's code; only what ALLATRO's scripts call. The player builds scenes through StandIn.Host.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        static int _handles;
        internal Scene(string name) { this.name = name; handle = ++_handles; }
        public string name { get; }
        public int handle { get; }
        public bool IsValid() => handle != 0;
    }

    public static partial class SceneManager
    {
        internal static Scene active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        /// <summary>The scene is switched at the end of the frame (StandIn.Host builds it through Host.SceneBuilder).</summary>
        public static void LoadScene(string sceneName) => StandIn.Host.RequestScene(sceneName);
        /// <summary>
        /// Always passes Single here; Unity passes the mode the scene was actually loaded with.
        /// </summary>
        internal static void RaiseLoaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
        internal static void RaiseUnloaded(Scene s) => sceneUnloaded?.Invoke(s);
    }
}
