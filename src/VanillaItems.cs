/*
 * Connects hero and enchanted items to the game's items, cameras and UI. HeldToolView keeps a
 * per-instance copy of a tool mesh and rewrites its vertices in camera space on each pose, for
 * first-person display. HeroItems merges hero data and enchant data into one profile and derives
 * names, glint texture keys, damage tags and mining speed from it. It also writes the hero and
 * enchant entries into item data. The Harmony postfixes apply these names, glint sprites, previews
 * and surfaces after the game's own setup, scale trident projectile damage, and release the glint
 * cache when the tool registry is disposed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace MineKnuckle
{
    sealed class HeldToolView : IDisposable
    {
        readonly MeshFilter filter;
        readonly Mesh source;
        readonly Mesh mesh;
        readonly Vector3[] vertices;
        readonly Vector3[] projected;

        /// <summary>
        /// The source vertices are read once; every pose projects from them into a private mesh
        /// copy, so the shared original is never modified.
        /// </summary>
        internal HeldToolView(MeshFilter target, Mesh original)
        {
            filter = target;
            source = original;
            vertices = source.vertices;
            projected = new Vector3[vertices.Length];
            mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + " first person";
            mesh.hideFlags = HideFlags.DontSave;
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            // The transform is reset because the projected vertices carry the whole placement,
            // relative to a root set in Pose.
            filter.transform.localPosition = Vector3.zero;
            filter.transform.localRotation = Quaternion.identity;
            filter.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Checks the inventory camera, then the overlay camera, then the main camera. It returns
        /// the first one that is active and renders the layer, or null if none does.
        /// </summary>
        internal static Camera RenderingCamera(ENT_Player player, int layer)
        {
            if (Visible(player.inventoryCam, layer)) return player.inventoryCam;
            if (Visible(player.overlayCam, layer)) return player.overlayCam;
            return Visible(player.cam, layer) ? player.cam : null;
        }

        static bool Visible(Camera camera, int layer)
        {
            return camera != null && camera.isActiveAndEnabled && (camera.cullingMask & (1 << layer)) != 0;
        }

        internal void Pose(Camera camera, Transform root, float phase, int side)
        {
            ToolRigidPose pose = ToolMotion.Pose(phase, side);
            Pose(camera, root, new HandPose
            {
                X = pose.XAxis * ToolMotion.ModelScale,
                Y = pose.YAxis * ToolMotion.ModelScale,
                Z = pose.ZAxis * ToolMotion.ModelScale,
                Origin = pose.Origin
            });
        }

        internal static ToolProjection Projection(Camera camera)
        {
            // Samples the view plane at distance 1. Width and height come from its edges, and the
            // centre offset is expressed in camera-local space.
            Vector3 left = camera.ViewportToWorldPoint(new Vector3(0f, 0.5f, 1f));
            Vector3 right = camera.ViewportToWorldPoint(new Vector3(1f, 0.5f, 1f));
            Vector3 bottom = camera.ViewportToWorldPoint(new Vector3(0.5f, 0f, 1f));
            Vector3 top = camera.ViewportToWorldPoint(new Vector3(0.5f, 1f, 1f));
            Vector3 center = Quaternion.Inverse(camera.transform.rotation) *
                             (camera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, 1f)) - camera.transform.position);
            return new ToolProjection
            {
                Width = Vector3.Distance(left, right),
                Height = Vector3.Distance(bottom, top),
                CenterX = center.x,
                CenterY = center.y,
                Aspect = camera.aspect,
                Orthographic = camera.orthographic,
                DepthScale = ToolProjection.SafeDepthScale(camera.nearClipPlane)
            };
        }

        internal void Pose(Camera camera, Transform root, HandPose pose)
        {
            ToolProjection projection = Projection(camera);
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                // Each vertex is moved by the hand pose and then projected, giving a camera-local
                // position.
                ToolPoint p = projection.Project(pose.Transform(new ToolPoint(v.x, v.y, v.z)));
                projected[i] = new Vector3(p.X, p.Y, p.Z);
            }
            mesh.SetVertices(projected);
            // Normals and bounds are recomputed because the shape changes on every pose; stale
            // bounds could cull the mesh.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Placing the root on the camera lines up the camera-local vertices with the view.
            root.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
            root.localScale = Vector3.one;
        }

        public void Dispose()
        {
            // The original mesh is restored only if the filter still shows this copy, so a mesh
            // assigned elsewhere in the meantime is kept.
            if (filter != null && filter.sharedMesh == mesh) filter.sharedMesh = source;
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }

    static class HeroItems
    {
        internal static HeroProfile Read(Item item)
        {
            return item == null ? null : EnchantRules.Merge(
                HeroRules.Read(item.prefabName, item.data), EnchantRules.Item(item.prefabName, item.data));
        }
        internal static bool IsHero(Item item)
        {
            // Only the hero entry counts here; enchant data alone does not make an item a hero.
            return item != null && HeroRules.Read(item.prefabName, item.data) != null;
        }
        internal static bool HasEnchantment(Item item)
        {
            return Read(item) != null || EnchantBooks.Read(item) != null;
        }
        /// <summary>
        /// Books, tool tiers, the bow and the trident each have a texture key; any other item gives
        /// null.
        /// </summary>
        internal static string TextureKey(Item item)
        {
            if (item == null) return null;
            if (item.prefabName == "WK_MineKnuckleEnchantedBook") return "enchanted_book";
            ToolTier t = ToolTiers.Find(item.prefabName);
            if (t != null) return t.Texture;
            return item.prefabName == "WK_MineKnuckleBow" ? "bow" :
                item.prefabName == "WK_MineKnuckleTrident" ? "trident" : null;
        }
        internal static string Name(Item item, bool ru)
        {
            if (item == null) return "";
            EnchantBook b = EnchantBooks.Read(item);
            if (b != null) return EnchantRules.BookName(b, ru);
            HeroProfile p = Read(item);
            // Real hero items use the hero name. Other items with a profile get their base name
            // plus a stats suffix, and items without one get the bare base name.
            if (p != null && IsHero(item)) return HeroRules.Name(p, ru);
            string baseName = ToolTiers.Name(item.prefabName, ru) ?? (item.prefabName == "WK_MineKnuckleBow" ? (ru ? "Лук" : "Bow") :
                item.prefabName == "WK_MineKnuckleTrident" ? (ru ? "Трезубец" : "Trident") : item.itemName);
            return p == null ? baseName : baseName + " [" + HeroRules.Stats(p, ru) + "]";
        }
        internal static System.Collections.Generic.List<string> EnchantedData(Item item, HeroProfile profile)
        {
            if (item == null || profile == null) throw new ArgumentException("Missing enchant target.");
            // Works on a copy and returns it; the item's own data is left unchanged.
            List<string> d = item.data == null ? new List<string>() : new List<string>(item.data);
            // Any earlier enchant entry is removed first, so at most one remains.
            d.RemoveAll(x => x != null && x.StartsWith("mineknuckle-enchant=", StringComparison.Ordinal));
            d.Add("mineknuckle-enchant=" + HeroRules.Encode(profile));
            if (EnchantRules.Item(item.prefabName, d) == null) throw new ArgumentException("Enchantment is incompatible with target.");
            return d;
        }
        internal static void Apply(Item item, HeroProfile profile)
        {
            // The Encode/Parse round trip rejects levels outside Roll's ranges. The prefab check
            // ensures that HeroRules.Read, which compares base ids, will accept the result.
            if (item == null || profile == null || HeroRules.Parse(HeroRules.Encode(profile)) == null ||
                item.prefabName != HeroRules.BaseId(profile.Kind))
                throw new ArgumentException("Hero profile must match its real base item.");
            List<string> d = item.data == null ? new List<string>() : new List<string>(item.data);
            // Replaces any earlier hero entry, because HeroRules.Read rejects data with two of
            // them.
            d.RemoveAll(x => x != null && x.StartsWith("mineknuckle-hero=", StringComparison.Ordinal));
            d.Add("mineknuckle-hero=" + HeroRules.Encode(profile));
            item.data = d;
            item.itemName = HeroRules.Name(profile, ModText.Russian);
        }
        internal static float MeleeMultiplier(Item item)
        {
            return HeroRules.MeleeMultiplier(Read(item));
        }
        internal static void EnchantDamage(Item item, Damageable.DamageInfo info)
        {
            EnchantProfile(Read(item), info);
        }
        internal static void EnchantProfile(HeroProfile p, Damageable.DamageInfo info)
        {
            if (p == null || p.Fire <= 0 || info == null) return;
            // The tag list is copied before adding, so a list shared with other damage infos is
            // not changed.
            info.tags = info.tags == null ? new List<string>() : new List<string>(info.tags);
            // Bows and fire level 2 get the long burn tag, matching the 5 s shown in the stats
            // text.
            info.tags.Add(p.Kind == HeroKind.Bow || p.Fire > 1 ? "incendiary-long" : "incendiary");
        }
        internal static double MiningSpeed(Item item, BlockKind kind)
        {
            ToolTier t = item == null ? null : ToolTiers.Find(item.prefabName);
            if (t == null || !ToolRules.Effective(t.Tool, kind)) return 1.0;
            HeroProfile p = Read(item);
            double speed = t.MiningSpeed;
            // Tier speed plus efficiency squared plus 1, divided by 8. A tier speed of 8 with
            // efficiency 3 gives (8 + 10) / 8 = 2.25. On blocks the tool is not effective against,
            // the result is 1 and efficiency gives no bonus.
            if (p != null && p.Efficiency > 0) speed += p.Efficiency * p.Efficiency + 1;
            return speed / 8.0;
        }
        internal static bool FortuneMaterial(BlockKind kind)
        {
            // Because && binds tighter than ||, the IronBlock-to-DiamondBlock range is a single
            // term; it relies on those kinds being contiguous in the enum.
            return BlockPalette.IsWood(kind) || kind == BlockKind.Stone || kind == BlockKind.Cobblestone ||
                kind == BlockKind.Obsidian || kind == BlockKind.Sandstone || kind == BlockKind.SandstoneStairs ||
                kind >= BlockKind.IronBlock && kind <= BlockKind.DiamondBlock;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameLanguage), nameof(GameLanguage.Refresh))]
    static class HeroNamePatch
    {
        static void Postfix(Item item)
        {
            if (item == null) return;
            // Tool tiers are renamed even without enchantment, so their localised base names
            // follow the language.
            if (ToolTiers.Find(item.prefabName) != null || HeroItems.HasEnchantment(item))
                item.itemName = HeroItems.Name(item, ModText.Russian);
            if (HeroItems.HasEnchantment(item))
                item.normalSprite = HeroGlint.Icon(HeroItems.TextureKey(item));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Item), nameof(Item.InitializeItemData))]
    static class HeroWorldPatch
    {
        static void Postfix(Item __instance, Item_Object __0)
        {
            // Acts only when the world object differs from the item's own asset. It refreshes the
            // name and icon first, then applies the surface to the spawned object.
            if (__0 != null && ReferenceEquals(__0, __instance.itemAsset) == false && HeroItems.HasEnchantment(__instance))
            {
                GameLanguage.Refresh(__instance);
                HeroSurface.Apply(__0.gameObject, __instance);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(MineTool), "Initialize")]
    static class HeroHeldToolPatch
    {
        static void Postfix(MineTool __instance)
        {
            HeroSurface.Apply(__instance.modelRoot == null ? null : __instance.modelRoot.gameObject, __instance.item);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(AdventureHand), "SetVisual")]
    static class HeroHeldBowPatch
    {
        /// <summary>
        /// ___visual is the patched class's private visual field, injected by Harmony's
        /// triple-underscore naming.
        /// </summary>
        static void Postfix(AdventureHand __instance, GameObject ___visual)
        {
            HeroSurface.Apply(___visual, __instance.item);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryModels), "Refresh")]
    static class HeroInventoryPatch
    {
        static void Postfix(HotbarSlot[] slots)
        {
            if (slots == null) return;
            foreach (HotbarSlot slot in slots)
            {
                if (slot != null && slot.Item != null)
                {
                    // Mirrors the rename rule in HeroNamePatch, but for hotbar slot labels and
                    // previews.
                    if (ToolTiers.Find(slot.Item.prefabName) != null || HeroItems.HasEnchantment(slot.Item))
                        slot.Name = HeroItems.Name(slot.Item, ModText.Russian);
                    if (HeroItems.HasEnchantment(slot.Item))
                        slot.Preview = HeroGlint.Texture(HeroItems.TextureKey(slot.Item));
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HandItem_Shoot), "CreateProjectile")]
    static class HeroTridentPatch
    {
        static void Postfix(HandItem_Shoot __instance, Projectile __result)
        {
            HeroProfile p = HeroItems.Read(__instance.item);
            // Only projectiles tagged as tridents, fired from a trident hero, are scaled, using
            // the melee multiplier.
            if (__result == null || p == null || p.Kind != HeroKind.Trident ||
                __result.GetComponent<TridentProjectileTag>() == null) return;
            __result.damage *= HeroRules.MeleeMultiplier(p);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ToolRegistry), "Dispose")]
    static class HeroAssetsDisposePatch
    {
        static void Postfix()
        {
            // The glint textures and materials are freed together with the tool registry.
            HeroGlint.Dispose();
        }
    }
}
