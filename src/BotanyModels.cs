/*
 * Builds procedural planter meshes for Botany pots in Unity and puts them onto a pot prefab. Pot
 * picks a layout from the seed-slot capacity and feeds shapes into a Model. The Model collects
 * vertices, UVs and per-Finish triangle lists, plus collision boxes and convex hulls. Install is
 * then called once to attach the mesh, colliders and shared materials, and to hide the prefab's
 * original renderers and solid colliders. Materials come from a static per-shader cache of
 * noise-textured materials, one per Finish. BotanyModelInteraction forwards hover and use calls
 * from the new colliders to the pot component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimBotanyPots;

internal static class BotanyModels
{
    /// <summary>
    /// The enum order matters: each value's integer indexes Colors and the cached palette, and
    /// Install sorts submeshes by it.
    /// </summary>
    private enum Finish
    {
        Oak, Endgrain, Sage, Clay, Cream, Soil, Stone, Slate,
        Copper, Jade, Leaf, Moss, Rose, Violet, Gold, Glass
    }

    /// <summary>
    /// Holds one colour per Finish, in enum order. Palette walks this array by index and casts the
    /// index back to Finish, so both must keep the same length and order.
    /// </summary>
    private static readonly Color32[] Colors =
    {
        new Color32(142, 94, 57, 255), new Color32(92, 55, 35, 255),
        new Color32(89, 117, 84, 255), new Color32(178, 84, 57, 255),
        new Color32(232, 216, 171, 255), new Color32(71, 48, 34, 255),
        new Color32(119, 116, 105, 255), new Color32(65, 69, 83, 255),
        new Color32(163, 104, 57, 255), new Color32(49, 125, 111, 255),
        new Color32(79, 130, 61, 255), new Color32(50, 92, 55, 255),
        new Color32(224, 88, 113, 255), new Color32(147, 112, 209, 255),
        new Color32(246, 178, 67, 255), new Color32(134, 184, 158, 255)
    };

    /// <summary>
    /// The cache is static and keyed by shader, so every pot built with the same shader shares the
    /// same sixteen materials and textures; changing one of them changes all pots.
    /// </summary>
    private static readonly Dictionary<Shader, Material[]> Palettes = new Dictionary<Shader, Material[]>();

    /// <summary>
    /// Shapes append to shared vertex and UV lists and file their triangle indices under a Finish,
    /// so each Finish later becomes one submesh with one material.
    /// </summary>
    private sealed class Model
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        /// <summary>
        /// A Finish becomes a key as soon as any Quad uses it, and Install builds one submesh per
        /// key.
        /// </summary>
        private readonly Dictionary<Finish, List<int>> faces = new Dictionary<Finish, List<int>>();
        private readonly List<Bounds> boxes = new List<Bounds>();
        private readonly List<Mesh> hulls = new List<Mesh>();

        /// <summary>
        /// Adds four vertices with a rectangular UV span: a at (u0,v0), b at (u1,v0), c at (u1,v1)
        /// and d at (u0,v1). These are split into triangles abc and acd. A triangle whose edge
        /// cross product is near zero is left out, which drops the collapsed half of quads whose
        /// corners meet, as in cap rings with radius 0. The four vertices are still added.
        /// </summary>
        private void Quad(Finish finish, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            float u0 = 0, float u1 = 1, float v0 = 0, float v1 = 1)
        {
            if (!faces.TryGetValue(finish, out List<int> list)) faces.Add(finish, list = new List<int>());
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u1, v0));
            uv.Add(new Vector2(u1, v1)); uv.Add(new Vector2(u0, v1));
            if (Vector3.Cross(b - a, c - a).sqrMagnitude > 1e-15f)
            {
                list.Add(start); list.Add(start + 1); list.Add(start + 2);
            }
            if (Vector3.Cross(c - a, d - a).sqrMagnitude > 1e-15f)
            {
                list.Add(start); list.Add(start + 2); list.Add(start + 3);
            }
        }

        internal void TwoSided(Finish finish, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // The second call lists the corners backwards, which reverses the winding so the face
            // shows from both sides, each with its own normal.
            Quad(finish, a, b, c, d); Quad(finish, d, c, b, a);
        }

        internal void HitBox(Vector3 center, Vector3 size) => boxes.Add(new Bounds(center, size));

        /// <summary>
        /// Builds the box as a four-sided profile. Axis puts the corners at 45°, where sin and cos
        /// are about .7071, so scaling the radii by .70710677 lands corners at half the size; for
        /// example, size.x 1 gives x ±.5. The profile runs from the bottom cap (radius 0 to 1) up
        /// the side wall, then across the top cap back to 0.
        /// </summary>
        internal void Box(Finish finish, Vector3 center, Vector3 size, bool solid = false)
        {
            Profile(finish, center, size.x * .70710677f, size.z * .70710677f, 4,
                -size.y * .5f, 0, -size.y * .5f, 1,
                size.y * .5f, 1, size.y * .5f, 0);
            if (solid) HitBox(center, size);
        }

        /// <summary>
        /// Builds a square prism of side width between two points. The cross-section axes come from
        /// crossing the direction with up, or with forward when the beam is within about 21° of
        /// vertical, so the cross product does not collapse.
        /// </summary>
        internal void Beam(Finish finish, Vector3 from, Vector3 to, float width)
        {
            Vector3 axis = (to - from).normalized;
            Vector3 reference = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > .93f ? Vector3.forward : Vector3.up;
            Vector3 first = Vector3.Cross(axis, reference).normalized * (width * .5f);
            Vector3 second = Vector3.Cross(first, axis).normalized * (width * .5f);
            Vector3[] corners = { first + second, first - second, -first - second, -first + second };
            for (int i = 0; i < 4; i++)
            {
                Vector3 p0 = corners[i]; Vector3 p1 = corners[(i + 1) % 4];
                Quad(finish, from + p0, from + p1, to + p1, to + p0);
            }
            // The end caps list the corners in opposite orders, so each one winds to face away
            // from its end.
            Quad(finish, from + corners[3], from + corners[2], from + corners[1], from + corners[0]);
            Quad(finish, to + corners[0], to + corners[1], to + corners[2], to + corners[3]);
        }

        /// <summary>
        /// Builds an ellipsoid-like shell from five rings. The radius is 0 at ±radius.y, .83 at
        /// ±.55 of it, and full at the middle.
        /// </summary>
        internal void Oval(Finish finish, Vector3 p, Vector3 radius, int sides) =>
            Profile(finish, p, radius.x, radius.z, sides,
                -radius.y, 0, -radius.y * .55f, .83f,
                0, 1, radius.y * .55f, .83f, radius.y, 0);

        /// <summary>
        /// Builds a pot from three profiles. The body flares from a base disk up to .91 of the
        /// height. The rim rolls out to 1.04 and back down the inside to .8 of the height. The soil
        /// domes from radius .82 at .8 height to its centre at .85 height, the height PlantCells
        /// and UltraCells use for slots.
        /// </summary>
        internal void Vessel(Vector3 p, float rx, float rz, float height,
            Finish body, Finish rim, int sides, float shape = 1, bool solid = true)
        {
            Profile(body, p, rx, rz, sides,
                0, 0, 0, .67f,
                height * .15f, .78f, height * .54f, .96f,
                height * .86f, .99f, height * .91f, 1, shape);
            Profile(rim, p, rx, rz, sides,
                height * .91f, 1, height * .94f, 1.04f,
                height, 1.04f, height, .87f, height * .91f, .84f,
                height * .8f, .81f, shape: shape);
            Profile(Finish.Soil, p, rx, rz, sides,
                height * .8f, .82f, height * .875f, .65f, height * .85f, 0, shape);
            // The collision hull follows the body, then closes across the top at full height, so
            // the opening is covered for collision as well.
            if (solid)
                HitProfile(p, rx, rz, sides, new[]
                {
                    0, 0, 0, .67f,
                    height * .15f, .78f, height * .54f, .96f,
                    height, 1.025f, height, 0
                }, shape);
        }

        /// <summary>
        /// Takes loose height/radius pairs and uses shape 1, which gives a plain ellipse.
        /// </summary>
        internal void Profile(Finish finish, Vector3 p, float rx, float rz, int sides,
            params float[] profile) => Profile(finish, p, rx, rz, sides, profile, 1);

        private void Profile(Finish finish, Vector3 p, float rx, float rz, int sides,
            float y0, float r0, float y1, float r1, float y2, float r2, float shape) =>
            Profile(finish, p, rx, rz, sides, new[] { y0, r0, y1, r1, y2, r2 }, shape);

        private void Profile(Finish finish, Vector3 p, float rx, float rz, int sides,
            float y0, float r0, float y1, float r1, float y2, float r2,
            float y3, float r3, float y4, float r4, float y5, float r5, float shape) =>
            Profile(finish, p, rx, rz, sides, new[] { y0, r0, y1, r1, y2, r2, y3, r3, y4, r4, y5, r5 }, shape);

        /// <summary>
        /// The profile is a flat list of (height, radius factor) pairs, and each neighbouring pair
        /// makes one ring of quads around the axis. Heights are offsets from p, and the factor
        /// scales the point Axis returns, so a factor of 0 collapses the ring onto the centre line.
        /// At least two pairs are required.
        /// </summary>
        private void Profile(Finish finish, Vector3 p, float rx, float rz, int sides,
            float[] profile, float shape)
        {
            if (profile.Length < 4 || (profile.Length & 1) != 0)
                throw new ArgumentException("Expected height/radius pairs.", "profile");
            for (int i = 0; i < sides; i++)
            {
                Vector3 left = Axis(i, sides, rx, rz, shape);
                Vector3 right = Axis(i + 1, sides, rx, rz, shape);
                for (int j = 0; j < profile.Length - 2; j += 2)
                {
                    Vector3 lower = p + Vector3.up * profile[j];
                    Vector3 upper = p + Vector3.up * profile[j + 2];
                    Quad(finish,
                        lower + left * profile[j + 1], lower + right * profile[j + 1],
                        upper + right * profile[j + 3], upper + left * profile[j + 3]);
                }
            }
        }

        /// <summary>
        /// Returns the edge point for one side boundary, offset by half a step so that four sides
        /// put their corners at 45°. index % sides makes the last side close onto the first.
        /// Raising |sin| and |cos| to 1/shape gives a superellipse: shape 1 stays elliptical, while
        /// shape 3 turns .7071 at 45° into about .891, squaring the outline toward a rounded
        /// rectangle.
        /// </summary>
        private static Vector3 Axis(int index, int sides, float rx, float rz, float shape)
        {
            float angle = (index % sides + .5f) * (2 * Mathf.PI) / sides;
            float x = Mathf.Sin(angle), z = Mathf.Cos(angle);
            return V(Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), 1 / shape) * rx, 0,
                Mathf.Sign(z) * Mathf.Pow(Mathf.Abs(z), 1 / shape) * rz);
        }

        /// <summary>
        /// Builds the hull in a throwaway Model. Stone serves only as a key, so the hull's
        /// triangles form the single submesh; Install later uses the mesh for a convex
        /// MeshCollider.
        /// </summary>
        internal void HitProfile(Vector3 p, float rx, float rz, int sides, float[] profile, float shape)
        {
            Model hull = new Model();
            hull.Profile(Finish.Stone, p, rx, rz, sides, profile, shape);
            hulls.Add(hull.Mesh("BotanyCollision", new[] { Finish.Stone }));
        }

        /// <summary>
        /// Submesh i holds the triangles of finishes[i], and every finish passed in must have a
        /// faces entry or the lookup throws. Quad never shares vertices between quads, so the
        /// recalculated normals keep each quad faceted.
        /// </summary>
        private Mesh Mesh(string name, Finish[] finishes)
        {
            Mesh mesh = new Mesh { name = name, subMeshCount = finishes.Length };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            for (int i = 0; i < finishes.Length; i++) mesh.SetTriangles(faces[finishes[i]], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Captures the prefab's renderers and colliders before adding anything. Because of this,
        /// the disabling loops at the end reach only the original parts and leave the new model and
        /// its colliders enabled.
        /// </summary>
        internal void Install(GameObject prefab, MonoBehaviour interactable, string design)
        {
            Renderer[] existing = prefab.GetComponentsInChildren<Renderer>(true);
            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            Material[] palette = Palette(ResolveShader(existing));
            // The finishes are sorted by enum value. The same order drives both submesh creation
            // and sharedMaterials, so submesh i gets the palette entry for used[i].
            Finish[] used = faces.Keys.OrderBy(f => f).ToArray();
            GameObject modelObject = new GameObject("BotanyModel_" + design);
            modelObject.transform.SetParent(prefab.transform, false);
            modelObject.layer = prefab.layer;
            MeshRenderer renderer = modelObject.AddComponent<MeshRenderer>();
            modelObject.AddComponent<MeshFilter>().sharedMesh = Mesh(design, used);
            renderer.sharedMaterials = used.Select(f => palette[(int)f]).ToArray();

            // The collision child takes the layer of the first enabled, non-trigger, self-active
            // original collider. If there is none, it uses the prefab's layer.
            Collider donor = colliders.FirstOrDefault(c => c.enabled && !c.isTrigger && c.gameObject.activeSelf);
            int layer = donor == null ? prefab.layer : donor.gameObject.layer;
            GameObject hit = new GameObject("BotanyModelCollision");
            hit.transform.SetParent(prefab.transform, false);
            hit.layer = layer;
            // Every box and hull collider is placed on this one object, so a hit on any of them
            // reaches the same relay.
            hit.AddComponent<BotanyModelInteraction>().Target = interactable;
            foreach (Bounds bounds in boxes)
            {
                BoxCollider collider = hit.AddComponent<BoxCollider>();
                collider.center = bounds.center; collider.size = bounds.size;
            }
            foreach (Mesh hull in hulls)
            {
                MeshCollider collider = hit.AddComponent<MeshCollider>();
                collider.convex = true; collider.sharedMesh = hull;
            }
            // Only mesh and skinned renderers are hidden and only non-trigger colliders are
            // disabled; trigger colliders and other renderer types stay on.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (Renderer value in existing)
                if (value is MeshRenderer || value is SkinnedMeshRenderer) value.enabled = false;
            foreach (Collider collider in colliders) if (!collider.isTrigger) collider.enabled = false;
        }
    }

    /// <summary>
    /// Only capacities 1, 2, 3, 4, 5 and 10 are built. Any other value throws before Install, which
    /// leaves the prefab untouched. The returned slot positions are in prefab-local space.
    /// </summary>
    internal static Vector3[] Pot(GameObject prefab, BotanyPrivatePot pot)
    {
        Model model = new Model();
        Vector3[] slots;
        switch (pot.SeedSlotCapacity)
        {
            case 1:
                // The slot height .35 is .875 × .40, the top of the soil ring. The eight flowers
                // sit 45° apart at radius .304 and height .23, where the body wall is about .31.
                model.Vessel(Vector3.zero, .32f, .32f, .40f, Finish.Clay, Finish.Cream, 14, 1, true);
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4; Vector3 n = V(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    Flower(model, V(0, .23f, 0) + n * .304f, n, .056f, Finish.Cream);
                }
                slots = new[] { V(0, .35f, 0) }; break;
            case 2:
                foreach (int side in new[] { -1, 1 })
                {
                    float x = side * .300f;
                    // Each vessel stands on an oak block at y .10. The slot height .41 is about
                    // .10 + .875 × .36.
                    model.Vessel(V(x, .10f, 0), .29f, .32f, .36f, Finish.Jade, Finish.Copper, 12, 1, true);
                    model.Box(Finish.Oak, V(x, .065f, 0), V(.085f, .13f, .49f), true);
                }
                model.Box(Finish.Endgrain, new Vector3(0, .14f, 0), new Vector3(1.13f, .09f, .46f), true);
                slots = new[] { V(-.3f, .41f, 0), V(.3f, .41f, 0) }; break;
            case 3:
                // Shape 3 makes the long trough nearly rectangular. Endgrain feet go under its
                // corners, and the garland hangs across the front at z −.394, just outside the .39
                // z-radius.
                model.Vessel(V(0, .27f, 0), .85f, .39f, .35f, Finish.Oak, Finish.Sage, 16, 3, true);
                foreach (int x in new[] { -1, 1 })
                    foreach (int z in new[] { -1, 1 })
                    {
                        Vector3 foot = V(x * .65f, .14f, z * .24f);
                        model.Box(Finish.Endgrain, foot, V(.15f, .28f, .15f), true);
                    }
                Garland(model, -.58f, .58f, .49f, -.394f, .13f, 7, .063f);
                // The base height .548 is about .27 + .8 × .35, the trough's soil level. With
                // three columns the three cells form a single row at x −.402, 0 and .402.
                slots = PlantCells(model, 3, PlantingColumns(3), .402f, 0, .548f, .165f, .193f,
                    Finish.Clay, Finish.Sage, .086f); break;
            case 4:
                model.Vessel(Vector3.zero, .98f, .66f, .43f, Finish.Slate, Finish.Jade, 16, 3.2f, true);
                // Five copper bands sit on the tub's front at z −.635, and they have no collision.
                for (int x = -2; x <= 2; x++) model.Box(Finish.Copper, V(x * .34f, .23f, -.635f), V(.046f, .20f, .055f));
                slots = PlantCells(model, 4, PlantingColumns(4), .72f, .5f, .36f, .245f, .195f,
                    Finish.Clay, Finish.Copper, .086f); break;
            case 5:
                // These are two stacked octagons. The flower angles (i + .5) × 45° match Axis's
                // corners for eight sides, so each flower sits on a corner of the upper tier, on
                // an ellipse proportional to its .6 by .54 radii.
                model.Vessel(Vector3.zero, .79f, .72f, .30f, Finish.Stone, Finish.Slate, 8, 1, true);
                model.Vessel(V(0, .25f, 0), .6f, .54f, .34f, Finish.Slate, Finish.Copper, 8, 1, true);
                for (int i = 0; i < 8; i++)
                {
                    float angle = (i + .5f) * Mathf.PI / 4;
                    Vector3 n = V(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    Flower(model, V(0, .43f, 0) + V(n.x * .545f, 0, n.z * .49f), n, .086f, Finish.Copper);
                }
                slots = UltraCells(model); break;
            case 10:
                // Builds a tub with a trellis at +z. Two posts with braces support the top bar,
                // and the oak lattice of five uprights and three rails has no collision. Ten cells
                // are laid out in two rows of five.
                model.Vessel(Vector3.zero, 1.08f, .90f, .37f, Finish.Stone, Finish.Clay, 20, 3, true);
                foreach (int side in new[] { -1, 1 })
                {
                    model.Box(Finish.Sage, V(side * .92f, .69f, .62f), V(.13f, 1.35f, .14f), true);
                    model.Beam(Finish.Endgrain, V(side * .96f, 1.37f, .69f), V(side * .66f, 1.64f, .69f), .10f);
                }
                model.Box(Finish.Sage, V(0, 1.64f, .69f), V(1.41f, .12f, .14f), true);
                for (int row = -2; row <= 2; row++)
                    model.Box(Finish.Oak, V(row * .29f, 1.08f, .72f), V(.043f, 1.03f, .043f));
                for (int i = 0; i < 3; i++) model.Box(Finish.Oak, V(0, .70f + i * .26f, .72f), V(1.72f, .046f, .054f));
                Garland(model, -.91f, .91f, 1.48f, .58f, .39f, 15, .10f);
                Garland(model, -.68f, .68f, .28f, -.91f, .11f, 9, .075f);
                slots = PlantCells(model, 10, PlantingColumns(10), .338f, .56f, .295f, .149f, .2f,
                    Finish.Oak, Finish.Clay, .14f); break;
            default: throw new ArgumentOutOfRangeException("SeedSlotCapacity");
        }
        // Install runs once, after all geometry is in place. The design name labels the mesh and
        // the model object.
        model.Install(prefab, pot, "Planter" + pot.SeedSlotCapacity);
        return slots;
    }

    /// <summary>
    /// Gives the column count for a slot grid: 4 and 5 give 2, and other values are capped at 5,
    /// for example 10 → 5 and 3 → 3.
    /// </summary>
    internal static int PlantingColumns(int slots)
    {
        switch (slots)
        {
            case 4: case 5: return 2;
            default: return Math.Min(5, slots);
        }
    }

    /// <summary>
    /// Places five small cells on the upper tier in a quincunx. Each slot is raised to .85 of the
    /// cell height, the soil centre.
    /// </summary>
    private static Vector3[] UltraCells(Model model)
    {
        Vector3[] locations =
        {
            V(-.245f, .522f, .203f), V(.245f, .522f, .203f), V(0, .522f, 0),
            V(-.245f, .522f, -.203f), V(.245f, .522f, -.203f)
        };
        for (int i = 0; i < locations.Length; i++)
        {
            model.Vessel(locations[i], .123f, .118f, .097f, Finish.Slate, Finish.Copper, 8, 1, false);
            locations[i] += Vector3.up * (.097f * .85f);
        }
        return locations;
    }

    /// <summary>
    /// Lays count vessels in rows of the given column count, centring each row on x and the grid on
    /// z, with the first row at +z; rows uses ceiling division. Example: count 10, columns 5, stepZ
    /// .56 gives rows 2, and i = 7 is row 1, column 2, occupied 5, so x = 0 and z = (.5 − 1) × .56
    /// = −.28. A short last row is centred too: count 5 with 2 columns puts the fifth cell at x 0.
    /// </summary>
    private static Vector3[] PlantCells(Model model, int count, int columns, float stepX, float stepZ,
        float baseY, float radiusX, float radiusZ, Finish body, Finish rim, float height = .086f)
    {
        Vector3[] locations = new Vector3[count];
        int rows = (count + columns - 1) / columns;
        for (int i = 0; i < count; i++)
        {
            int row = i / columns, column = i % columns;
            int occupied = Math.Min(columns, count - row * columns);
            Vector3 p = V((column - (occupied - 1) * .5f) * stepX, baseY, ((rows - 1) * .5f - row) * stepZ);
            model.Vessel(p, radiusX, radiusZ, height, body, rim, 8, 1.2f, false);
            // Raises the slot to .85 of the vessel height, the centre of the soil dome built by
            // Vessel.
            locations[i] = p + Vector3.up * (height * .85f);
        }
        return locations;
    }

    private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    /// <summary>
    /// Cycles through four petal finishes.
    /// </summary>
    private static Finish Petal(int i)
    {
        switch (i % 4)
        {
            case 0: return Finish.Cream;
            case 1: return Finish.Rose;
            case 2: return Finish.Violet;
            default: return Finish.Gold;
        }
    }

    /// <summary>
    /// Strings count points from left to right at depth z along a parabola that drops by 4t(1 −
    /// t)·sag, so t = .5 reaches y − sag. Moss beams join neighbouring points. Each point gets a
    /// large and a small leaf whose directions flip with parity. Points whose index is even or
    /// divisible by 5 get a flower facing mostly −z, coloured by Petal(i / 2). The callers pass
    /// counts of 7 or more, since t divides by count − 1.
    /// </summary>
    private static void Garland(Model m, float left, float right, float y, float z,
        float sag, int count, float size)
    {
        Vector3 previous = V(left, y, z);
        for (int i = 0; i < count; i++)
        {
            float t = i / (count - 1f);
            Vector3 p = V(Mathf.Lerp(left, right, t), y - 4 * t * (1 - t) * sag, z);
            if (i > 0) m.Beam(Finish.Moss, previous, p, size * .26f);
            Vector3 down = V(i % 2 == 0 ? -.68f : .68f, i % 2 == 0 ? .72f : -.72f, -.11f);
            Leaf(m, p, down, size * 1.30f);
            Leaf(m, p, -down + V(0, 0, -.32f), size);
            if (i % 2 == 0 || i % 5 == 0) Flower(m, p + V(0, 0, -.035f), V(0, .28f, -1), size, Petal(i / 2));
            previous = p;
        }
    }

    /// <summary>
    /// Builds a kite from p toward direction, with one half in Leaf and the other in Moss; both
    /// halves share the midrib from p to the tip. c, partway along the midrib, is pulled toward −z
    /// by .13 of size, giving the leaf a fold. across is the half-width, .32 of size, perpendicular
    /// to both the tip and the z axis.
    /// </summary>
    private static void Leaf(Model m, Vector3 p, Vector3 direction, float size)
    {
        Vector3 tip = direction.normalized * size;
        Vector3 across = Vector3.Cross(tip, Vector3.forward).normalized * (size * .32f);
        Vector3 b = p + tip, c = p + tip * .47f - V(0, 0, size * .13f);
        m.TwoSided(Finish.Leaf, p, p + tip * .43f + across, b, c);
        m.TwoSided(Finish.Moss, p, c, b, p + tip * .43f - across);
    }

    /// <summary>
    /// Builds a frame around normal from world up, then adds five two-sided petal kites 72° apart.
    /// Each petal reaches size from p, is widest at .74 of its length, and has its tip raised .25
    /// of size along normal. The centre bead is Gold, or Clay when the petals are Gold, so it
    /// differs from them.
    /// </summary>
    private static void Flower(Model m, Vector3 p, Vector3 normal, float size, Finish petal)
    {
        normal = normal.normalized;
        Vector3 right = Vector3.Cross(Vector3.up, normal).normalized;
        Vector3 up = Vector3.Cross(normal, right);
        for (int i = 0; i < 5; i++)
        {
            float angle = i * Mathf.PI * 2 / 5;
            Vector3 across = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
            Vector3 side = Vector3.Cross(normal, across);
            Vector3 center = p + across * size * .74f;
            m.TwoSided(petal, p, center + side * size * .33f,
                p + across * size + normal * size * .25f, center - side * size * .33f);
        }
        m.Oval(petal == Finish.Gold ? Finish.Clay : Finish.Gold,
            p + normal * size * .12f, Vector3.one * size * .28f, 7);
    }

    /// <summary>
    /// Prefers the built-in Standard shader. Failing that, it takes the shader of the first
    /// original renderer whose material has _MainTex, because Palette puts each colour into that
    /// texture. It throws when neither is found.
    /// </summary>
    private static Shader ResolveShader(Renderer[] renderers)
    {
        Shader standard = Shader.Find("Standard");
        if (standard != null) return standard;
        foreach (Renderer renderer in renderers)
        {
            Material material = renderer.sharedMaterial;
            if (material != null && material.HasProperty("_MainTex")) return material.shader;
        }
        throw new InvalidOperationException("No compatible shader for Botany model.");
    }

    /// <summary>
    /// Returns the cached array for this shader or builds one material per Finish. Jade and Copper
    /// get gloss .24 and the rest .06.
    /// </summary>
    private static Material[] Palette(Shader shader)
    {
        if (Palettes.TryGetValue(shader, out Material[] cached)) return cached;
        cached = new Material[Colors.Length];
        for (int i = 0; i < cached.Length; i++)
        {
            Finish finish = (Finish)i;
            Material material = new Material(shader) { name = "Botany_" + finish };
            // White _Color means the tint comes only from the texture.
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", finish == Finish.Jade || finish == Finish.Copper ? .24f : .06f);
            if (material.HasProperty("_MainTex"))
            {
                // Creates a 32×32 texture with mipmaps, in which each pixel shifts all three
                // channels of the finish colour by the same n.
                Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, true) { name = material.name };
                Color32[] pixels = new Color32[32 * 32];
                Color32 color = Colors[i];
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // (17x + 13y + 7xy) % 13 − 6 gives a fixed pattern from −6 to 6. Wood finishes
                    // add wavy stripes in steps of 3, and stone-like ones double the noise.
                    // Example: Oak at x 0, y 0 gets n = −6 + (0 − 3) × 3 = −15, so (142, 94, 57)
                    // becomes (127, 79, 42).
                    int n = (x * 17 + y * 13 + x * y * 7) % 13 - 6;
                    if (finish == Finish.Oak || finish == Finish.Endgrain || finish == Finish.Sage)
                        n += ((x + (int)(2 * Mathf.Sin(y * .4f))) % 7 - 3) * 3;
                    else if (finish == Finish.Stone || finish == Finish.Soil || finish == Finish.Slate)
                        n *= 2;
                    pixels[y * 32 + x] = new Color32(
                        Channel(color.r + n), Channel(color.g + n), Channel(color.b + n), 255);
                }
                texture.SetPixels32(pixels);
                texture.filterMode = FilterMode.Bilinear;
                // Apply(true, true) builds the mipmaps and marks the texture unreadable, dropping
                // its CPU-side copy.
                texture.Apply(true, true);
                material.SetTexture("_MainTex", texture);
            }
            cached[i] = material;
        }
        Palettes.Add(shader, cached);
        return cached;
    }

    /// <summary>
    /// Clamps before the byte cast, so out-of-range sums saturate instead of wrapping; for example,
    /// 250 + 9 gives 255 and −15 gives 0.
    /// </summary>
    private static byte Channel(int value) => (byte)Mathf.Clamp(value, 0, 255);
}

/// <summary>Relays interaction from helper colliders to the real Botany pot.</summary>
public sealed class BotanyModelInteraction : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Install sets this to the pot component, and each call checks which interface it actually
    /// implements.
    /// </summary>
    public MonoBehaviour Target;

    /// <summary>
    /// Target != null uses Unity's null check, so a destroyed target returns the default ("", 0 or
    /// false) instead of being called. A target without the interface gets the same defaults.
    /// </summary>
    public string GetHoverName() => Target != null && Target is Hoverable h ? h.GetHoverName() : "";
    public string GetHoverText() => Target != null && Target is Hoverable h ? h.GetHoverText() : "";
    public float GetHoverOffset() => Target != null && Target is Hoverable h ? h.GetHoverOffset() : 0f;
    public bool Interact(Humanoid user, bool hold, bool alt) =>
        Target != null && Target is Interactable i && i.Interact(user, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
        Target != null && Target is Interactable i && i.UseItem(user, item);
}
