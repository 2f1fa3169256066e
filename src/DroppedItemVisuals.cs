/*
 * Gives this mod's dropped pickups a floating, spinning look with an outline shell, and pulls them
 * toward a nearby player. NativeStackSpin runs in LateUpdate on a pickup's model. Its
 * DroppedVisualState advances age and yaw, its DroppedMaterialBinding swaps meshes and materials
 * for outlined copies while gameplay is ready, and its PickupFlight moves the model to the player
 * before handing the item to the inventory. DroppedItemVisuals owns the shared pieces: one copied
 * outline material, outline meshes cached per source mesh, and the live bindings, all released by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class DroppedItemVisuals
    {
        /// <summary>
        /// Maps each source mesh to its fused outline mesh. The entries are shared by all bindings
        /// and destroyed only in Dispose.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> outlineMeshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Lets Dispose restore every model. A binding removes itself through Forget when it is
        /// disposed.
        /// </summary>
        private static readonly HashSet<DroppedMaterialBinding> bindings = new HashSet<DroppedMaterialBinding>();
        private static Material nativeOutline;

        internal const string NativeShader = "Dark Machine/SHDR_Outline";

        /// <summary>
        /// Runs its search once. It looks through the base database's item prefabs, skipping this
        /// mod's items, for an outline-shader material whose _Color is near white and whose
        /// _Brightness is positive. Failing that, it takes any outline-shader material on the
        /// fallback object.
        /// </summary>
        internal static void PrepareNative(Item_Object fallback)
        {
            if (nativeOutline != null) return;
            Material material = null;
            WKAssetDatabase database = CL_AssetManager.baseDatabase;
            if (database != null) foreach (GameObject prefab in database.itemPrefabs)
            {
                if (prefab == null) continue;
                Item_Object item = prefab.GetComponent<Item_Object>();
                if (item == null || item.itemData == null || ItemCatalog.IsMine(item.itemData.prefabName))
                    continue;
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material candidate in renderer.sharedMaterials)
                    {
                        if (!NativeMaterial(candidate)) continue;
                        Color colour = candidate.GetColor("_Color");
                        // Sums the distance from white across the channels. For example, (0.98, 1,
                        // 0.99) gives 0.03 and is accepted, while (0.9, 1, 1) gives 0.1 and is
                        // skipped.
                        if (Mathf.Abs(colour.r - 1f) + Mathf.Abs(colour.g - 1f) +
                            Mathf.Abs(colour.b - 1f) > .05f ||
                            candidate.GetFloat("_Brightness") <= 0f) continue;
                        material = candidate;
                        // This break leaves only the material loop. The renderer loop keeps going,
                        // so a later matching renderer on the same prefab replaces the choice, and
                        // the check after that loop stops the prefab scan.
                        break;
                    }
                if (material != null) break;
            }
            if (material == null && fallback != null) foreach (Renderer renderer in
                fallback.GetComponentsInChildren<Renderer>(true))
                foreach (Material candidate in renderer.sharedMaterials)
                    if (NativeMaterial(candidate)) { material = candidate; break; }
            if (material == null)
                throw new InvalidOperationException("WK native pickup outline material is unavailable.");
            // The material is copied, so later changes and Dispose's Destroy touch only this copy.
            nativeOutline = new Material(material);
            nativeOutline.name = "MineKnuckle native pickup outline";
            nativeOutline.hideFlags = HideFlags.DontSave;
            MineKnucklePlugin.Instance.Log("Pickup sweep uses native second material " +
                material.name + " / " + material.shader.name + ".");
        }

        private static bool NativeMaterial(Material material)
        {
            return material != null && material.shader != null &&
                material.shader.name == NativeShader &&
                material.HasProperty("_Color") && material.HasProperty("_Brightness");
        }

        /// <summary>
        /// Picks the model transform from an existing NativeStackSpin, or else from the first
        /// enabled, rendering mesh renderer raised to the child directly under the owner. It reuses
        /// any component already on that transform and captures the current pose as the rest pose.
        /// </summary>
        internal static NativeStackSpin Attach(Item_Object owner, Transform visual = null)
        {
            if (owner == null) return null;
            if (visual == null)
            {
                NativeStackSpin existing = owner.GetComponentInChildren<NativeStackSpin>(true);
                if (existing != null) visual = existing.transform;
                else foreach (MeshRenderer renderer in owner.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!renderer.enabled || renderer.forceRenderingOff) continue;
                    visual = renderer.transform;
                    while (visual.parent != null && visual.parent != owner.transform) visual = visual.parent;
                    break;
                }
            }
            if (visual == null) throw new InvalidOperationException(
                "MineKnuckle pickup has no visible model: " + owner.name);
            NativeStackSpin motion = visual.GetComponent<NativeStackSpin>() ??
                visual.gameObject.AddComponent<NativeStackSpin>();
            motion.Capture(owner);
            return motion;
        }

        internal static DroppedMaterialBinding Bind(Transform visual)
        {
            DroppedMaterialBinding binding = new DroppedMaterialBinding(visual);
            bindings.Add(binding);
            return binding;
        }

        /// <summary>
        /// The outline becomes one extra trailing material. For example, two originals give three
        /// slots, with the outline at index 2. With no fallback available, this throws if no native
        /// material was ever found.
        /// </summary>
        internal static Material[] WorldMaterials(Material[] originals)
        {
            if (nativeOutline == null) PrepareNative(null);
            Material[] materials = new Material[originals.Length + 1];
            Array.Copy(originals, materials, originals.Length);
            materials[originals.Length] = nativeOutline;
            return materials;
        }

        /// <summary>
        /// Builds a mesh holding the original vertices followed by a shell copy. The shell copy has
        /// negated normals, and its triangles go into a new last submesh. The result is cached per
        /// source mesh.
        /// </summary>
        internal static Mesh WorldMesh(Mesh original)
        {
            if (original == null) return null;
            Mesh expanded;
            if (outlineMeshes.TryGetValue(original, out expanded)) return expanded;

            Vector3[] vertices = original.vertices;
            Vector3[] normals = original.normals;
            // Requires exactly one normal per vertex.
            if (vertices.Length == 0 || normals.Length != vertices.Length)
                throw new InvalidOperationException("Pickup model has no usable normals: " + original.name);

            // The shell vertices are copied to the indices after the originals. For 100 vertices,
            // the originals occupy 0 to 99 and the shell occupies 100 to 199.
            Vector3[] outline = PickupOutlineGeometry.Expand(vertices, normals, .014f);
            Vector3[] fusedVertices = new Vector3[vertices.Length * 2];
            Array.Copy(vertices, fusedVertices, vertices.Length);
            Array.Copy(outline, 0, fusedVertices, vertices.Length, outline.Length);
            Vector3[] fusedNormals = new Vector3[normals.Length * 2];
            Array.Copy(normals, fusedNormals, normals.Length);
            for (int i = 0; i < normals.Length; i++) fusedNormals[normals.Length + i] = normals[i] * -1f;

            expanded = UnityEngine.Object.Instantiate(original);
            expanded.name = original.name + " native pickup outline";
            expanded.hideFlags = HideFlags.DontSave;
            expanded.vertices = fusedVertices;
            expanded.normals = fusedNormals;
            // Each per-vertex channel is doubled so that shell vertex n+i shares the attributes of
            // vertex i. An empty channel stays empty.
            expanded.uv = Duplicate(original.uv);
            expanded.uv2 = Duplicate(original.uv2);
            expanded.colors = Duplicate(original.colors);
            expanded.tangents = Duplicate(original.tangents);
            int shell = original.subMeshCount;
            expanded.subMeshCount = shell + 1;
            // The original submeshes keep their indices, and the shell triangles go into the index
            // equal to the old submesh count.
            expanded.SetTriangles(PickupOutlineGeometry.Reverse(original.triangles, vertices.Length), shell);
            expanded.RecalculateBounds();
            outlineMeshes.Add(original, expanded);
            return expanded;
        }

        /// <summary>
        /// Concatenates the array with itself, so [a, b] becomes [a, b, a, b].
        /// </summary>
        private static T[] Duplicate<T>(T[] original)
        {
            T[] copy = new T[original.Length * 2];
            Array.Copy(original, copy, original.Length);
            Array.Copy(original, 0, copy, original.Length, original.Length);
            return copy;
        }

        internal static void Forget(DroppedMaterialBinding binding)
        {
            bindings.Remove(binding);
        }

        internal static void Dispose()
        {
            // The set is copied first, because each binding's Dispose calls Forget, which removes
            // it from the set during iteration.
            foreach (DroppedMaterialBinding binding in new List<DroppedMaterialBinding>(bindings))
                binding.Dispose();
            bindings.Clear();
            foreach (Mesh mesh in outlineMeshes.Values) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            outlineMeshes.Clear();
            if (nativeOutline != null) UnityEngine.Object.Destroy(nativeOutline);
            nativeOutline = null;
        }
    }

    /// <summary>
    /// Per-model record of each visible mesh renderer's original and outlined mesh and materials,
    /// switched between the two by SetWorld.
    /// </summary>
    internal sealed class DroppedMaterialBinding : IDisposable
    {
        private sealed class Surface
        {
            internal Renderer Renderer;
            internal MeshFilter Filter;
            internal Mesh OriginalMesh, WorldMesh;
            internal Material[] Original, World;
        }

        private readonly List<Surface> surfaces = new List<Surface>();
        private bool world, disposed;

        internal DroppedMaterialBinding(Transform visual)
        {
            if (visual == null) return;
            foreach (MeshRenderer renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.enabled || renderer.forceRenderingOff) continue;
                // Skips renderers inside a TridentVisible hierarchy unless the renderer carries
                // that component itself.
                if (renderer.GetComponentInParent<TridentVisible>() != null &&
                    renderer.GetComponent<TridentVisible>() == null) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials.Length == 0) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                // A renderer without a filter or mesh still has its materials swapped. Its mesh
                // stays as it is, because WorldMesh(null) returns null.
                Mesh original = filter == null ? null : filter.sharedMesh;
                surfaces.Add(new Surface
                {
                    Renderer = renderer,
                    Filter = filter,
                    OriginalMesh = original,
                    WorldMesh = DroppedItemVisuals.WorldMesh(original),
                    Original = materials,
                    World = DroppedItemVisuals.WorldMaterials(materials),
                });
            }
        }

        internal void SetWorld(bool value)
        {
            // Repeating the current value, or any call after disposal, does nothing.
            if (disposed || value == world) return;
            world = value;
            foreach (Surface surface in surfaces)
            {
                if (surface.Filter != null) surface.Filter.sharedMesh = value
                    ? surface.WorldMesh : surface.OriginalMesh;
                if (surface.Renderer != null) surface.Renderer.sharedMaterials =
                    value ? surface.World : surface.Original;
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            // Originals are restored before the disposed flag is set, since SetWorld ignores calls
            // once it is set.
            SetWorld(false);
            disposed = true;
            surfaces.Clear();
            DroppedItemVisuals.Forget(this);
        }
    }

    /// <summary>
    /// The high execution order makes LateUpdate run after scripts with lower order, so the pose
    /// written here is applied last among them.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public sealed class NativeStackSpin : MonoBehaviour
    {
        public Item_Object owner;
        public Vector3 rest;
        public Quaternion restRotation = Quaternion.identity;
        private DroppedMaterialBinding shimmer;
        /// <summary>
        /// Set when a pickup attempt did not end in the inventory. It blocks new flights until the
        /// player moves beyond 3.3 units away.
        /// </summary>
        private bool attractionRejected;
        private readonly PickupFlight flight = new PickupFlight();
        private readonly DroppedVisualState clock = new DroppedVisualState();

        internal void Capture(Item_Object value)
        {
            owner = value;
            rest = transform.localPosition;
            restRotation = transform.localRotation;
            RestorePose();
        }

        /// <summary>
        /// Puts the model back at its captured pose, clears the clock and any flight, and shows the
        /// original materials.
        /// </summary>
        internal void RestorePose()
        {
            clock.Reset();
            flight.Cancel();
            attractionRejected = false;
            transform.localPosition = rest;
            transform.localRotation = restRotation;
            if (shimmer != null) shimmer.SetWorld(false);
        }

        private void OnEnable() { RestorePose(); }
        private void OnDisable() { RestorePose(); }
        private void OnDestroy()
        {
            if (shimmer != null) { shimmer.Dispose(); shimmer = null; }
        }

        private void LateUpdate()
        {
            if (owner == null || owner.itemData == null || owner.itemData.hasBeenDestroyed ||
                !ItemCatalog.IsMine(owner.itemData.prefabName))
            {
                RestorePose();
                return;
            }
            // The item counts as stored when StoredItems holds it or when its itemAsset is this
            // pickup object itself.
            bool stored = StoredItems.Contains(owner.itemData) ||
                owner.itemData.itemAsset == (object)owner;
            // Past this point stored is false, so Tick only stops for gameplay not being ready or
            // an unusable delta.
            if (stored || !owner.canPickup) { RestorePose(); return; }

            bool ready = MineKnucklePlugin.GameplayReady();
            bool animated = clock.Tick(stored, owner.canPickup, ready, Time.deltaTime);
            // The binding is created lazily on the first eligible frame, which is when the outline
            // mesh and materials are built.
            if (shimmer == null) shimmer = DroppedItemVisuals.Bind(transform);
            shimmer.SetWorld(clock.World);

            if (!animated) return;

            ENT_Player player = ENT_Player.GetPlayer();
            if (player != null && player.cCon != null && owner.CanPickup() &&
                !owner.itemData.HasTag("unpurchased"))
            {
                Vector3 target = PickupPath.Target(player);
                // Hysteresis: a flight starts within 1.65 units and continues out to 3.3. For
                // example, an item at 2.0 units does not start, at 1.5 units with age at least 0.7
                // and a clear path it starts, and at 3.0 units it keeps flying.
                if (!PickupPath.Close(transform.position, player, 3.3f))
                    attractionRejected = false;
                if (flight.Active && (!PickupPath.Close(transform.position, player, 3.3f) ||
                    !PickupPath.Clear(transform.position, target, player, owner.transform)))
                    flight.Cancel();
                if (!flight.Active && !attractionRejected && clock.Age >= .7f &&
                    PickupPath.Close(transform.position, player, 1.65f) &&
                    PickupPath.Clear(transform.position, target, player, owner.transform))
                    flight.Begin(transform.localPosition);
                if (flight.Active)
                {
                    // The target is converted to parent-local space because the flight moves
                    // localPosition.
                    transform.localPosition = flight.Step(
                        transform.parent.InverseTransformPoint(target), Time.deltaTime);
                    transform.rotation = Quaternion.Euler(0f, clock.Yaw, 0f) * restRotation;
                    if (flight.Arrived)
                    {
                        Item item = owner.itemData;
                        // The model snaps back to rest before the handover, so a failed pickup
                        // leaves it at its rest pose.
                        RestorePose();
                        Inventory inventory = Inventory.instance;
                        if (inventory != null && !player.IsInventoryLocked() && !item.hasBeenDestroyed)
                        {
                            try
                            {
                                inventory.AddItemToInventoryCenter(item);
                                // Success is judged by the item appearing in StoredItems
                                // afterwards. Otherwise no retry happens until the player moves
                                // away.
                                if (StoredItems.Contains(item))
                                    MinecraftAudio.Pickup(target);
                                else attractionRejected = true;
                            }
                            catch (Exception error)
                            {
                                RestorePose();
                                attractionRejected = !StoredItems.Contains(item);
                                MineKnucklePlugin.Instance.Error("native pickup visual", error);
                            }
                        }
                        else attractionRejected = true;
                    }
                    // Skips the hover pose while a flight is in progress.
                    return;
                }
            }

            // Hovers 0.03 to 0.08 units above rest, with a bob period of about 2.51 seconds (2π /
            // 2.5).
            transform.position = transform.parent.TransformPoint(rest) +
                Vector3.up * (.055f + .025f * Mathf.Sin(clock.Age * 2.5f));
            transform.rotation = Quaternion.Euler(0f, clock.Yaw, 0f) * restRotation;
        }
    }

    /// <summary>
    /// Per-pickup clock holding elapsed age, spin yaw and whether the outline should show.
    /// </summary>
    internal sealed class DroppedVisualState
    {
        internal float Age { get; private set; }
        internal float Yaw { get; private set; }
        internal bool World { get; private set; }

        internal void Reset() { Age = Yaw = 0f; World = false; }
        internal bool Tick(bool stored, bool pickupAllowed, bool gameplay, float delta)
        {
            if (stored || !pickupAllowed) { Reset(); return false; }
            // World follows gameplay readiness even on frames whose delta is rejected.
            World = gameplay;
            if (!gameplay || delta <= 0f || float.IsNaN(delta) || float.IsInfinity(delta))
                return false;
            // Capping the step means a 0.5 second frame adds only 0.1 to age and 9 degrees to yaw.
            delta = Math.Min(delta, .1f);
            Age += delta;
            // Spins at 90 degrees per second, wrapping at 360.
            Yaw = (Yaw + delta * 90f) % 360f;
            return true;
        }
    }
}
