namespace ALLATRO.Game.Outfits
{
using UnityEngine;

/// <summary>A skinned piece's bind data, by bone name rather than reference, so the piece can
/// be pointed at the bones of whichever body wears it.</summary>
[DisallowMultipleComponent]
public sealed class OutfitSkinBinding : MonoBehaviour
{
    public string[] Bones = new string[0];          // by bone name, in the piece's own order
    public Matrix4x4[] Bindposes = new Matrix4x4[0];
    public string RootBone;
    public Bounds LocalBounds;                      // the source's own, so culling measures the same region
}

/// <summary>Turns its object about a local centre and axis at a steady rate, independently of
/// the body under it.</summary>
public sealed class OutfitSpin : MonoBehaviour
{
    public Vector3 Axis = Vector3.up;
    public Vector3 Centre;              // local
    public float DegreesPerSecond;      // signed: the sign is the direction

    [System.NonSerialized] float _angle;

    void Update()
    {
        if (DegreesPerSecond == 0f || Axis.sqrMagnitude < 1e-8f) return;
        _angle = Mathf.Repeat(_angle + DegreesPerSecond * Time.deltaTime, 360f);
        var turn = Quaternion.AngleAxis(_angle, Axis.normalized);
        transform.SetLocalPositionAndRotation(Centre - turn * Centre, turn);
    }
}
}
