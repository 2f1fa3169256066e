/*
 * Builds a private asset database of custom item prefabs and uses it to create items and place
 * them in the player's inventory. Every prefab is cloned from one native hand-scanner item, and
 * hammer stats and piton sounds are copied from a native melee item. EnsureRegistered must
 * succeed, with the base database loaded, before Ready turns true, and most grant, refill, loadout
 * and collect paths check Ready or the prefab dictionary first. Every built GameObject is tracked
 * in owned so Dispose can unregister the database and destroy what was made. Inventory edits are
 * followed by InventoryWeight.Repair, and several of them also set disableLeaderboards.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace MineKnuckle
{
    internal sealed class ToolRegistry
    {
        /// <summary>
        /// Session flag that GiveStartup reads to learn whether the starter supply was already
        /// granted, and sets through its second callback.
        /// </summary>
        internal const string StarterFlag = "mineknuckle.v1.starter_granted";
        /// <summary>
        /// Used both as the database's name and id and as the key for adding it to and removing it
        /// from CL_AssetManager.
        /// </summary>
        private const string DatabaseId = "mineknuckle-database";
        /// <summary>
        /// Marker strings that MarkExplosives appends to the data of items ItemCatalog.IsMine
        /// accepts; each is added at most once per item.
        /// </summary>
        private const string BuildingGranted = "mineknuckle-building-0140";
        private const string AdventureGranted = "mineknuckle-adventure-0130";
        private const string SlimeGranted = "mineknuckle-slime-0100";
        private const string FoodGranted = "mineknuckle-food-080";
        private const string ExplosivesGranted = "mineknuckle-explosives-060";
        private readonly MineKnucklePlugin plugin;
        /// <summary>
        /// Maps item id to its built prefab. Create indexes it directly, so an unregistered id
        /// throws instead of returning null.
        /// </summary>
        private readonly Dictionary<string, Item_Object> prefabs = new Dictionary<string, Item_Object>();
        /// <summary>
        /// Every hand and world object built here, plus those the potion, adventure and trident
        /// builders append; Dispose destroys them all.
        /// </summary>
        private readonly List<GameObject> owned = new List<GameObject>();
        private WKAssetDatabase database;
        /// <summary>
        /// Defaults that stay in use until EnsureRegistered finds a native melee item with a
        /// positive hammerAmount and copies its values.
        /// </summary>
        internal float HammerRange = 2.5f, HammerRadius = 0.08f, HammerAmount = 0.34f, MeleeDamage = 1f;
        internal List<string> MeleeTags = new List<string>();
        /// <summary>
        /// -5 is ~4, so every layer bit is set except bit 2.
        /// </summary>
        internal int HammerMask = -5;
        /// <summary>
        /// Last inventory RemoveEmptyStacks repaired; Repair's second argument is true only when a
        /// different inventory arrives.
        /// </summary>
        private Inventory weightInventory;
        /// <summary>
        /// Guard held while EnsureRegistered builds, so a nested call returns at once instead of
        /// building twice.
        /// </summary>
        private bool building;
        /// <summary>
        /// The "hit-piton" and "hit-secure" sets from the melee item's "hit" group; null when that
        /// item has none.
        /// </summary>
        private UT_AudioClipHandler.AudioSet pitonSound, secureSound;
        internal ToolRegistry(MineKnucklePlugin plugin) { this.plugin = plugin; }
        /// <summary>
        /// False until the database exists and every LoadoutCatalog entry has a prefab, so a single
        /// missing entry blocks all Ready-gated paths.
        /// </summary>
        internal bool Ready
        {
            get
            {
                if (database == null) return false;
                foreach (LoadoutEntry entry in LoadoutCatalog.Entries) if (!prefabs.ContainsKey(entry.Id)) return false;
                return true;
            }
        }
        /// <summary>
        /// Can be called repeatedly: it returns without effect until the base database is loaded
        /// and a hand-scanner template with ViewSway exists. Once built, later calls only retry the
        /// trident and add the database again.
        /// </summary>
        internal void EnsureRegistered()
        {
            if (building || CL_AssetManager.baseDatabase == null) return;
            // The trident's native source may have been missing on an earlier call, because
            // RegisterTrident returns quietly when it finds none.
            if (database != null) { RegisterTrident(); CL_AssetManager.AddNewDatabase(DatabaseId, database); return; }
            Item_Object template = null;
            // Template is the first native item whose hand asset is a HandItem_HandScanner
            // carrying ViewSway; every custom world and hand object is cloned from it.
            foreach (GameObject raw in CL_AssetManager.baseDatabase.itemPrefabs)
            {
                Item_Object item = raw == null ? null : raw.GetComponent<Item_Object>();
                if (item != null && item.itemData != null && item.itemData.handItemAsset is HandItem_HandScanner && item.itemData.handItemAsset.GetComponent<ViewSway>() != null)
                { template = item; break; }
            }
            if (template == null) return;
            DroppedItemVisuals.PrepareNative(template);
            // Each melee item with hammerAmount > 0 overwrites the stats below, so the last match
            // wins unless an item tagged "hammer" ends the loop first.
            foreach (GameObject raw in CL_AssetManager.baseDatabase.itemPrefabs)
            {
                Item_Object item = raw == null ? null : raw.GetComponent<Item_Object>();
                HandItem_Melee melee = item == null || item.itemData == null ? null : item.itemData.handItemAsset as HandItem_Melee;
                if (melee == null || melee.hammerAmount <= 0) continue;
                // Lower bounds keep range, radius and damage positive even if the native item
                // reports zero.
                HammerRange = Mathf.Max(.1f, melee.range); HammerRadius = Mathf.Max(.01f, melee.sphereCastSize);
                HammerAmount = melee.hammerAmount; HammerMask = melee.hitMask.value;
                MeleeDamage = Mathf.Max(.01f, melee.damage);
                MeleeTags = melee.damageTags == null ? new List<string>() : new List<string>(melee.damageTags);
                // Cleared per candidate so sounds from an earlier melee item never mix with a
                // later item's stats.
                pitonSound = secureSound = null;
                if (melee.aud != null && melee.aud.groups != null)
                    foreach (UT_AudioClipHandler.AudioGroup group in melee.aud.groups)
                    {
                        if (group.name != "hit" || group.audioSets == null) continue;
                        foreach (UT_AudioClipHandler.AudioSet set in group.audioSets)
                        {
                            if (set.name == "hit-piton") pitonSound = set;
                            if (set.name == "hit-secure") secureSound = set;
                        }
                    }
                if (item.itemData.HasTag("hammer")) break;
            }
            building = true;
            // Clones are made under this inactive parent so they stay inactive in the hierarchy
            // while their components are stripped and rewritten.
            GameObject staging = new GameObject("MineKnuckle prefab staging");
            staging.SetActive(false);
            // On any failure Dispose removes everything built so far, including the partial
            // database, and the exception is rethrown. Either way the staging object is destroyed
            // and building is cleared.
            try
            {
                database = ScriptableObject.CreateInstance<WKAssetDatabase>();
                // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from unloading the
                // database while only this registry references it.
                database.name = database.id = DatabaseId; database.hideFlags = HideFlags.DontUnloadUnusedAsset;
                database.nullItemObject = CL_AssetManager.baseDatabase.nullItemObject;
                // Tool tiers are built with pickaxe set; all non-block items here pass
                // BlockKind.Grass as their block kind.
                foreach (ToolTier tier in ToolTiers.All) Build(template, tier.Id, true, BlockKind.Grass, staging.transform);
                // The torch is also a BlockKind, but it is built separately below as an adventure
                // item under the same id.
                for (int i = 0; i < ItemCatalog.BlockCount; i++)
                    if (i != (int)BlockKind.Torch)
                        Build(template, ItemCatalog.BlockId((BlockKind)i), false, (BlockKind)i, staging.transform);
                Build(template, "WK_MineKnuckleFlintAndSteel", false, BlockKind.Grass, staging.transform);
                foreach (ResourceDefinition item in ResourceItems.All) Build(template, item.Id, false, BlockKind.Grass, staging.transform);
                Build(template, "WK_MineKnuckleKit", false, BlockKind.Grass, staging.transform);
                foreach (PotionDefinition potion in PotionRules.Catalog)
                {
                    // These builders append their own objects to owned; here the prefab is only
                    // recorded. prefabs.Add throws on a duplicate id, which lands in the catch
                    // below.
                    Item_Object prefab = PotionPrefab.Build(template, potion.Id, staging.transform, owned);
                    prefabs.Add(potion.Id, prefab); database.itemPrefabs.Add(prefab.gameObject);
                }
                foreach (string id in new[] { "WK_MineKnuckleBow", "WK_MineKnuckleArrow", "WK_MineKnuckleShield",
                    "WK_MineKnuckleEnderPearl", "WK_MineKnuckleTorch", "WK_MineKnuckleMace", "WK_MineKnuckleWindCharge" })
                {
                    Item_Object prefab = AdventurePrefab.Build(template, id, staging.transform, owned);
                    prefabs.Add(id, prefab); database.itemPrefabs.Add(prefab.gameObject);
                }
                RegisterTrident(); CL_AssetManager.AddNewDatabase(DatabaseId, database);
                plugin.Log("Registered diamond tools, flint and steel, bow, arrows, shield, ender pearls, torch, grass, stone, cobblestone, planks, TNT, slime, chest, furnace, crafting table and cooked beef.");
            }
            catch { Dispose(); throw; }
            finally { UnityEngine.Object.Destroy(staging); building = false; }
        }
        /// <summary>
        /// Clones the first native item whose HandItem_Shoot TridentPrefab.IsReturning accepts. If
        /// none is found it returns without registering, and the next EnsureRegistered call tries
        /// again. It also returns at once when the trident is already registered.
        /// </summary>
        private void RegisterTrident()
        {
            if (prefabs.ContainsKey("WK_MineKnuckleTrident")) return;
            Item_Object native = null;
            foreach (GameObject raw in CL_AssetManager.baseDatabase.itemPrefabs)
            {
                Item_Object item = raw == null ? null : raw.GetComponent<Item_Object>();
                if (item != null && item.itemData != null
                    && TridentPrefab.IsReturning(item.itemData.handItemAsset as HandItem_Shoot))
                { native = item; break; }
            }
            if (native == null) return;
            GameObject staging = new GameObject("MineKnuckle trident staging");
            staging.SetActive(false);
            // Rollback bound: on failure only objects appended after this count are destroyed,
            // leaving earlier prefabs intact.
            int mark = owned.Count;
            try
            {
                Item_Object prefab = TridentPrefab.Build(native, staging.transform, owned);
                prefabs.Add("WK_MineKnuckleTrident", prefab);
                database.itemPrefabs.Add(prefab.gameObject);
                plugin.Log("Enchanted trident registered from native returning spear: " + native.name);
            }
            catch
            {
                // Runs backwards so each RemoveAt never shifts an index still to be visited.
                for (int i = owned.Count - 1; i >= mark; i--)
                { if (owned[i] != null) UnityEngine.Object.Destroy(owned[i]); owned.RemoveAt(i); }
                throw;
            }
            finally { UnityEngine.Object.Destroy(staging); }
        }
        /// <summary>
        /// Builds one hand prefab, whose only HandItem is a MineTool, and one world prefab carrying
        /// a cloned Item. Flags come from the id: flint by exact match, food or material through
        /// ResourceItems.Find, and gift for anything that is not a tool, flint or resource. For
        /// example, a block id with no resource entry gets gift true, the tag "building_blocks", a
        /// name like "STONE BLOCKS" and a stack count of 0.
        /// </summary>
        private void Build(Item_Object template, string id, bool pickaxe, BlockKind kind, Transform staging)
        {
            ResourceDefinition resource = ResourceItems.Find(id);
            bool flint = id == "WK_MineKnuckleFlintAndSteel";
            bool food = resource != null && resource.IsFood;
            bool gift = !pickaxe && !flint && resource == null;
            ToolTier tier = ToolTiers.Find(id);
            // Ids without a tier default to Pickaxe; tier itself is only read for the icon, and
            // only when pickaxe is true.
            ToolKind tool = tier == null ? ToolKind.Pickaxe : tier.Tool;
            GameObject hand = UnityEngine.Object.Instantiate(template.itemData.handItemAsset.gameObject, staging);
            owned.Add(hand); hand.SetActive(false); hand.name = id + "_Hand";
            // DestroyImmediate removes the native HandItem components now rather than at frame
            // end, so they are gone before MineTool is configured.
            foreach (HandItem old in hand.GetComponents<HandItem>()) UnityEngine.Object.DestroyImmediate(old);
            MineTool mineTool = hand.AddComponent<MineTool>();
            mineTool.isPickaxe = pickaxe; mineTool.toolType = (int)tool; mineTool.isFlint = flint; mineTool.isFood = food; mineTool.isResource = resource != null && !food; mineTool.resourceId = id;
            mineTool.blockType = (int)kind; mineTool.canUseWhileHanging = true; mineTool.canUseInCutscene = false; mineTool.useSprintViewSway = true;
            // Empty lists and new events replace whatever the template's hand carried, so no
            // modules or listeners reach the custom tool.
            mineTool.useAimCircle = false; mineTool.allowSprintAnimations = false; mineTool.useStats = new List<string>();
            mineTool.interactionModules = new List<Item_InteractionModule>(); mineTool.itemCosmetics = new List<Cosmetic_Item>();
            mineTool.simpleUseModules = new List<SimpleModule>(); mineTool.itemUseEvent = new UnityEvent();
            mineTool.firstGrabFlag = ""; mineTool.firstGrabEvent = new UnityEvent();
            ToolModel.ReplaceHand(mineTool);

            GameObject world = UnityEngine.Object.Instantiate(template.gameObject, staging);
            owned.Add(world); world.SetActive(false); world.name = id;
            Item_Object itemObject = world.GetComponent<Item_Object>();
            Item item = template.itemData.GetClone(null, false); itemObject.itemData = item;
            // The redstone torch is the one block whose name gets no " BLOCKS" suffix.
            item.itemName = resource != null ? resource.En : pickaxe ? ToolTiers.Name(id, false)
                : flint ? "FLINT AND STEEL" : BlockAssets.Names[(int)kind] + (kind == BlockKind.RedstoneTorch ? "" : " BLOCKS");
            item.itemTag = "mineknuckle";
            item.itemTags = new List<string> { "mineknuckle", food ? "food" : resource != null ? "material"
                : pickaxe ? tool.ToString().ToLowerInvariant() : flint ? "flint_and_steel" : "building_blocks", "tool"};
            item.prefabName = id; item.inventoryScale = item.lockboxScale = 1f; item.itemWeight = 0f; item.used = false;
            item.allowCosmetics = false; item.dropVel = .5f;
            // Resources, flint and non-pickaxe tools stand on their forward axis; pickaxes and
            // blocks use up.
            item.upDirection = resource != null || flint || (pickaxe && tool != ToolKind.Pickaxe) ? Vector3.forward : Vector3.up;
            item.pocketable = item.pouchable = true; item.interactType = Item.InteractType.Normal;
            // Blocks, the kit and resources start with an explicit stack count of 0; Create later
            // sets the real count for stackable ids.
            item.data = new List<string>(); if (gift || resource != null) StackData.Set(item, 0);
            item.dataModules = new List<Item_Data>(); item.dataModuleSaves = new List<Item.DataModuleSave>();
            item.executionModules = new List<ItemExecutionModule>(); item.itemAsset = itemObject; item.handItemAsset = mineTool;
            item.normalSprite = resource != null ? FoodAssets.Icon(id) : pickaxe ? ToolAssets.Icon(tier.Texture) : flint ? FireAssets.FlintIcon() : BlockAssets.Icon(kind); item.worth = 0; item.useFlags = false;
            item.pickupStat = ""; item.unlockType = Item.UnlockType.None;
            if (gift) item.pickupSounds = new List<AudioClip>();
            itemObject.pickupEvent = new UnityEvent(); itemObject.onPlaceInInventory = new UnityEvent(); itemObject.onPlaceInWorld = new UnityEvent(); itemObject.onDrop = new UnityEvent();
            ToolModel.ReplaceWorld(world, pickaxe, kind, flint, tool, food, id); DroppedItemVisuals.Attach(itemObject);
            CL_Prop prop = world.GetComponent<CL_Prop>();
            if (prop != null) prop.entityPrefabID = id;
            // The clones are unparented so they outlive the staging object, and they become roots,
            // which DontDestroyOnLoad requires. They stay inactive.
            hand.transform.SetParent(null, false); world.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(hand); UnityEngine.Object.DontDestroyOnLoad(world);
            prefabs.Add(id, itemObject); database.itemPrefabs.Add(world);
        }
        /// <summary>
        /// Checks every hand, bag and slot item; a kit also counts as owning the grass block.
        /// </summary>
        private static bool Has(Inventory inventory, string id)
        {
            foreach (Item item in inventory.GetItems(true, true, true))
                if (item != null && !item.hasBeenDestroyed && (item.prefabName == id ||
                    (id == ItemCatalog.BlockId(BlockKind.Grass) && item.prefabName == "WK_MineKnuckleKit"))) return true;
            return false;
        }
        /// <summary>
        /// Potions get their duration and a matching name. Enchanted books get a random roll from a
        /// System.Random seeded from Unity's RNG in [1, int.MaxValue).
        /// </summary>
        private Item Create(string id, int count)
        {
            Item item = InventoryWeight.Clone(prefabs[id].itemData);
            if (PotionRules.IsPotion(id)) { PotionRuntime.Duration(item); item.itemName = PotionRuntime.ItemName(item, false); }
            if (ItemCatalog.IsStack(id)) StackData.Set(item, count);
            if (id == "WK_MineKnuckleEnchantedBook") EnchantBooks.Apply(item, EnchantRules.Roll(new System.Random(UnityEngine.Random.Range(1, int.MaxValue))));
            return item;
        }
        /// <summary>
        /// Returns null instead of throwing when the registry is not ready or the id was never
        /// registered.
        /// </summary>
        internal Item CreateWorldItem(string id, int count)
        { return Ready && prefabs.ContainsKey(id) ? Create(id, count) : null; }
        /// <summary>
        /// Developer-only: adds one item to the bag, repairs weight, disables leaderboards and
        /// refreshes the loadout display.
        /// </summary>
        internal Item GiveTestItem(Inventory inventory, string id, int count)
        {
            if (!DeveloperAccess.Enabled || inventory == null) return null;
            Item item = CreateWorldItem(id, count); if (item == null) return null;
            AddBag(inventory, item); InventoryWeight.Repair(inventory, true); CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            plugin.RefreshLoadout(); return item;
        }
        /// <summary>
        /// Passes StarterSupply.Grant whether a session save is being loaded and whether the flag
        /// is already set, along with a granting callback and a flag-setting callback; Grant
        /// decides when each runs. The granting callback applies every enabled loadout entry, then
        /// equips the first non-stack item it created.
        /// </summary>
        internal void GiveStartup(Inventory inventory, int count)
        {
            if (!Ready || inventory == null || CL_GameManager.gMan == null) return;
            CL_GameManager.SessionFlag flag = CL_GameManager.GetGameFlag(StarterFlag);
            StarterSupply.Grant(CL_SaveManager.loadSessionSaveOnLoad, flag != null && flag.state, delegate
            {
                Item selected = null;
                foreach(LoadoutEntry entry in LoadoutCatalog.Entries)
                    if(!plugin.LoadoutEnabled(entry.Id)) continue;
                    else {
                        Item created=SetLoadout(inventory,entry.Id,true,count);
                        if(selected==null&&!ItemCatalog.IsStack(entry.Id)) selected=created;
                    }
                MarkExplosives(inventory); InventoryWeight.Repair(inventory, true);
                if (selected != null) HotbarControls.EquipFromLoadout(inventory, selected);
            }, delegate { CL_GameManager.SetGameFlag(StarterFlag, true, "1.4.5", false, false); });
        }
        /// <summary>
        /// Passes a count of 0, so GiveBlockSupply adds no blocks and only tools and weapons are
        /// replaced.
        /// </summary>
        internal void GiveReplacement(Inventory inventory)
        {
            if (!DeveloperAccess.Enabled) return;
            GiveMissing(inventory, 0); MarkExplosives(inventory);
        }
        /// <summary>
        /// Tops up each enabled stackable loadout entry to its configured count; it never removes
        /// surplus items.
        /// </summary>
        internal void RefillResources(Inventory inventory, int count)
        {
            if (!DeveloperAccess.Enabled || !Ready || inventory == null) return;
            foreach (LoadoutEntry entry in LoadoutCatalog.Entries)
                if (ItemCatalog.IsStack(entry.Id) && plugin.LoadoutEnabled(entry.Id))
                    RefillStack(inventory,entry.Id,plugin.LoadoutCount(entry));
            InventoryWeight.Repair(inventory, true); CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            plugin.Status("REFILLED SELECTED ITEMS | F7: LOADOUT");
        }
        private void RefillFood(Inventory inventory)
        {
            RefillStack(inventory,"WK_MineKnuckleCookedBeef",16);
        }
        /// <summary>
        /// Fills existing stacks first, then adds new ones. For example, with wanted 40, limit 16
        /// and stacks of 10 and 16: remaining is 14, the first stack takes 6 and the second none,
        /// and a new stack of 8 is added.
        /// </summary>
        private void RefillStack(Inventory inventory,string id,int wanted)
        {
            if (!plugin.LoadoutEnabled(id)) return;
            int sum = 0; List<Item> stacks = new List<Item>();
            foreach (Item item in inventory.GetItems(true, true, true))
                if (item != null && !item.hasBeenDestroyed && item.prefabName == id) { stacks.Add(item); sum += StackData.Count(item); }
            int remaining = Math.Max(0, wanted - sum), limit = ItemCatalog.StackLimit(id);
            foreach (Item item in stacks)
            {
                // A stack already above the limit yields a negative add and is skipped.
                int count = StackData.Count(item), add = Math.Min(remaining, limit - count);
                if (add > 0) { StackData.Set(item, count + add); remaining -= add; }
            }
            while (remaining > 0) { int next = Math.Min(limit, remaining); AddBag(inventory, Create(id, next)); remaining -= next; }
        }
        /// <summary>
        /// Returns the first arrow stack with a count above zero in the global inventory, or null.
        /// </summary>
        internal Item FindAmmo()
        {
            if (Inventory.instance == null) return null;
            foreach (Item item in Inventory.instance.GetItems(true,true,true))
                if(item!=null&&!item.hasBeenDestroyed&&item.prefabName=="WK_MineKnuckleArrow"&&StackData.Count(item)>0)return item;
            return null;
        }
        private static void MarkExplosives(Inventory inventory)
        {
            foreach (Item item in inventory.GetItems(true, true, true))
                if (item != null && !item.hasBeenDestroyed && ItemCatalog.IsMine(item.prefabName))
                {
                    // Works on a copy, or a fresh list when data is null, and assigns it back once
                    // all markers are present.
                    List<string> data = item.data == null ? new List<string>() : new List<string>(item.data);
                    if (!data.Contains(ExplosivesGranted)) data.Add(ExplosivesGranted);
                    if (!data.Contains(FoodGranted)) data.Add(FoodGranted);
                    if (!data.Contains(SlimeGranted)) data.Add(SlimeGranted);
                    if (!data.Contains(AdventureGranted)) data.Add(AdventureGranted);
                    if (!data.Contains(BuildingGranted)) data.Add(BuildingGranted);
                    item.data = data;
                }
        }
        /// <summary>
        /// The diamond pickaxe goes to a free hand when HotbarControls finds one, otherwise to the
        /// bag. Other missing tools go to the bag. The trident is given only if it was registered
        /// and TridentProjectileTag.Any is false. Planks are excluded from the block loop.
        /// </summary>
        private void GiveMissing(Inventory inventory, int count)
        {
            if (!Ready || inventory == null) return;
            if (plugin.LoadoutEnabled("WK_MineKnuckleDiamondPickaxe")
                && !Has(inventory, "WK_MineKnuckleDiamondPickaxe"))
            {
                Item created = Create("WK_MineKnuckleDiamondPickaxe", 0);
                int free = HotbarControls.FindFreeHand(inventory);
                if (free >= 0) inventory.AddItemToHand(created, free); else AddBag(inventory, created);
            }
            foreach (string id in new[] { "WK_MineKnuckleDiamondAxe", "WK_MineKnuckleDiamondShovel",
                                          "WK_MineKnuckleDiamondSword" })
                if (plugin.LoadoutEnabled(id) && !Has(inventory, id)) AddBag(inventory, Create(id, 0));
            if (plugin.LoadoutEnabled("WK_MineKnuckleTrident")
                && prefabs.ContainsKey("WK_MineKnuckleTrident")
                && !Has(inventory, "WK_MineKnuckleTrident") && !TridentProjectileTag.Any)
                AddBag(inventory, Create("WK_MineKnuckleTrident", 0));
            if (plugin.LoadoutEnabled("WK_MineKnuckleFlintAndSteel")
                && !Has(inventory, "WK_MineKnuckleFlintAndSteel"))
                AddBag(inventory, Create("WK_MineKnuckleFlintAndSteel", 0));
            foreach (string id in new[] { "WK_MineKnuckleBow", "WK_MineKnuckleShield" })
                if (plugin.LoadoutEnabled(id) && !Has(inventory, id)) AddBag(inventory, Create(id, 0));
            for (int i = 0; i < ItemCatalog.BlockCount; i++)
                if (i != (int)BlockKind.Planks && !Has(inventory, ItemCatalog.BlockId((BlockKind)i)))
                    GiveBlockSupply(inventory, (BlockKind)i, count);
            CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
        }
        private void GiveBlockSupply(Inventory inventory, BlockKind kind, int count)
        {
            if (!plugin.LoadoutEnabled(ItemCatalog.BlockId(kind))) return;
            // Count is clamped to 0–512 and split into chunks of StackData.Maximum; with a maximum
            // of 64, 150 becomes stacks of 64, 64 and 22.
            int remaining = Math.Max(0, Math.Min(512, count));
            while (remaining > 0) { int next = Math.Min(StackData.Maximum, remaining); AddBag(inventory, Create(ItemCatalog.BlockId(kind), next)); remaining -= next; }
        }
        /// <summary>
        /// Returns null when not ready, the entry is unknown, an enabled id has no prefab, or the
        /// trident is requested while TridentProjectileTag.Any is true. Otherwise
        /// LoadoutInventory.Apply adds or removes items using Create and AddBag.
        /// </summary>
        internal Item SetLoadout(Inventory inventory,string id,bool enabled,int supply)
        {
            LoadoutEntry entry=LoadoutCatalog.Find(id);
            if(!Ready||inventory==null||entry==null||(enabled&&!prefabs.ContainsKey(id)))return null;
            if(enabled&&id=="WK_MineKnuckleTrident"&&TridentProjectileTag.Any)return null;
            Item selected=LoadoutInventory.Apply(inventory.GetItems(true,true,true),id,
                plugin.LoadoutCount(entry),enabled,Create,i=>AddBag(inventory,i));
            InventoryWeight.Repair(inventory,true);CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards=true;return selected;
        }
        /// <summary>
        /// If adding throws but the item did land in the inventory, the error is swallowed;
        /// otherwise the orphaned item is destroyed and the exception rethrown.
        /// </summary>
        private static void AddBag(Inventory inventory, Item item)
        {
            try { inventory.AddItemToInventoryCenter(item); }
            catch
            {
                foreach (Item existing in inventory.GetItems(true, true, true))
                    if (existing == item) return;
                item.Destroy(true); throw;
            }
        }
        /// <summary>
        /// Order matters: stacks are normalized, then merged with held items excluded, then weight
        /// is repaired (fully only when the inventory changed), and only then are empty stacks
        /// destroyed.
        /// </summary>
        internal void RemoveEmptyStacks(Inventory inventory)
        {
            LoadoutInventory.NormalizeStacks(inventory.GetItems(true,true,true),Create,i=>AddBag(inventory,i));
            HashSet<Item> held = new HashSet<Item>();
            if (inventory.itemHands != null)
                foreach (Inventory.ItemHand hand in inventory.itemHands) if (hand != null && hand.currentItem != null) held.Add(hand.currentItem);
            StackMerge.Apply(inventory.GetItems(true, true, true), plugin.PickedUp, held);
            InventoryWeight.Repair(inventory, inventory != weightInventory); weightInventory = inventory;
            foreach (Item item in inventory.GetItems(true, true, true)) StackData.DestroyIfEmpty(item);
        }
        /// <summary>
        /// Prefers the secure set when asked and present, then picks a random clip, volume and
        /// pitch within the set's ranges. Without usable clips it plays the stone hit sound, and
        /// any exception is logged, not thrown.
        /// </summary>
        internal void PlayPiton(UnityEngine.Vector3 position, bool secure)
        {
            try
            {
                UT_AudioClipHandler.AudioSet set = secure && secureSound != null ? secureSound : pitonSound;
                if (set != null && set.clips != null && set.clips.Count > 0)
                    MinecraftAudio.PlayNative(set.clips[UnityEngine.Random.Range(0, set.clips.Count)], position,
                        UnityEngine.Random.Range(set.minVolume, set.maxVolume), UnityEngine.Random.Range(set.minPitch, set.maxPitch), 1f);
                else MinecraftAudio.MineHit(BlockKind.Stone, position);
            }
            catch (Exception exception) { plugin.Error("piton sound", exception); }
        }
        /// <summary>
        /// Adds one block to the first matching stack below StackData.Maximum, otherwise creates a
        /// new stack of 1. Matching empty stacks met on the way are destroyed by DestroyIfEmpty and
        /// skipped. It returns false only when not ready, no inventory or player exists, or the
        /// inventory is locked.
        /// </summary>
        internal bool Collect(BlockKind kind)
        {
            Inventory inventory = Inventory.instance; ENT_Player player = ENT_Player.GetPlayer();
            if (!Ready || inventory == null || player == null || player.IsInventoryLocked()) return false;
            foreach (Item item in inventory.GetItems(true, true, true))
                if (item != null && !item.hasBeenDestroyed && ItemCatalog.TryKind(item.prefabName, out BlockKind found)
                    && found == kind && !StackData.DestroyIfEmpty(item) && StackData.Count(item) < StackData.Maximum)
                { StackData.Set(item, StackData.Count(item) + 1); plugin.PickedUp(item); return true; }
            Item created = Create(ItemCatalog.BlockId(kind), 1);
            AddBag(inventory, created); plugin.PickedUp(created);
            return true;
        }
        /// <summary>
        /// Unregisters the database before destroying its objects and clears all state, so a later
        /// EnsureRegistered rebuilds from scratch.
        /// </summary>
        internal void Dispose()
        {
            DroppedItemVisuals.Dispose();
            if (database != null) CL_AssetManager.RemoveDatabase(DatabaseId);
            foreach (GameObject obj in owned)
                if (obj != null) UnityEngine.Object.Destroy(obj);
            owned.Clear(); prefabs.Clear(); if (database != null) UnityEngine.Object.Destroy(database); database = null; weightInventory = null;
        }
    }
}
