// Stand-in for Unity's Mesh, MeshFilter, renderers, colliders, LODGroup, Camera and Canvas (not the real engine): mesh data, bounds and primitives kept on the CPU.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        readonly Vector2[][] m_uvs = new Vector2[8][];
        List<int[]> m_submeshes = new List<int[]> { new int[0] };
        public Mesh() { }
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])(m_uvs[0] ?? new Vector2[0]).Clone(); set => m_uvs[0] = (Vector2[])value?.Clone(); }
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set { while (m_submeshes.Count < value) m_submeshes.Add(new int[0]); if (value >= 0 && m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value); }
        }
        public int[] triangles
        {
            get => m_submeshes.SelectMany(s => s).ToArray();
            set { if (!Valid(value)) return; m_submeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
        }
        bool Valid(IEnumerable<int> indices)
        {
            if (indices == null || indices.Count() % 3 != 0 || indices.Any(i => i < 0 || i >= m_vertices.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return false;
            }
            return true;
        }
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_submeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            if (!Valid(triangles)) return;
            m_submeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => m_uvs[channel] = uvs.ToArray();
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_vertices[tris[i]], b = m_vertices[tris[i + 1]], c = m_vertices[tris[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        internal override Object CloneObject()
        {
            var m = new Mesh { m_vertices = (Vector3[])m_vertices.Clone(), m_normals = (Vector3[])m_normals.Clone(), bounds = bounds };
            for (int i = 0; i < m_uvs.Length; i++) m.m_uvs[i] = (Vector2[])m_uvs[i]?.Clone();
            m.m_submeshes = m_submeshes.Select(s => (int[])s.Clone()).ToList();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        internal virtual Mesh RenderedMesh => null;
        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 e = local.extents;
                    Vector3 corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>
        /// Unlike Unity's SkinnedMeshRenderer, this sharedMesh has no setter and is never assigned,
        /// so it is always null and bounds falls back to a zero-size box at the transform's
        /// position.
        /// </summary>
        public Mesh sharedMesh { get; }
        internal override Mesh RenderedMesh => sharedMesh;
    }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always false here because it has no setter, whereas Unity's isTrigger can be set.
        /// </summary>
        public bool isTrigger { get; }
        internal Bounds MeshBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void OnAttached() { Bounds b = MeshBounds(); center = b.center; size = b.size; }
    }

    /// <summary>
    /// An empty body, unlike Unity's SphereCollider, which has a center and a radius.
    /// </summary>
    public sealed class SphereCollider : Collider { }

    /// <summary>
    /// An empty body, unlike Unity's CapsuleCollider, which has a center, radius, height and
    /// direction.
    /// </summary>
    public sealed class CapsuleCollider : Collider { }

    public sealed class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Camera : Behaviour { }

    // A root canvas covers the 1920 x 1080 screen, with world units equal to screen pixels.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        /// <summary>
        /// Fixed at 1 with no setter; Unity's Canvas.scaleFactor can be set.
        /// </summary>
        public float scaleFactor { get; } = 1f;
        internal override void OnAttached()
        {
            if (transform.parent != null || !(transform is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        }
    }

    public sealed class CanvasRenderer : Component { }

    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0 }
    public enum VerticalWrapMode { Truncate = 0 }

    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_default;
        internal static Material DefaultMaterial => s_default ? s_default : (s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        internal static Mesh Get(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out Mesh m) && m) return m;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // Only Cube, Sphere and Cylinder are built. Any other type falls through with empty
            // lists and gets a cached mesh with no vertices, while Unity's CreatePrimitive also
            // builds meshes for its other primitive types.
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 n in axes)
                    {
                        Vector3 a = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up, b = Vector3.Cross(n, a);
                        int s = v.Count;
                        v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                        uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                        t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                    }
                    break;
                case PrimitiveType.Sphere: Sphere(v, uv, t); break;
                case PrimitiveType.Cylinder:
                    const int seg = 20;
                    for (int i = 0; i <= seg; i++)
                    {
                        float a = i * 2 * Mathf.PI / seg, x = Mathf.Cos(a) * 0.5f, z = Mathf.Sin(a) * 0.5f;
                        v.Add(new Vector3(x, -1, z)); v.Add(new Vector3(x, 1, z)); uv.Add(new Vector2(i / (float)seg, 0)); uv.Add(new Vector2(i / (float)seg, 1));
                        if (i < seg) { int s = i * 2; t.AddRange(new[] { s, s + 1, s + 3, s, s + 3, s + 2 }); }
                    }
                    foreach (float y in new[] { -1f, 1f })
                    {
                        int c = v.Count; v.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(0.5f, 0.5f));
                        for (int i = 0; i <= seg; i++) { float a = i * 2 * Mathf.PI / seg; v.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f)); uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f)); }
                        for (int i = 0; i < seg; i++) t.AddRange(y > 0 ? new[] { c, c + i + 2, c + i + 1 } : new[] { c, c + i + 1, c + i + 2 });
                    }
                    break;
            }
            m = new Mesh { name = type.ToString() };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateNormals();
            return s_meshes[type] = m;
        }

        // Sphere of radius 0.5.
        static void Sphere(List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            const int rings = 12, seg = 16;
            for (int r = 0; r <= rings; r++)
            {
                float phi = r * Mathf.PI / rings, y = Mathf.Cos(phi) * 0.5f, rad = Mathf.Sin(phi) * 0.5f;
                for (int s = 0; s <= seg; s++)
                {
                    float th = s * 2 * Mathf.PI / seg;
                    v.Add(new Vector3(Mathf.Cos(th) * rad, y, Mathf.Sin(th) * rad)); uv.Add(new Vector2(s / (float)seg, 1 - r / (float)rings));
                    if (r < rings && s < seg) { int a = r * (seg + 1) + s, b = a + seg + 1; t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b }); }
                }
            }
        }
    }
}
