using System;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The weather kind → look registry. The KIND comes from the simulation; the LOOK is drawn
    /// from this asset. A kind with no look draws nothing.
    /// </summary>
    public sealed class WeatherLooks : ScriptableObject
    {
        /// <summary>Resources path of the asset holding the shipped looks.</summary>
        public const string Resource = "Styles/weather_default";

        /// <summary>Every shipped weather look.</summary>
        public WeatherLook[] Looks = Array.Empty<WeatherLook>();

        /// <summary>The look for one kind, or null when none ships.</summary>
        public WeatherLook For(Sim.Weather kind)
        {
            if (Looks != null)
            {
                foreach (WeatherLook look in Looks)
                {
                    if (look != null && look.Kind == kind)
                    {
                        return look;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>One particle layer of a weather look: where it spawns, its sprite, and how its
    /// particles move, look and live.</summary>
    [Serializable]
    public sealed class WeatherLayer
    {
        /// <summary>Where the layer's particles are born.</summary>
        public WeatherZone Zone;
        /// <summary>The particle material.</summary>
        public Material Material;
        /// <summary>The sprite is an atlas of this many tiles (2 × 2 = 4), one random tile per
        /// particle; 1 = a single sprite.</summary>
        [Tooltip("The sprite is an atlas of this many tiles (2 × 2 = 4), one random tile per particle; 1 = a single sprite.")]
        public int Tiles = 1;
        /// <summary>The sprite's mean alpha over a tile ÷ its peak (the builder measures it):
        /// how much of a particle's quad it covers.</summary>
        [Tooltip("The sprite's mean alpha over a tile ÷ its peak (the builder measures it): how much of a particle's quad it covers.")]
        public float Fill = 1f;
        /// <summary>Metres per second down.</summary>
        [Tooltip("Metres per second: down; along the wind; sideways at random.")]
        public float FallMin;
        [Tooltip("Metres per second: down; along the wind; sideways at random.")]
        public float FallMax;
        /// <summary>Metres per second along the wind.</summary>
        [Tooltip("Metres per second: down; along the wind; sideways at random.")]
        public float BlowMin;
        [Tooltip("Metres per second: down; along the wind; sideways at random.")]
        public float BlowMax;
        /// <summary>Metres per second sideways at random.</summary>
        [Tooltip("Metres per second: down; along the wind; sideways at random.")]
        public float DriftMin;
        [Tooltip("Metres per second: down; along the wind; sideways at random.")]
        public float DriftMax;
        /// <summary>Random spin (degrees per second, either way).</summary>
        [Tooltip("Degrees per second, either way.")]
        public float SpinMin;
        [Tooltip("Degrees per second, either way.")]
        public float SpinMax;
        /// <summary>A streak's length along its velocity (m); 0 = a plain billboard.</summary>
        [Tooltip("A streak's length along its velocity (m); 0 = a plain billboard.")]
        public float LengthMin;
        /// <summary>A streak's length along its velocity (m); 0 = a plain billboard.</summary>
        [Tooltip("A streak's length along its velocity (m); 0 = a plain billboard.")]
        public float LengthMax;
        /// <summary>A flake's sway: amplitude (m) and frequency (Hz).</summary>
        [Tooltip("A flake's sway: amplitude (m) and frequency (Hz).")]
        public float FlutterAmp;
        /// <summary>A flake's sway: amplitude (m) and frequency (Hz).</summary>
        [Tooltip("A flake's sway: amplitude (m) and frequency (Hz).")]
        public float FlutterHz;
        /// <summary>True: the colours run over a particle's life (A→B); false: each particle
        /// takes one at random (A or B).</summary>
        [Tooltip("True: the colours run over a particle's life (A>B); false: each particle takes one at random (A,B).")]
        public bool OverLife;
        /// <summary>The colour stops.</summary>
        public Color[] Colours = Array.Empty<Color>();
        /// <summary>The most particles alive at once.</summary>
        public int Max = 60;
        /// <summary>Width over height of a big billboard (a fog bank).</summary>
        [Tooltip("Width over height of a big billboard (a fog bank).")]
        public float Aspect = 1f;
        /// <summary>The birth size band (metres).</summary>
        public float SizeMin = 0.05f;
        /// <summary>The birth size band (metres).</summary>
        public float SizeMax = 0.08f;
        /// <summary>Particle lifetime (s).</summary>
        public float LifeMin = 4f;
        /// <summary>Particle lifetime (s).</summary>
        public float LifeMax = 6f;
        /// <summary>Base alpha min..max.</summary>
        public float AlphaMin = 0.2f;
        /// <summary>Base alpha min..max.</summary>
        public float AlphaMax = 0.3f;

        /// <summary>Board / rim: the birth height over the board plane (m).</summary>
        [Tooltip("Board / rim: the birth height over the board plane (m).")]
        public float HeightMin = 0.3f;
        /// <summary>Board / rim: the birth height over the board plane (m).</summary>
        [Tooltip("Board / rim: the birth height over the board plane (m).")]
        public float HeightMax = 4f;
        /// <summary>Far: metres beyond the board's far edge.</summary>
        [Tooltip("Far: metres beyond the board's far edge.")]
        public float DistMin = 4f;
        [Tooltip("Far: metres beyond the board's far edge.")]
        public float DistMax = 20f;
        /// <summary>Rim: metres out from the board's edge.</summary>
        [Tooltip("Rim: metres out from the board's edge.")]
        public float WidthMin = 0.3f;
        /// <summary>Rim: metres out from the board's edge.</summary>
        [Tooltip("Rim: metres out from the board's edge.")]
        public float WidthMax = 4f;

        /// <summary>Whether the layer births streaks (a length on the particle)
        /// rather than plain billboards.</summary>
        public bool Streak => LengthMax > 0f;

        /// <summary>Whether the layer births sheets — a billboard-size band reaching 1 m.</summary>
        public bool Sheet => SizeMax >= 1f;
    }

    /// <summary>The colour grade a weather look lays over the scene at a given strength.</summary>
    [Serializable]
    public sealed class WeatherGrade
    {
        /// <summary>The far-edge multiply.</summary>
        public Color Sky = Color.white;
        /// <summary>How much of it lands at the far edge.</summary>
        public float SkyMix;
        /// <summary>The global push toward <see cref="Toward"/>.</summary>
        public float TowardMix;
        public Color Toward = Color.white;
        /// <summary>The global brightness dim.</summary>
        public float Dim;
        /// <summary>The ambient mix, pulled toward <see cref="Ambient"/>.</summary>
        public float AmbientMix;
        public Color Ambient = Color.white;
        /// <summary>The ambient brightness dim.</summary>
        public float AmbientDim;
        /// <summary>Global saturation at full strength.</summary>
        public float Sat = 1f;

        /// <summary>The ambient multiply at strength i: white pulled toward Ambient by
        /// AmbientMix × i, dimmed by AmbientDim × i.</summary>
        public Color AmbientFactor(float i)
        {
            Color factor = Color.Lerp(Color.white, Ambient, AmbientMix * i) * (1f - AmbientDim * i);
            factor.a = 1f;
            return factor;
        }
    }

    /// <summary>A weather look's lightning: a bolt with a halo behind it, flashed now and then,
    /// with thunder following.</summary>
    [Serializable]
    public sealed class WeatherFlash
    {
        /// <summary>The bolt atlas material: a row of <see cref="AtlasTiles"/> tiles.</summary>
        public Material Bolt;
        /// <summary>The halo behind it.</summary>
        public Material Glow;
        /// <summary>The bolt atlas is a row of this many tiles; the flash picks one of Tiles.</summary>
        [Tooltip("The bolt atlas is a row of this many tiles; the flash picks one of Tiles.")]
        public int AtlasTiles = 4;
        /// <summary>The candidate atlas tiles, a random one per flash.</summary>
        public int[] TileChoice = Array.Empty<int>();
        /// <summary>Core colour.</summary>
        public Color Core = Color.white;
        /// <summary>Halo colour.</summary>
        public Color Halo = Color.white;
        /// <summary>Minutes between bolts.</summary>
        public float EveryMin = 10f;
        /// <summary>Minutes between bolts.</summary>
        public float EveryMax = 22f;
        /// <summary>Strikes per bolt.</summary>
        public int FlickerMin = 1;
        /// <summary>Strikes per bolt.</summary>
        public int FlickerMax = 3;
        /// <summary>Bolt on-time (s).</summary>
        public float On = 0.09f;
        /// <summary>Bolt off-time (s).</summary>
        public float Gap = 0.07f;
        /// <summary>The per-flash bolt alpha.</summary>
        public float AlphaMin = 0.65f;
        /// <summary>The per-flash bolt alpha.</summary>
        public float AlphaMax = 0.85f;
        /// <summary>Where across the view (0 = left, 1 = right) and how long the bolt is,
        /// as a share of the screen's height.</summary>
        [Tooltip("Where across the view (0–1) and how long, as a share of the screen's height.")]
        public float XMin = 0.1f;
        [Tooltip("Where across the view (0–1) and how long, as a share of the screen's height.")]
        public float XMax = 0.9f;
        [Tooltip("Where across the view (0–1) and how long, as a share of the screen's height.")]
        public float LengthMin = 0.45f;
        [Tooltip("Where across the view (0–1) and how long, as a share of the screen's height.")]
        public float LengthMax = 0.75f;
        /// <summary>The halo strength.</summary>
        public float GlowAlpha = 0.32f;
        /// <summary>The backdrop brightens × (1 + Bump) while a bolt is on.</summary>
        [Tooltip("The backdrop brightens × (1 + Bump) while a bolt is on.")]
        public float Bump = 0.06f;
        /// <summary>Thunder follows this many seconds after the flash; the later, the softer (× 1.0 → 0.6).</summary>
        [Tooltip("Thunder follows this many seconds after the flash; the later, the softer (× 1.0 → 0.6).")]
        public float ThunderMin = 0.4f;
        /// <summary>Thunder follows this many seconds after the flash; the later, the softer (× 1.0 → 0.6).</summary>
        [Tooltip("Thunder follows this many seconds after the flash; the later, the softer (× 1.0 → 0.6).")]
        public float ThunderMax = 2.5f;
    }
}
