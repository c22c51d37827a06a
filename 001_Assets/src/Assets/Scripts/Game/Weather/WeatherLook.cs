/*
 * Serializable settings for how one weather kind looks and sounds, with a flag that swaps it for
 * clear sky.
 */
using System;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// One weather look — "none" included.
    /// </summary>
    [Serializable]
    public sealed class WeatherLook
    {
        public Weather Kind;

        [Tooltip("The skin skips this weather: clear sky instead.")]
        public bool None;

        [Tooltip("Null = no lightning.")]
        public WeatherFlash Flash;

        public AudioClip Sound;

        /// <summary>
        /// A Flash whose Bolt is null counts as no lightning, the same as a null Flash.
        /// </summary>
        public bool HasFlash => Flash != null && Flash.Bolt != null;

        /// <summary>
        /// Starts as an empty array rather than null, as does Thunder.
        /// </summary>
        public WeatherLayer[] Layers = new WeatherLayer[0];

        public WeatherGrade Grade = new WeatherGrade();

        [Tooltip("SceneryRig.Wind goes to this at intensity 1.")]
        public float Sway = 1f;

        [Tooltip("The skin's own air particles × this meanwhile.")]
        public float Air = 1f;

        public float Gain = 1f;

        public AudioClip[] Thunder = new AudioClip[0];
    }
}
