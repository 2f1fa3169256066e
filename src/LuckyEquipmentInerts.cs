/*
 * Stores a lucky profile on an item as a single prefixed entry in item.data. Harmony postfixes
 * then show the lucky name and icon whenever the game refreshes item language, initialises a world
 * item, builds a held potion model or refreshes inventory previews. Each patch reads the profile
 * first and leaves items without one untouched. LuckyEquipmentFirework is a rising rocket that
 * reports trail and burst positions to a callback and then destroys itself.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class LuckyEquipmentItems
    {
        /// <summary>
        /// Must match LuckyEquipmentRules.Key, which Read uses to find the entry.
        /// </summary>
        private const string Key = "mineknuckle_lucky=";
        internal static LuckyEquipmentProfile Read(Item item)
        {
            return item == null ? null : LuckyEquipmentRules.Read(item.prefabName, item.data);
        }
        internal static void Apply(Item item, LuckyEquipmentProfile profile)
        {
            // Refuses invalid profiles, and profiles whose base prefab differs from the item's,
            // because Read would reject such an item anyway.
            if (item == null || !LuckyEquipmentRules.Valid(profile) || item.prefabName != LuckyEquipmentRules.BaseId(profile))
                throw new ArgumentException("Lucky item/profile mismatch.");
            // Works on a copy of data rather than the original list, and drops every earlier lucky
            // entry so exactly one remains; Read treats two entries as no profile.
            System.Collections.Generic.List<string> data = item.data == null ? new System.Collections.Generic.List<string>() : new System.Collections.Generic.List<string>(item.data);
            data.RemoveAll(entry => entry != null && entry.StartsWith(Key, StringComparison.Ordinal));
            data.Add(Key + LuckyEquipmentRules.Encode(profile));
            item.data = data;
            item.itemName = LuckyEquipmentRules.Name(profile, ModText.Russian);
        }
        internal static string Name(Item item, bool russian)
        {
            return LuckyEquipmentRules.Name(Read(item), russian);
        }
        internal static string Description(Item item, bool russian)
        {
            return LuckyEquipmentRules.Description(Read(item), russian);
        }
    }

    [HarmonyPatch(typeof(GameLanguage), "Refresh")]
    internal static class LuckyEquipmentNamePatch
    {
        /// <summary>
        /// Priority.Last runs this after other Refresh postfixes, so the lucky name and sprite are
        /// what remain.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Item item)
        {
            LuckyEquipmentProfile p = LuckyEquipmentItems.Read(item);
            if (p == null) return;
            item.itemName = LuckyEquipmentRules.Name(p, ModText.Russian);
            // Potions get a glint icon built from their own potion texture and keyed per prefab;
            // swords and bows reuse fixed named icons.
            item.normalSprite = p.Kind == LuckyEquipmentKind.Potion ? HeroGlint.Icon("Lucky potion " + item.prefabName, PotionAssets.Texture(item.prefabName)) :
                HeroGlint.Icon(p.Kind == LuckyEquipmentKind.Sword ? "diamond_sword" : "bow", null);
        }
    }

    [HarmonyPatch(typeof(Item), "InitializeItemData")]
    internal static class LuckyEquipmentWorldPatch
    {
        private static void Postfix(Item __instance, Item_Object __0)
        {
            // Skips the item's own asset template, compared by reference, as well as items with no
            // lucky profile.
            if (__0 == null || (object)__0 == __instance.itemAsset || LuckyEquipmentItems.Read(__instance) == null)
                return;
            // This Refresh call runs the name postfix above, so the world item has its lucky name
            // before its surface is applied.
            GameLanguage.Refresh(__instance);
            HeroSurface.Apply(__0.gameObject, __instance);
        }
    }

    [HarmonyPatch(typeof(PotionHand), "Initialize")]
    internal static class LuckyEquipmentPotionHeldPatch
    {
        /// <summary>
        /// ___model is Harmony's injection of PotionHand's private model field.
        /// </summary>
        private static void Postfix(PotionHand __instance, Transform ___model)
        {
            if (___model == null || LuckyEquipmentItems.Read(__instance.item) == null)
                return;
            HeroSurface.Apply(___model.gameObject, __instance.item);
        }
    }

    [HarmonyPatch(typeof(InventoryModels), "Refresh")]
    internal static class LuckyEquipmentInventoryPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(HotbarSlot[] slots)
        {
            if (slots == null) return;
            foreach (HotbarSlot slot in slots)
            {
                if (slot == null) continue;
                LuckyEquipmentProfile p = LuckyEquipmentItems.Read(slot.Item);
                if (p != null)
                {
                    slot.Name = LuckyEquipmentRules.Name(p, ModText.Russian);
                    slot.Preview = p.Kind == LuckyEquipmentKind.Potion ? HeroGlint.Texture("Lucky potion " + slot.Item.prefabName, PotionAssets.Texture(slot.Item.prefabName)) :
                        HeroGlint.Texture(p.Kind == LuckyEquipmentKind.Sword ? "diamond_sword" : "bow", null);
                }
            }
        }
    }

    public sealed class LuckyEquipmentFirework : MonoBehaviour
    {
        private float age;
        private float lifetime;
        private float scale;
        private float trail;
        private Action<Vector3, bool> emit;
        /// <summary>
        /// Must be called before the first Update; with no action set, no positions are reported.
        /// </summary>
        internal void Configure(float size, float seconds, Action<Vector3, bool> action) { scale = size; lifetime = seconds; emit = action; }
        private void Update()
        {
            if (!MineKnucklePlugin.SimulationReady()) return;
            // Capping dt at 0.1 s stops one long frame from moving the rocket far in a single
            // step.
            float dt = Mathf.Min(Time.deltaTime, .1f);
            age += dt; trail += dt;
            // Climb speed grows with age: at scale 1 it is 3 units/s at launch and 11 units/s
            // after one second.
            transform.position += Vector3.up * ((3f + age * 8f) * scale * dt);
            ENT_Player player = ENT_Player.GetPlayer(); if (player != null && player.cam != null) transform.rotation = player.cam.transform.rotation;
            // Reports a trail position with false about every 0.15 s, and one final burst with
            // true at the end.
            if (trail >= .15f) { trail = 0f; if (emit != null) emit(transform.position, false); }
            if (age < lifetime) return;
            // The object is deactivated first, and the finally block clears the callback and
            // destroys the object even if the callback or the sound throws.
            gameObject.SetActive(false);
            try { if (emit != null) emit(transform.position, true); MinecraftAudio.Creature("random_explode1", transform.position, .25f, 1.5f); }
            finally { emit = null; UnityEngine.Object.Destroy(gameObject); }
        }
    }
}
