using UnityEngine;
namespace ALLATRO.Game {
/// <summary>A spectator-stage style pack – a prefab under Resources/Stage/Packs/
///  that StageStyle rolls in. One script drives every pack: its style values
///  are serialised fields, applied by StageStyle.</summary>
public sealed class StagePack : MonoBehaviour {
    public string Id;
    /// <summary>Locale key for the pack's name.</summary>
    public string NameKey;
    //  thumbnails sit beside the pack prefabs, named <id>_thumb.
    public const string ThumbSuffix = "_thumb";
    public string DisplayName => Locale.LOr(NameKey, Id);
    public static string NameKeyOf(string id) => "style.lobby." + id;
    public static UnityEngine.Texture2D ThumbnailOf(string id) => string.IsNullOrEmpty(id)
        ? null : Resources.Load<Texture2D>(StageStyle.PackFolder + id + ThumbSuffix);
    public Material Sky;
    //  Per-pack spectator-stage lighting; applied to the stage's lights and
    //  ambient by StageStyle.
    public Color KeyColour = Color.white;
    public float KeyIntensity = 1.4f;
    public Vector2 KeyPitchYaw = new(55f, 215f);
    public Color FillColour = Color.white;
    public float FillIntensity = 0.3f;
    public Vector2 FillPitchYaw = new(35f, 35f);
    public Color Ambient = Color.gray;
    public float AmbientIntensity = 0.9f;
    /// <summary>The map style pack <ecosystem>_<segment> whose box tint the
    /// stage crates wear.</summary>
    [Tooltip("The map style pack <ecosystem>_<segment> whose box tint the stage crates wear.")]
    public string CrateEcosystem = "diamonds";
    [Tooltip("The map style pack <ecosystem>_<segment> whose box tint the stage crates wear.")]
    public string CrateSegment = "low";
    /// <summary>Extra footprints that come with this pack's models (blockers,
    ///  fans…) – appended to StageCrowd's list by StageStyle.</summary>
    public StageCrowd.Obstacle[] Obstacles = System.Array.Empty<StageCrowd.Obstacle>();
    /// <summary>The podium the player's body stands on (its renderers' bounds
    ///  give the radius).</summary>
    [Tooltip("The podium the player's body stands on (its renderers' bounds give the radius).")]
    public Transform Podium;
    /// <summary>The podium's top, turned with whatever stands on it; the base
    /// stays still.</summary>
    [Tooltip("The podium's top, turned with whatever stands on it; the base stays still.")]
    public Transform Platter;
}
}
