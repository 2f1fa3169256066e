/*
 * Renders hotbar slot previews into cached 96x96 render textures, or picks an existing flat
 * texture when one applies. Refresh walks the slots and tries texture sources in a fixed order.
 * When none applies, it renders the item's model. Block and tool renders are cached until Dispose,
 * while a per-item render lives only while its item remains in a refreshed slot. RenderItem
 * chooses a source object, RenderSource gathers its visible meshes with copied materials, and
 * Render draws them through one hidden, disabled camera that is created on first use and shared by
 * all renders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    internal sealed class InventoryModels : IDisposable
    {
        /// <summary>
        /// One mesh to draw: Local maps mesh space into the preview's root space, and Materials is
        /// indexed by submesh, with the last entry reused for any extra submeshes.
        /// </summary>
        private sealed class Part
        {
            internal Mesh Mesh;
            internal Matrix4x4 Local;
            internal Material[] Materials;
        }

        /// <summary>
        /// Per-item render cache; a null value records a failed render that Refresh may retry.
        /// </summary>
        private readonly Dictionary<Item, RenderTexture> items = new Dictionary<Item, RenderTexture>();
        /// <summary>
        /// Unscaled time after which a failed render for that item may be attempted again.
        /// </summary>
        private readonly Dictionary<Item, float> retries = new Dictionary<Item, float>();
        /// <summary>
        /// Scratch collections rebuilt each Refresh: present holds items still in a slot, and
        /// expired collects the rest so they can be removed after the dictionary enumeration ends.
        /// </summary>
        private readonly HashSet<Item> present = new HashSet<Item>();
        private readonly List<Item> expired = new List<Item>();
        /// <summary>
        /// Indexed by (int)BlockKind, so every kind used must be below ItemCatalog.BlockCount;
        /// entries live until Dispose.
        /// </summary>
        private readonly RenderTexture[] blocks = new RenderTexture[ItemCatalog.BlockCount];
        /// <summary>
        /// Indexed by (int)ToolKind, one shared render per tool kind rather than per item.
        /// </summary>
        private readonly RenderTexture[] tools = new RenderTexture[4];
        private Camera camera;

        internal Texture BlockPreview(BlockKind kind)
        {
            // Torches and obsidian use ready-made flat textures instead of a rendered cube, and
            // those are not cached here.
            if (BlockPalette.IsTorch(kind)) return MinecraftAssets.Texture(kind == BlockKind.Torch ? "torch" : "redstone_torch");
            if (kind == BlockKind.Obsidian) return MinecraftAssets.Texture("obsidian_inventory");
            int index = (int)kind;
            if (blocks[index] == null)
            {
                var parts = new List<Part>();
                parts.Add(new Part
                {
                    Mesh = BlockAssets.Mesh(kind),
                    Local = Matrix4x4.identity,
                    Materials = new[] { BlockAssets.Material(kind) }
                });
                // Tilted 25 degrees about x and turned 45 degrees about the vertical axis so that
                // three faces of the block show.
                blocks[index] = Render(parts, Quaternion.Euler(-25f, 45f, 0f));
            }
            return blocks[index];
        }

        /// <summary>
        /// Assigns slot.Preview for each non-null slot; the checks run in order and the first match
        /// wins through continue, so an item matching an earlier rule never reaches a later one.
        /// </summary>
        internal void Refresh(HotbarSlot[] slots)
        {
            present.Clear();
            foreach (var slot in slots)
            {
                if (slot == null) continue;
                try
                {
                    if (slot.Item != null)
                    {
                        if (slot.Item.prefabName == "WK_MineKnuckleMace" || slot.Item.prefabName == "WK_MineKnuckleWindCharge")
                        {
                            // Mace and wind charge use the first texture key of their adventure
                            // kind.
                            slot.Preview = MinecraftAssets.Texture(AdventureAssets.Key(AdventureAssets.Kind(slot.Item.prefabName), 0));
                            continue;
                        }
                        Texture itemTexture = Lucky127ItemVisuals.Texture(slot.Item, false);
                        if (itemTexture != null) { slot.Preview = itemTexture; continue; }
                        string preset = HeroItems.TextureKey(slot.Item);
                        // Glint textures apply only to enchanted items or to items carrying lucky
                        // equipment data; a preset of "trident" is left for the later rules.
                        if (preset != null && preset != "trident" && (HeroItems.HasEnchantment(slot.Item) || LuckyEquipmentItems.Read(slot.Item) != null)) { slot.Preview = HeroGlint.Texture(preset, null); continue; }
                    }
                    if (slot.Item != null && PotionRules.IsPotion(slot.Item.prefabName)) { slot.Preview = PotionAssets.Texture(slot.Item.prefabName); continue; }
                    if (slot.Item != null && ResourceItems.Contains(slot.Item.prefabName)) { slot.Preview = MinecraftAssets.Texture(ResourceItems.Find(slot.Item.prefabName).Texture); continue; }
                    var tool = slot.Item == null ? null : ToolTiers.Find(slot.Item.prefabName);
                    // Only tiers with MaterialRank below 3 use flat textures; higher tiers fall
                    // through to the model paths.
                    if (tool != null && tool.MaterialRank < 3) { slot.Preview = MinecraftAssets.Texture(tool.Texture); continue; }
                    if (slot.Item != null && slot.Item.prefabName == "WK_MineKnuckleDiamondSword") { slot.Preview = MinecraftAssets.Texture("diamond_sword"); continue; }
                    if (slot.Item != null && slot.Item.prefabName == "WK_MineKnuckleTrident") { slot.Preview = TridentAssets.IconTexture(); continue; }
                    bool modelTool = slot.Pickaxe || (slot.Item != null && (slot.Item.prefabName == "WK_MineKnuckleDiamondAxe" || slot.Item.prefabName == "WK_MineKnuckleDiamondShovel" || slot.Item.prefabName == "WK_MineKnuckleDiamondSword"));
                    if (modelTool || slot.Blocks)
                    {
                        if (modelTool)
                        {
                            var kind = slot.Item.prefabName == "WK_MineKnuckleDiamondSword" ? ToolKind.Sword
                                : slot.Item.prefabName == "WK_MineKnuckleDiamondAxe" ? ToolKind.Axe
                                : slot.Item.prefabName == "WK_MineKnuckleDiamondShovel" ? ToolKind.Shovel
                                : ToolKind.Pickaxe;
                            int index = (int)kind;
                            if (tools[index] == null)
                            {
                                var parts = new List<Part>();
                                parts.Add(new Part { Mesh = ToolAssets.Mesh(kind), Local = Matrix4x4.identity, Materials = ToolAssets.Materials(kind) });
                                tools[index] = Render(parts, Quaternion.Euler(0f, -25f, -8f));
                            }
                            slot.Preview = tools[index];
                        }
                        else slot.Preview = BlockPreview(slot.Kind);
                        continue;
                    }
                    if (slot.Item == null) continue;
                    // Only items that reach the per-item cache are recorded in present, so items
                    // handled by earlier rules never keep a cached render.
                    present.Add(slot.Item);
                    RenderTexture texture;
                    float retry;
                    // Renders when the item is new to the cache, or when its last render failed
                    // and its retry time has passed; for example, a render that fails at time 10
                    // is not retried before 12. A non-null texture is reused without rendering
                    // again.
                    if (!items.TryGetValue(slot.Item, out texture) || (texture == null && (!retries.TryGetValue(slot.Item, out retry) || Time.unscaledTime >= retry)))
                    {
                        texture = RenderItem(slot.Item);
                        items[slot.Item] = texture;
                        retries[slot.Item] = Time.unscaledTime + 2f;
                    }
                    slot.Preview = texture;
                }
                catch (Exception error)
                {
                    // A failing slot is logged and skipped so the remaining slots still refresh;
                    // if it threw before being added to present, its cached render is released
                    // below.
                    MineKnucklePlugin.Instance.Error("inventory model " + slot.Name, error);
                }
            }
            // Any cached item not seen in this pass is released, which keeps the cache limited to
            // items currently shown.
            expired.Clear();
            foreach (var item in items)
                if (!present.Contains(item.Key)) expired.Add(item.Key);
            foreach (var item in expired)
            {
                Release(items[item]);
                items.Remove(item);
                retries.Remove(item);
            }
        }

        /// <summary>
        /// This mod's items render from itemAsset directly. Other items prefer the drop object and
        /// fall back to itemAsset when there is no drop object, when its world scale is near zero
        /// (squared length below 0.00001), or when rendering it yields nothing.
        /// </summary>
        private RenderTexture RenderItem(Item item)
        {
            if (ItemCatalog.IsMine(item.prefabName)) return RenderSource(item, item.itemAsset);
            Item_Object source = item.GetDropObject(false);
            if (source == null || source.transform.lossyScale.sqrMagnitude < 0.00001f) source = item.itemAsset;
            var texture = RenderSource(item, source);
            if (texture == null && source != item.itemAsset) texture = RenderSource(item, item.itemAsset);
            return texture;
        }

        /// <summary>
        /// Temporary baked meshes and preview materials only need to outlive Render, which draws
        /// synchronously through camera.Render, so the finally block destroys them whether
        /// rendering succeeds, returns null or throws.
        /// </summary>
        private RenderTexture RenderSource(Item item, Item_Object source)
        {
            if (source == null) return null;
            var parts = new List<Part>();
            var dynamicMeshes = new List<Mesh>();
            var owned = new List<Material>();
            try
            {
                // Parts are expressed relative to the source root, so the root's own position,
                // rotation and scale drop out.
                var worldToRoot = source.transform.worldToLocalMatrix;
                // Inactive children are included here and then filtered by Visible, which ignores
                // whether the root itself is active.
                foreach (var filter in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    if (filter.sharedMesh == null || renderer == null || !Visible(renderer, source.transform)) continue;
                    Add(parts, filter.sharedMesh, renderer, worldToRoot, owned);
                }
                foreach (var skin in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skin.sharedMesh == null || !Visible(skin, source.transform)) continue;
                    var mesh = new Mesh();
                    dynamicMeshes.Add(mesh);
                    // Skinned meshes are baked in their current pose so they can be drawn as
                    // static meshes.
                    skin.BakeMesh(mesh);
                    Add(parts, mesh, skin, worldToRoot, owned);
                }
                if (parts.Count == 0) return null;
                // A non-zero upDirection sets the base rotation, and the view then tilts to look
                // along (0, 0.3, 1).
                var orientation = item.upDirection.sqrMagnitude > 0.001f ? Quaternion.LookRotation(item.upDirection) : Quaternion.identity;
                return Render(parts, Quaternion.LookRotation(new Vector3(0f, 0.3f, 1f), Vector3.up) * orientation);
            }
            finally
            {
                foreach (var mesh in dynamicMeshes) UnityEngine.Object.Destroy(mesh);
                foreach (var material in owned) UnityEngine.Object.Destroy(material);
            }
        }

        /// <summary>
        /// Visible when the renderer is enabled, not forced off, and every object from the renderer
        /// up to, but excluding, root is active itself.
        /// </summary>
        private static bool Visible(Renderer renderer, Transform root)
        {
            if (!renderer.enabled || renderer.forceRenderingOff) return false;
            for (var t = renderer.transform; t != null && t != root; t = t.parent) if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Builds one preview material per shared material slot from the renderer's property block,
        /// and records each in owned so the caller destroys it.
        /// </summary>
        private static void Add(List<Part> parts, Mesh mesh, Renderer renderer, Matrix4x4 toRoot, List<Material> owned)
        {
            var properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            var original = renderer.sharedMaterials;
            var materials = new Material[original.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = PreviewMaterial.Create(original[i], properties);
                owned.Add(materials[i]);
            }
            parts.Add(new Part { Mesh = mesh, Materials = materials, Local = toRoot * renderer.transform.localToWorldMatrix });
        }

        /// <summary>
        /// Returns a new 96x96 texture that the caller owns, or null when parts is empty.
        /// </summary>
        private RenderTexture Render(List<Part> parts, Quaternion orientation)
        {
            const int size = 96;
            if (camera == null)
            {
                var cameraObject = new GameObject("MineKnuckle inventory preview camera");
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(cameraObject);
                camera = cameraObject.AddComponent<Camera>();
                camera.enabled = false;
                camera.orthographic = true;
                // An orthographicSize of 0.6 shows 1.2 units vertically and, with aspect 1,
                // horizontally, so a model scaled to 1 unit keeps a 0.1 margin on each side.
                camera.orthographicSize = 0.6f;
                camera.aspect = 1f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear;
                // With an empty culling mask the scene contributes nothing; only the command
                // buffer's meshes reach the texture.
                camera.cullingMask = 0;
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = 30f;
                camera.renderingPath = RenderingPath.Forward;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                camera.useOcclusionCulling = false;
                camera.transform.rotation = Quaternion.identity;
            }
            var rotation = Matrix4x4.Rotate(orientation);
            Bounds bounds = default(Bounds);
            bool hasBounds = false;
            // Bounds come from the eight corners of each mesh's bounding box after rotation, which
            // can be looser than the true rotated shape.
            foreach (var part in parts)
            {
                var matrix = rotation * part.Local;
                var meshBounds = part.Mesh.bounds;
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            var point = matrix.MultiplyPoint3x4(meshBounds.center +
                                Vector3.Scale(meshBounds.extents, new Vector3(x, y, z)));
                            if (!hasBounds) { bounds = new Bounds(point, Vector3.zero); hasBounds = true; }
                            else bounds.Encapsulate(point);
                        }
            }
            if (!hasBounds) return null;
            // The larger of width and height is scaled to 1 unit; for example, a model 2 wide and
            // 0.5 tall gets scale 0.5 and becomes 1 by 0.25. The 0.0001 floor avoids dividing by
            // zero for a flat model.
            float scale = 1f / Mathf.Max(0.0001f, Mathf.Max(bounds.size.x, bounds.size.y));
            var model = Matrix4x4.Scale(Vector3.one * scale) * Matrix4x4.Translate(-bounds.center) * rotation;
            var hero = ENT_Player.GetPlayer();
            // The camera sits at the player camera's position when one exists, or else at the
            // origin, and the model is placed in front of it along world +Z, since the camera's
            // rotation is identity.
            var anchor = hero != null && hero.cam != null ? hero.cam.transform.position : Vector3.zero;
            // Distance is at least 3 and leaves at least 1 unit between the camera and the model's
            // near face; the far plane sits 2 units past its back face. For example, a scaled
            // half-depth of 0.5 gives distance 3 and a far plane of 5.5.
            float distance = Mathf.Max(3f, bounds.extents.z * scale + 1f);
            camera.transform.position = anchor;
            camera.farClipPlane = distance + bounds.extents.z * scale + 2f;
            model = Matrix4x4.Translate(anchor + (Vector3.forward * distance)) * model;
            var texture = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
            texture.name = "MineKnuckle inventory model";
            texture.filterMode = FilterMode.Point;
            texture.hideFlags = HideFlags.HideAndDontSave;
            var draw = new CommandBuffer { name = "MineKnuckle inventory meshes" };
            var active = RenderTexture.active;
            try
            {
                texture.Create();
                foreach (var part in parts)
                    for (int submesh = 0; submesh < part.Mesh.subMeshCount; submesh++)
                    {
                        if (part.Materials == null || part.Materials.Length == 0) continue;
                        var material = part.Materials[Mathf.Min(submesh, part.Materials.Length - 1)];
                        if (material != null) draw.DrawMesh(part.Mesh, model * part.Local, material, submesh);
                    }
                camera.targetTexture = texture;
                // camera.Render draws immediately, so the buffer can be detached in finally right
                // afterwards.
                camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, draw);
                camera.Render();
                return texture;
            }
            catch
            {
                // On failure the texture is destroyed before rethrowing; the finally block still
                // detaches the buffer and restores the previously active render target.
                Release(texture);
                throw;
            }
            finally
            {
                camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, draw);
                draw.Release();
                camera.targetTexture = null;
                RenderTexture.active = active;
            }
        }

        private static void Release(RenderTexture texture)
        {
            if (texture == null) return;
            texture.Release();
            UnityEngine.Object.Destroy(texture);
        }

        /// <summary>
        /// After Dispose the object can render again, because every cache is empty or null and the
        /// camera is recreated on demand.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in items.Values) Release(item);
            items.Clear();
            retries.Clear();
            present.Clear();
            expired.Clear();
            for (int i = 0; i < blocks.Length; i++) { Release(blocks[i]); blocks[i] = null; }
            for (int i = 0; i < tools.Length; i++) { Release(tools[i]); tools[i] = null; }
            if (camera != null) UnityEngine.Object.Destroy(camera.gameObject);
            camera = null;
        }
    }
}
