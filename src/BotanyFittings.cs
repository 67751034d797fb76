/*
 * Replaces the look of three botany prefabs with models assembled from tinted copies of native
 * build meshes. Each entry point looks up its meshes and calls Start, which hides the prefab's own
 * LOD groups, renderers and colliders and returns a new "BotanyFitting" child as the root. Every
 * piece is then placed under that root through BotanyNativeBench.Place, and Hit adds box colliders
 * on the root so the solid shape follows the new model. Start must run before any Place or Hit
 * call, because both need the root it returns.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ValheimBotanyPots;

internal static class BotanyFittings
{
    /// <summary>
    /// Tier 0 builds the bronze style, tier 1 the iron style, and any other value, including
    /// negatives, the silver style. Each builder returns its accent materials, which also colour
    /// the shared transfer chute.
    /// </summary>
    internal static void SiloAnnex(GameObject prefab, int tier)
    {
        MeshRenderer beam = Mesh("wood_beam_1", "wood_beam");
        MeshRenderer post = Mesh("wood_pole", "wood_pole_log");
        MeshRenderer floor = Mesh("wood_floor", "wood_floor_1x1");
        Transform root = Start(prefab);
        Material[] trim;
        if (tier == 0) trim = BronzeAnnex(root, beam, post);
        else if (tier == 1) trim = IronAnnex(root, beam, post, floor);
        else trim = SilverAnnex(root, beam, post, floor, Mesh("stone_floor", "stone_wall_1x1", "wood_floor"));
        BotanyNativeBench.Place(beam, root, "Transfer chute", new Vector3(0f, 1.04f, -.65f), new Vector3(.31f, .24f, .37f), 90f, false, false, trim);
        // The centre height is half the box height (0.89 × 2 = 1.78), so the collider rises from y
        // = 0.
        Hit(root, new Vector3(0f, 0.89f, 0f), new Vector3(0.9f, 1.78f, 0.9f));
    }
    /// <summary>
    /// Builds a barrel from a ring of 10 staves spaced 36° apart. Each stave carries three hoops
    /// and three cap pieces that step inward and upward: radius .53, .36, .19 at heights 1.6, 1.73,
    /// 1.86, and width radius × .71 gives about .376, .256, .135.
    /// </summary>
    static Material[] BronzeAnnex(Transform root, MeshRenderer beam, MeshRenderer post)
    {
        Material[] stave = Tinted(post, new Color(.89f, .65f, .4f));
        Material[] bronze = Tinted(beam, new Color(1f, .62f, .27f));
        Material[] green = Tinted(beam, new Color(.36f, .76f, .62f));
        BotanyNativeBench.Place(beam, root, "Wooden plinth", new Vector3(0f, .085f, 0f), new Vector3(1.04f, .17f, 1.04f), 0f, false, false, null);
        for (int i = 0; i < 10; i++)
        {
            float yaw = i * 36f;
            // Rotates the forward axis by yaw around Y, so a yaw of 90° gives +X; every part of
            // this stave is offset along this direction.
            Vector3 outward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            BotanyNativeBench.Place(post, root, "Rounded stave", outward * .476f + Vector3.up * .88f, new Vector3(.327f, 1.46f, .115f), yaw, true, false, stave);
            // Hoops sit at radius .537, just beyond the staves at .476, so they lie on the outer
            // face.
            foreach (float y in new[] { .32f, .83f, 1.36f }) BotanyNativeBench.Place(beam, root, "Bronze hoop", outward * .537f + Vector3.up * y, new Vector3(.36f, .105f, .083f), yaw, false, false, bronze);
            for (int tier = 0; tier < 3; tier++)
            {
                float radius = .53f - tier * .17f;
                BotanyNativeBench.Place(beam, root, "Green cap", outward * radius + Vector3.up * (1.6f + tier * .13f), new Vector3(radius * .71f, .15f, .28f), yaw, false, false, green);
            }
        }
        BotanyNativeBench.Place(beam, root, "Bronze finial", new Vector3(0f, 1.96f, 0f), new Vector3(.23f, .16f, .23f), 0f, false, false, bronze);
        return bronze;
    }
    /// <summary>
    /// Builds a square bin: four upright plank walls, rails on each side at two heights, four
    /// corner braces at ±.49 on both axes, and a lid crossed by three straps at x = -.34, 0 and
    /// .34.
    /// </summary>
    static Material[] IronAnnex(Transform root, MeshRenderer beam, MeshRenderer post, MeshRenderer floor)
    {
        Material[] planks = Tinted(floor, new Color(.56f, .57f, .38f));
        Material[] iron = Tinted(beam, new Color(.52f, .56f, .61f));
        Material[] brace = Tinted(post, new Color(.67f, .7f, .71f));
        BotanyNativeBench.Place(floor, root, "Low square iron bin", new Vector3(0f, .12f, 0f), new Vector3(1.03f, .24f, 1.03f), 0f, false, true, planks);
        for (int i = 0; i < 4; i++)
        {
            float yaw = i * 90f;
            Vector3 outward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Place returns a Transform, and setting localRotation here replaces the rotation
            // Place applied. The plank is first tipped 90° about X so it stands as a wall, then
            // turned to face its side.
            BotanyNativeBench.Place(floor, root, "Square plank wall", outward * .45f + Vector3.up * .73f, new Vector3(.92f, .13f, 1.07f), 0f, false, true, planks).localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f);
            foreach (float y in new[] { .26f, 1.24f }) BotanyNativeBench.Place(beam, root, "Heavy iron rail", outward * .488f + Vector3.up * y, new Vector3(1.02f, .125f, .12f), yaw, false, false, iron);
        }
        foreach (float x in new[] { -.49f, .49f }) foreach (float z in new[] { -.49f, .49f })
            BotanyNativeBench.Place(post, root, "Corner brace", new Vector3(x, .75f, z), new Vector3(.13f, 1.39f, .13f), 0f, true, false, brace);
        BotanyNativeBench.Place(floor, root, "Flat mossy lid", new Vector3(0f, 1.43f, 0f), new Vector3(1.11f, .14f, 1.11f), 0f, false, true, planks);
        foreach (float u in new[] { -.34f, 0, .34f }) BotanyNativeBench.Place(beam, root, "Iron lid strap", new Vector3(u, 1.51f, 0f), new Vector3(1.07f, .075f, .105f), 90f, false, false, iron);
        return iron;
    }
    /// <summary>
    /// Stacks a pale stone base, hopper and roof seat. Each end at z = ±.47 gets stepped gable
    /// planks (widths .75, .52, .29 at heights 1.59, 1.73, 1.87). Two slabs tilted 51° meet under
    /// the ridge at 2.06.
    /// </summary>
    static Material[] SilverAnnex(Transform root, MeshRenderer beam, MeshRenderer post, MeshRenderer floor, MeshRenderer stone)
    {
        Material[] body = Tinted(stone, new Color(.87f, .91f, 1f));
        Material[] roof = Tinted(floor, new Color(.4f, .54f, .77f));
        Material[] trim = Tinted(beam, new Color(.85f, .94f, 1f));
        Material[] upright = Tinted(post, new Color(.85f, .94f, 1f));
        BotanyNativeBench.Place(stone, root, "Pale stone base", new Vector3(0f, .19f, 0f), new Vector3(1.08f, .38f, 1.04f), 0f, false, true, body);
        BotanyNativeBench.Place(stone, root, "Stone hopper", new Vector3(0f, .82f, 0f), new Vector3(.81f, .95f, .83f), 0f, false, true, body);
        foreach (float x in new[] { -.4f, .4f }) BotanyNativeBench.Place(post, root, "Silver upright", new Vector3(x, .92f, .423f), new Vector3(.105f, 1.09f, .11f), 0f, true, false, upright);
        BotanyNativeBench.Place(stone, root, "Roof seat", new Vector3(0f, 1.37f, 0f), new Vector3(1.02f, .2f, 1.01f), 0f, false, true, body);
        foreach (float z in new[] { -.47f, .47f }) for (int s = 0; s < 3; s++)
            BotanyNativeBench.Place(beam, root, "Gable plank", new Vector3(0f, 1.59f + s * .14f, z), new Vector3(.75f - s * .23f, .15f, .085f), 0f, false, false, trim);
        // Side -1 sits at x = -.27 and turns +51° about Z, and side 1 mirrors it, so the slabs
        // lean toward each other.
        foreach (int side in new[] { -1, 1 }) BotanyNativeBench.Place(floor, root, "High slate roof", new Vector3(side * .27f, 1.74f, 0f), new Vector3(.8f, .11f, 1.14f), 0f, false, true, roof).localRotation = Quaternion.Euler(0, 0, -side * 51f);
        BotanyNativeBench.Place(beam, root, "Silver roof ridge", new Vector3(0f, 2.06f, 0f), new Vector3(1.17f, .12f, .14f), 90f, false, false, trim);
        return trim;
    }
    /// <summary>
    /// Passing the container to Start attaches a BotanyModelInteraction that targets it. Latches
    /// and seed inlays are repeated on both long faces at z = ±.352.
    /// </summary>
    internal static void SeedChest(GameObject prefab, Container container)
    {
        MeshRenderer plank = Mesh("wood_floor", "wood_floor_1x1");
        MeshRenderer beam = Mesh("wood_beam_1", "wood_beam");
        Transform root = Start(prefab, container);
        Material[] green = Tinted(beam, new Color(.39f, .65f, .46f));
        Material[] gold = Tinted(beam, new Color(.96f, .74f, .38f));
        BotanyNativeBench.Place(plank, root, "Plank chest", new Vector3(0f, .33f, 0f), new Vector3(1.13f, .55f, .64f), 0f, false, true, null);
        BotanyNativeBench.Place(plank, root, "Lid", new Vector3(0f, .64f, 0f), new Vector3(1.23f, .11f, .75f), 0f, false, true, null);
        foreach (float x in new[] { -.42f, .42f })
        {
            BotanyNativeBench.Place(beam, root, "Foot rail", new Vector3(x, .065f, 0), new Vector3(.72f, .13f, .15f), 90f, false, false, null);
            BotanyNativeBench.Place(beam, root, "Green lid strap", new Vector3(x, .708f, 0), new Vector3(.75f, .04f, .11f), 90f, false, false, green);
            foreach (float z in new[] { -.34f, .34f }) BotanyNativeBench.Place(beam, root, "Green front strap", new Vector3(x, .37f, z), new Vector3(.11f, .49f, .045f), 0f, false, false, green);
        }
        foreach (float z in new[] { -.352f, .352f })
        {
            BotanyNativeBench.Place(beam, root, "Brass latch", new Vector3(0, .551f, z), new Vector3(.14f, .145f, .07f), 0, false, false, gold);
            // The roll fans across the three inlays: x = -1 gives -39°, 0 gives -27° and 1 gives
            // -15°.
            for (int x = -1; x <= 1; x++) BotanyNativeBench.Place(beam, root, "Seed inlay", new Vector3(x * .1f, .35f, z), new Vector3(.05f, .09f, .028f), 0, false, false, gold).localRotation = Quaternion.Euler(0, 0, -27 + x * 12);
        }
        Hit(root, new Vector3(0, .36f, 0), new Vector3(1.22f, .72f, .75f));
    }
    /// <summary>
    /// Builds a notice board on two timber posts. It adds a tilted awning, a potting ledge, two
    /// ledger strips at y = 1.25 and 1.07, and three drawers at x = -.36, 0 and .36. It then adds
    /// five colliders, for the board, ledge, awning and each post.
    /// </summary>
    internal static void PotBoard(GameObject prefab, BotanyPotBoard board)
    {
        MeshRenderer plank = Mesh("wood_floor", "wood_floor_1x1");
        MeshRenderer beam = Mesh("wood_beam_1", "wood_beam");
        MeshRenderer post = Mesh("wood_pole", "wood_pole_log");
        MeshRenderer stone = Mesh("stone_floor", "stone_wall_1x1", "wood_floor");
        Transform root = Start(prefab, board);
        Material[] trim = Tinted(beam, new Color(.53f, .73f, .49f));
        Material[] label = Tinted(beam, new Color(1f, .86f, .62f));
        Material[] roof = Tinted(plank, new Color(.44f, .63f, .42f));
        foreach (float x in new[] { -.55f, .55f })
        {
            BotanyNativeBench.Place(stone, root, "Stone footing", new Vector3(x, .092f, .01f), new Vector3(.25f, .184f, .36f), 0f, false, true, null);
            BotanyNativeBench.Place(post, root, "Timber standard", new Vector3(x, .84f, .03f), new Vector3(.16f, 1.5f, .17f), 0f, true, false, null);
        }
        // The plank is tipped 90° about X so it stands upright as the board face.
        BotanyNativeBench.Place(plank, root, "Notice board", new Vector3(0f, 1.08f, 0), new Vector3(1.19f, .15f, .65f), 0f, false, true, null).localRotation = Quaternion.Euler(90, 0, 0);
        foreach (float y in new[] { .74f, 1.42f })
            BotanyNativeBench.Place(beam, root, "Green frame", new Vector3(0f, y, -.06f), new Vector3(1.28f, .11f, .2f), 0f, false, false, trim);
        // The -16° tilt about X slopes the awning.
        BotanyNativeBench.Place(plank, root, "Sloped garden awning", new Vector3(0f, 1.57f, -.17f), new Vector3(1.44f, .12f, .72f), 0f, false, true, roof).localRotation = Quaternion.Euler(-16f, 0f, 0f);
        BotanyNativeBench.Place(plank, root, "Potting ledge", new Vector3(0f, .7f, -.15f), new Vector3(1.25f, .075f, .44f), 0f, false, true, null);
        for (int row = 0; row < 2; row++) BotanyNativeBench.Place(beam, root, "Ledger strip", new Vector3(.05f, 1.25f - .18f * row, -.1f), new Vector3(.53f, .09f, .035f), 0, false, false, label);
        for (int drawer = 0; drawer < 3; drawer++)
        {
            float x = (drawer - 1) * .36f;
            BotanyNativeBench.Place(beam, root, "Seed drawer", new Vector3(x, .61f, -.17f), new Vector3(.32f, .13f, .23f), 0f, false, false, trim);
            BotanyNativeBench.Place(beam, root, "Drawer pull", new Vector3(x, .61f, -.3f), new Vector3(.093f, .04f, .04f), 0, false, false, label);
        }
        // Each box matches one visible part, so the piece can be hit on the board, ledge, awning
        // and posts.
        Hit(root, new Vector3(0, 1.07f, -.025f), new Vector3(1.25f, .72f, .24f));
        Hit(root, new Vector3(0f, .64f, -.1f), new Vector3(1.25f, .17f, .4f));
        Hit(root, new Vector3(0, 1.57f, -.17f), new Vector3(1.38f, .15f, .57f));
        foreach (float x in new[] { -.55f, .55f }) Hit(root, new Vector3(x, .43f, .03f), new Vector3(.18f, .86f, .2f));
    }
    /// <summary>
    /// Tries the candidate names through FindWood and throws, naming the first candidate, when none
    /// resolves. In SiloAnnex the silver stone lookup runs after Start, so a throw there leaves the
    /// prefab's own visuals already hidden.
    /// </summary>
    static MeshRenderer Mesh(params string[] names) => BotanyNativeBench.FindWood(names) ?? throw new InvalidOperationException("Missing native build mesh " + names[0]);
    /// <summary>
    /// Copies each material slot, so the tint does not change the native shared material. An
    /// existing _Color is multiplied by the tint component by component: white × (1, .62, .27)
    /// gives the tint itself. Slots without _Color are copied untinted. Each call creates new
    /// Material instances.
    /// </summary>
    static Material[] Tinted(MeshRenderer source, Color tint) => source.sharedMaterials.Select(material => { var copy = new Material(material); if (copy.HasProperty("_Color")) copy.SetColor("_Color", copy.GetColor("_Color") * tint); return copy; }).ToArray();
    /// <summary>
    /// The new object takes the layer of the first enabled non-trigger collider, or the prefab's
    /// layer if there is none. That check must happen before the loop below disables every
    /// collider. All three component lookups run before SetParent, so the fitting and its later
    /// pieces are never disabled here.
    /// </summary>
    static Transform Start(GameObject prefab, MonoBehaviour target = null)
    {
        Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
        Collider piece = colliders.FirstOrDefault(collider => collider.enabled && !collider.isTrigger);
        var fittings = new GameObject("BotanyFitting") { layer = piece ? piece.gameObject.layer : prefab.layer };
        foreach (LODGroup pieceLOD in prefab.GetComponentsInChildren<LODGroup>(true)) pieceLOD.enabled = false;
        foreach (Renderer source in prefab.GetComponentsInChildren<Renderer>(true)) source.enabled = false;
        foreach (Collider source in colliders) source.enabled = false;
        // Passing false keeps the default local transform, so the root sits at the prefab's
        // origin.
        fittings.transform.SetParent(prefab.transform, false);
        // SiloAnnex passes no target, so its fitting gets no interaction component.
        if (target) fittings.AddComponent<BotanyModelInteraction>().Target = target;
        return fittings.transform;
    }
    /// <summary>
    /// Adds the BoxCollider to the root object itself. Repeated calls stack several boxes on that
    /// one object, each with centre and size in the root's local space.
    /// </summary>
    static void Hit(Transform parent, Vector3 center, Vector3 size) { var hit = parent.gameObject.AddComponent<BoxCollider>(); hit.center = center; hit.size = size; }
}
