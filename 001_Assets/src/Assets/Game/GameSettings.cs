using ALLATRO.Sim.Transport;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The player's preferences, kept in PlayerPrefs: the name, the two volumes, mute,
    /// whether the help was seen, and the effects setting.
    /// </summary>
    public static class GameSettings
    {
        public const string NameKey = "G2.PlayerName";
        public const string MusicKey = "G2.MusicVolume";
        public const string SfxKey = "G2.SfxVolume";
        public const string MutedKey = "G2.Muted";
        public const string HelpKey = "G2.HelpSeen";

        // Session cache of the player name; the setter refreshes it.
        static string _session;

        /// <summary>Clears the static caches when play starts.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession() { _session = null; _effects = -1; }

        public static string PlayerName
        {
            get { return _session ?? (_session = PlayerPrefs.GetString(NameKey, "")); }
            set
            {
                _session = value ?? "";
                PlayerPrefs.SetString(NameKey, _session);
                PlayerPrefs.Save();
                Profiles.Activate(_session);
            }
        }

        public static bool HasName { get { return !string.IsNullOrEmpty(PlayerName); } }

        /// <summary>Music volume, 0..1; a quiet 0.25 until the player sets it.</summary>
        public static float MusicVolume
        {
            get { return Mathf.Clamp01(PlayerPrefs.GetFloat(MusicKey, 0.25f)); }
            set { PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        public static float SfxVolume
        {
            get { return Mathf.Clamp01(PlayerPrefs.GetFloat(SfxKey, 1f)); }
            set
            {
                PlayerPrefs.SetFloat(SfxKey, Mathf.Clamp01(value));
                PlayerPrefs.Save();
                Apply();
            }
        }

        public static bool Muted
        {
            get { return PlayerPrefs.GetInt(MutedKey, 0) != 0; }
            set { PlayerPrefs.SetInt(MutedKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>Has this profile been shown the rule sheet?</summary>
        public static bool HelpSeen
        {
            get { return PlayerPrefs.GetInt(HelpKey, 0) != 0; }
            set { PlayerPrefs.SetInt(HelpKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public const string EffectsKey = "G2.Effects";

        static int _effects = -1;

        /// <summary>The effects preference, cached after its first read; off by default.</summary>
        public static bool SimpleEffects
        {
            get
            {
                if (_effects < 0)
                    _effects = PlayerPrefs.GetInt(EffectsKey, 0);
                return _effects != 0;
            }
            set { _effects = value ? 1 : 0; PlayerPrefs.SetInt(EffectsKey, _effects); PlayerPrefs.Save(); }
        }

        public static void Apply() { SfxPlayer.MasterVolume = SfxVolume; }

        /// <summary>Every stored preference key.</summary>
        public static readonly string[] Keys =
            { NameKey, MusicKey, SfxKey, MutedKey, HelpKey, EffectsKey };
    }
}
