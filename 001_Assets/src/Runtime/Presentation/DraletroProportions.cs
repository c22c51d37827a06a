using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>身体的比例：挂在身体上，步态按腿长算（与 BodyArchetypes 的 LegLength 同义）。</summary>
    public sealed class DraletroProportions : MonoBehaviour
    {
        public float LegLength = 1.3f;
    }
}
