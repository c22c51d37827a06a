using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>The draletro animation clips the round and the showcase play -- one asset both scenes read, so the assignments live once.</summary>
    public sealed class AvatarClips : ScriptableObject
    {
        /// <summary>Loaded from Resources by either scene: one clip set, one file, no cross-scene references to keep wired.</summary>
        public const string ResourceName = "AvatarClips";

        public AnimationClip[] Actions = new AnimationClip[0];

        /// <summary>The clip a body plays while it stands.</summary>
        public AnimationClip Idle;

        static AvatarClips _shared;
        public static AvatarClips Shared
            => _shared != null ? _shared : _shared = Resources.Load<AvatarClips>(ResourceName);
    }
}
