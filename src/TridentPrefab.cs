/*
 * Builds a trident item from a native returning-spear item by cloning its hand and world
 * templates. The clone gets its own item data and its own projectile copies, and gets trident
 * visuals sized to the native art, which it hides. Every object created is added to the caller's
 * owned list, and Build throws if the native item has no shooting hand, no sprite anchor, or a
 * projectile without Projectile_ReturnRebar. TridentProjectileTag keeps a set of enabled trident
 * projectiles. TridentRecallPatch rewrites the catch logic in ReturnUpdate so that a tagged
 * projectile skips the catch effect and force and sets the interact sprite directly.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle {
internal static class TridentPrefab {
    /// <summary>
    /// True when the main projectile or any non-null charge shot's projectile carries
    /// Projectile_ReturnRebar; a null hand gives false.
    /// </summary>
    internal static bool IsReturning(HandItem_Shoot hand) {
        if (hand == null) return false;
        if (IsReturning(hand.projectile)) return true;
        if (hand.chargeShots != null) foreach (var s in hand.chargeShots) if (s != null && IsReturning(s.chargeProjectile)) return true;
        return false;
    }
    static bool IsReturning(GameObject projectile) { return projectile != null && projectile.GetComponent<Projectile_ReturnRebar>() != null; }
    internal static Item_Object Build(Item_Object native, Transform staging, List<GameObject> owned) {
        // Each clone is added to owned right after it is created, so a later throw in Build still
        // leaves it listed for cleanup; it is deactivated so the template does not run as a live
        // object.
        var handTemplate = UnityEngine.Object.Instantiate(native.itemData.handItemAsset.gameObject, staging); owned.Add(handTemplate); handTemplate.SetActive(false);
        handTemplate.name = "WK_MineKnuckleTrident_Hand";
        var hand = handTemplate.GetComponent<HandItem_Shoot>();
        if (hand == null) throw new InvalidOperationException("Returning spear has no HandItem_Shoot.");

        var itemTemplate = UnityEngine.Object.Instantiate(native.gameObject, staging); owned.Add(itemTemplate); itemTemplate.SetActive(false);
        itemTemplate.name = "WK_MineKnuckleTrident"; var item = itemTemplate.GetComponent<Item_Object>();
        // The item data is cloned, and the tag and data lists are copied below with new List, so
        // edits here leave the native item's data and lists unchanged.
        var data = InventoryWeight.Clone(native.itemData); item.itemData = data; data.prefabName = "WK_MineKnuckleTrident";
        data.itemName = "ENCHANTED TRIDENT"; data.itemTags = data.itemTags == null ? new List<string>() : new List<string>(data.itemTags);
        // Adds the tag only once, even if the native item already carried it.
        if (!data.itemTags.Contains("mineknuckle")) data.itemTags.Add("mineknuckle");
        data.data = data.data == null ? new List<string>() : new List<string>(data.data);
        data.itemWeight = 0f; data.worth = 0; data.used = false; data.useFlags = false; data.pickupStat = ""; data.unlockType = Item.UnlockType.RANDOM;
        data.itemAsset = item; data.handItemAsset = hand; data.normalSprite = TridentAssets.Icon(); data.allowCosmetics = false;
        var world = itemTemplate.GetComponent<CL_Prop>(); if (world != null) world.entityPrefabID = "WK_MineKnuckleTrident";

        var projectiles = new GameObject("MineKnuckle trident projectile templates"); owned.Add(projectiles); projectiles.SetActive(false);
        // Maps each native projectile to its copy, so a prefab shared by the main shot and a
        // charge shot gets one copy; the second CloneProjectile call returns it early.
        var copies = new Dictionary<GameObject, GameObject>();
        hand.projectile = CloneProjectile(hand.projectile, projectiles.transform, item, copies);
        if (hand.chargeShots != null) foreach (var charge in hand.chargeShots) if (charge != null) charge.chargeProjectile = CloneProjectile(charge.chargeProjectile, projectiles.transform, item, copies);
        ReplaceHand(hand); ReplaceWorld(itemTemplate); DroppedItemVisuals.Attach(item, null);
        // Unparents from staging first, because Unity's DontDestroyOnLoad only applies to root
        // objects.
        handTemplate.transform.SetParent(null, false); itemTemplate.transform.SetParent(null, false);
        UnityEngine.Object.DontDestroyOnLoad(handTemplate); UnityEngine.Object.DontDestroyOnLoad(itemTemplate); UnityEngine.Object.DontDestroyOnLoad(projectiles);
        return item;
    }
    static GameObject CloneProjectile(GameObject source, Transform parent, Item_Object item, Dictionary<GameObject, GameObject> copies) {
        if (source == null) return null; GameObject copy; if (copies.TryGetValue(source, out copy)) return copy;
        // Any projectile without Projectile_ReturnRebar aborts the whole build.
        if (!IsReturning(source)) throw new InvalidOperationException("Returning spear charge refers to an unexpected projectile: " + source.name);
        copy = UnityEngine.Object.Instantiate(source, parent); copy.name = "MineKnuckle Trident Projectile"; copies.Add(source, copy);
        // Catches of this copy return the new trident item rather than the native one.
        var projectile = copy.GetComponent<Projectile_ReturnRebar>(); projectile.returnItem = item; projectile.useTracer = false;
        HideRenderers(copy);
        // Turns the model's up axis onto forward, the flight direction.
        var visual = TridentAssets.Visual(copy.transform, copy.layer); visual.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
        // Moves the model back half its unscaled length along the flight direction.
        visual.transform.localPosition = UnityEngine.Vector3.forward * -TridentGeometry.HalfLength;
        // The copy sits under the inactive templates root, so activating it sets only its own
        // flag; the tag's OnEnable runs for instances spawned from the template, not for the
        // template itself.
        copy.AddComponent<TridentProjectileTag>(); copy.SetActive(true); return copy;
    }
    static void ReplaceHand(HandItem_Shoot hand) {
        // Uses the spear's own sprite when the hand is a spear, else the first SpriteRenderer
        // found under the hand, including inactive ones.
        var spear = hand as HandItem_Shoot_Spear; SpriteRenderer anchor = spear != null ? spear.spearSprite : hand.GetComponentInChildren<SpriteRenderer>(true);
        if (anchor == null || anchor.sprite == null) throw new InvalidOperationException("Returning spear sprite/animation anchor is missing.");
        HideRenderers(hand.gameObject); hand.tracerParticle = null;
        // AlwaysAnimate keeps animators updating when their renderers are not visible, so the
        // anchor the visual follows keeps moving.
        foreach (var animator in hand.GetComponentsInChildren<Animator>(true)) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        var visual = TridentAssets.Visual(hand.transform, anchor.gameObject.layer).AddComponent<TridentHandVisual>();
        visual.anchor = anchor; visual.spear = hand; var b = anchor.sprite.bounds;
        visual.center = b.center;
        // A sprite wider than tall is taken as lying sideways and turned -90 degrees about z. For
        // example, bounds 2 x 0.5 count as right-facing, and the scale becomes 2 /
        // TridentGeometry.Length.
        bool rightFacing = b.size.x > b.size.y;
        visual.restRotation = rightFacing ? Quaternion.Euler(0f, 0f, -90f) : Quaternion.identity;
        visual.restScale = Mathf.Max(b.size.x, b.size.y) / TridentGeometry.Length; visual.CaptureRest();
    }
    static void ReplaceWorld(GameObject world) {
        // Stays false until the first corner is measured; without renderers the visual falls back
        // to the origin at unit scale.
        var internalBounds = new Bounds(); bool first = false;
        foreach (var renderer in world.GetComponentsInChildren<Renderer>(true)) {
            var mf = renderer.GetComponent<MeshFilter>(); var sr = renderer as SpriteRenderer;
            if (mf == null && sr == null) continue;
            // Mesh bounds win over sprite bounds; with neither, default bounds make all eight
            // corners the renderer's origin.
            var b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : sr != null && sr.sprite != null ? sr.sprite.bounds : default(Bounds);
            for (int i = 0; i < 8; i++) {
                // The three low bits of i pick the sign per axis; i = 5 (binary 101) gives the
                // corner (+x, -y, +z).
                var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Goes from renderer space to world space and then into the item root's space, so
                // the bounds of all renderers share one frame.
                corner = world.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                if (!first) { internalBounds = new Bounds(corner, Vector3.zero); first = true; } else internalBounds.Encapsulate(corner);
            }
        }
        HideRenderers(world);
        var visual = TridentAssets.Visual(world.transform, world.layer);
        visual.transform.localPosition = first ? internalBounds.center : UnityEngine.Vector3.zero;
        // Picks the axis of the longest extent; ties fall through to up, so sizes (1, 1, 1) give
        // Vector3.up.
        var axis = internalBounds.size.z > internalBounds.size.x && internalBounds.size.z > internalBounds.size.y ? UnityEngine.Vector3.forward
            : internalBounds.size.x > internalBounds.size.y ? UnityEngine.Vector3.right : UnityEngine.Vector3.up;
        visual.transform.localRotation = Quaternion.FromToRotation(UnityEngine.Vector3.up, axis);
        float measured = first ? Mathf.Max(internalBounds.size.x, Mathf.Max(internalBounds.size.y, internalBounds.size.z)) : TridentGeometry.Length;
        // Scales the model's full length to the longest measured side; a side of 0.05 or less
        // keeps scale 1.
        visual.transform.localScale = UnityEngine.Vector3.one * (measured > 0.05f ? measured / TridentGeometry.Length : 1f);
    }
    static void HideRenderers(GameObject root) { root.AddComponent<TridentNativeVisuals>().Capture(); }
}
public sealed class TridentProjectileTag : MonoBehaviour {
    /// <summary>
    /// Holds the enabled tags; Any first drops entries whose objects were destroyed, which Unity
    /// reports as null.
    /// </summary>
    static readonly HashSet<TridentProjectileTag> flying = new HashSet<TridentProjectileTag>();
    internal static bool Any { get { flying.RemoveWhere(p => p == null); return flying.Count > 0; } }
    void OnEnable() { flying.Add(this); }
    void OnDisable() { flying.Remove(this); }
}
[HarmonyPatch(typeof(Projectile_ReturnRebar), "ReturnUpdate")]
static class TridentRecallPatch {
    internal static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
        var show = AccessTools.Method(typeof(ENT_Player.Hand), "ShowCustomInteractionSprite", new[] { typeof(Sprite), typeof(float) });
        var effect = AccessTools.Method(typeof(GameEntity), "AddEffect", new[] { typeof(string), typeof(float) });
        var force = AccessTools.Method(typeof(GameEntity), "AddForce", new[] { typeof(Vector3), typeof(string) });
        int shows = 0, effects = 0, forces = 0;
        // Each matched call is replaced by ldarg_0 plus a call to the helper of the same role. The
        // original arguments stay on the stack and the projectile is appended, so each helper
        // takes (instance, original arguments, projectile).
        foreach (var instruction in instructions) {
            string replacement = null;
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt || instruction.opcode == System.Reflection.Emit.OpCodes.Call) {
                if (Equals(instruction.operand, show)) { replacement = "Show"; ++shows; }
                else if (Equals(instruction.operand, effect)) { replacement = "CatchEffect"; ++effects; }
                else if (Equals(instruction.operand, force)) { replacement = "CatchForce"; ++forces; }
            }
            if (replacement != null) {
                var self = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                // Labels and exception blocks move to the inserted ldarg_0, so jumps and try
                // regions that began at the old call now begin at the new sequence.
                instruction.MoveLabelsTo(self); instruction.MoveBlocksTo(self);
                yield return self; yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(TridentRecallPatch), replacement));
            } else yield return instruction;
        }
        // Runs only once the rewritten method is fully enumerated; it expects exactly one show,
        // one effect and two force calls, and throws otherwise.
        if (shows != 1 || effects != 1 || forces != 2) throw new InvalidOperationException("Returning spear interaction/catch calls changed.");
    }
    internal static void Show(ENT_Player.Hand hand, Sprite sprite, float duration, Projectile_ReturnRebar projectile) {
        hand.ShowCustomInteractionSprite(sprite, duration);
        // The normal display always runs first; tagged projectiles then also set the interact
        // sprite directly.
        if (projectile.GetComponent<TridentProjectileTag>() != null && hand.uiInteract != null) hand.uiInteract.sprite = sprite;
    }
    internal static void CatchEffect(GameEntity player, string effect, float duration, Projectile_ReturnRebar projectile) {
        // The catch effect is skipped for trident projectiles.
        if (projectile.GetComponent<TridentProjectileTag>() == null) player.AddEffect(effect, duration);
    }
    internal static void CatchForce(GameEntity player, Vector3 force, string tag, Projectile_ReturnRebar projectile) {
        // Both patched force calls route here, and each is skipped for trident projectiles.
        if (projectile.GetComponent<TridentProjectileTag>() == null) player.AddForce(force, tag);
    }
}
}
