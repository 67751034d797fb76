/*
 * Builds the seed table and silo models from mesh data embedded in the assembly, replacing a
 * prefab's existing look and collision. Install first captures the prefab's current renderers,
 * colliders and LOD groups. It then adds a visual child filled by ReadMeshes and a collision child
 * filled with hand-placed boxes or lathed hulls, and disables the captured originals only after
 * both succeed. ReadMeshes parses a custom binary layout one surface at a time through
 * ReadSurface, and each surface becomes its own mesh, material and renderer. Bench surfaces get a
 * generated albedo texture, with the timber grain loaded once from a second resource and cached in
 * static fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimBotanyPots
{
    /// <summary>
    /// Native geometry from Blender's evaluated mesh, replacing the imported Valheim model.
    /// </summary>
    internal static class BotanyBlenderModels
    {
        /// <summary>
        /// Returns the total triangle count read from the model. The component arrays are gathered
        /// before any new child exists, so the disabling loops at the end reach only the prefab's
        /// original parts, never the new visual or collision objects.
        /// </summary>
        internal static int Install(GameObject prefab, MonoBehaviour target, bool isSilo)
        {
            string modelName = isSilo ? "Silo" : "SeedTable";
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            LODGroup[] lods = prefab.GetComponentsInChildren<LODGroup>(true);

            // The new collision child copies the layer of the first enabled solid collider, so it
            // sits where the original physics did; with no such collider it falls back to the
            // prefab's own layer.
            Collider physicsTemplate = colliders.FirstOrDefault(c => c.enabled && !c.isTrigger);
            int physicsLayer = physicsTemplate != null ? physicsTemplate.gameObject.layer : prefab.layer;
            // Prefers the built-in Standard shader; if it can't be found, borrows the shader of
            // the first existing material that exposes _Color, the property ReadSurface colours
            // materials through.
            Shader shader = Shader.Find("Standard") ?? renderers.Select(r => r.sharedMaterial).FirstOrDefault(
                m => m != null && m.HasProperty("_Color"))?.shader;
            if (shader == null)
            {
                throw new InvalidOperationException("No shader available for " + modelName);
            }

            GameObject visual = new GameObject("BotanyBlender_" + modelName);
            visual.transform.SetParent(prefab.transform, false);
            visual.layer = prefab.layer;

            GameObject collision = new GameObject("BotanyBlenderCollision");
            collision.transform.SetParent(prefab.transform, false);
            collision.layer = physicsLayer;
            // Hits on the new collision resolve to the given target behaviour through this
            // component.
            collision.AddComponent<BotanyModelInteraction>().Target = target;

            int triangles;
            // If reading or collision building throws, both new children are destroyed before
            // rethrowing, and since the originals have not been disabled yet, the prefab keeps its
            // previous look and physics.
            try
            {
                triangles = ReadMeshes(visual, modelName, shader);
                if (isSilo)
                {
                    AddSiloCollision(collision, target);
                }
                else
                {
                    AddBenchCollision(collision);
                }
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(visual);
                UnityEngine.Object.DestroyImmediate(collision);
                throw;
            }

            // Reached only on success. Trigger colliders stay enabled; only solid ones are
            // switched off, replaced by the collision child.
            foreach (LODGroup group in lods)
            {
                group.enabled = false;
            }
            foreach (Renderer renderer in renderers)
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    renderer.enabled = false;
                }
            }
            foreach (Collider collider in colliders)
            {
                if (!collider.isTrigger) collider.enabled = false;
            }
            return triangles;
        }

        /// <summary>
        /// Unlike Install, this also rejects a Standard shader the platform reports as unsupported
        /// and falls back to the caller's shader. It reads the SeedTable resource under a new child
        /// of parent, leaves the parent's existing components alone, and returns the triangle
        /// count.
        /// </summary>
        internal static int AddBenchDecorations(GameObject parent, Shader nativeShader)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported)
            {
                shader = nativeShader;
            }
            if (shader == null)
            {
                throw new InvalidOperationException("No shader for seed table decorations.");
            }
            GameObject visual = new GameObject("BotanySeedTableFlowers");
            visual.layer = parent.layer;
            visual.transform.SetParent(parent.transform, false);
            try
            {
                return ReadMeshes(visual, "SeedTable", shader);
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(visual);
                throw;
            }
        }

        /// <summary>
        /// Expected layout, little-endian as BinaryReader reads it: four ASCII bytes of magic, an
        /// Int32 surface count from 1 to 256, then that many surfaces. The stream must end exactly
        /// after the last surface, so trailing bytes are rejected rather than ignored. Returns the
        /// sum of the surfaces' triangle counts.
        /// </summary>
        private static int ReadMeshes(GameObject root, string modelName, Shader shader)
        {
            string resource = "BotanyPots.Models." + modelName + ".bpm";
            using (Stream stream = typeof(BotanyBlenderModels).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException(resource);
                }
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BPM1")
                    {
                        throw new InvalidDataException("Unknown mesh format: " + modelName);
                    }
                    int surfaces = reader.ReadInt32();
                    if (surfaces < 1 || surfaces > 256) throw new InvalidDataException("Invalid surface count");
                    int triangles = 0;
                    for (int s = 0; s < surfaces; s++)
                    {
                        // Silo treatment is decided by the model name, so AddBenchDecorations,
                        // which passes SeedTable, always gets bench materials.
                        triangles += ReadSurface(reader, root, shader, modelName == "Silo");
                    }
                    if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected mesh data");
                    return triangles;
                }
            }
        }

        /// <summary>
        /// Reads one surface record: an Int32 byte length from 1 to 1024, that many UTF-8 bytes of
        /// name, three colour floats, roughness, metallic, and Int32 vertex and index counts. Then
        /// come eight floats per vertex (position, normal, UV; 32 bytes) and one UInt16 per index.
        /// Counts and indices are checked before use, so a corrupt file fails with
        /// InvalidDataException instead of building a broken mesh.
        /// </summary>
        private static int ReadSurface(BinaryReader reader, GameObject root, Shader shader, bool isSilo)
        {
            int nameLength = reader.ReadInt32();
            if (nameLength < 1 || nameLength > 1024) throw new InvalidDataException("Invalid material name");
            string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
            Color color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1f);
            float roughness = reader.ReadSingle();
            float metallic = reader.ReadSingle();
            int vertexCount = reader.ReadInt32();
            int indexCount = reader.ReadInt32();
            // Indices are stored in 16 bits, which caps the vertices that can be addressed. The
            // index count must form whole triangles: 36 indices give 12.
            if (vertexCount < 3 || vertexCount > 65535 || indexCount < 3 || indexCount > 1000000
                || indexCount % 3 != 0)
            {
                throw new InvalidDataException("Invalid mesh dimensions for " + name);
            }

            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }
            int[] triangles = new int[indexCount];
            for (int i = 0; i < triangles.Length; i++)
            {
                triangles[i] = reader.ReadUInt16();
                // Checked as each index is read, so the first out-of-range index stops the read.
                if (triangles[i] >= vertexCount) throw new InvalidDataException("Mesh index outside vertex buffer");
            }

            Mesh mesh = new Mesh
            {
                name = root.name + "_" + name
            };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();

            Material material = new Material(shader)
            {
                name = "BotanyBlender_" + name
            };
            bool isTimber = !isSilo && IsBenchTimber(name);
            // Bench surfaces carry their colour in the generated texture, and _Color is set to
            // white so it does not tint that texture a second time. Without _MainTex, silo colours
            // go to _Color unchanged, while bench colours are first gamma-encoded with
            // Color.gamma.
            if (!isSilo && material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", CreateBenchAlbedo(name, color, isTimber));
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            }
            else if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", isSilo ? color : color.gamma);
            }
            if (material.HasProperty("_Glossiness"))
            {
                // Bench timber gets a fixed 0.09. Every other surface takes one minus the value read
                // as roughness.
                material.SetFloat("_Glossiness", isTimber ? 0.09f : 1f - roughness);
            }
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (isSilo)
            {
                // Silo surfaces render without glossy reflections; only copper keeps
                // its specular highlights.
                if (material.HasProperty("_GlossyReflections"))
                {
                    material.SetFloat("_GlossyReflections", 0f);
                    material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                }
                if (name != "Copper" && material.HasProperty("_SpecularHighlights"))
                {
                    material.SetFloat("_SpecularHighlights", 0f);
                    material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                }
            }

            // Each surface becomes its own child named after its material name, so a five-surface
            // model adds five renderers under root.
            GameObject visual = new GameObject(name);
            visual.transform.SetParent(root.transform, false);
            visual.layer = root.layer;
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = visual.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.allowOcclusionWhenDynamic = false;
            // The result is a whole number of triangles because indexCount was checked to be a
            // multiple of three.
            return indexCount / 3;
        }

        /// <summary>
        /// Decides which bench surfaces receive wood grain and the fixed timber glossiness.
        /// Matching is ordinal and case-sensitive.
        /// </summary>
        private static bool IsBenchTimber(string name)
        {
            return name.StartsWith("Worktop_", StringComparison.Ordinal) ||
                   name.StartsWith("Bench_", StringComparison.Ordinal) ||
                   name == "Backboard_Oak";
        }

        /// <summary>
        /// Grain image as RGBA bytes, four per texel. It stays null until LoadWorktopGrain succeeds
        /// and doubles as the loaded flag.
        /// </summary>
        private static byte[] worktopGrain;
        /// <summary>
        /// Width and height of the square grain image, meaningful only once worktopGrain is set.
        /// </summary>
        private static int grainSide;

        /// <summary>
        /// Grained surfaces get a texture the size of the grain image, where each texel is the
        /// surface colour scaled by that texel's red byte. Other surfaces get a single texel of the
        /// plain colour. For example, a red byte of 128 gives a factor of about 0.502, so a channel
        /// of 0.4 becomes about 0.2 before encoding.
        /// </summary>
        private static Texture2D CreateBenchAlbedo(string name, Color linearColor, bool hasGrain)
        {
            if (hasGrain) LoadWorktopGrain();
            int side = hasGrain ? grainSide : 1;
            // Decides whether the flat, grainless colour must also be gamma-encoded.
            bool gammaSpace = QualitySettings.activeColorSpace == ColorSpace.Gamma;
            Color32[] texels = new Color32[side * side];
            for (int i = 0; i < texels.Length; i++)
            {
                float grain = hasGrain ? worktopGrain[i * 4] / 255f : 1f;
                Color texel = new Color(linearColor.r * grain, linearColor.g * grain, linearColor.b * grain, 1f);
                // Never flatten the source-authored grain to the palette colour: the stored
                // red is the variation mask, not a second material. Only linear-to-sRGB
                // encode the whole RGB values, preserving the same ratios.
                texels[i] = hasGrain || gammaSpace ? texel.gamma : texel;
            }
            // The grain texture is created with mipmaps and as sRGB, matching its gamma-encoded
            // texels. The single flat texel is created linear: in linear colour space it is stored
            // and sampled unchanged, and in gamma colour space it is encoded first.
            Texture2D result = new Texture2D(side, side, TextureFormat.RGBA32, hasGrain, !hasGrain)
            {
                name = "BotanyBenchAlbedo_" + name,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = hasGrain ? FilterMode.Trilinear : FilterMode.Bilinear
            };
            result.SetPixels32(texels);
            // Builds mipmaps only for the grain texture, and makes the texture no longer readable,
            // dropping its CPU-side copy.
            result.Apply(hasGrain, true);
            return result;
        }

        /// <summary>
        /// Loads the grain image once per process; later calls return at once. Layout: an Int32
        /// side length from 1 to 1024, then side × side × 4 bytes with nothing after them, so the
        /// largest accepted image is 4 MiB.
        /// </summary>
        private static void LoadWorktopGrain()
        {
            if (worktopGrain != null) return;
            using (Stream stream = typeof(BotanyBlenderModels).Assembly.GetManifestResourceStream(
                "BotanyPots.Models.WorktopGrain.rgba"))
            {
                if (stream == null) throw new FileNotFoundException("BotanyPots.Models.WorktopGrain.rgba");
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    int side = reader.ReadInt32();
                    if (side < 1 || side > 1024) throw new InvalidDataException("Invalid worktop texture dimensions");
                    int byteCount = side * side * 4;
                    byte[] grain = reader.ReadBytes(byteCount);
                    if (grain.Length != byteCount || stream.Position != stream.Length)
                    {
                        throw new InvalidDataException("Invalid worktop texture data");
                    }
                    // worktopGrain is assigned last, after every check, so a failed load leaves
                    // the cache empty and the next call tries again.
                    grainSide = side;
                    worktopGrain = grain;
                }
            }
        }

        /// <summary>
        /// Fixed boxes in the collision child's local space, mirrored at x = ±0.76. Each upright's
        /// centre height is half its height (0.445 for 0.890, 0.851 for 1.702), so its bottom rests
        /// at y = 0.
        /// </summary>
        private static void AddBenchCollision(GameObject root)
        {
            foreach (float x in new[] { -0.76f, 0.76f })
            {
                Box(root, x, 0.445f, -0.340f, 0.134f, 0.890f, 0.139f);
                Box(root, x, 0.851f, 0.350f, 0.136f, 1.702f, 0.145f);
            }
            Box(root, 0f, 0.890f, 0f, 1.84f, 0.120f, 0.95f);
            Box(root, 0f, 0.334f, 0.046f, 1.54f, 0.075f, 0.600f);
            Box(root, 0f, 1.285f, 0.274f, 1.63f, 0.072f, 0.334f);
            Box(root, 0f, 1.461f, 0.372f, 1.406f, 0.304f, 0.062f);
            Box(root, 0f, 1.653f, 0.351f, 1.670f, 0.102f, 0.165f);
        }

        /// <summary>
        /// The round body is three convex hulls stacked by height, each lathed from matching arrays
        /// of row heights and radii. The two boxes sit on the negative z side.
        /// </summary>
        private static void AddSiloCollision(GameObject root, MonoBehaviour target)
        {
            Hull(root, target, "Base", new[] { 0.000f, 0.235f, 0.345f }, new[] { 1.130f, 1.140f, 1.013f });
            Hull(root, target, "Barrel", new[] { 0.310f, 4.340f }, new[] { 1.023f, 1.029f });
            Hull(root, target, "Roof", new[] { 4.290f, 4.560f, 4.890f, 5.057f }, new[] { 1.165f, 1.064f, 0.690f, 0.095f });
            Box(root, 0f, 0.110f, -1.165f, 0.74f, 0.220f, 0.410f);
            Box(root, 0f, 0.860f, -1.100f, 0.74f, 1.110f, 0.200f);
        }

        private static void Box(GameObject root, float x, float y, float z, float w, float h, float d)
        {
            BoxCollider box = root.AddComponent<BoxCollider>();
            box.center = new Vector3(x, y, z);
            box.size = new Vector3(w, h, d);
        }

        /// <summary>
        /// Builds a ring of 16 vertices per row at height y[row] and radius radius[row], starting
        /// at +z and stepping 22.5 degrees; radius needs at least as many entries as y. Adjacent
        /// rows are joined by two triangles per side, and the end rings are closed with fans,
        /// giving (rows − 1) × 32 + 28 triangles. The two-row Barrel therefore gets 60 triangles,
        /// or 180 indices.
        /// </summary>
        private static void Hull(GameObject root, MonoBehaviour target, string name,
            float[] y, float[] radius)
        {
            const int sides = 16;
            int rows = y.Length;
            Vector3[] vertices = new Vector3[rows * sides];
            int[] triangles = new int[((rows - 1) * sides * 2 + (sides - 2) * 2) * 3];
            int t = 0;
            for (int row = 0; row < rows; row++)
            {
                for (int side = 0; side < sides; side++)
                {
                    float angle = side * Mathf.PI * 2f / sides;
                    int a = row * sides + side;
                    int b = row * sides + ((side + 1) % sides);
                    vertices[a] = new Vector3(Mathf.Sin(angle) * radius[row], y[row], Mathf.Cos(angle) * radius[row]);
                    // The last row only supplies vertices, since there is no row above it to join.
                    if (row + 1 >= rows) continue;
                    // On the last side, b wraps back to side 0, closing the ring.
                    triangles[t++] = a; triangles[t++] = b; triangles[t++] = b + sides;
                    triangles[t++] = a; triangles[t++] = b + sides; triangles[t++] = a + sides;
                }
            }
            int top = (rows - 1) * sides;
            // The fans start at vertex 0 of the bottom ring and at the first vertex of the top
            // ring, with opposite winding so the two caps face opposite ways.
            for (int side = 1; side < sides - 1; side++)
            {
                triangles[t++] = 0; triangles[t++] = side + 1; triangles[t++] = side;
                triangles[t++] = top; triangles[t++] = top + side; triangles[t++] = top + side + 1;
            }
            Mesh mesh = new Mesh
            {
                name = "Botany_" + name + "_Hull",
                vertices = vertices,
                triangles = triangles
            };
            mesh.RecalculateBounds();

            GameObject child = new GameObject(name + "Hit") { layer = root.layer };
            child.transform.SetParent(root.transform, false);
            // Each hull child carries its own interaction component, since its collider lives on
            // the child rather than on root.
            child.AddComponent<BotanyModelInteraction>().Target = target;
            MeshCollider collider = child.AddComponent<MeshCollider>();
            collider.convex = true;
            collider.sharedMesh = mesh;
        }
    }
}
