/*
 * Replaces a prefab's model with one assembled from Unity's built-in cube, cylinder and sphere
 * primitives, for the seed nursery bench and the timber silo. Bench and Silo each create a
 * Building, which captures the prefab's existing renderers, colliders and LOD groups and adds one
 * child for visuals and one for collision. They then place shapes through Box, Cylinder, Ball,
 * Stem, Flower and Garland, and end with Finish, which disables the captured originals. Shapes
 * marked solid also get a matching collider under the collision child, and every shape uses one of
 * twelve materials chosen by the Surface enum.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValheimBotanyPots
{
    /// <summary>
    /// The timber silo and the small plant-sorting bench. Both use primitive
    /// timber, copper, porcelain and foliage shapes.
    /// </summary>
    internal static class BotanyBuildings
    {
        /// <summary>
        /// Coordinates are in the prefab's local space with y up from the floor; mirrored parts are
        /// placed once per side by multiplying x by -1 or 1. Pieces not passed true for solid add
        /// no collider, and that includes every ball, stem, flower and garland and the clay pots.
        /// </summary>
        internal static void Bench(GameObject prefab, CraftingStation station)
        {
            Building b = new Building(prefab, station, "SeedNursery");
            foreach (int side in new[] { -1, 1 })
            {
                float x = side * 0.72f;
                b.Box(Surface.Timber, V(x, 0.44f, -0.33f), V(0.15f, 0.88f, 0.15f), true);
                b.Box(Surface.Timber, V(x, 0.85f, 0.34f), V(0.15f, 1.7f, 0.15f), true);
                b.Box(Surface.Sage, V(x, 0.40f, 0.01f), V(0.13f, 0.17f, 0.69f), false);
            }
            b.Box(Surface.Oak, V(0f, 0.89f, 0f), V(1.74f, 0.13f, 0.91f), true);
            b.Box(Surface.Sage, V(0f, 0.77f, -0.39f), V(1.55f, 0.18f, 0.13f), false);
            b.Box(Surface.Timber, V(0f, 0.38f, 0.06f), V(1.53f, 0.095f, 0.58f), true);
            b.Box(Surface.Oak, V(0f, 1.275f, 0.335f), V(1.47f, 0.085f, 0.27f), true);
            b.Box(Surface.Sage, V(0f, 1.58f, 0.34f), V(1.60f, 0.16f, 0.16f), true);
            b.Box(Surface.Timber, V(0f, 1.43f, 0.365f), V(1.37f, 0.30f, 0.09f), false);
            b.Garland(0.66f, 1.53f, 0.256f, 0.140f);
            b.Garland(0.66f, 0.78f, -0.49f, 0.110f);

            // The palette: three porcelain wells, each with a gold dab.
            for (int i = -1; i <= 1; i++)
            {
                b.Box(Surface.Cream, V(i * 0.14f, 0.966f, -0.130f), V(0.115f, 0.023f, 0.21f), false);
                b.Ball(Surface.Gold, V(i * 0.14f, 0.984f, -0.130f), V(0.062f, 0.023f, 0.066f));
            }
            foreach (int n in new[] { -1, 1 })
            {
                float x = n * 0.54f;
                b.Cylinder(Surface.Clay, V(x, 1.027f, -0.11f), 0.098f, 0.145f);
                for (int i = -1; i <= 1; i++)
                {
                    // The middle stem rises higher: for i = 0 the top is at 1.300, for i = ±1 it
                    // is at 1.250, offset 0.07 to either side.
                    Vector3 top = V(x + i * 0.07f, 1.250f + 0.050f * (1 - Mathf.Abs(i)), -0.11f);
                    b.Stem(V(x, 1.080f, -0.11f), top, 0.017f);
                    b.Flower(top, 0.069f, i < 0 ? Surface.Blue : i == 0 ? Surface.Cream : Surface.Pink);
                }
            }
            // Must run after all shapes. The primitives were created after the original components
            // were captured, so they stay enabled while the originals are switched off.
            b.Finish();
        }

        /// <summary>
        /// Stacks a stone plinth, an oak barrel, four sage bands, a copper rim and a stepped patina
        /// roof with a finial, then adds boxed pieces on the negative z side and on both x sides.
        /// Only the plinth, barrel, rim, roof steps and the two front timber and stone boxes are
        /// solid.
        /// </summary>
        internal static void Silo(GameObject prefab, Container chest)
        {
            Building b = new Building(prefab, chest, "TimberSilo");
            b.Cylinder(Surface.Stone, V(0f, 0.19f, 0f), 1.13f, 0.38f, true);
            b.Cylinder(Surface.Oak, V(0f, 2.29f, 0f), 0.965f, 3.92f, true);
            foreach (float y in new[] { 0.40f, 1.60f, 2.90f, 4.18f })
            {
                b.Cylinder(Surface.Sage, V(0f, y, 0f), 1.013f, 0.105f);
            }
            b.Cylinder(Surface.Copper, V(0f, 4.27f, 0f), 1.120f, 0.13f, true);
            // Eight roof steps, each 0.094 higher than the last but 0.102 tall, so neighbours
            // overlap slightly; the top step is centred at y = 5.0 (4.342 + 7 × 0.094).
            float[] stepRadii = { 1.104f, 1.068f, 1.015f, 0.936f, 0.826f, 0.686f, 0.510f, 0.305f };
            for (int i = 0; i < stepRadii.Length; i++)
            {
                b.Cylinder(Surface.Patina, V(0f, 4.342f + i * 0.094f, 0f), stepRadii[i], 0.102f, true);
            }
            b.Cylinder(Surface.Copper, V(0f, 5.067f, 0f), 0.207f, 0.070f);
            b.Ball(Surface.Gold, V(0f, 5.107f, 0f), V(0.097f, 0.072f, 0.097f));
            b.Box(Surface.Stone, V(0f, 0.100f, -1.100f), V(0.70f, 0.20f, 0.36f), true);
            b.Box(Surface.Timber, V(0f, 0.790f, -0.937f), V(0.70f, 1.05f, 0.29f), true);
            b.Box(Surface.Sage, V(0f, 0.790f, -1.103f), V(0.57f, 0.87f, 0.067f), false);
            foreach (float y in new[] { 0.470f, 1.100f })
            {
                b.Box(Surface.Copper, V(0f, y, -1.150f), V(0.51f, 0.042f, 0.031f), false);
            }
            b.Ball(Surface.Gold, V(0.16f, 0.790f, -1.160f), V(0.073f, 0.073f, 0.075f));
            b.Garland(0.31f, 1.360f, -1.079f, 0.075f);
            foreach (int side in new[] { -1, 1 })
            {
                b.Box(Surface.Timber, V(side * 0.958f, 3.520f, 0f), V(0.17f, 0.44f, 0.38f));
                b.Box(Surface.Sage, V(side * 1.051f, 3.520f, 0f), V(0.040f, 0.34f, 0.29f));
                for (int i = -1; i <= 1; i++)
                {
                    b.Box(Surface.Copper, V(side * 1.080f, 3.520f + i * 0.079f, 0f), V(0.034f, 0.030f, 0.248f));
                }
            }
            b.Finish();
        }

        /// <summary>
        /// Each value is an index into Colors and Building.materials, so the order here must match
        /// the Colors array.
        /// </summary>
        private enum Surface
        {
            Timber, Oak, Sage, Stone, Copper, Clay, Patina, Leaf, Cream, Pink, Blue, Gold
        }

        /// <summary>
        /// Holds one model under construction; Finish must be the last call on an instance.
        /// </summary>
        private sealed class Building
        {
            private readonly Transform visuals;
            private readonly Transform collision;
            /// <summary>
            /// Captured in the constructor before any primitive is added, so Finish disables only
            /// the prefab's original parts.
            /// </summary>
            private readonly Renderer[] oldRenderers;
            private readonly Collider[] oldColliders;
            private readonly LODGroup[] oldLods;
            /// <summary>
            /// One material per Surface value, indexed by the enum's integer value.
            /// </summary>
            private readonly Material[] materials;
            private readonly int visualLayer;
            private readonly int physicsLayer;

            internal Building(GameObject prefab, MonoBehaviour target, string name)
            {
                oldRenderers = prefab.GetComponentsInChildren<Renderer>(true);
                oldColliders = prefab.GetComponentsInChildren<Collider>(true);
                oldLods = prefab.GetComponentsInChildren<LODGroup>(true);
                // Collision children use the layer of the first enabled solid collider, or the
                // prefab's layer when there is none.
                Collider template = oldColliders.FirstOrDefault(c => c.enabled && !c.isTrigger);
                physicsLayer = template == null ? prefab.layer : template.gameObject.layer;
                visualLayer = prefab.layer;
                // Falls back to the shader of the first existing material; First throws if the
                // prefab has no material at all.
                Shader shader = Shader.Find("Standard") ??
                                oldRenderers.Select(r => r.sharedMaterial).First(m => m != null).shader;
                // Colors entries convert to Color for SetColor, and glossiness is fixed at 0.14
                // for every surface.
                materials = BotanyBuildings.Colors.Select((color, i) =>
                {
                    Material m = new Material(shader) { name = "BotanyBuilding_" + (Surface)i };
                    if (m.HasProperty("_Color")) m.SetColor("_Color", color);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.14f);
                    return m;
                }).ToArray();
                // Both children are parented without keeping world position, so they share the
                // prefab's local space, and a collider given the same centre and size as a visual
                // lines up with it.
                GameObject visuals = new GameObject(name) { layer = visualLayer };
                visuals.transform.SetParent(prefab.transform, false);
                this.visuals = visuals.transform;
                GameObject hit = new GameObject(name + "Interaction") { layer = physicsLayer };
                hit.transform.SetParent(prefab.transform, false);
                hit.AddComponent<BotanyModelInteraction>().Target = target;
                collision = hit.transform;
            }

            /// <summary>
            /// Creates one primitive under the visuals child and returns its built-in mesh for
            /// reuse as collision. The collider that CreatePrimitive adds is destroyed at once, so
            /// visuals never collide; solidity is added separately on the collision child.
            /// </summary>
            private Mesh Add(PrimitiveType shape, Surface surface, Vector3 center, Vector3 scale, Quaternion rotation)
            {
                GameObject g = GameObject.CreatePrimitive(shape);
                g.name = surface + "_" + shape;
                Collider c = g.GetComponent<Collider>();
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
                g.layer = visualLayer;
                g.transform.SetParent(visuals, false);
                g.transform.localPosition = center;
                g.transform.localRotation = rotation;
                g.transform.localScale = scale;
                MeshRenderer mr = g.GetComponent<MeshRenderer>();
                mr.sharedMaterial = materials[(int)surface];
                mr.allowOcclusionWhenDynamic = false;
                return g.GetComponent<MeshFilter>().sharedMesh;
            }

            internal void Box(Surface surface, Vector3 center, Vector3 size, bool solid = false)
            {
                // The cube primitive is one unit on each side, so its scale equals the size, and
                // the BoxCollider can reuse the same centre and size.
                Add(PrimitiveType.Cube, surface, center, size, Quaternion.identity);
                if (!solid) return;
                BoxCollider c = collision.gameObject.AddComponent<BoxCollider>();
                c.center = center;
                c.size = size;
            }

            internal void Cylinder(Surface surface, Vector3 center, float radius, float height, bool solid = false)
            {
                // The cylinder primitive is 2 units tall and 1 unit across, so width is radius × 2
                // and height is scaled by half: radius 1.13 and height 0.38 give (2.26, 0.19,
                // 2.26).
                Vector3 scale = V(radius * 2f, height * 0.5f, radius * 2f);
                Mesh mesh = Add(PrimitiveType.Cylinder, surface, center, scale, Quaternion.identity);
                if (!solid) return;
                // A solid cylinder gets its own child holding a convex mesh collider with the same
                // mesh and transform. The child copies its target from the interaction component
                // the constructor put on the collision child.
                GameObject c = new GameObject("RoundHit") { layer = physicsLayer };
                c.transform.SetParent(collision, false);
                c.transform.localPosition = center;
                c.transform.localScale = scale;
                c.AddComponent<BotanyModelInteraction>().Target = collision.GetComponent<BotanyModelInteraction>().Target;
                MeshCollider mc = c.AddComponent<MeshCollider>();
                mc.convex = true;
                mc.sharedMesh = mesh;
            }

            internal void Ball(Surface surface, Vector3 center, Vector3 size)
            {
                Add(PrimitiveType.Sphere, surface, center, size, Quaternion.identity);
            }

            internal void Stem(Vector3 a, Vector3 b, float width)
            {
                // Stretches a unit cube along the segment from a to b: centred at the midpoint,
                // scaled in y to the segment length, and rotated so local up points from a to b.
                Vector3 d = b - a;
                Add(PrimitiveType.Cube, Surface.Leaf, (a + b) * 0.5f, V(width, d.magnitude, width),
                    Quaternion.FromToRotation(Vector3.up, d));
            }

            internal void Flower(Vector3 center, float size, Surface surface)
            {
                // Five petals at 72-degree steps (0.4π) around the centre in the xy plane, 0.51 ×
                // size from it and flattened in z. The gold centre sits 0.17 × size toward
                // negative z.
                for (int i = 0; i < 5; i++)
                {
                    float a = i * Mathf.PI * 0.4f;
                    Vector3 p = V(Mathf.Sin(a), Mathf.Cos(a), 0f) * size * 0.51f;
                    Ball(surface, center + p, V(size * 0.5f, size * 0.5f, size * 0.32f));
                }
                Ball(Surface.Gold, center + V(0f, 0f, -size * 0.17f), V(size * 0.47f, size * 0.47f, size * 0.31f));
            }

            /// <summary>
            /// Seven points span from -halfWidth to halfWidth at height y, lowered by 4u(1 − u) ×
            /// sag, which is 0 at the ends and the full sag at u = 0.5. Consecutive points are
            /// joined by six stems and each point gets a leaf. The even points 0, 2, 4 and 6 get
            /// flowers: pink at 2, blue at 4, cream at both ends.
            /// </summary>
            internal void Garland(float halfWidth, float y, float z, float sag)
            {
                Vector3 previous = V(-halfWidth, y, z);
                for (int i = 0; i <= 6; i++)
                {
                    float u = i / 6f;
                    Vector3 p = V(Mathf.Lerp(-halfWidth, halfWidth, u), y - 4f * u * (1 - u) * sag, z);
                    if (i > 0) Stem(previous, p, 0.018f);
                    Ball(Surface.Leaf, p + V(0.025f, -0.023f, 0f), V(0.087f, 0.042f, 0.035f));
                    if ((i & 1) == 0)
                    {
                        Flower(p + V(0f, 0f, -0.016f), 0.064f, i == 2 ? Surface.Pink : i == 4 ? Surface.Blue : Surface.Cream);
                    }
                    previous = p;
                }
            }

            /// <summary>
            /// Trigger colliders stay enabled; only solid colliders, mesh and skinned renderers,
            /// and LOD groups are switched off.
            /// </summary>
            internal void Finish()
            {
                foreach (LODGroup group in oldLods) group.enabled = false;
                foreach (Renderer r in oldRenderers)
                {
                    if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
                }
                foreach (Collider c in oldColliders) if (!c.isTrigger) c.enabled = false;
            }
        }

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Materials are built by position, so this order must match Surface: index 0 is Timber and
        /// 11 is Gold.
        /// </summary>
        private static readonly Color32[] Colors =
        {
            new Color32(102, 68, 43, 255),   // Timber
            new Color32(157, 108, 69, 255),  // Oak
            new Color32(78, 114, 90, 255),   // Sage
            new Color32(103, 105, 100, 255), // Stone
            new Color32(170, 104, 58, 255),  // Copper
            new Color32(153, 76, 54, 255),   // Clay
            new Color32(47, 111, 105, 255),  // Patina
            new Color32(64, 110, 51, 255),   // Leaf
            new Color32(238, 220, 172, 255), // Cream
            new Color32(215, 110, 133, 255), // Pink
            new Color32(132, 149, 204, 255), // Blue
            new Color32(223, 170, 79, 255)   // Gold
        };
    }
}
