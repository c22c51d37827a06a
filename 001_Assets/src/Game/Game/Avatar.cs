using System;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ALLATRO.Game
{
    /// <summary>One head on screen: a ring, a face, a pending placeholder behind it.</summary>
    [DisallowMultipleComponent]
    public sealed class AvatarImage : MonoBehaviour
    {
        /// <summary>The player's head picture.</summary>
        public RawImage Face;
        /// <summary>The seat ring behind the face: seat colour on, spectators off.</summary>
        public Image    Ring;
        /// <summary>Pending stand-in behind the face, visible until the picture lands.</summary>
        public Image    Placeholder;
        public bool Live;
        public bool Still;
        [NonSerialized] AvatarId              _id;
        [NonSerialized] MatchClient           _link;
        [NonSerialized] bool                  _grey;
        [NonSerialized] bool                  _framed;
        public AvatarId          Id   => _id;
        public MatchClient       Link => _link;
        public bool              HasId => _id.IsSet;
        // A new id drops the old picture until the new one lands.
        public void Show(AvatarId id, MatchClient link)
        {
            _link = link;
            if (_id.Equals(id)) return;
            _id = id;
            SetFrame(null);
        }
        public void Clear() => Show(default, null);
        /// <summary>The seat ring: seat colour shows, spectators get no ring at all.</summary>
        public void SetRing(Color? colour)
        {
            if (Ring == null) return;
            if (Ring.enabled != colour.HasValue) Ring.enabled = colour.HasValue;
            if (colour.HasValue && Ring.color != colour.Value) Ring.color = colour.Value;
        }
        /// <summary>A player who quit or left mid-round reads grey from then on.</summary>
        public void SetGrey(bool grey)
        {
            if (_grey == grey) return;
            _grey = grey;
            Tone();
        }

        /// <summary>On screen: the face's canvas renders.</summary>
        public bool OnScreen =>
            isActiveAndEnabled && Face != null && !Face.canvasRenderer.cull &&
            Face.canvas != null && Face.canvas.isActiveAndEnabled;

        void LateUpdate()
        {
            if (_id.IsSet && OnScreen) AvatarStudio.Shared.Want(this);
        }

        /// <summary>The placeholder shows only while no picture is in hand.</summary>
        internal void SetFrame(Texture frame)
        {
            if (Face == null) return;
            if (Face.texture != frame) Face.texture = frame;
            bool got = frame != null;
            if (_framed == got && Placeholder != null && Placeholder.enabled == !got) return;
            _framed = got;
            if (Placeholder != null) Placeholder.enabled = !got;
            Tone();
        }
        /// <summary>Tint of the face for a player who left.</summary>
        static readonly UnityEngine.Color GreyTone = new UnityEngine.Color(0.42f, 0.42f, 0.45f, 0.8f);
        void Tone()
        {
            if (Face == null) return;
            var c = !_framed ? Color.clear : _grey ? GreyTone : Color.white;
            if (Face.color != c) Face.color = c;
            if (Placeholder != null)
            {
                var p = new Color(1, 1, 1, _grey ? 0.12f : 0.22f);
                if (Placeholder.color != p) Placeholder.color = p;
            }
        }
    }
}
