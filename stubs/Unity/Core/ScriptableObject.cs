// Stand-in for Unity (ScriptableObject): not Unity's code; only what ALLATRO's scripts call.
namespace UnityEngine
{
    public partial class ScriptableObject : Object { }
}
