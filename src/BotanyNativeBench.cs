/*
 * Replaces a prefab's own visuals and solid colliders with a seed table assembled from the game's
 * wood floor, beam and pole meshes. Install asks FindWood for each mesh, then builds two children
 * under the prefab: one holding the visible pieces made by Place, and one holding box colliders
 * added by Hit plus an interaction component whose Target is the station. Place rotates and scales
 * each borrowed mesh so its bounds fill a requested box. The prefab's original parts are disabled
 * only after the table is built, so a failed build leaves the prefab as it was.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimBotanyPots
{
    internal static class BotanyNativeBench
    {
        internal static void Install(GameObject prefab, CraftingStation station, Action<string> info, Action<string> warn)
        {
            // Collected before the new children exist, so the disabling at the end only reaches
            // the prefab's original parts.
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            var lodGroups = prefab.GetComponentsInChildren<LODGroup>(true);
            var colliders = prefab.GetComponentsInChildren<Collider>(true);
            var original = colliders.FirstOrDefault(c => c.enabled && !c.isTrigger);
            // Each call tries its names in order and takes the first prefab that yields a usable
            // renderer; if any of the three is missing, the exception fires before anything is
            // created.
            var floor = FindWood("wood_floor", "wood_floor_1x1");
            var beam = FindWood("wood_beam", "wood_beam_1");
            var pole = FindWood("wood_pole", "wood_pole_log");
            if (floor == null || beam == null || pole == null) throw new InvalidOperationException("Native floor, beam or pole mesh is missing.");
            var bench = new GameObject("BotanyNativeSeedTable");
            bench.layer = prefab.layer;
            bench.transform.SetParent(prefab.transform, false);
            var hit = new GameObject("BotanyNativeSeedTableHit");
            // The collider holder takes the layer of the first enabled solid collider, falling
            // back to the prefab's layer when there is none.
            hit.layer = original != null ? original.gameObject.layer : prefab.layer;
            hit.transform.SetParent(prefab.transform, false);
            hit.AddComponent<BotanyModelInteraction>().Target = station;
            try
            {
                // Each solid piece is paired with a Hit box of the same center and size; the shelf
                // runners, front apron and rear rail get no collider.
                Place(floor, bench.transform, "Planked counter", V(0f, .888f, -.004f), V(1.84f, .124f, .946f));
                Hit(hit, V(0f, .888f, -.004f), V(1.84f, .124f, .946f));
                Place(floor, bench.transform, "Lower seed shelf", V(0f, .334f, .046f), V(1.54f, .075f, .6f));
                Hit(hit, V(0f, .334f, .046f), V(1.54f, .075f, .6f));
                Place(floor, bench.transform, "Upper plant shelf", V(0f, 1.285f, .274f), V(1.63f, .072f, .334f));
                Hit(hit, V(0f, 1.285f, .274f), V(1.63f, .072f, .334f));
                // Legs, uprights and runners are mirrored at x = -0.76 and x = +0.76.
                foreach (int side in new[] { -1, 1 })
                {
                    float x = side * .76f;
                    Place(pole, bench.transform, "Front leg", V(x, .44f, -.34f), V(.138f, .88f, .15f));
                    Hit(hit, V(x, .44f, -.34f), V(.138f, .88f, .15f));
                    Place(pole, bench.transform, "Rear upright", V(x, .85f, .35f), V(.14f, 1.7f, .15f));
                    Hit(hit, V(x, .85f, .35f), V(.14f, 1.7f, .15f));
                    // Place lays the beam's long axis along x, and the 90 degree yaw turns that
                    // axis to run front to back, giving a 0.68 long runner along z.
                    Place(beam, bench.transform, "Shelf runner", V(x, .294f, .04f), V(.68f, .105f, .105f), 90f);
                }
                Place(beam, bench.transform, "Front apron", V(0f, .775f, -.37f), V(1.6f, .148f, .11f));
                Place(beam, bench.transform, "Rear rail", V(0f, .775f, .35f), V(1.61f, .14f, .11f));
                Place(beam, bench.transform, "Garland rail", V(0f, 1.651f, .35f), V(1.68f, .117f, .125f));
                Hit(hit, V(0f, 1.651f, .35f), V(1.68f, .117f, .125f));
                // Decorations run in their own try, so a failure there only logs a warning and the
                // table is kept.
                try
                {
                    // The shader is taken from the first floor material with both _MainTex and
                    // _Color, or is null when none has them.
                    var shader = floor.sharedMaterials.FirstOrDefault(m => m.HasProperty("_MainTex") && m.HasProperty("_Color"))?.shader;
                    int decorTriangles = BotanyBlenderModels.AddBenchDecorations(bench, shader);
                    info($"Loaded Seed Table flowers, garlands and shelf pots ({decorTriangles} triangles).");
                }
                catch (Exception ex) { warn($"Seed Table decorations: {ex.Message}"); }
            }
            catch { UnityEngine.Object.DestroyImmediate(bench); UnityEngine.Object.DestroyImmediate(hit); throw; }
            // Only reached after a successful build: LOD groups, mesh and skinned renderers are
            // switched off, other renderer types stay on, and trigger colliders stay enabled.
            foreach (var group in lodGroups) group.enabled = false;
            foreach (var renderer in renderers)
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) renderer.enabled = false;
            foreach (var collider in colliders) if (!collider.isTrigger) collider.enabled = false;
        }

        /// <summary>
        /// A candidate needs a mesh and a non-empty material list with no null entries. Enabled
        /// renderers on fully active branches rank first, then the one with the most vertices.
        /// Returns null when no name gives a candidate.
        /// </summary>
        internal static MeshRenderer FindWood(params string[] names)
        {
            foreach (var name in names)
            {
                var source = PrefabManager.Instance.GetPrefab(name);
                if (source == null) continue;
                var result = source.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(renderer => {
                        var meshFilter = renderer.GetComponent<MeshFilter>();
                        return meshFilter != null && meshFilter.sharedMesh != null && renderer.sharedMaterials.Length != 0 && renderer.sharedMaterials.All(material => material != null);
                    })
                    .OrderByDescending(renderer => renderer.enabled && IsVisibleBranch(renderer.transform, source.transform))
                    .ThenByDescending(renderer => renderer.GetComponent<MeshFilter>().sharedMesh.vertexCount)
                    .FirstOrDefault();
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Walks up the parents checking activeSelf, stopping at the prefab root, whose own state
        /// is not checked; node must lie under prefab.
        /// </summary>
        private static bool IsVisibleBranch(Transform node, Transform prefab)
        {
            while (node != prefab)
            {
                if (!node.gameObject.activeSelf) return false;
                node = node.parent;
            }
            return true;
        }

        /// <summary>
        /// The inner child applies the axis alignment and the wrapper applies yaw and non-uniform
        /// scale, so scaling acts on already aligned axes and does not skew. Panels turn their
        /// thinnest axis to y; legs and uprights turn their longest axis to y; other pieces turn it
        /// to x. Example: floor bounds (2, 0.1, 2) for the counter give scale (0.92, 1.24, 0.473).
        /// </summary>
        internal static Transform Place(MeshRenderer source, Transform parent, string label, Vector3 center, Vector3 size, float yaw = 0f, bool upright = false, bool horizontalPanel = false, Material[] materials = null)
        {
            var mesh = source.GetComponent<MeshFilter>().sharedMesh;
            var bounds = mesh.bounds;
            Quaternion alignment;
            if (horizontalPanel || label == "Planked counter" || label.EndsWith("shelf", StringComparison.Ordinal))
            {
                alignment = FloorOrientation(bounds.size);
            }
            else
            {
                alignment = LongAxisOrientation(bounds.size, upright || label == "Front leg" || label == "Rear upright");
            }
            var alignedSize = Abs(alignment * bounds.size);
            // The 0.001 floor avoids dividing by zero for a mesh that is flat on an axis.
            var scale = V(size.x / Mathf.Max(.001f, alignedSize.x), size.y / Mathf.Max(.001f, alignedSize.y), size.z / Mathf.Max(.001f, alignedSize.z));
            var wrapper = new GameObject(label) { layer = parent.gameObject.layer };
            wrapper.transform.SetParent(parent, false);
            wrapper.transform.localPosition = center;
            wrapper.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            wrapper.transform.localScale = scale;
            var mounted = new GameObject("NativeWood") { layer = wrapper.layer };
            mounted.transform.SetParent(wrapper.transform, false);
            mounted.transform.localRotation = alignment;
            // Shifting by the rotated bounds center puts the mesh's middle at the wrapper origin,
            // which is center.
            mounted.transform.localPosition = -(alignment * bounds.center);
            mounted.AddComponent<MeshFilter>().sharedMesh = mesh;
            var target = mounted.AddComponent<MeshRenderer>();
            // Materials are shared from the source renderer unless an override array is given.
            target.sharedMaterials = materials ?? source.sharedMaterials;
            target.allowOcclusionWhenDynamic = false;
            return wrapper.transform;
        }

        private static Quaternion FloorOrientation(Vector3 size)
        {
            // If y is already the thinnest axis, no turn; otherwise the thinnest of x or z is
            // rotated onto y.
            if (size.y <= size.x && size.y <= size.z) return Quaternion.identity;
            return size.x <= size.z ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.Euler(90f, 0f, 0f);
        }

        private static Quaternion LongAxisOrientation(Vector3 size, bool upright)
        {
            // Ties favour y, then x; upright puts the longest axis on y, otherwise on x.
            if (size.y >= size.x && size.y >= size.z)
                return upright ? Quaternion.identity : Quaternion.Euler(0f, 0f, -90f);
            if (size.x >= size.z)
                return upright ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity;
            return upright ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.Euler(0f, 90f, 0f);
        }

        private static void Hit(GameObject root, Vector3 center, Vector3 size)
        {
            // Every call adds another box to the same object; the box coordinates share the
            // prefab-local frame of the visual pieces, because both holders sit at the identity
            // under the prefab.
            var box = root.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
        private static Vector3 Abs(Vector3 v) { return V(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
    }
}
