/*
 * Swaps certain native world items for mod equivalents after they spawn. A Harmony postfix on
 * Item_Object.Start passes each spawned object to Queue, which attaches a WorldLootReplacement
 * component when Target maps its item to a mod prefab name. That component calls Replace from
 * LateUpdate every frame until it reports completion or throws, so the swap waits until the
 * registry is ready. Replace builds the new object hidden, copies the source's placement, item
 * state, events and physics onto it, then swaps visibility and destroys the source, rolling back
 * if anything fails first. A second postfix reactivates saved mod items after their save data
 * loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal static class WorldLoot
{
    /// <summary>
    /// These private Item_Object fields are read by reflection; AccessTools.Field yields null when
    /// a field does not exist, and Replace skips null entries.
    /// </summary>
    private static readonly
        FieldInfo
        dropTime = AccessTools.Field(typeof(Item_Object), "dropTime"),
        dropWait = AccessTools.Field(typeof(Item_Object), "dropWait"),
        hasPickedUp = AccessTools.Field(typeof(Item_Object), "hasPickedUp");

    /// <summary>
    /// Maps a native item to a mod prefab name, or null when it should stay as it is. Only the
    /// first prefab whose name matches case-insensitively decides the result: a flashlight hand
    /// item gives the torch, food gives cooked beef, and a returning shooter gives the trident,
    /// checked in that order.
    /// </summary>
    internal static string Target(Item source)
    {
        // Used, destroyed or already-mod items are never converted, and no lookup is possible
        // before the asset database exists.
        if (source == null || source.used || source.hasBeenDestroyed || ItemCatalog.IsMine(source.prefabName) || CL_AssetManager.baseDatabase == null) return null;
        foreach (GameObject prefab in CL_AssetManager.baseDatabase.itemPrefabs)
        {
            Item_Object c = prefab == null ? null : prefab.GetComponent<Item_Object>();
            if (c == null || c.itemData == null ||
                !string.Equals(c.itemData.prefabName, source.prefabName, StringComparison.OrdinalIgnoreCase)) continue;
            HandItem handItem = c.itemData.handItemAsset;
            if (handItem is HandItem_Flashlight) return "WK_MineKnuckleTorch";
            if (handItem is HandItem_Food) return "WK_MineKnuckleCookedBeef";
            if (TridentPrefab.IsReturning(handItem as HandItem_Shoot)) return "WK_MineKnuckleTrident";
            return null;
        }
        return null;
    }

    /// <summary>
    /// Attaches at most one WorldLootReplacement per object, so repeated Start calls do not stack
    /// components; the swap itself waits for LateUpdate.
    /// </summary>
    internal static void Queue(Item_Object source)
    {
        MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
        if (plugin == null || !plugin.ModEnabled || source == null || Target(source.itemData) == null) return;
        if (source.GetComponent<WorldLootReplacement>() == null)
            source.gameObject.AddComponent<WorldLootReplacement>().owner = source;
    }

    /// <summary>
    /// Runs after an entity's save data is applied. A mod item whose item data still names the same
    /// prefab and is not destroyed is set active.
    /// </summary>
    internal static void RestoreSaved(GameEntity entity)
    {
        MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
        if (plugin == null || !plugin.ModEnabled || entity == null) return;
        string id = entity.entityPrefabID;
        if (!ItemCatalog.IsMine(id)) return;
        Item_Object o = entity.GetComponent<Item_Object>();
        if (o != null && o.itemData != null && o.itemData.prefabName == id && !o.itemData.hasBeenDestroyed)
            entity.gameObject.SetActive(true);
    }

    /// <summary>
    /// False means try again next frame; true means finished, including when no replacement
    /// applies. Returns false without changing anything when the source is inactive, the registry
    /// is not ready, the item is in StoredItems, or creation fails.
    /// </summary>
    internal static bool Replace(Item_Object source, ToolRegistry registry)
    {
        if (source == null || !source.gameObject.activeInHierarchy || registry == null || !registry.Ready) return false;
        Item item = source.itemData;
        if (item == null || StoredItems.Contains(item)) return false;
        string target = Target(item);
        if (target == null) return true;
        // Cooked beef is created as a stack of 16, while the torch and the trident are created as
        // single items.
        Item created = registry.CreateWorldItem(target,
            target == "WK_MineKnuckleCookedBeef" ? 16 : 1);
        if (created == null) return false;
        Item_Object replacement = null;
        // Stays false until the swap is complete, so the finally block undoes partial work after
        // any exception.
        bool committed = false;
        try
        {
            replacement = created.GetDropObject(true);
            if (replacement == null) throw new InvalidOperationException("World loot prefab has no item object: " + target);
            GameObject hidden = replacement.gameObject;
            // The replacement stays inactive while it is set up, so it never appears next to the
            // source in a half-copied state.
            hidden.SetActive(false);
            Transform parent = source.transform.parent;
            // Parenting to null leaves an object in its current scene, so a root-level source
            // needs its scene applied explicitly.
            if (parent == null) SceneManager.MoveGameObjectToScene(hidden, source.gameObject.scene);
            // worldPositionStays is false here, and the world position and rotation are then
            // copied directly from the source.
            replacement.transform.SetParent(parent, false);
            replacement.transform.position = source.transform.position;
            replacement.transform.rotation = source.transform.rotation;
            hidden.layer = source.gameObject.layer;

            created.InitializeItemData(replacement);
            // Copying the GUID and the pickup, respawn, flag and unlock data lets these systems
            // treat the new item as the same item.
            created.itemGUID = item.itemGUID;
            created.hasBeenPickedUp = item.hasBeenPickedUp;
            created.respawnLimit = item.respawnLimit;
            created.respawnLimitFlagID = item.respawnLimitFlagID;
            created.useFlags = item.useFlags;
            created.flagOnPickup = item.flagOnPickup;
            created.flagOnDrop = item.flagOnDrop;
            created.pickupStat = item.pickupStat;
            created.unlockType = item.unlockType;
            created.progressionUnlockID = item.progressionUnlockID;
            created.statUnlockName = item.statUnlockName;
            created.statUnlockAmount = item.statUnlockAmount;
            replacement.canPickup = source.canPickup;
            replacement.pickupEvent = source.pickupEvent;
            foreach (FieldInfo field in new[] { dropTime, dropWait, hasPickedUp })
                if (field != null) field.SetValue(replacement, field.GetValue(source));
            replacement.onPickup = source.onPickup;
            replacement.onFirstPickup = source.onFirstPickup;
            replacement.onPlaceInInventory = source.onPlaceInInventory;
            replacement.onPlaceInWorld = source.onPlaceInWorld;
            replacement.onDrop = source.onDrop;
            Rigidbody originalBody = source.GetComponent<Rigidbody>(), replacementBody = replacement.GetComponent<Rigidbody>();
            if (originalBody != null && replacementBody != null)
            {
                replacementBody.isKinematic = originalBody.isKinematic;
                replacementBody.useGravity = originalBody.useGravity;
                // Physics moves only a non-kinematic body, so velocities are carried over only in
                // that case.
                if (!replacementBody.isKinematic)
                {
                    replacementBody.linearVelocity = originalBody.linearVelocity;
                    replacementBody.angularVelocity = originalBody.angularVelocity;
                }
            }
            GameEntity original = source.GetComponent<GameEntity>(), saved = replacement.GetComponent<GameEntity>();
            if (saved != null)
            {
                // The saved prefab ID becomes the mod name, so a reload spawns the mod item and
                // RestoreSaved can recognise it.
                saved.entityPrefabID = target;
                if (original != null) saved.canSave = original.canSave;
            }
            // The source is hidden before the replacement is shown, so the two are never active
            // together. committed is set before Destroy, so rollback cannot revive a source
            // already scheduled for destruction.
            source.gameObject.SetActive(false);
            hidden.SetActive(true);
            committed = true;
            UnityEngine.Object.Destroy(source.gameObject);
            return true;
        }
        finally
        {
            // On failure the replacement is destroyed and the source is shown again, leaving the
            // world as it was; any exception still reaches the caller.
            if (!committed)
            {
                if (replacement != null) UnityEngine.Object.Destroy(replacement.gameObject);
                if (source != null) source.gameObject.SetActive(true);
            }
        }
    }
}

public sealed class WorldLootReplacement : MonoBehaviour
{
    internal Item_Object owner;

    /// <summary>
    /// An exception disables the component after it is logged, so a failing item is not retried
    /// every frame.
    /// </summary>
    private void LateUpdate()
    {
        MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
        if (plugin == null || !plugin.ModEnabled) return;
        try { if (WorldLoot.Replace(owner, plugin.Registry)) enabled = false; }
        catch (Exception exception) { enabled = false; plugin.Error("native world loot replacement", exception); }
    }
}

[HarmonyPatch(typeof(Item_Object), "Start")]
internal static class WorldLootSpawnPatch
{
    /// <summary>
    /// Errors are logged and swallowed so that the game's own Start handling is not interrupted.
    /// </summary>
    private static void Postfix(Item_Object __instance)
    {
        try { WorldLoot.Queue(__instance); }
        catch (Exception exception)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            if (plugin != null) plugin.Error("queue native world loot", exception);
        }
    }
}

[HarmonyPatch(typeof(GameEntity), "LoadEntitySaveData")]
internal static class WorldLootRestorePatch
{
    private static void Postfix(GameEntity __instance) { WorldLoot.RestoreSaved(__instance); }
}
