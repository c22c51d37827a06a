using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// A cube pushed out to a sphere: six square faces (+X, -X, +Y, -Y, +Z, -Z), each with
    /// its own grid of vertices and its own square of the texture atlas.
    /// </summary>
    public static class CubeSphere
    {
        public const int FaceCount = 6;

        /// <summary>The face a figurine is built around: +Z.</summary>
        public const int FrontFace = 4;

        /// <summary>The face opposite it: -Z.</summary>
        public const int BackFace = 5;

        static readonly Vector3[] Normals = new[]
        {
            Vector3.right, Vector3.left,
            Vector3.up, Vector3.down,
            Vector3.forward, Vector3.back,
        };

        /// <summary>
        /// The ±Y faces take a Z up vector because an up parallel to the normal would make Right
        /// zero.
        /// </summary>
        static readonly Vector3[] Ups = new[]
        {
            Vector3.up, Vector3.up, Vector3.back, Vector3.forward,
            Vector3.up, Vector3.up,
        };

        public static Vector3 Normal(int face) { return Normals[face]; }
        public static Vector3 Up(int face) { return Ups[face]; }
        public static Vector3 Right(int face) { return Vector3.Cross(Normals[face], Ups[face]); }

        /// <summary>
        /// The face's square in the atlas: three columns over two rows, each piece moved
        /// slightly in from its corner.
        /// </summary>
        public static Rect FaceRect(int face)
        {
            int col = face % 3, row = face / 3;
            // Each cell is inset 0.004 on every side: 1/3 − 0.008 = 0.32533336 wide and 0.5 −
            // 0.008 = 0.492 high. For example, face 4 gives col 1 and row 1, so x ≈ 0.3373 and y =
            // 0.504.
            return new Rect(col / 3f + 0.004f, row * 0.5f + 0.004f,
                            0.32533336f, 0.492f);
        }

        /// <summary>Point on the unit sphere for (a, b) in [-1, 1] across a face. Never the zero vector.</summary>
        public static Vector3 Direction(int face, float a, float b)
        {
            Vector3 n = Normals[face], u = Ups[face], r = Vector3.Cross(n, u);
            return (n + r * a + u * b).normalized;
        }

        /// <summary>Which face a direction falls on, and its position (a, b) on that face, dominant axis first.</summary>
        public static int DirectionToFace(Vector3 dir, out float a, out float b)
        {
            float ax = Mathf.Abs(dir.x), ay = Mathf.Abs(dir.y), az = Mathf.Abs(dir.z);
            int face;
            // Ties go to X, then Y, so edge and corner directions land on the lower-numbered face.
            if (ax >= ay && ax >= az) { face = dir.x >= 0f ? 0 : 1; }
            else if (ay >= az) { face = dir.y >= 0f ? 2 : 3; }
            else { face = dir.z >= 0f ? FrontFace : BackFace; }
            Vector3 n = Normals[face], u = Ups[face], r = Vector3.Cross(n, u);
            // On the chosen face the dot with n equals the largest absolute component, so it is
            // zero only for a zero direction. The floor keeps the division finite.
            float d = Mathf.Max(1e-6f, Vector3.Dot(dir, n));
            // This undoes Direction: dividing by the n-component recovers a and b. The clamp
            // absorbs rounding on edges.
            a = Mathf.Clamp(Vector3.Dot(dir, r) / d, -1f, 1f);
            b = Mathf.Clamp(Vector3.Dot(dir, u) / d, -1f, 1f);
            return face;
        }

        /// <summary>The sphere mesh: radius 0.5, a grid of (segments + 1)^2 vertices per face.</summary>
        public static Mesh Build(int segments)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int face = 0; face < FaceCount; face++)
            {
                Vector3 n = Normals[face], u = Ups[face], r = Vector3.Cross(n, u);
                Rect rect = FaceRect(face);
                int start = verts.Count;
                for (int j = 0; j <= segments; j++)
                {
                    for (int i = 0; i <= segments; i++)
                    {
                        // segments must be at least 1. Zero divides by zero here, and verts[start
                        // + 1] below does not exist.
                        float a = -1f + 2f * i / segments, b = -1f + 2f * j / segments;
                        Vector3 p = (n + r * a + u * b).normalized * 0.5f;
                        verts.Add(p);
                        uvs.Add(new Vector2(rect.x + rect.width * i / segments,
                                            rect.y + rect.height * j / segments));
                    }
                }
                Vector3 p0 = verts[start], d1 = verts[start + 1], d2 = verts[start + segments + 1];
                // The sign of (step in i) × (step in j) against the outward normal gives the
                // grid's handedness, and the winding is chosen from it so each face's triangles
                // face outward.
                bool flip = Vector3.Dot(Vector3.Cross(d1 - p0, d2 - p0), n) < 0f;
                for (int j = 0; j < segments; j++)
                {
                    for (int i = 0; i < segments; i++)
                    {
                        int a0 = start + j * (segments + 1) + i;
                        int b0 = a0 + 1, c0 = a0 + segments + 1, d0 = c0 + 1;
                        if (flip) { tris.AddRange(new[] { a0, c0, b0, b0, c0, d0 }); }
                        else { tris.AddRange(new[] { a0, b0, c0, b0, d0, c0 }); }
                    }
                }
            }
            var mesh = new Mesh { name = "DraletroSphere" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Normals come from positions, so the duplicated vertices along face seams still share
            // one normal.
            mesh.SetNormals(verts.Select(v => v.normalized).ToList());
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
