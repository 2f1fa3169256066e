/*
 * Classifies prefab ids into tools, adventure items, stackable items and placeable blocks, and
 * keeps an item's stack count as a tagged string inside its data list. Around that sit helpers
 * that move items in and out of the player's Inventory through public and reflected methods, and
 * that destroy loose items staying inside a burning box region. Harmony prefixes and postfixes on
 * Item_Object pickup, inventory, drop and world events reset spinning visuals. Further helpers
 * build first-person hand poses for eating and trident charging and greedily word-wrap book text.
 * ItemFireDamage expects Begin, then any number of Touch calls, then End for each pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.AI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MineKnuckle
{
    internal static class ItemCatalog
    {
        /// <summary>
        /// TryKind accepts this id as a block and maps it to BlockKind.Grass.
        /// </summary>
        internal const string LegacyId = "WK_MineKnuckleKit";
        internal const string PickaxeId = "WK_MineKnuckleDiamondPickaxe";
        internal const string WoodenPickaxeId = "WK_MineKnuckleWoodenPickaxe";
        internal const string WoodenSwordId = "WK_MineKnuckleWoodenSword";
        internal const string WoodenAxeId = "WK_MineKnuckleWoodenAxe";
        internal const string IronPickaxeId = "WK_MineKnuckleIronPickaxe";
        internal const string IronSwordId = "WK_MineKnuckleIronSword";
        internal const string IronAxeId = "WK_MineKnuckleIronAxe";
        internal const string AxeId = "WK_MineKnuckleDiamondAxe";
        internal const string ShovelId = "WK_MineKnuckleDiamondShovel";
        internal const string SwordId = "WK_MineKnuckleDiamondSword";
        internal const string SteakId = "WK_MineKnuckleCookedBeef";
        internal const string TridentId = "WK_MineKnuckleTrident";
        internal const string BowId = "WK_MineKnuckleBow";
        internal const string ArrowId = "WK_MineKnuckleArrow";
        internal const string ShieldId = "WK_MineKnuckleShield";
        internal const string PearlId = "WK_MineKnuckleEnderPearl";
        internal const string MaceId = "WK_MineKnuckleMace";
        internal const string WindChargeId = "WK_MineKnuckleWindCharge";
        internal const string TorchId = "WK_MineKnuckleTorch";
        internal const string EnchantedBookId = "WK_MineKnuckleEnchantedBook";
        internal const string FlintId = "WK_MineKnuckleFlintAndSteel";
        /// <summary>
        /// BlockId casts a BlockKind to an index here and TryKind casts an index back, so this
        /// order must line up with BlockKind's values; reordering changes which id each kind maps
        /// to. The torch id is also listed here, so it counts as a block and a stackable item as
        /// well as an adventure item.
        /// </summary>
        static readonly string[] blocks =
        {
            "WK_MineKnuckleGrass", "WK_MineKnuckleStone", "WK_MineKnucklePlanks", "WK_MineKnuckleTNT", "WK_MineKnuckleSlime",
            "WK_MineKnuckleCobblestone", "WK_MineKnuckleChest", "WK_MineKnuckleFurnace", "WK_MineKnuckleCraftingTable",
            "WK_MineKnuckleOakLog", "WK_MineKnuckleSpruceLog", "WK_MineKnuckleBirchLog", "WK_MineKnuckleSprucePlanks",
            "WK_MineKnuckleBirchPlanks", "WK_MineKnuckleDarkOakLog", "WK_MineKnuckleDarkOakPlanks", "WK_MineKnuckleGranite",
            "WK_MineKnuckleDiorite", "WK_MineKnuckleAndesite", "WK_MineKnuckleStoneBricks", "WK_MineKnuckleMossyCobblestone",
            "WK_MineKnuckleDeepslate", "WK_MineKnuckleCobbledDeepslate", "WK_MineKnuckleRedstoneTorch", "WK_MineKnuckleLuckyBlock",
            "WK_MineKnuckleAnvil", "WK_MineKnuckleIronBars", "WK_MineKnuckleSandstone", "WK_MineKnuckleGoldBlock", "WK_MineKnuckleSandstoneStairs",
            "WK_MineKnuckleObsidian", "WK_MineKnuckleHayBale", "WK_MineKnuckleCake", "WK_MineKnucklePumpkin", "WK_MineKnuckleJackOLantern",
            "WK_MineKnuckleIronBlock", "WK_MineKnuckleDiamondBlock", "WK_MineKnuckleEmeraldBlock", "WK_MineKnuckleLapisBlock",
            "WK_MineKnuckleBedrock", "WK_MineKnuckleTorch", "WK_MineKnuckleWhiteWool", "WK_MineKnuckleOrangeWool",
            "WK_MineKnuckleMagentaWool", "WK_MineKnuckleLightBlueWool", "WK_MineKnuckleYellowWool", "WK_MineKnuckleLimeWool",
            "WK_MineKnucklePinkWool", "WK_MineKnuckleGrayWool", "WK_MineKnuckleLightGrayWool", "WK_MineKnuckleCyanWool",
            "WK_MineKnucklePurpleWool", "WK_MineKnuckleBlueWool", "WK_MineKnuckleBrownWool", "WK_MineKnuckleGreenWool",
            "WK_MineKnuckleRedWool", "WK_MineKnuckleBlackWool", "WK_MineKnuckleBookshelf", "WK_MineKnuckleQuartzBlock",
            "WK_MineKnuckleChiseledQuartzBlock", "WK_MineKnuckleQuartzPillar", "WK_MineKnuckleQuartzSlab",
            "WK_MineKnuckleQuartzStairs", "WK_MineKnuckleNetherQuartzOre", "WK_MineKnucklePrismarine",
            "WK_MineKnucklePrismarineBricks", "WK_MineKnuckleDarkPrismarine", "WK_MineKnuckleSeaLantern", "WK_MineKnuckleRedGlazedTerracotta",
            "WK_MineKnuckleOrangeGlazedTerracotta", "WK_MineKnuckleYellowGlazedTerracotta", "WK_MineKnuckleLimeGlazedTerracotta",
            "WK_MineKnuckleLightBlueGlazedTerracotta", "WK_MineKnuckleBlueGlazedTerracotta", "WK_MineKnucklePurpleGlazedTerracotta",
            "WK_MineKnuckleMagentaGlazedTerracotta", "WK_MineKnucklePinkGlazedTerracotta", "WK_MineKnuckleDragonEgg", "WK_MineKnuckleEnderChest"
        };
        /// <summary>
        /// Exact string match against the ten pickaxe, sword and axe ids plus the diamond shovel.
        /// </summary>
        internal static bool IsTool(string id)
        {
            return id == PickaxeId || id == SwordId || id == AxeId || id == ShovelId || id == WoodenPickaxeId ||
                   id == WoodenSwordId || id == WoodenAxeId || id == IronPickaxeId || id == IronSwordId || id == IronAxeId;
        }
        /// <summary>
        /// The torch appears here and in the block list, so it passes both this check and TryKind.
        /// </summary>
        internal static bool IsAdventure(string id)
        {
            return id == BowId || id == ArrowId || id == ShieldId || id == PearlId || id == TorchId ||
                   id == MaceId || id == WindChargeId;
        }
        /// <summary>
        /// True for resources, arrows, pearls, wind charges and every block id, including the
        /// legacy id.
        /// </summary>
        internal static bool IsStack(string id)
        {
            BlockKind blockKind;
            return ResourceItems.Contains(id) || id == ArrowId || id == PearlId ||
                   id == WindChargeId || TryKind(id, out blockKind);
        }
        /// <summary>
        /// A resource's own limit wins; otherwise pearls cap at 16, other stackables at 64, and
        /// everything else at 1. Example: ArrowId gives 64, SwordId gives 1.
        /// </summary>
        internal static int StackLimit(string id)
        {
            var resource = ResourceItems.Find(id);
            if (resource != null) return resource.StackLimit;
            return id == PearlId ? 16 : (IsStack(id) ? 64 : 1);
        }
        internal static int BlockCount { get { return blocks.Length; } }
        /// <summary>
        /// Indexes the array directly, so a kind outside 0..BlockCount-1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static string BlockId(BlockKind kind) { return blocks[(int)kind]; }
        /// <summary>
        /// Union of every id family the catalog knows: tools, resources, potions, adventure items,
        /// trident, steak, flint and steel, and all block ids.
        /// </summary>
        internal static bool IsMine(string id)
        {
            BlockKind blockKind;
            return IsTool(id) || ResourceItems.Contains(id) || PotionRules.IsPotion(id) ||
                   IsAdventure(id) || id == TridentId || id == SteakId ||
                   id == SwordId || id == PickaxeId || id == AxeId || id == ShovelId || id == FlintId ||
                   TryKind(id, out blockKind);
        }
        internal static bool TryKind(string id, out BlockKind kind)
        {
            // kind is Grass even when the result is false, so callers must check the return value
            // before using it.
            kind = BlockKind.Grass;
            if (id == LegacyId) return true;
            // Linear scan; the index of the first matching entry becomes the BlockKind value.
            for (int i = 0; i < blocks.Length; i++)
                if (id == blocks[i])
                {
                    kind = (BlockKind)i;
                    return true;
                }
            return false;
        }
    }
    /// <summary>
    /// The count lives in item.data as one entry of the form key plus decimal number, always kept
    /// within 0..Maximum.
    /// </summary>
    internal static class StackData
    {
        internal const int Maximum = 64;
        const string Key = "mineknuckle-count=";
        /// <summary>
        /// Only checks that some entry starts with the key; the number after it may still fail to
        /// parse.
        /// </summary>
        internal static bool HasCount(Item item)
        {
            return item != null && item.data != null && item.data.Exists(delegate(string s)
            { return s != null && s.StartsWith(Key, StringComparison.Ordinal); });
        }
        /// <summary>
        /// Returns the first entry with the key whose number parses, clamped to 0..64; unparseable
        /// entries are skipped. Example: a stored 99 reads as 64, and -5 reads as 0. Destroyed
        /// items read as 0.
        /// </summary>
        internal static int Count(Item item)
        {
            if (item == null || item.hasBeenDestroyed) return 0;
            // A torch with no count entry counts as one, so it is never treated as an empty stack.
            if (item.data == null) return item.prefabName == "WK_MineKnuckleTorch" ? 1 : 0;
            foreach (string data in item.data)
            {
                int value;
                if (data != null && data.StartsWith(Key, StringComparison.Ordinal) &&
                    int.TryParse(data.Substring(Key.Length), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out value))
                    return Math.Max(0, Math.Min(Maximum, value));
            }
            return item.prefabName == "WK_MineKnuckleTorch" ? 1 : 0;
        }
        internal static void Set(Item item, int count)
        {
            if (item == null) throw new ArgumentNullException("item");
            // Builds a fresh list instead of editing item.data in place, then assigns it back.
            var replacement = item.data == null ? new List<string>() : new List<string>(item.data);
            // Removes every existing count entry so exactly one remains after the Add below.
            replacement.RemoveAll(delegate(string s) { return s != null && s.StartsWith(Key, StringComparison.Ordinal); });
            // Clamped before formatting with the invariant culture, so Count always parses what
            // Set wrote.
            replacement.Add(Key + Math.Max(0, Math.Min(Maximum, count))
                .ToString(CultureInfo.InvariantCulture));
            item.data = replacement;
        }
        /// <summary>
        /// Decrements by one and reports success; at zero it writes nothing and returns false.
        /// Example: a count of 1 becomes 0, after which DestroyIfEmpty removes the item.
        /// </summary>
        internal static bool Spend(Item item)
        {
            int count = Count(item);
            if (count <= 0) return false;
            Set(item, count - 1);
            return true;
        }
        /// <summary>
        /// Applies to any stackable id, not only blocks, and requires an explicit or default count
        /// of zero.
        /// </summary>
        internal static bool IsEmptyBlock(Item item)
        {
            return item != null && !item.hasBeenDestroyed && ItemCatalog.IsStack(item.prefabName) && Count(item) == 0;
        }
        /// <summary>
        /// Destroys only items that IsEmptyBlock reports as empty; returns whether it did so.
        /// </summary>
        internal static bool DestroyIfEmpty(Item item)
        {
            if (!IsEmptyBlock(item)) return false;
            item.Destroy(true);
            return true;
        }
    }
    /// <summary>
    /// One-shot guard around a deposit callback: busy rejects re-entrant calls made from inside
    /// deposit, and Collected is set only when deposit returns true. A false result leaves the
    /// token open for another try; if deposit throws, finally clears busy, the exception propagates
    /// and Collected stays false.
    /// </summary>
    internal sealed class PickupToken
    {
        bool busy;
        internal bool Collected { get; private set; }
        internal bool TryCollect(Func<bool> deposit)
        {
            if (busy || Collected) return false;
            busy = true;
            try
            {
                if (!deposit()) return false;
                Collected = true;
                return true;
            }
            finally { busy = false; }
        }
    }

    /// <summary>
    /// burning keeps per-item FireItemHealth across passes, seen stops an item with several
    /// colliders from being counted twice in one pass, and expired is scratch space for pruning.
    /// </summary>
    internal sealed class ItemFireDamage
    {
        readonly Dictionary<Item, FireItemHealth> burning = new Dictionary<Item, FireItemHealth>();
        readonly HashSet<Item> seen = new HashSet<Item>();
        readonly List<Item> expired = new List<Item>();

        internal void Begin() { seen.Clear(); }

        /// <summary>
        /// Axis-aligned box over all layers, trigger colliders included. Each collider resolves to
        /// its parent Item_Object; stored items, destroyed items and items already seen this pass
        /// are skipped.
        /// </summary>
        internal void Touch(Vector3 center, Vector3 halfSize)
        {
            var colliders = Physics.OverlapBox(center, halfSize, Quaternion.identity,
                Physics.AllLayers, QueryTriggerInteraction.Collide);
            foreach (var collider in colliders)
            {
                var owner = collider == null ? null : collider.GetComponentInParent<Item_Object>();
                var item = owner == null ? null : owner.itemData;
                if (item == null || item.hasBeenDestroyed || StoredItems.Contains(item) || !seen.Add(item)) continue;
                FireItemHealth health;
                if (!burning.TryGetValue(item, out health))
                {
                    health = new FireItemHealth();
                    burning.Add(item, health);
                }
                // When the item's health reports true for this time, the item is destroyed, its
                // entry dropped, and an extinguish sound played.
                if (!health.Touch(Time.time)) continue;
                // Position is read before Destroy so the sound plays where the item was.
                var point = owner.transform.position;
                item.Destroy(true);
                burning.Remove(item);
                MinecraftAudio.Extinguish(point);
            }
        }

        /// <summary>
        /// Drops entries for destroyed or stored items. A separate list is needed because removing
        /// from a Dictionary while enumerating it throws. Live items not touched this pass keep
        /// their entries and health.
        /// </summary>
        internal void End()
        {
            expired.Clear();
            foreach (var pair in burning)
                if (pair.Key.hasBeenDestroyed || StoredItems.Contains(pair.Key)) expired.Add(pair.Key);
            foreach (var item in expired) burning.Remove(item);
        }

        /// <summary>
        /// Resets all three collections, discarding every accumulated burn state.
        /// </summary>
        internal void Clear()
        {
            burning.Clear();
            seen.Clear();
            expired.Clear();
        }
    }

    internal static class ItemPickupVisuals
    {
        /// <summary>
        /// Acts only on this catalog's items; includes inactive children so hidden visuals are
        /// reset too.
        /// </summary>
        internal static void Restore(Item_Object owner)
        {
            if (owner == null || owner.itemData == null || !ItemCatalog.IsMine(owner.itemData.prefabName)) return;
            var visuals = owner.GetComponentsInChildren<NativeStackSpin>(true);
            foreach (var visual in visuals) visual.RestorePose();
        }
    }

    /// <summary>
    /// Pickup and inventory placement reset visuals before the game's handler runs; drop and world
    /// placement reset them after.
    /// </summary>
    [HarmonyPatch(typeof(Item_Object), "OnPickup")]
    internal static class ItemPickupVisualPickupPatch
    {
        static void Prefix(Item_Object __instance) { ItemPickupVisuals.Restore(__instance); }
    }

    [HarmonyPatch(typeof(Item_Object), "OnPlaceInInventory")]
    internal static class ItemPickupVisualInventoryPatch
    {
        static void Prefix(Item_Object __instance) { ItemPickupVisuals.Restore(__instance); }
    }

    [HarmonyPatch(typeof(Item_Object), "OnDrop")]
    internal static class ItemPickupVisualDropPatch
    {
        static void Postfix(Item_Object __instance) { ItemPickupVisuals.Restore(__instance); }
    }

    [HarmonyPatch(typeof(Item_Object), "OnPlaceInWorld")]
    internal static class ItemPickupVisualWorldPatch
    {
        static void Postfix(Item_Object __instance) { ItemPickupVisuals.Restore(__instance); }
    }

    internal static class ItemTransfer
    {
        /// <summary>
        /// Looked up once by a single Item parameter, public or non-public; if absent it stays null
        /// and TryRemove always returns false.
        /// </summary>
        static readonly MethodInfo clearInventory = typeof(Inventory).GetMethod("ClearItemFromInventory",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(Item) }, null);

        /// <summary>
        /// Matches by reference across GetItems with all three flags set, not by id or equality.
        /// </summary>
        internal static bool Contains(Item item)
        {
            var inventory = Inventory.instance;
            if (item == null || inventory == null) return false;
            var held = inventory.GetItems(true, true, true);
            foreach (var candidate in held) if (ReferenceEquals(candidate, item)) return true;
            return false;
        }

        /// <summary>
        /// Only catalog items that are alive, not tagged "unpurchased" and currently held in the
        /// inventory.
        /// </summary>
        internal static bool Eligible(Item item)
        {
            return item != null && !item.hasBeenDestroyed && ItemCatalog.IsMine(item.prefabName) &&
                   !item.HasTag("unpurchased") && Contains(item);
        }

        /// <summary>
        /// side indexes itemHands; out-of-range sides, empty hands and destroyed items all give
        /// null.
        /// </summary>
        internal static Item Held(int side)
        {
            var inventory = Inventory.instance;
            if (inventory == null || inventory.itemHands == null || side < 0 || side >= inventory.itemHands.Length)
                return null;
            var hand = inventory.itemHands[side];
            return hand != null && hand.currentItem != null && !hand.currentItem.hasBeenDestroyed
                ? hand.currentItem : null;
        }

        /// <summary>
        /// Clears the item from the hand, detaches any hand still pointing at it, then calls the
        /// reflected inventory clear; success is judged afterwards by looking the item up again.
        /// </summary>
        internal static bool TryRemove(Item item)
        {
            var inventory = Inventory.instance;
            if (inventory == null || clearInventory == null || !Eligible(item)) return false;
            try
            {
                inventory.ClearItemFromHand(item);
                if (inventory.itemHands != null)
                    foreach (var hand in inventory.itemHands)
                    {
                        if (hand == null || hand.currentItem != item) continue;
                        // If the item still has a hand object after ClearItemFromHand, this
                        // returns false before the reflected clear runs.
                        if (item.GetHandItem() != null) return false;
                        hand.currentItem = null;
                        if (hand.handModel != null) hand.handModel.targetOffset = Vector3.zero;
                        if (hand.hand != null) hand.hand.interactState = ENT_Player.InteractType.None;
                    }
                // Reflection wraps exceptions from the target in TargetInvocationException, which
                // the catch below receives.
                clearInventory.Invoke(inventory, new object[] { item });
            }
            catch (Exception ex)
            {
                // A removal that returns true must leave storage empty.
                if (Contains(item))
                {
                    // Reported only when the item is still present; otherwise the exception is
                    // ignored and the final check decides.
                    Report("container remove", ex);
                    return false;
                }
            }
            // Success needs the item alive and absent; its inventory link and bag flag are then
            // cleared.
            bool removed = !item.hasBeenDestroyed && !Contains(item);
            if (removed) { item.inventory = null; item.inBag = false; }
            return removed;
        }
        /// <summary>
        /// An item already present counts as given without adding it again.
        /// </summary>
        internal static bool TryGive(Item item)
        {
            var inventory = Inventory.instance;
            if (inventory == null || item == null || item.hasBeenDestroyed) return false;
            if (Contains(item)) return true;
            try { inventory.AddItemToInventoryCenter(item); }
            catch (Exception ex)
            {
                // Only an absent item is an actual transfer failure.
                if (!item.hasBeenDestroyed && !Contains(item)) { Report("container give", ex); return false; }
            }
            // An item destroyed during the add also counts as delivered.
            return item.hasBeenDestroyed || Contains(item);
        }
        /// <summary>
        /// Silent when no plugin instance exists.
        /// </summary>
        static void Report(string where, Exception ex)
        {
            var plugin = MineKnucklePlugin.Instance;
            if (plugin != null) plugin.Error(where, ex);
        }
    }
    /// <summary>
    /// Affine transform stored as three basis vectors plus an origin. Each method changes this copy
    /// and returns it, so callers chain by reassigning pose = pose.Op(...).
    /// </summary>
    internal struct HandPose
    {
        internal ToolPoint X, Y, Z, Origin;
        internal static HandPose Identity
        {
            get
            {
                return new HandPose
                {
                    X = new ToolPoint(1f, 0f, 0f), Y = new ToolPoint(0f, 1f, 0f), Z = new ToolPoint(0f, 0f, 1f)
                };
            }
        }
        /// <summary>
        /// Vector applies only the basis; Transform also adds Origin.
        /// </summary>
        internal ToolPoint Vector(ToolPoint p) { return X * p.X + Y * p.Y + Z * p.Z; }
        internal ToolPoint Transform(ToolPoint p) { return Origin + Vector(p); }
        /// <summary>
        /// The offset is mapped through the current basis, so a translate after a rotate or scale
        /// moves along the rotated, scaled axes.
        /// </summary>
        internal HandPose Translate(float x, float y, float z)
        {
            Origin = Transform(new ToolPoint(x, y, z));
            return this;
        }
        /// <summary>
        /// Scales each basis axis; a negative factor mirrors that axis.
        /// </summary>
        internal HandPose Scale(float x, float y, float z)
        {
            X *= x; Y *= y; Z *= z;
            return this;
        }
        /// <summary>
        /// Angle is in degrees; axis 0 turns about X, 1 about Y and any other value about Z.
        /// Example: Rotate(90, 2) on Identity gives c=0, s=1, so X becomes (0,1,0) and Y becomes
        /// (-1,0,0).
        /// </summary>
        internal HandPose Rotate(float angle, int axis)
        {
            double rad = angle * Math.PI / 180.0;
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            ToolPoint x = X, y = Y, z = Z;
            if (axis == 0) { Y = y * c + z * s; Z = y * -s + z * c; }
            else if (axis == 1) { X = x * c + z * -s; Z = x * s + z * c; }
            else { X = x * c + y * s; Y = x * -s + y * c; }
            return this;
        }
    }
    /// <summary>
    /// Times are seconds; the trident code converts them to ticks at 20 per second.
    /// </summary>
    internal static class ItemUseMotion
    {
        internal const float FoodDuration = 1.6f;
        internal const float TridentWidth = 0.82f;
        /// <summary>
        /// side is used as a sign, so opposite values mirror the pose between hands.
        /// </summary>
        internal static HandPose Food(float elapsed, int side)
        {
            // progress runs from 1 down to 0 over FoodDuration.
            float progress = Math.Max(0f, Math.Min(1f, 1f - elapsed / FoodDuration));
            // The 27th power makes eat rise almost at once: at 0.16 s progress is 0.9 and eat is
            // about 0.94.
            float eat = 1f - (float)Math.Pow(progress, 27.0);
            // Shake starts once progress drops below 0.8, after 0.32 s, with amplitude 0.1.
            float shake = progress < 0.8f
                ? (float)Math.Abs(Math.Cos(progress * 32f / 4f * Math.PI)) * 0.1f : 0f;
            var pose = HandPose.Identity;
            // This Z flip and the one in the return bracket the steps between them in a Z-mirrored
            // frame.
            pose = pose.Scale(1f, 1f, -1f);
            pose = pose.Translate(side * eat * 0.6f, -eat * 0.5f + shake, 0f);
            pose = pose.Rotate(side * eat * 90f, 1);
            pose = pose.Rotate(eat * 10f, 0);
            pose = pose.Rotate(side * eat * 30f, 2);
            pose = pose.Translate(side * 0.56f, -0.52f, -0.72f);
            pose = pose.Translate(side * 1.13f / 16f, 0.2f, 0.070625f);
            pose = pose.Rotate(-side * 90f, 1);
            pose = pose.Rotate(side * 25f, 2);
            pose = pose.Scale(0.68f, 0.68f, 0.68f);
            return pose.Scale(1f, 1f, -1f);
        }
        /// <summary>
        /// Reaches 1 at 0.5 s; example: 0.25 s gives 0.25 * 20 / 10 = 0.5.
        /// </summary>
        internal static float TridentCharge01(float elapsed)
        {
            return Math.Min(1f, Math.Max(0f, elapsed) * 20f / 10f);
        }

        internal static HandPose Trident(float elapsed, int side)
        {
            float ticks = Math.Max(0f, elapsed) * 20f;
            float charge = TridentCharge01(elapsed);
            // Shake starts above charge 0.1 (0.05 s) and its amplitude grows with charge.
            float shake = charge > 0.1f
                ? (float)Math.Sin((ticks - 0.1f) * 1.3f) * (charge - 0.1f) * 0.004f
                : 0f;
            var pose = HandPose.Identity;
            pose = pose.Scale(1f, 1f, -1f);
            pose = pose.Translate(side * 0.56f, -0.52f, -0.72f);
            pose = pose.Translate(-side * 0.5f, 0.7f, 0.1f);
            pose = pose.Rotate(-55f, 0);
            pose = pose.Rotate(side * 35.30000000000001f, 1);
            pose = pose.Rotate(-side * 9.785f, 2);
            // Charge pushes the trident up to 0.2 along Z, and the next step stretches Z by up to
            // 20 percent.
            pose = pose.Translate(0f, shake, charge * 0.2f);
            pose = pose.Scale(1f, 1f, 1f + charge * 0.2f);
            pose = pose.Rotate(-side * 45f, 1);
            // Pivot offset depends on the hand: -3/16 for positive side, -13/16 otherwise.
            pose = pose.Translate(side > 0 ? -0.1875f : -0.8125f, 1.0625f, 0.0625f);
            pose = pose.Rotate(-90f, 1);
            pose = pose.Rotate(25f, 2);
            pose = pose.Translate(-0.5f, -0.5f, -0.5f);
            pose = pose.Scale(1f, -1f, -1f);
            pose = pose.Translate(0f, 0.625f * 1.15f, 0f);
            // Final scale narrows X and Z to TridentWidth and flips Y.
            return pose.Scale(TridentWidth, -1f, TridentWidth);
        }
    }

    internal static class JokeBookContent
    {
        /// <summary>
        /// Greedy wrap: each newline-separated paragraph is split on spaces with repeated spaces
        /// dropped, and words are added until measure exceeds width. A word wider than width stays
        /// alone on its line, and an empty paragraph yields an empty line, so blank lines survive.
        /// Example: if "ab cd" fits but "ab cd ef" does not, the result is "ab cd" then "ef".
        /// </summary>
        internal static List<string> Wrap(string text, float width, Func<string, float> measure)
        {
            var lines = new List<string>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = "";
                foreach (string word in raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && measure(candidate) > width) { lines.Add(line); line = word; }
                    else line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Ru and En are parallel arrays of five entries; each entry is a title, a blank line and
        /// the story text, which Wrap turns into separate lines.
        /// </summary>
        internal static readonly string[] Ru = {
            "Улитка в баре\n\nК стойке приползла улитка:\n— Виски с колой, пожалуйста.\nБармен рявкнул, что улиткам не наливает, и выбросил её на улицу.\n\nСпустя неделю она доползла обратно:\n— Ну и нахуя ты это сделал?!",
            "Мешок на двоих\n\nВолк и заяц нашли мешок еды. Решили драться по очереди: кто выбьет сопернику больше зубов, тот заберёт всё.\n\nЗаяц ударил. Волк пересчитал зубы на ладони:\n— Шесть!\n\nТеперь ударил волк.\n— Четыре, — прошепелявил заяц.\n— Всего четыре?!\n— А у меня больше и не было!",
            "Летающие крокодилы\n\nВ цирке объявляют невероятный номер: крокодилы летают под куполом.\n\nОдин устал и сел рядом со зрителем. Тот спрашивает:\n— Как вы научились летать?\n\nКрокодил тяжело вздыхает:\n— Ты бы знал, как нас тут пиздят. Тоже бы полетел.",
            "После представления\n\nДва клоуна решили уединиться после шоу. Через некоторое время один вздыхает:\n\n— Что-то уже не смешно.",
            "Снежок\n\nОхотник пришёл с ружьём и маленькой собакой к дереву, на котором сидел медведь. Объясняет помощнику:\n— Я полезу наверх и стряхну зверя. Снежок схватит его сзади, а ты свяжешь.\n\n— А ружьё зачем?\n\n— Если первым свалюсь я — ебашь Снежка!"
        };
        /// <summary>
        /// Same index as Ru holds the same story.
        /// </summary>
        internal static readonly string[] En = {
            "Snail at the bar\n\nA snail crawls up to the counter:\n— A whisky and cola, please.\nThe bartender snaps that he doesn't serve snails and throws it outside.\n\nA week later, the snail finally makes it back:\n— What the fuck did you do that for?!",
            "A bag for two\n\nA wolf and a hare find a bag of food. They agree to take turns punching: whoever knocks out more teeth keeps the bag.\n\nThe hare goes first. The wolf counts six teeth in his paw.\n\nThen the wolf punches.\n— Four, says the hare.\n— Only four?!\n— That's all I had!",
            "Flying crocodiles\n\nA circus advertises crocodiles flying beneath the roof.\n\nAn exhausted one lands beside a spectator.\n— How did you learn to fly?\n\nThe crocodile sighs:\n— If you knew how hard they beat us here, you'd learn too.",
            "After the show\n\nTwo clowns sneak away for some private fun after the show. A little later, one sighs:\n\n— This isn't funny anymore.",
            "Snowball\n\nA hunter brings a gun and a tiny dog to a tree with a bear in it. He tells his helper:\n— I'll climb up and shake the bear loose. Snowball will grab it from behind. You tie it up.\n\n— What's the gun for?\n\n— If I fall first, shoot Snowball!"
        };
    }
}
