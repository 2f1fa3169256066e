/*
 * Turns an existing item template into two hidden, persistent objects for one splash potion. One
 * is a held-in-hand object driven by a PotionHand component; the other is a dropped-in-world
 * object whose Item data points at both. Both copies are first instantiated under the staging
 * transform and appended to the caller's owned list. The template's own visuals and behaviours are
 * switched off and replaced by the potion's generated model and icon. The returned Item_Object is
 * the dropped copy.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace MineKnuckle
{
    // ------ Real held and dropped objects ------
    internal static class PotionPrefab
    {
        internal static Item_Object Build(Item_Object template, string id, Transform staging, List<GameObject> owned)
        {
            // An id that is not in PotionRules.Catalog is rejected before anything is
            // instantiated, so this failure adds nothing to owned.
            PotionDefinition definition = PotionRules.Find(id) ?? throw new ArgumentException("Unknown potion", "id");
            GameObject handGo = UnityEngine.Object.Instantiate(template.itemData.handItemAsset.gameObject, staging);
            owned.Add(handGo);
            handGo.SetActive(false); handGo.name = id + "_Hand";
            // DestroyImmediate removes the template's hand scripts and sprites during this call
            // rather than at the end of the frame, so the component searches below no longer find
            // them.
            foreach (HandItem old in handGo.GetComponents<HandItem>()) UnityEngine.Object.DestroyImmediate(old);
            foreach (Hand_SpriteController sprite in handGo.GetComponentsInChildren<Hand_SpriteController>(true)) UnityEngine.Object.DestroyImmediate(sprite);
            foreach (SpriteRenderer sprite in handGo.GetComponentsInChildren<SpriteRenderer>(true)) UnityEngine.Object.DestroyImmediate(sprite);
            foreach (Renderer renderer in handGo.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            // Every behaviour is disabled except a ViewSway that sits on the root object itself.
            foreach (Behaviour behaviour in handGo.GetComponentsInChildren<Behaviour>(true)) if (!(behaviour is ViewSway) || behaviour.gameObject != handGo) behaviour.enabled = false;
            PotionHand hand = handGo.AddComponent<PotionHand>();
            hand.potionId = id;
            // The freshly added component gets new empty lists, events and an empty flag string
            // instead of being left with unset values.
            hand.canUseWhileHanging = true; hand.useSprintViewSway = true; hand.useStats = new List<string>();
            hand.interactionModules = new List<Item_InteractionModule>(); hand.itemCosmetics = new List<Cosmetic_Item>();
            hand.simpleUseModules = new List<SimpleModule>(); hand.itemUseEvent = new UnityEvent(); hand.firstGrabFlag = ""; hand.firstGrabEvent = new UnityEvent();
            GameObject dropGo = UnityEngine.Object.Instantiate(template.gameObject, staging);
            owned.Add(dropGo);
            dropGo.SetActive(false); dropGo.name = id;
            Item_Object item = dropGo.GetComponent<Item_Object>();
            // All edits go to the Item returned by InventoryWeight.Clone, which is then assigned
            // to the copy; template.itemData itself is not modified by these lines.
            Item data = InventoryWeight.Clone(template.itemData);
            item.itemData = data;
            data.prefabName = id; data.itemName = definition.En.ToUpperInvariant(); data.itemTag = "mineknuckle"; data.itemTags = new List<string> { "mineknuckle", "potion" };
            data.itemWeight = 0f; data.worth = 0; data.used = false; data.allowCosmetics = false; data.inventoryScale = data.lockboxScale = 1f;
            data.pocketable = data.pouchable = true; data.interactType = Item.InteractType.Drink;
            data.data = new List<string>(); data.dataModules = new List<Item_Data>(); data.dataModuleSaves = new List<Item.DataModuleSave>(); data.executionModules = new List<ItemExecutionModule>();
            data.useFlags = false; data.pickupStat = ""; data.unlockType = Item.UnlockType.None; data.upDirection = Vector3.forward;
            // Cross-links the dropped and held objects so that each can be reached from the item
            // data.
            data.itemAsset = item; data.handItemAsset = hand;
            data.normalSprite = PotionAssets.Icon(id);
            item.pickupEvent = new UnityEvent(); item.onPlaceInInventory = new UnityEvent(); item.onPlaceInWorld = new UnityEvent(); item.onDrop = new UnityEvent();
            // The template's visuals are hidden, not removed, so only the generated visual below
            // is seen.
            foreach (Renderer renderer in dropGo.GetComponentsInChildren<Renderer>(true)) { renderer.forceRenderingOff = true; renderer.enabled = false; }
            foreach (Animator animator in dropGo.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (CL_Lamp lamp in dropGo.GetComponentsInChildren<CL_Lamp>(true)) lamp.gameObject.SetActive(false);
            foreach (Light light in dropGo.GetComponentsInChildren<Light>(true)) light.enabled = false;
            GameObject visual = PotionAssets.Visual(dropGo.transform, dropGo.layer, id);
            visual.transform.localScale = Vector3.one * 0.4f;
            BoxCollider collider = dropGo.GetComponent<BoxCollider>();
            // Centres the model on the collider and resizes the box to 0.28×0.4×0.12. Without a
            // BoxCollider, the visual keeps the position PotionAssets.Visual gave it.
            if (collider != null) { visual.transform.localPosition = collider.center; collider.size = new Vector3(0.28f, 0.4f, 0.12f); }
            DroppedItemVisuals.Attach(item, visual.transform);
            CL_Prop prop = dropGo.GetComponent<CL_Prop>(); if (prop != null) prop.entityPrefabID = id;
            // Both objects are moved to the scene root first because DontDestroyOnLoad only acts
            // on root GameObjects. They stay inactive.
            handGo.transform.SetParent(null, false); dropGo.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(handGo); UnityEngine.Object.DontDestroyOnLoad(dropGo);
            return item;
        }
    }
}
