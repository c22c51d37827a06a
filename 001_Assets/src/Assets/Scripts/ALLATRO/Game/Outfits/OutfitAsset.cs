namespace ALLATRO.Game.Outfits
{
using System;
using UnityEngine;

/// <summary>The parts a look can cover. Position strings and <see cref="OutfitPiece"/>
/// fields hold the lower-case keys; parsing ignores case.</summary>
public static class OutfitSlots
{
    static readonly string[] Keys = { "head", "ears", "hair", "face", "back", "coat", "hand", "feet", "inside", "shell" };

    public static string Key(OutfitSlot slot)
    {
        return Keys[Mathf.Clamp((int)slot, 0, Keys.Length - 1)];
    }

    public static bool TryParse(string key, out OutfitSlot slot)
    {
        for (var i = 0; i < Keys.Length; i++)
        {
            if (string.Equals(Keys[i], key, StringComparison.OrdinalIgnoreCase)) { slot = (OutfitSlot)i; return true; }
        }
        slot = OutfitSlot.Head;
        return false;
    }
}

/// <summary>One part of a look: its prefab and how it is worn.</summary>
[Serializable]
public sealed class OutfitPiece
{
    public string Name;
    public OutfitSlot Slot;
    public string Bone;              // the bone it follows
    public GameObject Prefab;
    public bool Skinned;             // skinned pieces carry bind poses to rebind; the rest ride a bone
    public bool Transparent;
    public bool TwoSided;
    public bool Glow;
    public int Triangles;
}

/// <summary>A hanging chain of joints that swings and follows the movement.
///
/// Bone names are stored and looked up exactly, since some of them contain spaces.</summary>
[Serializable]
public sealed class OutfitChain
{
    public string Name;
    public string Parent;                            // the body bone the rootmost joint hangs from
    public string[] Bones = new string[0];           // rootmost first; each one's child is the next
    public Vector3[] Positions = new Vector3[0];     // each joint's own pose in its parent
    public Quaternion[] Rotations = new Quaternion[0];
    public Vector3[] Scales = new Vector3[0];
}

/// <summary>A wearable look on disk: pieces that are ordinary prefabs and meshes, and the
/// chains that hang from the body.</summary>
public sealed class OutfitAsset : ScriptableObject
{
    public string Id;
    public string DisplayName;
    public int Body;
    public bool Wearable;
    public bool WearableGuess;
    public int Price;
    public string Frame;
    public string DyePreset;
    public string[] DyeFinishes = new string[0];
    public string[] DyeZones = new string[0];
    public int Triangles;
    public string Source;

    public OutfitPiece[] Pieces = new OutfitPiece[0];
    public OutfitChain[] Chains = new OutfitChain[0];
    public string[] Notes = new string[0];
}
}
