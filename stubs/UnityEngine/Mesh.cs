// Stand-in for the Unity engine: meshes with real vertices and triangles, mesh filters, and the built-in primitives.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>The shapes GameObject.CreatePrimitive makes (Unity's values).</summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Quad = 5
    }

    /// <summary>A mesh: vertices, triangles per submesh, UVs and normals. Nothing draws it, but its data is real.</summary>
    public class Mesh : Object
    {
        internal List<Vector3> vertexList = new List<Vector3>();
        internal List<Vector3> normalList = new List<Vector3>();
        internal List<Vector2> uvList = new List<Vector2>();
        internal List<List<int>> submeshes = new List<List<int>>();
        internal Bounds localBounds;

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>No blend shapes are ever made here.</summary>
        public int blendShapeCount
        {
            // The count is fixed at 0 in this stub, while Unity reports the number of blend shapes
            // stored on the mesh.
            get { return 0; }
        }

        public string GetBlendShapeName(int shapeIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(shapeIndex), "Shape index is out of range.");
        }

        /// <summary>A copy of the vertex positions.</summary>
        public Vector3[] vertices
        {
            get { return vertexList.ToArray(); }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertexList = new List<Vector3>(inVertices);
            RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            // Missing submesh slots are added here, while Unity requires subMeshCount to be raised
            // first and rejects a submesh index at or past it. Indices are also not checked
            // against the vertex count, which Unity does check.
            while (submeshes.Count <= submesh)
                submeshes.Add(new List<int>());
            submeshes[submesh] = new List<int>(triangles);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only UV channel 0 is kept, and any other channel is silently dropped, whereas Unity
            // stores every UV channel it is given.
            if (channel == 0)
                uvList = new List<Vector2>(uvs);
        }

        /// <summary>The box around the vertices.</summary>
        public void RecalculateBounds()
        {
            if (vertexList.Count == 0)
            {
                localBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            localBounds = new Bounds(vertexList[0], Vector3.zero);
            foreach (Vector3 v in vertexList)
                localBounds.Encapsulate(v);
        }

        /// <summary>Vertex normals as the normalised sum of the face normals around each vertex.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertexList.Count];
            foreach (List<int> triangles in submeshes)
            {
                for (int i = 0; i + 2 < triangles.Count; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    Vector3 face = Vector3.Cross(vertexList[b] - vertexList[a], vertexList[c] - vertexList[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            normalList = new List<Vector3>();
            foreach (Vector3 sum in sums)
                normalList.Add(sum.normalized);
        }

        /// <summary>Joins meshes into this one, placed by their matrices when asked, in one submesh or one each.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<List<int>> subs = new List<List<int>>();
            if (mergeSubMeshes)
                subs.Add(new List<int>());
            foreach (CombineInstance part in combine)
            {
                Mesh source = part.mesh;
                if (source == null)
                    continue;
                int start = verts.Count;
                foreach (Vector3 v in source.vertexList)
                    verts.Add(useMatrices ? part.transform.MultiplyPoint3x4(v) : v);
                for (int i = 0; i < source.vertexList.Count; i++)
                    uvs.Add(i < source.uvList.Count ? source.uvList[i] : Vector2.zero);
                // Every submesh of each source mesh is taken. Unity instead combines only the one
                // submesh named by CombineInstance.subMeshIndex, a member this stub's
                // CombineInstance does not have.
                foreach (List<int> triangles in source.submeshes)
                {
                    List<int> target = mergeSubMeshes ? subs[0] : new List<int>();
                    foreach (int index in triangles)
                        target.Add(index + start);
                    if (!mergeSubMeshes)
                        subs.Add(target);
                }
            }
            vertexList = verts;
            uvList = uvs;
            submeshes = subs;
            // The combined mesh ends up with no normals in this stub, unlike Unity, which carries
            // the source normals across (transformed when useMatrices is set). Call
            // RecalculateNormals afterwards if normals are needed.
            normalList = new List<Vector3>();
            RecalculateBounds();
        }

        /// <summary>Makes this mesh a copy of another.</summary>
        internal void CopyFrom(Mesh other)
        {
            vertexList = new List<Vector3>(other.vertexList);
            normalList = new List<Vector3>(other.normalList);
            uvList = new List<Vector2>(other.uvList);
            submeshes = new List<List<int>>();
            foreach (List<int> triangles in other.submeshes)
                submeshes.Add(new List<int>(triangles));
            localBounds = other.localBounds;
            indexFormat = other.indexFormat;
        }

        internal override Object CloneAsset()
        {
            Mesh copy = new Mesh { name = name + "(Clone)" };
            copy.CopyFrom(this);
            return copy;
        }
    }

    /// <summary>Holds the mesh an object shows.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>One mesh and its placement, for Mesh.CombineMeshes.</summary>
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }

        public Matrix4x4 transform { get; set; }
    }

    /// <summary>The built-in primitive meshes, small but real, with Unity's sizes.</summary>
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        /// <summary>Unity's default material for primitives.</summary>
        internal static Material DefaultMaterial()
        {
            if (defaultMaterial == null)
                defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            return defaultMaterial;
        }

        /// <summary>The shared mesh of a primitive shape, made on first use.</summary>
        internal static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh mesh) && mesh)
                return mesh;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Cube(verts, uvs, tris);
                    break;
                case PrimitiveType.Quad:
                    Quad(verts, uvs, tris);
                    break;
                case PrimitiveType.Sphere:
                    // Uses twelve segments around and eight rows, far coarser than Unity's
                    // built-in sphere. Vertex and triangle counts therefore differ from Unity's,
                    // though the 0.5 radius matches.
                    Lathe(verts, uvs, tris, 12, 8, (v) => new Vector2(0.5f * Mathf.Sin(v * Mathf.PI), -0.5f * Mathf.Cos(v * Mathf.PI)));
                    break;
                case PrimitiveType.Capsule:
                    // Two half spheres of radius 0.5 joined by a side 1 high: 2 in all.
                    Lathe(verts, uvs, tris, 12, 10, (v) =>
                    {
                        float a = v < 0.5f ? v * Mathf.PI : (v - 0.5f) * Mathf.PI + Mathf.PI * 0.5f;
                        float lift = v < 0.5f ? -0.5f : 0.5f;
                        return new Vector2(0.5f * Mathf.Sin(Math.Min(a, Mathf.PI)), -0.5f * Mathf.Cos(a) + lift);
                    });
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(verts, uvs, tris, 12, 1, (v) => new Vector2(0.5f, v * 2f - 1f));
                    Cap(verts, uvs, tris, 12, 1f, true);
                    Cap(verts, uvs, tris, 12, -1f, false);
                    break;
            }
            mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            meshes[type] = mesh;
            return mesh;
        }

        private static void Cube(List<Vector3> verts, List<Vector2> uvs, List<int> tris)
        {
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (Vector3 n in normals)
            {
                // Two axes across the face, chosen so the triangles wind clockwise seen from outside.
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
                Vector3 w = Vector3.Cross(n, u);
                int start = verts.Count;
                verts.Add((n - u - w) * 0.5f);
                verts.Add((n + u - w) * 0.5f);
                verts.Add((n + u + w) * 0.5f);
                verts.Add((n - u + w) * 0.5f);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(0f, 1f));
                tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        }

        /// <summary>A unit square in the XY plane, facing -Z.</summary>
        private static void Quad(List<Vector3> verts, List<Vector2> uvs, List<int> tris)
        {
            verts.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) });
            tris.AddRange(new[] { 0, 2, 1, 0, 3, 2 });
            uvs.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
        }

        /// <summary>A surface of revolution about Y; the profile gives (radius, height) for v from 0 (bottom) to 1 (top).</summary>
        private static void Lathe(List<Vector3> verts, List<Vector2> uvs, List<int> tris, int around, int rows, Func<float, Vector2> profile)
        {
            int start = verts.Count;
            for (int r = 0; r <= rows; r++)
            {
                float v = (float)r / rows;
                Vector2 p = profile(v);
                for (int a = 0; a <= around; a++)
                {
                    float angle = 2f * Mathf.PI * a / around;
                    verts.Add(new Vector3(p.x * Mathf.Cos(angle), p.y, p.x * Mathf.Sin(angle)));
                    uvs.Add(new Vector2((float)a / around, v));
                }
            }
            for (int r = 0; r < rows; r++)
            {
                for (int a = 0; a < around; a++)
                {
                    int i = start + r * (around + 1) + a, j = i + around + 1;
                    tris.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                }
            }
        }

        /// <summary>A flat disc of radius 0.5 closing a cylinder end.</summary>
        private static void Cap(List<Vector3> verts, List<Vector2> uvs, List<int> tris, int around, float y, bool up)
        {
            int centre = verts.Count;
            verts.Add(new Vector3(0f, y, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int a = 0; a <= around; a++)
            {
                float angle = 2f * Mathf.PI * a / around;
                verts.Add(new Vector3(0.5f * Mathf.Cos(angle), y, 0.5f * Mathf.Sin(angle)));
                uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(angle), 0.5f + 0.5f * Mathf.Sin(angle)));
            }
            for (int a = 0; a < around; a++)
            {
                if (up)
                    tris.AddRange(new[] { centre, centre + a + 2, centre + a + 1 });
                else
                    tris.AddRange(new[] { centre, centre + a + 1, centre + a + 2 });
            }
        }
    }
}
