/*
 * Checks the block jobs in two ways: by driving a live game session with Host console commands,
 * clicks and frames, and by calling the chest, ender-storage, anvil, enchantment and joke-book
 * rule types directly with plain inventories built from a HashSet. The live tests start with
 * Start, which opens a run and turns developer access on. Equip picks a hotbar slot, Place uses it
 * against the floor and finds the new MineBlock by cell, and ChestClick turns panel-relative rects
 * into screen clicks scaled the way the chest menu computes its layout. The direct tests pass
 * delegates for contains, remove and give, so each refusal, throw and nested call can be forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineKnuckle;
using UnityEngine;
using Xunit;

/// Jobs on placed blocks: chests and ender chests, anvil enchanting, the dragon egg, cake, and the joke book.
public class BlockUseTests
{
    /// Starts a run with a small kit and turns developer access on through the console command the plug-in registered.
    static void Start()
    {
        Session.Start();
        Session.StartRun("wind_mace");
        // The console's command table is private, so it is read by reflection; the command is
        // found by its callback's declaring type rather than its name, and Single throws unless
        // exactly one command belongs to DeveloperAccess.
        var states = (System.Collections.IEnumerable)Session.Private(CommandConsole.instance, "states");
        string command = states.Cast<CommandConsole.CommandState>().First().commands
            .Single(c => c.Value.callback.Method.DeclaringType == typeof(DeveloperAccess)).Key;
        Host.Run("console " + command + " on");
        Assert.True(DeveloperAccess.Enabled);
    }

    /// <summary>
    /// Each call adds a 64-stack to the inventory and returns that item, so later asserts can
    /// compare against the very object given.
    /// </summary>
    static Item Give(string id) => Session.Plugin.Registry.GiveTestItem(Inventory.instance, id, 64);
    static string Block(BlockKind kind) => ItemCatalog.BlockId(kind);

    static void Equip(string id)
    {
        Host.Run("frames 7");
        var bar = (InventoryHotbar)Session.Private(Session.Plugin, "hotbar");
        // FindIndex gives -1 when no slot holds the id, which presses Alpha0 and makes the hand
        // assert below fail instead of equipping something else.
        int i = Array.FindIndex(bar.Slots, s => s != null && s.Item.prefabName == id);
        Host.Run("press Alpha" + (i + 1));
        // Hand index 1 is the right hand, the one Use fires.
        Assert.Equal(id, Inventory.instance.itemHands[1].currentItem?.prefabName);
    }

    /// Holds the right hand's fire button for a few frames, as a person placing or mining does.
    static void Use(int frames = 3) { Host.Run("hold Hand-Right"); Host.Run("frames " + frames); Host.Run("release Hand-Right"); }

    /// Places one block of kind from a held stack where the view points and returns it.
    static MineBlock Place(BlockKind kind, int x, int z)
    {
        Equip(Block(kind));
        Use();
        // The block is matched by kind and by its cell on the floor row (Y 0), so earlier blocks
        // of another kind or cell are never returned.
        MineBlock block = UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.Kind == kind && b.Cell.Equals(new Cell(x, 0, z)));
        Assert.NotNull(block);
        return block;
    }

    /// Clicks a rect of the chest screen given from the panel's top-left corner, scaled as LootChestMenu draws it.
    static void ChestClick(int chests, float x, float y, float w, float h)
    {
        // The panel is 348 wide and grows by 90 per chest row; with one chest on a 1920×1080
        // screen the height is 256, scale is floor(min(5.33, 4.03)) = 4, and the panel's left edge
        // sits at (480 − 348) / 2 = 66 in scaled units.
        float height = chests * 90 + 166, scale = Mathf.Floor(Mathf.Min(Screen.width / 360f, Screen.height / (height + 12)));
        Session.Click(new Rect((Screen.width / scale - 348) / 2 + x, (Screen.height / scale - height) / 2 + y, w, h), scale);
    }
    /// <summary>
    /// Slots lie in rows of nine on a 30-unit pitch: slot 10 is column 1, row 1, giving x 69 and y
    /// 62.
    /// </summary>
    static void ChestSlot(int chests, int slot) => ChestClick(chests, 39 + slot % 9 * 30, 32 + slot / 9 * 30, 28, 28);
    /// <summary>
    /// Buttons sit under the slot grid, so below is measured from the grid's bottom, which moves
    /// down 90 for each extra chest.
    /// </summary>
    static void ChestButton(int chests, float x, float below) => ChestClick(chests, x, 32 + chests * 90 + below, 156, 22);
    static void StoreRight(int chests) => ChestButton(chests, 180, 62);
    static Item[] Slots(MineBlock chest) => chest.GetComponent<LootChestContents>().Slots.Items;
    static Item Held(int hand) => Inventory.instance.itemHands[hand].currentItem;

    [Fact]
    public void ChestsStoreAndGiveBackJoinSideBySideSplitWhenBrokenAndEnderStorageFollowsThePlayer()
    {
        Start();
        // The axe is given for breaking the second chest at the end of the test.
        Give(Block(BlockKind.Chest)); Give(Block(BlockKind.EnderChest)); Give("WK_MineKnuckleDiamondAxe");
        Host.Run("turn 15 -40");
        MineBlock chest = Place(BlockKind.Chest, 0, 1);
        // F moves the wind charge into the left hand so both hands hold something to store.
        Equip("WK_MineKnuckleWindCharge"); Host.Run("press F"); Equip("WK_MineKnuckleMace");
        Item charge = Held(0), mace = Held(1);
        Host.Run("press E");
        Assert.True(LootChestMenu.Open);
        // The button at x 12 and StoreRight empty the left and right hands into the first two
        // slots, in that order.
        ChestButton(1, 12, 62); StoreRight(1);
        Assert.Equal(new[] { charge, mace }, Slots(chest).Take(2));
        Assert.Null(Held(0)); Assert.Null(Held(1));
        // Clicking a filled slot hands its item back, leaving the slot empty and the item in
        // ItemTransfer.
        ChestSlot(1, 1);
        Assert.Null(Slots(chest)[1]);
        Assert.True(ItemTransfer.Contains(mace));
        // This button takes every stored item back at once, so the whole chest must end empty.
        ChestButton(1, 84, 19);
        Assert.All(Slots(chest), Assert.Null);
        Assert.True(ItemTransfer.Contains(charge));
        // The lowest button closes the menu.
        ChestButton(1, 84, 107);
        Assert.False(LootChestMenu.Open);

        // Whatever goes into one ender chest comes out of another: the storage is the player's.
        Host.Run("frames 15"); Host.Run("turn 30 0");
        MineBlock ender = Place(BlockKind.EnderChest, 1, 1);
        Equip("WK_MineKnuckleMace");
        // The first E opens the ender chest and the second closes it after the mace is stored.
        Host.Run("press E"); StoreRight(1); Host.Run("press E");
        Assert.Same(mace, Slots(ender)[0]);
        Host.Run("frames 15"); Host.Run("turn -90 0");
        MineBlock other = Place(BlockKind.EnderChest, -2, 1);
        // The second ender chest at another cell shows the mace in slot 0, and taking it from
        // there empties that slot.
        Host.Run("press E"); ChestSlot(1, 0); Host.Run("press E");
        Assert.True(ItemTransfer.Contains(mace));
        Assert.Null(Slots(other)[0]);

        // A chest placed beside the first joins it; breaking it splits them and drops what it held.
        Host.Run("frames 15"); Host.Run("turn 30 0");
        MineBlock partner = Place(BlockKind.Chest, -1, 1);
        // ChestStores lists both halves, the newly placed partner first, so a store lands in the
        // partner's slot 0.
        Assert.Equal(new[] { partner, chest }, Session.Plugin.World.ChestStores(partner).Select(s => s.Block));
        Equip("WK_MineKnuckleMace");
        // With two chests joined the menu is laid out for two rows of chests, so the button
        // positions use 2.
        Host.Run("press E"); StoreRight(2); Host.Run("press E");
        Assert.Same(mace, Slots(partner)[0]);
        Host.Run("frames 15");
        Equip("WK_MineKnuckleDiamondAxe");
        // Forty frames of holding use with the axe break the partner; a destroyed Unity object
        // compares equal to null.
        Use(40); Host.Run("frames 3");
        Assert.True(partner == null);
        // Breaking the partner leaves the first chest with a single store of its own.
        Assert.Single(Session.Plugin.World.ChestStores(chest));
        Item_Object dropped = UnityEngine.Object.FindObjectsByType<Item_Object>(FindObjectsSortMode.None).Single(o => o.itemData == mace);
        Assert.True(dropped.gameObject.activeInHierarchy);
        // The drop must land within 1 of the broken partner's cell centre at (−0.5, 0.5, 1.5).
        Assert.True(Vector3.Distance(dropped.transform.position, new Vector3(-.5f, .5f, 1.5f)) < 1f);
        Assert.False(ItemTransfer.Contains(mace));
    }

    [Fact]
    public void AnvilEnchantsTheChosenItemWithTheChosenBookForOneLevelAndRefusesWithout()
    {
        Start();
        Give(Block(BlockKind.Anvil));
        Item book = Give("WK_MineKnuckleEnchantedBook");
        EnchantBook enchant = EnchantBooks.Read(book);
        // A tool the rolled book fits, by BookEnchant order.
        Item tool = Give(new[] { "WK_MineKnuckleDiamondSword", "WK_MineKnuckleDiamondSword", "WK_MineKnuckleBow", "WK_MineKnuckleBow",
            "WK_MineKnuckleBow", "WK_MineKnuckleDiamondPickaxe", "WK_MineKnuckleDiamondPickaxe", "WK_MineKnuckleTrident" }[(int)enchant.Kind]);
        Host.Run("turn 15 -40");
        Place(BlockKind.Anvil, 0, 1);
        Host.Run("press E");
        Assert.True(AnvilMenu.Open);
        // The anvil panel is 654 × 466 and is centred after scaling, with a 16-unit margin taken
        // into account in 670 and 482.
        float scale = Mathf.Min(Screen.width / 670f, Screen.height / 482f), x = (Screen.width / scale - 654) / 2, y = (Screen.height / scale - 466) / 2;
        // These two clicks pick the item row and the book row before the enchant button below is
        // pressed.
        Session.Click(new Rect(x + 14, y + 83, 304, 26), scale);
        Session.Click(new Rect(x + 336, y + 83, 304, 26), scale);
        Session.Click(new Rect(x + 14, y + 429, 304, 24), scale);
        // Without experience the enchant click is refused: the tool keeps no enchantment and the
        // book stays in the inventory.
        Assert.Null(EnchantRules.Item(tool.prefabName, tool.data));
        Assert.True(ItemTransfer.Contains(book));

        // Ten points are enough for one level; spending it leaves level 0 with a total of 2, as
        // the asserts below require.
        MinecraftExperience.Add(10);
        Session.Click(new Rect(x + 14, y + 429, 304, 24), scale);
        HeroProfile profile = EnchantRules.Item(tool.prefabName, tool.data);
        // A fresh tool gains only the book's enchantment, so the sum of all profile fields equals
        // the book's level whatever kind was rolled.
        Assert.Equal(enchant.Level, profile.Power + profile.Fire + profile.Punch + profile.Efficiency + profile.Fortune);
        Assert.True(book.hasBeenDestroyed);
        Assert.Equal(0, MinecraftExperience.Level);
        Assert.Equal(2, MinecraftExperience.Total);
        // The right-hand button at the panel's bottom closes the anvil.
        Session.Click(new Rect(x + 336, y + 429, 304, 24), scale);
        Assert.False(AnvilMenu.Open);
    }

    [Fact]
    public void APlugInLoadedAfterAnotherDrawsEnchantedIconsAfresh()
    {
        Session.Start();
        // Starting a second plug-in session must still produce an icon texture, so the glint icons
        // cannot depend on state left by the first.
        Assert.NotNull(HeroGlint.Icon("enchanted_book").texture);
        Session.Start();
        Assert.NotNull(HeroGlint.Icon("enchanted_book").texture);
    }

    [Fact]
    public void DragonEggJumpsToAFreeSpotWithinEightBlocksOnE()
    {
        Start();
        Give(Block(BlockKind.DragonEgg));
        Host.Run("turn 15 -40");
        MineBlock egg = Place(BlockKind.DragonEgg, 0, 1);
        Host.Run("press E");
        Cell cell = egg.Cell;
        // Pressing E on the egg must move it off its placed cell, staying on the floor row within
        // 8 cells on X and Z.
        Assert.False(cell.Equals(new Cell(0, 0, 1)));
        Assert.True(Math.Abs(cell.X) <= 8 && Math.Abs(cell.Z - 1) <= 8 && cell.Y == 0);
        // The egg's transform must follow its new cell centre, not stay where it was placed.
        Assert.True(Vector3.Distance(new Vector3(cell.X + .5f, .504f, cell.Z + .5f), egg.transform.position) < .001f);
    }

    [Fact]
    public void CakeFeedsTwoFoodASliceOnlyWhenHungryAndTheLastSliceRemovesIt()
    {
        Start();
        Give(Block(BlockKind.Cake));
        Host.Run("turn 15 -40");
        MineBlock cake = Place(BlockKind.Cake, 0, 1);
        // Aimed at the slice eaten last.
        Host.Run("turn 19 4");
        HungerState hunger = Session.Plugin.Survival.Hunger;
        // Full, the use goes on to the held stack, which places another cake on top.
        Host.Run("press Hand-Right");
        Assert.Equal(0, cake.GetComponent<CakeState>().Bites);
        Assert.Equal(20, hunger.Food);
        // Two bursts of exhaustion, each followed by eight quarter-second frames, bring food down
        // far enough to test the bites.
        hunger.Exhaust(40f); EngineHost.RunFrames(8, .25f); hunger.Exhaust(40f); EngineHost.RunFrames(8, .25f);
        int food = hunger.Food;
        // At 7 or less the first six bites, two food each, reach at most 19 and so are never cut
        // by the cap of 20.
        Assert.True(food <= 7);
        for (int bite = 1; bite < 7; bite++)
        {
            Host.Run("press Hand-Right");
            Assert.Equal(bite, cake.GetComponent<CakeState>().Bites);
            Assert.Equal(food + 2 * bite, hunger.Food);
        }
        // The seventh bite removes the cake; food rises by 14 but no higher than 20.
        Host.Run("press Hand-Right");
        Assert.True(cake == null);
        Assert.Equal(Math.Min(20, food + 14), hunger.Food);
    }

    [Fact]
    public void JokeBookOpensOnLeftClickAndItsPagesTurn()
    {
        Start();
        Give("WK_MineKnuckleBook");
        Equip("WK_MineKnuckleBook");
        Host.Run("press Mouse0");
        Assert.True(JokeBookMenu.Open);
        float scale = Mathf.Min(Screen.width / 330f, Screen.height / 390f), x = (Screen.width / scale - 260) / 2, y = (Screen.height / scale - 340) / 2;
        // The current page lives in a private static field, read through HarmonyLib reflection
        // with a null target.
        int page() => (int)HarmonyLib.AccessTools.Field(typeof(JokeBookMenu), "page").GetValue(null);
        // Pressing back on the first page keeps the page at 0 rather than going below it.
        Session.Click(new Rect(x + 32, y + 283, 28, 17), scale);
        Assert.Equal(0, page());
        Session.Click(new Rect(x + 200, y + 283, 28, 17), scale);
        Session.Click(new Rect(x + 200, y + 283, 28, 17), scale);
        Assert.Equal(2, page());
        Session.Click(new Rect(x + 32, y + 283, 28, 17), scale);
        Assert.Equal(1, page());
        // The wide button under the pages closes the book.
        Session.Click(new Rect(x + 40, y + 322, 180, 24), scale);
        Assert.False(JokeBookMenu.Open);
    }

    static Item New(string id) => new Item { prefabName = id };

    [Fact]
    public void ChestSlotsMoveAnItemOnlyWhenItReallyLeftOrReachedTheInventory()
    {
        var inventory = new HashSet<Item>();
        Item a = New("a"), b = New("b"), gone = New("c");
        inventory.UnionWith(new[] { a, b });
        var slots = new ChestSlots();
        // Put stores the item only if, after the remove delegate runs, the inventory no longer
        // contains it; here removal succeeds and the item takes slot 0.
        Assert.True(slots.Put(a, i => inventory.Remove(i), inventory.Contains));
        Assert.Same(a, slots.Items[0]);
        // A refused or failing removal undoes the slot, and an item outside the inventory is not taken.
        Assert.False(slots.Put(b, i => { }, inventory.Contains));
        Assert.False(slots.Put(b, i => throw new InvalidOperationException(), inventory.Contains));
        Assert.False(slots.Put(gone, i => inventory.Remove(i), inventory.Contains));
        Assert.Null(slots.Items[1]);
        // The guard keeps a removal from storing again while it runs.
        bool nested = true;
        // The inner Put runs while the outer one is still removing, so it is refused; the outer
        // call then completes and b lands in slot 1.
        Assert.True(slots.Put(b, i => { nested = slots.Put(b, x => inventory.Remove(x), inventory.Contains); inventory.Remove(i); }, inventory.Contains));
        Assert.False(nested);
        Assert.Equal(new[] { a, b }, slots.Items.Take(2));

        // A refused give keeps the item; an item already back only frees its slot.
        Assert.False(slots.Take(0, i => { }, inventory.Contains));
        Assert.Same(a, slots.Items[0]);
        Assert.True(slots.Take(0, i => inventory.Add(i), inventory.Contains));
        // b is put back by hand first, so the give that throws is ignored and Take only frees the
        // slot.
        inventory.Add(b);
        Assert.True(slots.Take(1, i => throw new InvalidOperationException(), inventory.Contains));
        // Index 27 is past the 27 slots and is refused.
        Assert.False(slots.Take(27, i => inventory.Add(i), inventory.Contains));

        // A destroyed item counts as an empty slot; with all 27 full nothing more goes in.
        slots.Items[0] = gone; gone.hasBeenDestroyed = true;
        // Empty returns the first free slot index, and slot 0's destroyed item counts as free, so
        // it is 0; Take on that slot refuses.
        Assert.Equal(0, slots.Empty());
        Assert.False(slots.Take(0, i => inventory.Add(i), inventory.Contains));
        for (int i = 0; i < 27; i++) slots.Items[i] = New("x" + i);
        // Empty gives −1 when every slot is filled, and Put then refuses.
        Assert.Equal(-1, slots.Empty());
        Assert.False(slots.Put(a, i => inventory.Remove(i), inventory.Contains));
        Item last = slots.Items[26];
        // Discard destroys each stored item and clears every slot.
        slots.Discard();
        Assert.All(slots.Items, Assert.Null);
        Assert.True(last.hasBeenDestroyed);
    }

    [Fact]
    public void ChestsPairOnlySideBySideAndSplitOnlyFromAPartnerThatPointsBack()
    {
        var chests = new ChestConnections();
        Cell first = new Cell(0, 0, 0), beside = new Cell(1, 0, 0);
        // Add returns the cell of the chest it joined, or null when the new chest stays single.
        Assert.Null(chests.Add(first, 0));
        // This neighbour lies along Z with the same facing 0 and is not joined, while the X
        // neighbour below is.
        Assert.Null(chests.Add(new Cell(0, 0, 1), 0));
        // The new chest takes its partner's facing 0 even though 5 was passed, becomes the left
        // half, and the first chest becomes the right half.
        Assert.Equal(first, chests.Add(beside, 5));
        chests.TryGet(beside, out ChestState joined);
        chests.TryGet(first, out ChestState old);
        Assert.Equal((0, ChestHalf.Left, (Cell?)first), (joined.Facing, joined.Half, joined.Partner));
        Assert.Equal((ChestHalf.Right, (Cell?)beside), (old.Half, old.Partner));
        // A paired chest takes no third; a cell holds one chest.
        Assert.Null(chests.Add(new Cell(2, 0, 0), 0));
        // Adding to a cell that already holds a chest throws instead of replacing it.
        Assert.Throws<ArgumentException>(() => chests.Add(first, 0));
        // Facings wrap every four turns, so 3 and −1 give the same right-hand direction.
        Assert.Equal(ChestConnections.Right(3), ChestConnections.Right(-1));

        // Remove returns the partner it split from and leaves that partner single; removing the
        // same cell again returns null.
        Assert.Equal(beside, chests.Remove(first));
        chests.TryGet(beside, out joined);
        Assert.Equal((ChestHalf.Single, (Cell?)null), (joined.Half, joined.Partner));
        Assert.Null(chests.Remove(first));
        // Once split, the freed half pairs again.
        Assert.Equal(beside, chests.Add(first, 2));
    }

    [Fact]
    public void EnderStorageBelongsToOnePlayerAtATime()
    {
        Session.Start();
        ENT_Player first = new GameObject("first").AddComponent<ENT_Player>(), second = new GameObject("second").AddComponent<ENT_Player>();
        // For creates the storage on first call and returns the same one while the owner stays.
        ChestSlots slots = EnderChestStorage.For(first);
        Item kept = New("kept");
        slots.Items[0] = kept;
        EnderChestStorage.KeepOwner(first);
        Assert.Same(slots, EnderChestStorage.For(first));
        Assert.Same(kept, slots.Items[0]);
        // Asking for another player makes a new, empty storage and destroys the items held in the
        // old one.
        ChestSlots other = EnderChestStorage.For(second);
        Assert.NotSame(slots, other);
        Assert.True(kept.hasBeenDestroyed);
        Assert.All(other.Items, Assert.Null);
        // A tick with another player drops the storage without adopting that player.
        EnderChestStorage.KeepOwner(first);
        Assert.NotSame(other, EnderChestStorage.For(second));
    }

    static Item Book(BookEnchant kind, int level, ISet<Item> inventory)
    {
        Item book = New("WK_MineKnuckleEnchantedBook");
        EnchantBooks.Apply(book, new EnchantBook(kind, level));
        // The book is set to a stack count of 1 and added to the shared inventory, so the anvil
        // sees it as owned.
        StackData.Set(book, 1);
        inventory.Add(book);
        return book;
    }

    [Fact]
    public void AnvilSpendsOneLevelOnlyWhenTheEnchantmentLandsAndReturnsTheBookOtherwise()
    {
        Item sword = New("WK_MineKnuckleDiamondSword");
        var inventory = new HashSet<Item> { sword };
        // Remove and give default to the inventory's own Remove and Add, and any test can swap
        // either one to force a failure.
        AnvilResult Apply(Item book, Func<Item, bool> remove = null, Func<Item, bool> give = null) =>
            new AnvilTransaction().TryApply(sword, book, inventory.Contains, remove ?? inventory.Remove, give ?? inventory.Add);
        int Sharpness() => EnchantRules.Item(sword.prefabName, sword.data)?.Power ?? 0;
        Item sharp = Book(BookEnchant.Sharpness, 3, inventory);

        // With only 6 points there is no level to spend, and the book stays in the inventory.
        MinecraftExperience.Load(6);
        Assert.Equal(AnvilResult.NoLevel, Apply(sharp));
        Assert.Contains(sharp, inventory);
        MinecraftExperience.Load(20);
        Assert.Equal(AnvilResult.Incompatible, Apply(Book(BookEnchant.Power, 1, inventory)));
        // A plain book is refused as not a book, the sword passed as its own book counts as
        // missing, and a book outside the inventory is missing too.
        Assert.Equal(AnvilResult.NotBook, Apply(New("WK_MineKnuckleBook")));
        Assert.Equal(AnvilResult.MissingItem, Apply(sword));
        Assert.Equal(AnvilResult.MissingItem, Apply(Book(BookEnchant.Sharpness, 1, new HashSet<Item>())));
        // A remove that reports false leaves the transfer rejected.
        Assert.Equal(AnvilResult.TransferRejected, Apply(sharp, i => false));
        // Experience changing while the book is taken aborts; a book that cannot be given back waits for recovery.
        var changed = new AnvilTransaction();
        Assert.Equal(AnvilResult.Changed, changed.TryApply(sword, sharp, inventory.Contains,
            i => { MinecraftExperience.Add(1); return inventory.Remove(i); }, i => false));
        Assert.Same(sharp, changed.RecoveryBook);
        // Once a transaction has reached its outcome it refuses any further apply, even with
        // working delegates.
        Assert.Equal(AnvilResult.AlreadyCommitted, changed.TryApply(sword, sharp, inventory.Contains, inventory.Remove, inventory.Add));
        Assert.True(changed.Recover(inventory.Add));
        // After recovery the sword is unchanged and the total is 21, including the point added
        // during the aborted apply.
        Assert.Equal((0, 21), (Sharpness(), MinecraftExperience.Total));

        // A level is spent keeping the share of the level reached: 21 is 5/11 into level 2, so 7 + 5/11 × 9 gives 11.
        Assert.Equal(AnvilResult.Success, Apply(sharp));
        Assert.Equal((3, 1, 11), (Sharpness(), MinecraftExperience.Level, MinecraftExperience.Total));
        Assert.True(sharp.hasBeenDestroyed);
        // A level 2 book cannot raise Sharpness 3.
        Assert.Equal(AnvilResult.NoUpgrade, Apply(Book(BookEnchant.Sharpness, 2, inventory)));
        Assert.Equal(AnvilResult.Success, Apply(Book(BookEnchant.Sharpness, 3, inventory)));
        // An equal-level book raises Sharpness 3 to 4; the total of 11 is 4/9 into level 1, so the
        // spent level leaves 4/9 × 7, rounded down to 3.
        Assert.Equal((4, 0, 3), (Sharpness(), MinecraftExperience.Level, MinecraftExperience.Total));
    }

    [Fact]
    public void EnchantDataParsesOnlyLegalValuesAndUpgradesWithinTheCaps()
    {
        Assert.NotNull(EnchantRules.ParseBook("1:6:3"));
        // A value out of range, a sign, too few fields or null each make the parse return null.
        foreach (string bad in new[] { "1:6:4", "2:0:1", "1:8:1", "1:0:+1", "1:0", null }) Assert.Null(EnchantRules.ParseBook(bad));
        // Two book entries on one item are rejected rather than one of them being picked.
        Assert.Null(EnchantRules.Book("WK_MineKnuckleEnchantedBook", new List<string> { "mineknuckle-book=1:0:1", "mineknuckle-book=1:0:2" }));
        // Book data counts only on the enchanted book's id.
        Assert.Null(EnchantRules.Book("WK_MineKnuckleBook", new List<string> { "mineknuckle-book=1:0:1" }));
        Assert.NotNull(EnchantRules.Item("WK_MineKnuckleBow", new List<string> { "mineknuckle-enchant=1:1:5:1:2:0:0" }));
        foreach (string bad in new[] { "1:0:1:0:0:0:0", "1:1:0:2:0:0:0", "1:1:0:0:0:0:0", "1:1:0:0:0:1:0" })
            Assert.Null(EnchantRules.Item("WK_MineKnuckleBow", new List<string> { "mineknuckle-enchant=" + bad }));

        HeroProfile Up(string id, HeroProfile current, BookEnchant kind, int level) => EnchantRules.Upgrade(id, current, new EnchantBook(kind, level));
        var sword = new HeroProfile(HeroKind.Sword, power: 3, fire: 1);
        // An equal level raises the enchantment by one and a higher level sets it to the book's
        // level; lower levels and a value already at 5 give null.
        Assert.Equal(4, Up("WK_MineKnuckleDiamondSword", sword, BookEnchant.Sharpness, 3).Power);
        Assert.Equal(5, Up("WK_MineKnuckleDiamondSword", sword, BookEnchant.Sharpness, 5).Power);
        Assert.Null(Up("WK_MineKnuckleDiamondSword", sword, BookEnchant.Sharpness, 2));
        Assert.Null(Up("WK_MineKnuckleDiamondSword", new HeroProfile(HeroKind.Sword, power: 5), BookEnchant.Sharpness, 5));
        Assert.Equal(2, Up("WK_MineKnuckleDiamondSword", sword, BookEnchant.FireAspect, 1).Fire);
        // A bow that already has fire refuses Flame, and Fire Aspect does not fit a bow at all.
        Assert.Null(Up("WK_MineKnuckleBow", new HeroProfile(HeroKind.Bow, fire: 1), BookEnchant.Flame, 1));
        Assert.Null(Up("WK_MineKnuckleBow", null, BookEnchant.FireAspect, 1));
        // A tool with no profile yet can still be enchanted when the kind fits it: an axe takes
        // Sharpness and a shovel Fortune.
        Assert.Equal(1, Up("WK_MineKnuckleIronAxe", null, BookEnchant.Sharpness, 1).Power);
        Assert.Equal(3, Up("WK_MineKnuckleDiamondShovel", null, BookEnchant.Fortune, 3).Fortune);
        Assert.Null(Up("WK_MineKnuckleTrident", null, BookEnchant.Power, 1));
        Assert.Null(Up("WK_MineKnuckleMace", null, BookEnchant.Sharpness, 1));
    }

    [Fact]
    public void JokeBookWrapsEachParagraphAndKeepsLongWordsWhole()
    {
        // Width is the character count, so each line may hold at most five characters.
        Func<string, float> width = text => text.Length;
        // Runs of spaces collapse to one, and a blank line between paragraphs is kept as an empty
        // line.
        Assert.Equal(new[] { "ab cd", "ef" }, JokeBookContent.Wrap("ab  cd ef", 5, width));
        Assert.Equal(new[] { "a", "", "b" }, JokeBookContent.Wrap("a\n\nb", 5, width));
        // A word wider than the limit goes on a line of its own, uncut.
        Assert.Equal(new[] { "tiny", "enormous", "x" }, JokeBookContent.Wrap("tiny enormous x", 5, width));
        // Null text gives one empty line, not an empty array.
        Assert.Equal(new[] { "" }, JokeBookContent.Wrap(null, 5, width));
        // Both languages must have the same number of entries.
        Assert.Equal(JokeBookContent.Ru.Length, JokeBookContent.En.Length);
    }
}
