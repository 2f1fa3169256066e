/*
 * Drives the plug-in's hooks into the game through xUnit facts, most of which start a session
 * (often a run too) and steer the host with text commands such as "frames", "press", "turn" and
 * "console". The helpers share the session's log: Mark records how long it is, and Since returns
 * only what was written after that point, so each check sees the lines from one action.
 * Session.Private reads a private field of a plug-in object, and Loose lists the active item
 * objects in the scene. Pure rule classes are also called directly with worked values beside the
 * in-game scenarios. Some facts create folders on disk and delete them in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MineKnuckle;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

/// The jobs that hook the game's own objects: pickups, ambient encounters, the terminal shop, the
/// recycler, the flare gun, the music and the announcement export.
public class GameHookTests
{
    /// Every roll of the plug-in's ambient dice comes up 7: a creeper for a ground enemy, a horseman
    /// for a bloodbug.
    sealed class Sevens : System.Random { public override int Next(int max) => Math.Min(7, max - 1); }

    /// <summary>
    /// CallerFilePath fills the default argument with the calling source file's path at build time,
    /// so the folder found here holds this test file and its Data folder, wherever the tests run
    /// from.
    /// </summary>
    static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
    /// <summary>
    /// Uses the invariant culture so a negative fraction such as -45.5 is written with a period,
    /// the same on every machine.
    /// </summary>
    static string Num(float value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Length of the log text so far. Pair it with Since to keep earlier facts' output out of an
    /// assertion.
    /// </summary>
    static int Mark => Session.Log.GetStringBuilder().Length;
    /// <summary>
    /// Text appended to the log after the given Mark.
    /// </summary>
    static string Since(int mark) => Session.Log.ToString().Substring(mark);

    /// <summary>
    /// Unsorted and limited to active objects. That is why a pickup that has been swapped out and
    /// deactivated no longer shows here.
    /// </summary>
    static Item_Object[] Loose() => UnityEngine.Object.FindObjectsByType<Item_Object>(FindObjectsSortMode.None);

    /// <summary>
    /// Finds the console command name by its handler instead of hard-coding it. The search walks
    /// each command state in the console's private "states" list and returns the first command
    /// whose callback includes a method declared in DeveloperAccess. It returns null if no command
    /// qualifies.
    /// </summary>
    static string DeveloperCommand()
    {
        foreach (CommandConsole.CommandState state in (IEnumerable)Session.Private(CommandConsole.instance, "states"))
            foreach (CommandConsole.Command command in state.commandList)
                if (command.callback.GetInvocationList().Any(d => d.Method.DeclaringType == typeof(DeveloperAccess))) return command.name;
        return null;
    }

    [Fact]
    public void GamePickupsBecomeTheModsItemsWhoseBatteryNeverDrains()
    {
        Session.Start();
        Session.StartRun("builder");
        Transform cam = ENT_Player.GetPlayer().cam.transform;
        // A point 1.4 units ahead of the camera along z, near the floor at height 0.17.
        Vector3 ahead = new Vector3(cam.position.x, 0.17f, cam.position.z + 1.4f);
        // 2.8 back from the spot ahead puts the scanner 1.4 behind the camera, so a 180° turn
        // later faces it.
        Item_Object scanner = CL_AssetManager.SpawnItem("Item_HandScanner", ahead + Vector3.back * 2.8f);
        CL_AssetManager.SpawnItem("Item_Flashlight", ahead);
        CL_AssetManager.SpawnItem("Item_Food_Beans", ahead + Vector3.left * 3f);
        CL_AssetManager.SpawnItem("Item_Rebar_Return", ahead + Vector3.left * 5f);
        Host.Run("frames 3");
        // ToDictionary throws on a repeated prefab name, so this line also shows that each
        // replaced pickup leaves exactly one active object.
        Dictionary<string, Item_Object> loose = Loose().ToDictionary(o => o.itemData.prefabName);
        Assert.Equal(new[] { "Item_HandScanner", "WK_MineKnuckleCookedBeef", "WK_MineKnuckleTorch", "WK_MineKnuckleTrident" }, loose.Keys.OrderBy(k => k));
        // The beans pickup becomes a stack of sixteen cooked beef.
        Assert.Equal(16, StackData.Count(loose["WK_MineKnuckleCookedBeef"].itemData));
        // The torch keeps the flashlight's position, compared to three decimals.
        Assert.Equal(ahead.x, loose["WK_MineKnuckleTorch"].transform.position.x, 3);

        // The player looks down at the torch and uses it: the game's switch is skipped for it.
        Host.Run("turn 0 " + Num(-Mathf.Atan2(cam.position.y - 0.15f, 1.4f) * Mathf.Rad2Deg));
        // The pitch above aims at the torch: atan2 of the camera's height above y 0.15 over the
        // 1.4 distance, negated to look down. For example, a camera at y 1.55 gives atan2(1.4,
        // 1.4) = 45, so the command is "turn 0 -45".
        Host.Run("press Interact");
        // The hover text confirms the player is aiming at the torch before the frames run.
        Assert.Equal("TORCH", CL_UIManager.instance.description);
        Host.Run("frames 5");
        // The torch is still an Item_Object_Flashlight, yet after using it the light stays off and
        // its battery stays full at 1.
        var torch = Assert.IsType<Item_Object_Flashlight>(loose["WK_MineKnuckleTorch"]);
        Assert.False(torch.on);
        Assert.Equal(1f, torch.battery);
        // The game's own scanner still switches on and drains.
        Host.Run("turn 180 0");
        Host.Run("press Interact");
        Host.Run("frames 5");
        Assert.True(((Item_Object_Flashlight)scanner).on);
        Assert.True(((Item_Object_Flashlight)scanner).battery < 1f);
    }

    /// <summary>
    /// Checks the mapping from a game item to the plug-in's replacement prefab, where null means
    /// the item is left as it is.
    /// </summary>
    [Fact]
    public void WorldLootTargetsFollowTheBaseDatabaseHandItem()
    {
        Session.Start();
        Item Data(string prefab) => CL_AssetManager.CreateItem(prefab);
        // A bare Item with only a lower-case prefab name still maps to the torch.
        Assert.Equal("WK_MineKnuckleTorch", WorldLoot.Target(new Item { prefabName = "item_flashlight" }));
        Assert.Equal("WK_MineKnuckleCookedBeef", WorldLoot.Target(Data("Item_Food_Beans")));
        Assert.Null(WorldLoot.Target(Data("Item_Flaregun")));
        Assert.Null(WorldLoot.Target(Data("Item_HandScanner")));
        // A flashlight marked used gets no replacement, unlike a fresh one.
        Item used = Data("Item_Flashlight");
        used.used = true;
        Assert.Null(WorldLoot.Target(used));
        // An item that is already the plug-in's gets null, so it is not replaced a second time.
        Assert.Null(WorldLoot.Target(new Item { prefabName = "WK_MineKnuckleTorch" }));
        Assert.Null(WorldLoot.Target(null));
    }

    [Fact]
    public void GroundEnemiesAndBloodbugsFromTheGamesSpawnersBecomeAtMostSixEncounters()
    {
        Session.Start();
        Session.StartRun("builder");
        // Swaps the runner's private ambient generator for Sevens, so every encounter roll is 7
        // and the outcome is fixed.
        AccessTools.Field(typeof(LuckyEventRunner), "ambientRandom").SetValue(Session.Plugin.Lucky, new Sevens());
        Transform level = UnityEngine.Object.FindObjectsByType<M_Level>(FindObjectsSortMode.None)[0].transform;
        // Seven crawler spawners and one bloodbug spawner (index 7), 4 units apart along x from
        // -14 to 14 at z 10, all under the first level.
        for (int i = 0; i < 8; i++)
        {
            var spawner = new GameObject("Spawner").AddComponent<UT_SPT_Spawner>();
            spawner.transform.SetParent(level, false);
            spawner.transform.position = new Vector3(-14f + 4f * i, 0f, 10f);
            spawner.entries.Add(new UT_SPT_Spawner.Entry { id = "den", prefab = CL_AssetManager.GetAssetGameObject(i == 7 ? "DEN_Bloodbug" : "DEN_Crawler") });
        }
        Host.Run("frames 8");
        // Includes inactive objects because replaced natives are deactivated, not destroyed. A
        // valid scene and the "(Clone)" suffix keep only instantiated copies and drop prefab
        // assets.
        Denizen[] natives = UnityEngine.Object.FindObjectsByType<Denizen>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(d => d.gameObject.scene.IsValid() && d.name.EndsWith("(Clone)")).ToArray();
        Assert.Equal(8, natives.Length);
        // Eight natives spawn but only six are switched off, so two crawlers stay as themselves.
        Assert.Equal(6, natives.Count(d => !d.gameObject.activeSelf));
        // The bloodbug is among the six that were swapped.
        Assert.False(natives.Single(d => d is DEN_Bloodbug).gameObject.activeSelf);
        var kinds = UnityEngine.Object.FindObjectsByType<LuckyMobEntity>(FindObjectsSortMode.None).Select(m => m.Kind).ToList();
        // Five crawlers became creepers. The bloodbug's horseman shows up as a SkeletonHorse and a
        // Skeleton, because no ground roll of 7 yields a skeleton.
        Assert.Equal(5, kinds.Count(k => k == LuckyMobKind.Creeper));
        Assert.Contains(LuckyMobKind.SkeletonHorse, kinds);
        Assert.Contains(LuckyMobKind.Skeleton, kinds);
    }

    [Fact]
    public void AmbientOddsKindsAndSpawnHomes()
    {
        // Counts the encounters over the rolls 0 to 99.
        var creepers = Enumerable.Range(0, 100).Count(t => AmbientEcologyRules.Choose(NativeEncounterSource.GroundEnemy, t) == AmbientEncounter.Creeper);
        var skeletons = Enumerable.Range(0, 100).Count(t => AmbientEcologyRules.Choose(NativeEncounterSource.GroundEnemy, t) == AmbientEncounter.Skeleton);
        var horsemen = Enumerable.Range(0, 100).Count(t => AmbientEcologyRules.Choose(NativeEncounterSource.Bloodbug, t) == AmbientEncounter.Horseman);
        // For a ground enemy, 9 rolls give a creeper and 3 a skeleton, so 88 of 100 stay native.
        // For a bloodbug, 8 of 100 give a horseman.
        Assert.Equal((9, 3, 8), (creepers, skeletons, horsemen));
        // Roll 11 is one of the three skeleton rolls.
        Assert.Equal(AmbientEncounter.Skeleton, AmbientEcologyRules.Choose(NativeEncounterSource.GroundEnemy, 11));
        // A roll outside 0 to 99, and any roll for an Other source, stays Native.
        Assert.Equal(AmbientEncounter.Native, AmbientEcologyRules.Choose(NativeEncounterSource.GroundEnemy, -1));
        Assert.Equal(AmbientEncounter.Native, AmbientEcologyRules.Choose(NativeEncounterSource.Other, 0));

        Session.Start();
        Denizen Make(string id) => UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject(id)).GetComponent<Denizen>();
        Assert.Equal(NativeEncounterSource.GroundEnemy, AmbientNativeSpawn.Kind(Make("DEN_SlugGrub")));
        Assert.Equal(NativeEncounterSource.Other, AmbientNativeSpawn.Kind(Make("DEN_Roach")));
        // A bloodbug set to always target the player counts as Other, so it is never swapped for
        // an encounter.
        var hunter = (DEN_Bloodbug)Make("DEN_Bloodbug");
        hunter.alwaysTargetPlayer = true;
        Assert.Equal(NativeEncounterSource.Other, AmbientNativeSpawn.Kind(hunter));

        // A spawn the game forces by id, or one that spawns a denizen outside any level, has no room.
        M_Level level = new GameObject("Level").AddComponent<M_Level>();
        var spawner = new GameObject("Spawner").AddComponent<UT_SPT_Spawner>();
        spawner.transform.SetParent(level.transform, false);
        // Turning off spawn-on-start leaves only the explicit Spawn("den") call below, which is
        // the forced spawn by id.
        spawner.spawnOnStart = false;
        spawner.entries.Add(new UT_SPT_Spawner.Entry { id = "den", prefab = CL_AssetManager.GetAssetGameObject("DEN_Crawler") });
        spawner.Spawn("den");
        Denizen forced = UnityEngine.Object.FindObjectsByType<Denizen>(FindObjectsSortMode.None).Single(d => d.name.EndsWith("(Clone)") && d is DEN_Crawler);
        // Reparenting under the level and keeping the world position (true) still gives no room.
        // What decides is how the denizen was spawned, not where it ends up.
        forced.transform.SetParent(level.transform, true);
        Assert.Null(AmbientNativeSpawn.SourceRoom(forced));
        // A denizen instantiated outside any level has no room.
        Assert.Null(AmbientNativeSpawn.SourceRoom(Make("DEN_Hopper")));
        // A denizen placed directly under the level gets back that same M_Level instance.
        Denizen placed = Make("DEN_Phage");
        placed.transform.SetParent(level.transform, false);
        Assert.Same(level, AmbientNativeSpawn.SourceRoom(placed));

        // The result turns true as soon as any handler is subscribed to the denizen's _OnDeath
        // event.
        Assert.False(AmbientNativeSpawn.HasExternalListeners(placed));
        placed._OnDeath += _ => { };
        Assert.True(AmbientNativeSpawn.HasExternalListeners(placed));
    }

    [Fact]
    public void TerminalTabSellsOneOfferPerTerminalForTheGamesRoaches()
    {
        Session.Start();
        Session.StartRun("builder");
        // Creates a terminal, uses it, and opens the plug-in's tab through the adapter's button.
        OS_Manager os = OS_Manager.CreateComputer(new Vector3(0f, 1f, 3f));
        os.Use();
        Host.Run("frames 3");
        var adapter = os.window.GetComponent<MinecraftTerminalAdapter>();
        adapter.TabButton.onClick.Invoke();
        Host.Run("frames 2");
        Assert.True(TerminalShop.Visible);
        var view = adapter.ContentRoot.GetComponent<TerminalShopView>();
        // The buy button is private to the view. It starts disabled because the run has no
        // roaches.
        var buy = (UnityEngine.UI.Button)Session.Private(view, "buy");
        Assert.False(buy.interactable);

        // The false argument adds run roaches. The later call with true fills the bank, which
        // globalRoaches reports.
        CL_GameManager.AddRoaches(5, false);
        Host.Run("frames 2");
        Assert.True(buy.interactable);
        // Records the bag size so that only items added by this purchase are checked.
        int bag = Inventory.instance.bagItems.Count;
        buy.onClick.Invoke();
        Host.Run("frames 2");
        Assert.Equal(TerminalPurchaseResult.Success, Session.Private(view, "receipt"));
        Assert.Equal(2, CL_GameManager.runRoaches); // the cheapest perk card costs 3
        // Any() proves at least one item arrived, and All() proves each new item is the plug-in's.
        Assert.True(Inventory.instance.bagItems.Skip(bag).Any() && Inventory.instance.bagItems.Skip(bag).All(i => ItemCatalog.IsMine(i.prefabName)));

        // One purchase per terminal: the lucky blocks, paid from the bank, are refused now.
        CL_GameManager.AddRoaches(50, true);
        ((UnityEngine.UI.Button[])Session.Private(view, "cards"))[(int)TerminalOffer.Lucky].onClick.Invoke();
        // Even with 50 roaches in the bank and the lucky card selected, the buy button stays
        // disabled after the first purchase.
        Host.Run("frames 2");
        Assert.False(buy.interactable);
        var session = (TerminalShopSession)Session.Private(view, "session");
        // Lucky blocks cost 10, within the bank's 50, so only the one-purchase rule refuses the
        // sale.
        Assert.Equal(10, session.Cost(TerminalOffer.Lucky));
        Assert.Equal(TerminalPurchaseResult.AlreadyBought, session.Buy(TerminalOffer.Lucky));
        // The refused purchase leaves the bank untouched at 50.
        Assert.Equal(50, CL_GameManager.globalRoaches);

        // Iron Knuckle and the game's blockperks flag close the tab to purchases.
        CL_GameManager.SetGameFlag("blockperks", true, "", false, false);
        // CanInteract follows the blockperks flag both ways.
        Assert.False(adapter.CanInteract);
        CL_GameManager.SetGameFlag("blockperks", false, "", false, false);
        Assert.True(adapter.CanInteract);
        // Iron Knuckle mode also closes the tab to purchases.
        CL_GameManager.gMan.ironKnuckle = true;
        Assert.False(adapter.CanInteract);
    }

    [Fact]
    public void TerminalPurchaseRollsBackAndRefundsEveryFailure()
    {
        int wallet = 0, rollbacks = 0, commits = 0;
        bool bought = false;
        // Each call gets a new TerminalPurchase but shares the wallet and counters, so effects add
        // up across calls. Paying passes a signed amount that is added to the wallet.
        TerminalPurchaseResult Try(int cost, Func<bool> prepare, Func<bool> grant, Action commit = null) =>
            new TerminalPurchase().Try(cost, () => bought, () => wallet, a => wallet += a, prepare, grant, () => rollbacks++, commit ?? (() => commits++));

        // 2 roaches against a cost of 3 is refused before anything else runs.
        wallet = 2;
        Assert.Equal(TerminalPurchaseResult.InsufficientFunds, Try(3, () => true, () => true));
        // A zero cost still charges one roach, so the wallet goes from 2 to 1. Commit runs once
        // and rollback not at all.
        Assert.Equal(TerminalPurchaseResult.Success, Try(0, () => true, () => true));
        Assert.Equal((1, 0, 1), (wallet, rollbacks, commits)); // a free offer still costs one roach
        wallet = 10;
        // A failed prepare step rolls back and refunds, so the wallet stays at 10.
        Assert.Equal(TerminalPurchaseResult.Failed, Try(4, () => false, () => true));
        Assert.Equal((10, 1), (wallet, rollbacks));
        Assert.Equal(TerminalPurchaseResult.Failed, Try(4, () => true, () => false));
        Assert.Equal((10, 2), (wallet, rollbacks));
        // A commit that throws also rolls back and refunds. The commit counter stays at 1 because
        // the throwing commit replaces the counting one.
        Assert.Equal(TerminalPurchaseResult.Failed, Try(4, () => true, () => true, () => throw new InvalidOperationException()));
        Assert.Equal((10, 3, 1), (wallet, rollbacks, commits));
        // A grant that throws is caught and handled like a false grant: Failed, refunded, rollback
        // count 4.
        Assert.Equal(TerminalPurchaseResult.Failed, Try(4, () => true, () => throw new InvalidOperationException()));
        Assert.Equal((10, 4), (wallet, rollbacks));
        // Once the offer counts as bought, Try reports AlreadyBought before it looks at funds.
        bought = true;
        Assert.Equal(TerminalPurchaseResult.AlreadyBought, Try(4, () => true, () => true));

        // A nested Try on the same instance, started from inside prepare, is refused with Busy
        // while the outer purchase is still running.
        var purchase = new TerminalPurchase();
        TerminalPurchaseResult inner = TerminalPurchaseResult.Success;
        bought = false;
        purchase.Try(1, () => false, () => wallet, a => wallet += a, () => { inner = purchase.Try(1, () => false, () => wallet, a => { }, () => true, () => true, () => { }, () => { }); return true; },
            () => true, () => { }, () => { });
        Assert.Equal(TerminalPurchaseResult.Busy, inner);
    }

    [Fact]
    public void TerminalOffersRollTheirRewards()
    {
        // The fixed seed makes each roll repeat from run to run.
        var random = new System.Random(5);
        // The lucky offer is a single stack of ten lucky blocks.
        var lucky = TerminalShopRules.Roll(TerminalOffer.Lucky, random).Single();
        Assert.Equal((ItemCatalog.BlockId(BlockKind.LuckyBlock), 10), (lucky.Id, lucky.Count));
        for (int i = 0; i < 40; i++)
        {
            var blocks = TerminalShopRules.Roll(TerminalOffer.Blocks, random);
            // Each blocks roll gives three different block ids, each filled to its own stack
            // limit.
            Assert.Equal(3, blocks.Select(b => b.Id).Distinct().Count());
            Assert.All(blocks, b => Assert.Equal(ItemCatalog.StackLimit(b.Id), b.Count));
            // Lucky blocks, bedrock and torches are never part of a blocks roll.
            Assert.DoesNotContain(blocks, b => b.Id == ItemCatalog.BlockId(BlockKind.LuckyBlock) || b.Id == ItemCatalog.BlockId(BlockKind.Bedrock)
                || b.Id == ItemCatalog.BlockId(BlockKind.Torch));
            var tool = TerminalShopRules.Roll(TerminalOffer.Tool, random);
            Assert.Contains(tool[0].Id, TerminalShopRules.Tools);
            // A bow comes with 64 arrows and a mace with 16 wind charges. Every other tool comes
            // alone.
            if (tool[0].Id == "WK_MineKnuckleBow") Assert.Equal(("WK_MineKnuckleArrow", 64), (tool[1].Id, tool[1].Count));
            else if (tool[0].Id == "WK_MineKnuckleMace") Assert.Equal(("WK_MineKnuckleWindCharge", 16), (tool[1].Id, tool[1].Count));
            else Assert.Single(tool);
        }
        // An offer value with no rule, such as 7, throws instead of returning nothing.
        Assert.Throws<ArgumentOutOfRangeException>(() => TerminalShopRules.Roll((TerminalOffer)7, random));
    }

    [Fact]
    public void RecyclerCountsDiamondsAsCurrencyAtFullWorth()
    {
        Session.Start();
        Session.StartRun("builder");
        var recycler = new GameObject("Recycler");
        recycler.transform.position = new Vector3(0f, 0.5f, 4f);
        // A trigger collider, so dropped item objects pass into the recycler.
        recycler.AddComponent<BoxCollider>().isTrigger = true;
        recycler.AddComponent<ENV_Recycler>();
        // Places the item's drop object at the recycler, activates it, and runs two frames so the
        // trigger can act.
        void Drop(Item item) { Item_Object o = item.GetDropObject(true); o.transform.position = recycler.transform.position; o.gameObject.SetActive(true); Host.Run("frames 2"); }

        // 12 diamonds pay 12 roaches plus one bonus for a worth of 10 or more, giving 13.
        Drop(Session.Plugin.Registry.CreateWorldItem("WK_MineKnuckleDiamond", 12));
        Assert.Equal(13, CL_GameManager.runRoaches); // 12, and one for a worth of 10 or more
        // 3 diamonds add 3 with no bonus, giving 16.
        Drop(Session.Plugin.Registry.CreateWorldItem("WK_MineKnuckleDiamond", 3));
        Assert.Equal(16, CL_GameManager.runRoaches);
        Drop(CL_AssetManager.CreateItem("Item_Hammer"));
        Assert.Equal(18, CL_GameManager.runRoaches); // the game's own items still recycle at half worth
        // Sticks add nothing and are not taken.
        Drop(Session.Plugin.Registry.CreateWorldItem("WK_MineKnuckleStick", 12));
        Assert.Equal(18, CL_GameManager.runRoaches); // the plug-in's other items are worth nothing and stay
        // Single also shows that neither the diamonds nor the hammer left an active item object.
        Assert.Equal("WK_MineKnuckleStick", Loose().Single().itemData.prefabName);
    }

    [Fact]
    public void FlareGunRoundsFlyAsFireworks()
    {
        Session.Start();
        Session.StartRun("builder");
        // Puts a flare gun straight into the hand. Holding and then releasing the right hand fires
        // it.
        Inventory.instance.AddItemToHand(CL_AssetManager.CreateItem("Item_Flaregun"), 1);
        Host.Run("frames 2");
        int mark = Mark;
        Host.Run("hold Hand-Right");
        Host.Run("release Hand-Right");
        // The fired round is tracked as one flight in the plug-in's effects view.
        TrialFxView view = UnityEngine.Object.FindObjectsByType<TrialFxView>(FindObjectsSortMode.None).Single();
        Assert.Single((IList)Session.Private(view, "flights"));
        Assert.DoesNotContain("[Error", Since(mark));
        EngineHost.RunFrames(2, 0.3f);
        // Runs at most 30 steps of two frames, stopping as soon as the flight list empties.
        for (int i = 0; i < 30 && ((IList)Session.Private(view, "flights")).Count > 0; i++) Host.Run("frames 2");
        Assert.Empty((IList)Session.Private(view, "flights"));
        // After the flight ends, the view's used counter exceeds 50.
        Assert.True((int)Session.Private(view, "used") > 50); // the burst

        // A round counts only when both the weapon prefab and the projectile name match: the rebar
        // with "flare" and the flare gun with "Projectile" both fail.
        Assert.False(TrialFxRules.IsFlareRound("Item_Rebar_Return", "flare"));
        Assert.False(TrialFxRules.IsFlareRound("Item_Flaregun", "Projectile"));
        // Expected fuse values: (1, 0.5) gives 0.465, a negative first argument with 0 gives 0.72,
        // and a very small second argument gives a short 0.012.
        Assert.Equal(0.465f, TrialFxRules.Fuse(1f, 0.5f), 4);
        Assert.Equal(0.72f, TrialFxRules.Fuse(-3f, 0f), 4);
        Assert.Equal(0.012f, TrialFxRules.Fuse(0.5f, 0.01f), 4);
        // Trail counts due between two times: 0.04 to 0.11 gives 2, and 0 to 3 gives 5.
        Assert.Equal(2, TrialFxRules.DueTrails(0.04f, 0.11f));
        Assert.Equal(5, TrialFxRules.DueTrails(0f, 3f));
        Assert.Equal(1, TrialFxRules.Variants("firework_launch"));
    }

    /// <summary>
    /// Makes the root/kind folder and copies the test data's silence.ogg into it under the given
    /// name, overwriting any earlier copy.
    /// </summary>
    static void Music(string root, string kind, string file) { Directory.CreateDirectory(Path.Combine(root, kind)); File.Copy(Path.Combine(Here(), "Data", "silence.ogg"), Path.Combine(root, kind, file), true); }

    [Fact]
    public void BundledMusicPlaysInTheMenuAndTheRunAndMutesTheSoundtrack()
    {
        // The bundle is a Music folder beside the plug-in's assembly. The finally block deletes it
        // so later facts see no bundle.
        string bundle = Path.Combine(Path.GetDirectoryName(typeof(MineKnucklePlugin).Assembly.Location), "Music");
        try
        {
            Music(bundle, "Menu", "menu.ogg");
            Music(bundle, "Game", "game.ogg");
            Session.Start();
            // The game's first music source is its soundtrack player.
            AudioSource soundtrack = AudioManager.instance.music[0];
            EngineHost.RunFrames(12, 0.25f);
            Assert.Contains("Music: 1 menu / 1 game tracks; source=bundled", Session.Log.ToString());
            Assert.Contains("Minecraft music started: menu / menu.ogg", Session.Log.ToString());
            // The soundtrack keeps playing but is muted while the plug-in's track plays.
            Assert.True(soundtrack.mute && soundtrack.isPlaying);
            Session.StartRun("builder");
            EngineHost.RunFrames(12, 0.25f);
            Assert.Contains("Minecraft music started: game / game.ogg", Session.Log.ToString());
            // A block's place sound and a game sound effect stay audible.
            MinecraftAudio.Place(BlockKind.Stone, Vector3.zero);
            // A one-channel, 4410-sample clip at 44100 Hz, a tenth of a second, played through the
            // game's own sound path.
            AudioManager.PlaySound(AudioClip.Create("effect", 4410, 1, 44100, false), Vector3.zero, 1f, 1f, 0f, false, 0f, null, "");
            EngineHost.RunFrames(2);
            // Mute is true exactly for the soundtrack source and false for every other source, the
            // plug-in's music included.
            Assert.All(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), audio => Assert.Equal(audio == soundtrack, audio.mute));
        }
        finally { Directory.Delete(bundle, true); }
    }

    [Fact]
    public void WithoutBundledMusicTheConfiguredInstallIsReadOrNothingPlays()
    {
        Session.Start();
        EngineHost.RunFrames(12, 0.25f);
        // No bundle and no configured install leave both playlists empty.
        Assert.Contains("Music: 0 menu / 0 game tracks", Session.Log.ToString());
        Assert.DoesNotContain("Minecraft music started", Session.Log.ToString());
        // With nothing to play, the game's soundtrack is not muted.
        Assert.False(AudioManager.instance.music[0].mute);
        AudioManager manager = AudioManager.instance;
        AudioSource Source(AudioMixerGroup group) { var made = new GameObject("Sound").AddComponent<AudioSource>(); made.outputAudioMixerGroup = group; return made; }
        AudioSource own = Source(manager.soundtrackMixer);
        // Any source other than the plug-in's own that routes to the soundtrack group counts.
        Assert.True(MusicRouting.IsSoundtrack(Source(manager.soundtrackMixer), own, manager.soundtrackMixer, manager.gameMixer, manager.UIMixer));
        Assert.False(MusicRouting.IsSoundtrack(own, own, manager.soundtrackMixer, manager.gameMixer, manager.UIMixer));
        // A UI-group source does not count when a game group is given. With both the game and UI
        // groups unknown, the next line shows the same source counting.
        Assert.False(MusicRouting.IsSoundtrack(Source(manager.UIMixer), own, manager.soundtrackMixer, manager.gameMixer, null));
        Assert.True(MusicRouting.IsSoundtrack(Source(manager.UIMixer), own, manager.soundtrackMixer, null, null));
        // A source with no output group never counts, and no source counts when the soundtrack
        // group is unknown.
        Assert.False(MusicRouting.IsSoundtrack(Source(null), own, manager.soundtrackMixer, null, null));
        Assert.False(MusicRouting.IsSoundtrack(Source(manager.soundtrackMixer), own, null, null, null));

        // An install named in the config: its asset index lists hashed objects.
        string install = Path.Combine(Session.Folder, "install");
        // Four 40-character hashes. The first two characters name the objects subfolder, as in aa
        // and bb.
        string menu = new string('a', 40), game = new string('b', 40), nether = new string('c', 40), missing = new string('d', 40);
        // Only three hashed files are written; the "missing" hash has no file.
        foreach (string hash in new[] { menu, game, nether }) Music(Path.Combine(install, "assets", "objects"), hash.Substring(0, 2), hash);
        Directory.CreateDirectory(Path.Combine(install, "assets", "indexes"));
        // The index lists a menu track, a game track with its keys in the other order, a nether
        // track under game/nether, and a game track whose file is absent.
        File.WriteAllText(Path.Combine(install, "assets", "indexes", "19.json"), "{\"objects\": {"
            + "\"minecraft/sounds/music/menu/menu1.ogg\": {\"hash\": \"" + menu + "\", \"size\": 1},"
            + "\"minecraft/sounds/music/game/calm1.ogg\": {\"size\": 1, \"hash\": \"" + game + "\"},"
            + "\"minecraft/sounds/music/game/nether/nether1.ogg\": {\"hash\": \"" + nether + "\"},"
            + "\"minecraft/sounds/music/game/calm2.ogg\": {\"hash\": \"" + missing + "\"}}}");
        MusicCatalog found = MusicCatalog.Discover(install, _ => { });
        Assert.Equal(new[] { Path.Combine(install, "assets", "objects", "aa", menu) }, found.Menu);
        // Only calm1 reaches the game list: the nested nether track and the track with no file are
        // left out.
        Assert.Equal(new[] { Path.Combine(install, "assets", "objects", "bb", game) }, found.Game);
        // With no Music folder beside the plug-in, the assets folder is read instead, Bundled is
        // false, and the menu list is the same as Discover's.
        MusicCatalog legacy = MusicCatalog.WithBundle(Session.Folder, Path.Combine(install, "assets"), _ => { });
        Assert.False(legacy.Bundled);
        Assert.Equal(found.Menu, legacy.Menu);

        string config = Path.Combine(Session.Folder, "BepInEx", "config", MineKnucklePlugin.Guid + ".cfg");
        // Writes the install path into the config's MinecraftDirectory key. The session then
        // restarts from the same folder so it reads the edited config.
        File.WriteAllText(config, File.ReadAllText(config).Replace("MinecraftDirectory = ", "MinecraftDirectory = " + install));
        Session.Start(Session.Folder);
        EngineHost.RunFrames(12, 0.25f);
        Assert.Contains("Music: 1 menu / 1 game tracks; source=legacy local assets.", Session.Log.ToString());
        Assert.Contains("Minecraft music started: menu / " + menu, Session.Log.ToString());
        Assert.True(AudioManager.instance.music[0].mute);
    }

    [Fact]
    public void BundledPlaylistsTakeNonEmptyOggsInOrderAndFillEachOther()
    {
        // A fresh temporary folder per run, so earlier files cannot leak in.
        string folder = Path.Combine(Path.GetTempPath(), "mk-tests", Guid.NewGuid().ToString("N"));
        Music(Path.Combine(folder, "Music"), "Game", "b.ogg");
        // The upper-case extension still counts as an ogg.
        Music(Path.Combine(folder, "Music"), "Game", "a.OGG");
        File.WriteAllText(Path.Combine(folder, "Music", "Game", "notes.txt"), "x");
        // A zero-length ogg and the text file are skipped.
        File.WriteAllBytes(Path.Combine(folder, "Music", "Game", "empty.ogg"), new byte[0]);
        MusicCatalog bundled = MusicCatalog.WithBundle(folder, "", _ => { });
        Assert.True(bundled.Bundled);
        // The list is ordered by file name, so a.OGG comes before b.ogg even though it was copied
        // second.
        Assert.Equal(new[] { "a.OGG", "b.ogg" }, bundled.Game.Select(Path.GetFileName));
        // With no Menu folder, the menu playlist reuses the game list.
        Assert.Equal(bundled.Game, bundled.Menu);

    }

    [Fact]
    public void DeveloperModeExportsAnnouncerClipsOnF10AndEveryTwentySeconds()
    {
        Session.Start();
        // Builds a readable clip of 100 mono samples at 8000 Hz, alternating 0.5 and -2. The -2
        // lies outside the valid range and is exported as full negative scale.
        AudioClip Clip(string name, bool stream = false)
        {
            AudioClip clip = AudioClip.Create(name, 100, 1, 8000, stream);
            clip.SetData(Enumerable.Range(0, 100).Select(i => i % 2 == 0 ? 0.5f : -2f).ToArray(), 0);
            return clip;
        }
        var category = new AnnouncementController.Category { name = "warnings", tone = Clip("tone") };
        // The tab in the subtitle is written as a space in the tab-separated index.
        category.announcements.Add(new AnnouncementController.Announcement { clip = Clip("ANN_Rise"), subtitle = "It\trises" });
        AnnouncementController.instance.announcementCategories.Add(category);
        string folder = Path.Combine(BepInEx.Paths.BepInExRootPath, "MineKnuckle", "Recordings");

        // F10 does nothing before developer mode: no folder is created.
        Host.Run("press F10");
        Assert.False(Directory.Exists(folder));
        // Turns developer mode on through the command found by its handler. The export then runs
        // by itself within the next three frames.
        Host.Run("console " + DeveloperCommand() + " on");
        Host.Run("frames 3");
        string index = Path.Combine(folder, "index.tsv");
        // Files are named clip_samples_rate_channels. The length is 100 / 8000 = 0.0125 s, written
        // as 0.013. The category's tone is listed under "tones" with an empty subtitle.
        Assert.Equal(new[] { "file\tclip\tcategory\tseconds\tchannels\trate\tsubtitle", "ANN_Rise_100_8000_1.wav\tANN_Rise\twarnings\t0.013\t1\t8000\tIt rises",
            "tone_100_8000_1.wav\ttone\ttones\t0.013\t1\t8000\t" }, File.ReadAllLines(index));
        byte[] wave = File.ReadAllBytes(Path.Combine(folder, "ANN_Rise_100_8000_1.wav"));
        // 244 bytes is a 44-byte header plus 100 samples of two bytes each.
        Assert.Equal(244, wave.Length);
        // The RIFF size is 244 - 8 = 236, the sample rate at offset 24 is 8000, and the data size
        // at offset 40 is 100 × 2 = 200.
        Assert.Equal(("RIFF", 236, "WAVE", 8000, 200), (System.Text.Encoding.ASCII.GetString(wave, 0, 4), BitConverter.ToInt32(wave, 4),
            System.Text.Encoding.ASCII.GetString(wave, 8, 4), BitConverter.ToInt32(wave, 24), BitConverter.ToInt32(wave, 40)));
        // 0.5 × 32767 = 16383.5 rounds to 16384. The -2 sample comes out as -32767.
        Assert.Equal((16384, -32767), (BitConverter.ToInt16(wave, 44), BitConverter.ToInt16(wave, 46)));

        AnnouncementController.instance.eventClips.Add(Clip("Siren"));
        // A streamed clip is counted as unavailable, not exported.
        AnnouncementController.instance.eventClips.Add(Clip("Streamed", true));
        int mark = Mark;
        Host.Run("press F10");
        Host.Run("frames 3");
        Assert.Contains("PA RECORDINGS: 1 exported, 1 unavailable", Since(mark));
        // The header, the two earlier rows and Siren make four lines; earlier clips are not
        // written again.
        Assert.Equal(4, File.ReadAllLines(index).Length);

        AnnouncementController.instance.eventClips.Add(Clip("Alarm"));
        // Ten seconds after the F10 export, the new Alarm clip is not yet written.
        EngineHost.RunFrames(10, 1f);
        Assert.Equal(4, File.ReadAllLines(index).Length);
        // Eleven more seconds take the total past twenty, so the timed export appends Alarm as the
        // last row.
        EngineHost.RunFrames(11, 1f);
        Host.Run("frames 3");
        Assert.Equal("Alarm_100_8000_1.wav", File.ReadAllLines(index).Last().Split('\t')[0]);
        // An empty name becomes "recording".
        Assert.Equal("recording", WaveExport.SafeName(""));
        // Spaces and slashes become underscores, and the hyphen is kept.
        Assert.Equal("a_b_c-d", WaveExport.SafeName("a b/c-d"));
    }
}
