/*
 * Adds a one-time shop to the game's terminal perk pages while the mod is enabled. TerminalShop
 * subscribes to adapter Created and Changed events and gives each adapter's content root a
 * TerminalShopView with its own TerminalShopSession. Tick attaches adapters to active perk pages
 * once per activation. A session allows one purchase per terminal, tracked by a game flag, and
 * pays from the run balance or the shared roach bank. TerminalPurchase runs prepare, charge, grant
 * and commit in that order, and undoes items and the measured charge if any step fails before
 * commit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class TerminalShop
    {
        /// <summary>
        /// Null until Initialize runs and again after Dispose; every entry point checks it before
        /// doing anything.
        /// </summary>
        private static MineKnucklePlugin plugin;
        /// <summary>
        /// Holds only references; destroyed views are pruned by Tick, and Disable drops them all.
        /// </summary>
        private static readonly List<TerminalShopView> views = new List<TerminalShopView>();
        /// <summary>
        /// Set by the first enabled Tick so the page scan runs once; Disable clears it so the next
        /// enabled Tick scans again.
        /// </summary>
        private static bool active;
        /// <summary>
        /// True only when the mod is on and at least one tracked view's adapter is both selected
        /// and interactable.
        /// </summary>
        internal static bool Visible
        {
            get
            {
                if (plugin == null || !plugin.ModEnabled)
                    return false;
                for (int i = 0; i < views.Count; i++)
                {
                    TerminalShopView view = views[i];
                    if (view != null && view.Adapter != null && view.Adapter.Selected && view.Adapter.CanInteract)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Calling Dispose first unsubscribes earlier handlers, so repeated initialization never
        /// subscribes Created or Changed twice.
        /// </summary>
        internal static void Initialize(MineKnucklePlugin owner)
        {
            Dispose();
            plugin = owner;
            MinecraftTerminalAdapter.Created += Created;
            MinecraftTerminalAdapter.Changed += Changed;
        }

        /// <summary>
        /// Called repeatedly: when the mod is off it tears down once and returns; when on, it scans
        /// pages only on the first tick after activation.
        /// </summary>
        internal static void Tick()
        {
            if (plugin == null || !plugin.ModEnabled)
            {
                if (active) Disable();
                return;
            }
            if (!active)
            {
                active = true;
                // FindObjectsOfTypeAll also returns inactive and asset objects, so the filter
                // keeps only pages in a valid scene that are active and enabled.
                App_PerkPage[] pages = Resources.FindObjectsOfTypeAll<App_PerkPage>();
                for (int i = 0; i < pages.Length; i++)
                {
                    if (pages[i] != null && pages[i].gameObject.scene.IsValid() && pages[i].gameObject.activeInHierarchy && pages[i].isActiveAndEnabled)
                        MinecraftTerminalAdapter.Attach(pages[i]);
                }
            }
            // Destroyed Unity components compare equal to null, so this drops views whose objects
            // were destroyed.
            views.RemoveAll(delegate(TerminalShopView view) { return view == null; });
        }

        private static void Created(MinecraftTerminalAdapter adapter)
        {
            // Returns early if a view already exists on this content root, so each adapter gets at
            // most one view.
            if (plugin == null || !plugin.ModEnabled || adapter == null || adapter.ContentRoot == null || adapter.ContentRoot.GetComponent<TerminalShopView>() != null)
                return;
            try
            {
                TerminalShopView view = adapter.ContentRoot.gameObject.AddComponent<TerminalShopView>();
                // Each view owns a session bound to this adapter, so price, seed and purchase flag
                // stay per terminal.
                view.Initialize(adapter, new TerminalShopSession(plugin, adapter));
                views.Add(view);
            }
            catch (Exception error) { plugin.Error("Minecraft terminal view", error); }
        }

        /// <summary>
        /// Only redraws an existing view; it never creates one.
        /// </summary>
        private static void Changed(MinecraftTerminalAdapter adapter)
        {
            if (adapter == null || adapter.ContentRoot == null) return;
            TerminalShopView view = adapter.ContentRoot.GetComponent<TerminalShopView>();
            if (view != null) view.Refresh();
        }

        internal static void Disable()
        {
            // Resetting active lets a later enabled Tick reattach adapters to the pages.
            active = false;
            MinecraftTerminalAdapter.DisposeAll();
            views.Clear();
        }

        internal static void Dispose()
        {
            MinecraftTerminalAdapter.Created -= Created;
            MinecraftTerminalAdapter.Changed -= Changed;
            Disable();
            plugin = null;
        }
    }

    /// <summary>
    /// Links one terminal to the wallet and inventory. The same game flag records every offer, so
    /// buying any one offer blocks the other offers on that terminal.
    /// </summary>
    internal sealed class TerminalShopSession
    {
        private readonly MineKnucklePlugin plugin;
        private readonly MinecraftTerminalAdapter adapter;
        /// <summary>
        /// Flag name is a fixed prefix plus the adapter's StableId.
        /// </summary>
        private readonly string flag;
        private readonly int primaryPrice;
        private Inventory inventory;
        private CL_GameManager manager;
        private bool flagWasSet;
        private readonly TerminalPurchase purchase = new TerminalPurchase();
        private bool buying;
        private readonly List<Item> staged = new List<Item>();
        internal TerminalShopSession(MineKnucklePlugin owner, MinecraftTerminalAdapter source)
        {
            plugin = owner;
            adapter = source;
            // Clamped so a native price of 0 or less still costs 1.
            primaryPrice = Math.Max(1, source.NativePrimaryPrice);
            flag = "mineknuckle-tools-luck-purchase-" + source.StableId;
        }
        /// <summary>
        /// A missing flag counts as not bought.
        /// </summary>
        internal bool Bought { get { CL_GameManager.SessionFlag value = CL_GameManager.GetGameFlag(flag); return value != null && value.state; } }
        internal bool Ready => plugin != null && plugin.ModEnabled && plugin.Registry != null && plugin.Registry.Ready && Inventory.instance != null && CL_GameManager.gMan != null;
        internal int Cost(TerminalOffer offer) { return offer == TerminalOffer.Lucky ? TerminalShopRules.LuckyPrice : primaryPrice; }
        /// <summary>
        /// The Lucky offer reads the shared bank; Tool and Blocks read the current run balance.
        /// </summary>
        internal int Balance(TerminalOffer offer) { return CL_GameManager.GetRoaches(offer == TerminalOffer.Lucky); }
        internal bool CanBuy(TerminalOffer offer) { return Ready && !Bought && Balance(offer) >= Cost(offer); }
        internal TerminalPurchaseResult Buy(TerminalOffer offer)
        {
            // Stops a re-entrant purchase started from inside a callback of the current one.
            if (buying) return TerminalPurchaseResult.Busy;
            if (!Ready || adapter == null || !adapter.CanInteract || !adapter.Selected) return TerminalPurchaseResult.Failed;
            buying = true;
            try { return BuyCore(offer); } finally { buying = false; }
        }
        private TerminalPurchaseResult BuyCore(TerminalOffer offer)
        {
            inventory = Inventory.instance;
            manager = CL_GameManager.gMan;
            // Recorded so Rollback clears the flag only when this attempt could have set it.
            flagWasSet = Bought;
            bool bank = offer == TerminalOffer.Lucky;
            int allowed = CL_GameManager.GetRoaches(bank);
            int rawBefore = bank ? CL_GameManager.globalRoaches : CL_GameManager.runRoaches;
            // The balance seen by Try is the starting allowed amount minus how far the raw counter
            // has fallen since the start. For example, with allowed 12, raw 20 and then raw 10
            // after a charge of 10, the balance is 12 − 10 = 2.
            TerminalPurchaseResult result = purchase.Try(Cost(offer), delegate { return Bought; }, delegate { return allowed - (rawBefore - (bank ? CL_GameManager.globalRoaches : CL_GameManager.runRoaches)); },
                delegate(int amount)
                {
                    // A debit (negative amount) needs both the same game manager and the same
                    // inventory; a refund needs only the same manager. A throw here makes Try
                    // return Failed and run its undo.
                    if (amount > 0 ? !SameWallet() : !SameSession()) throw new InvalidOperationException("The terminal wallet changed during purchase.");
                    try { CL_GameManager.AddRoaches(amount, bank); }
                    catch (Exception error) { plugin.Error("terminal wallet", error); throw; }
                }, delegate { return Prepare(offer); },
                Grant, Rollback, delegate { if (!SameSession()) throw new InvalidOperationException("The terminal session changed during purchase."); CL_GameManager.SetGameFlag(flag, true, offer.ToString(), false, false); });
            // Clearing staged after success keeps any later Rollback from removing granted items;
            // refresh errors are logged without undoing the purchase.
            if (result == TerminalPurchaseResult.Success)
            {
                staged.Clear();
                try { InventoryWeight.Repair(inventory, true); plugin.RefreshLoadout(); }
                catch (Exception error) { plugin.Error("terminal purchase refresh", error); }
            }
            return result;
        }
        private bool SameWallet() { return manager != null && object.ReferenceEquals(manager, CL_GameManager.gMan); }
        /// <summary>
        /// Detects a new run or reload during the purchase by comparing the captured manager and
        /// inventory with the current instances.
        /// </summary>
        private bool SameSession() { return SameWallet() && inventory != null && object.ReferenceEquals(inventory, Inventory.instance); }
        private bool Prepare(TerminalOffer offer)
        {
            if (!SameSession()) return false;
            staged.Clear();
            // The seed depends only on the adapter seed and the offer, so retries on one terminal
            // roll the same rewards. unchecked lets the product wrap; for example, seed 1 and
            // offer value 2 give 397 + 15838 = 16235.
            System.Random random = new System.Random(unchecked(adapter.Seed * 397 + (int)offer * 7919));
            TerminalReward[] rewards = TerminalShopRules.Roll(offer, random);
            for (int i = 0; i < rewards.Length; i++)
            {
                Item item = plugin.Registry.CreateWorldItem(rewards[i].Id, rewards[i].Count);
                // One missing item fails the whole preparation; items staged so far are destroyed
                // by Rollback.
                if (item == null) return false;
                staged.Add(item);
                GameLanguage.Refresh(item);
            }
            // An empty roll counts as a failure, so nothing is charged for zero rewards.
            return staged.Count > 0;
        }
        private bool Grant()
        {
            if (!SameSession()) return false;
            for (int i = 0; i < staged.Count; i++)
            {
                try { inventory.AddItemToInventoryCenter(staged[i]); }
                catch (Exception error) { plugin.Error("terminal grant", error); return false; }
                // Checks that the item really landed in the bag and was not destroyed while it was
                // added.
                if (staged[i].hasBeenDestroyed || !inventory.bagItems.Contains(staged[i])) return false;
            }
            return true;
        }
        private void Rollback()
        {
            // The flag is only cleared if it was unset before this attempt and the wallet's
            // manager is unchanged.
            if (!flagWasSet && SameWallet())
            {
                try { CL_GameManager.SetGameFlag(flag, false, "", false, false); }
                catch (Exception error) { plugin.Error("terminal flag rollback", error); }
            }
            for (int i = 0; i < staged.Count; i++)
            {
                Item item = staged[i];
                if (item == null) continue;
                try
                {
                    if (SameSession() && ItemTransfer.Contains(item))
                        ItemTransfer.TryRemove(item);
                }
                catch (Exception error) { plugin.Error("terminal reward rollback", error); }
                finally
                {
                    // Runs even if transfer removal throws, so the item is always detached from
                    // the bag and destroyed.
                    if (inventory != null && inventory.bagItems != null)
                        inventory.bagItems.RemoveAll(delegate(Item value) { return value == item; });
                    item.inventory = null;
                    item.inBag = false;
                    try { item.Destroy(false); item.ClearDropObject(); }
                    catch (Exception error) { plugin.Error("terminal reward cleanup", error); }
                }
            }
            staged.Clear();
            // Recomputes weight after items were removed; errors are logged only.
            try { InventoryWeight.Repair(inventory, true); } catch (Exception error) { plugin.Error("terminal rollback weight", error); }
        }
    }

    internal sealed class TerminalReward
    {
        internal readonly string Id;
        internal readonly int Count;
        internal TerminalReward(string id, int count) { Id = id; Count = count; }
    }

    /// <summary>
    /// Prices, counts, reward pools and display text for the three offers.
    /// </summary>
    internal static class TerminalShopRules
    {
        internal const int LuckyPrice = 10;
        internal const int LuckyCount = 10;
        internal const int BlockStacks = 3;
        /// <summary>
        /// Built once when the type is initialized, from the tool tiers plus the extra equipment
        /// ids.
        /// </summary>
        internal static readonly string[] Tools = CreateTools();
        internal static readonly string[] Blocks = CreateBlocks();
        private static string[] CreateTools()
        {
            List<string> list = new List<string>();
            for (int i = 0; i < ToolTiers.All.Count; i++) list.Add(ToolTiers.All[i].Id);
            list.Add("WK_MineKnuckleTrident");
            list.Add("WK_MineKnuckleBow");
            list.Add("WK_MineKnuckleShield");
            list.Add("WK_MineKnuckleFlintAndSteel");
            list.Add("WK_MineKnuckleFishingRod");
            list.Add("WK_MineKnuckleTorch");
            list.Add("WK_MineKnuckleMace");
            return list.ToArray();
        }
        private static string[] CreateBlocks()
        {
            List<string> list = new List<string>();
            for (int i = 0; i < ItemCatalog.BlockCount; i++)
            {
                BlockKind kind = (BlockKind)i;
                // Lucky Blocks, bedrock and torches are left out of the block pool.
                if (kind == BlockKind.LuckyBlock || kind == BlockKind.Bedrock || BlockPalette.IsTorch(kind)) continue;
                list.Add(ItemCatalog.BlockId(kind));
            }
            return list.ToArray();
        }
        internal static TerminalReward[] Roll(TerminalOffer offer, System.Random random)
        {
            if (random == null) throw new ArgumentNullException("random");
            if (offer == TerminalOffer.Lucky) return new TerminalReward[] { new TerminalReward(ItemCatalog.BlockId(BlockKind.LuckyBlock), LuckyCount) };
            if (offer == TerminalOffer.Tool)
            {
                // Uniform pick; the bow and the mace also come with their ammunition stacks.
                string id = Tools[random.Next(Tools.Length)];
                if (id == "WK_MineKnuckleBow") return new TerminalReward[] { new TerminalReward(id, 1), new TerminalReward("WK_MineKnuckleArrow", 64) };
                if (id == "WK_MineKnuckleMace") return new TerminalReward[] { new TerminalReward(id, 1), new TerminalReward("WK_MineKnuckleWindCharge", 16) };
                return new TerminalReward[] { new TerminalReward(id, 1) };
            }
            // Any offer value other than the three known ones is rejected.
            if (offer != TerminalOffer.Blocks) throw new ArgumentOutOfRangeException("offer");
            // Draws without replacement so the three stacks differ; the pool needs at least
            // BlockStacks entries, otherwise indexing the empty list throws.
            List<string> remaining = new List<string>(Blocks);
            TerminalReward[] result = new TerminalReward[BlockStacks];
            for (int i = 0; i < result.Length; i++)
            {
                int index = random.Next(remaining.Count);
                string id = remaining[index];
                remaining.RemoveAt(index);
                // Each stack is the item's full stack limit.
                result[i] = new TerminalReward(id, ItemCatalog.StackLimit(id));
            }
            return result;
        }
        /// <summary>
        /// The default branch covers Lucky, so any other value gets the Lucky title; Art below
        /// works the same way.
        /// </summary>
        internal static string Title(TerminalOffer offer, bool ru)
        {
            switch (offer) { case TerminalOffer.Blocks: return ru ? "3 стака случайных блоков" : "3 random block stacks"; case TerminalOffer.Tool: return ru ? "Случайный инструмент" : "Random tool"; default: return ru ? "10 лаки-блоков" : "10 Lucky Blocks"; }
        }
        internal static string Description(TerminalOffer offer, bool ru)
        {
            if (offer == TerminalOffer.Tool) return ru ? "Один случайный инструмент из доступного снаряжения: кирка, меч, топор, лопата, трезубец, лук, щит, огниво, удочка, факел или булава. К луку — 64 стрелы, к булаве — 16 зарядов ветра." : "One random piece of equipment: pickaxe, sword, axe, shovel, trident, bow, shield, flint and steel, fishing rod, torch or mace. A bow includes 64 arrows; a mace includes 16 wind charges.";
            if (offer == TerminalOffer.Blocks) return ru ? "Три разных случайных вида блоков, по одному полному стаку каждого — 64 + 64 + 64. Лаки-блоки, бедрок и факелы сюда не входят." : "Three different random block types, one full stack of each: 64 + 64 + 64. Lucky Blocks, bedrock and torches are excluded.";
            return ru ? "10 лаки-блоков. Оплата из общего банка тараканов, а не из счётчика текущего забега." : "10 Lucky Blocks. Paid from your shared roach bank, not the current run balance.";
        }
        internal static string Art(TerminalOffer offer)
        {
            switch (offer) { case TerminalOffer.Blocks: return "shop_random_blocks"; case TerminalOffer.Tool: return "shop_random_tool"; default: return "shop_lucky_blocks"; }
        }
    }

    /// <summary>
    /// General purchase transaction driven by callbacks. busy guards against nested calls on the
    /// same instance.
    /// </summary>
    internal sealed class TerminalPurchase
    {
        private bool busy;

        internal TerminalPurchaseResult Try(
            int cost,
            Func<bool> bought,
            Func<int> balance,
            Action<int> change,
            Func<bool> prepare,
            Func<bool> grant,
            Action rollback,
            Action commit)
        {
            if (busy) return TerminalPurchaseResult.Busy;
            if (bought()) return TerminalPurchaseResult.AlreadyBought;
            // Clamped so a zero or negative cost still charges at least 1.
            cost = Math.Max(1, cost);

            int before = balance();
            if (before < cost) return TerminalPurchaseResult.InsufficientFunds;

            busy = true;
            bool inventoryTouched = false;
            bool committed = false;
            int charged = 0;
            try
            {
                // Set before prepare so items that are only partly staged are still rolled back.
                inventoryTouched = true;
                if (!prepare()) return TerminalPurchaseResult.Failed;

                try { change(-cost); }
                finally { charged = Math.Max(0, Math.Min(cost, before - balance())); }

                if (!grant()) return TerminalPurchaseResult.Failed;
                // The flag is set only after the grant succeeds; committed is set only if commit
                // returns.
                commit();
                committed = true;
                return TerminalPurchaseResult.Success;
            }
            catch { return TerminalPurchaseResult.Failed; }
            finally
            {
                try
                {
                    // Every non-commit path, including a caught exception, lands here: items are
                    // rolled back first, then exactly the measured charge is refunded.
                    if (!committed)
                    {
                        try { if (inventoryTouched) rollback(); }
                        catch (Exception) { }
                        // Guarded apart from rollback, so a failing rollback never skips the
                        // refund; the outer finally always resets busy.
                        try { if (charged > 0) change(charged); }
                        catch (Exception) { }
                    }
                }
                finally { busy = false; }
            }
        }
    }
}
