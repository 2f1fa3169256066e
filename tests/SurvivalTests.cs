/*
 * Exercises the survival features through the host's scripted input and frames: hunger and food,
 * experience orbs and levels, the hotbar and its keys, the arguments passed to the HUD's Draw, and
 * the per-save records that carry hunger and experience across a reload. Most tests begin with
 * Session.Start and StartRun, so each gets a fresh folder and a player holding a named kit. The
 * rule tests call the static helpers directly. Much of the state read here is static, such as the
 * experience total, HungerSave's pending record and HotbarAudio's nesting, so some tests put it
 * back before they end.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MineKnuckle;
using UnityEngine;
using Xunit;

/// The hunger, experience, hotbar and HUD jobs, played through the start's host part, and the rules they rest on.
public class SurvivalTests
{
    static Survival Survival => Session.Plugin.Survival;
    static Inventory Bag => Inventory.instance;
    /// <summary>
    /// Returns null for an empty hand rather than throwing; hand 1 is where the number keys and the
    /// wheel place the selected item.
    /// </summary>
    static string Held(int hand) => Bag.itemHands[hand].currentItem?.prefabName;
    /// <summary>
    /// Counts only sources still playing whose clip name starts with the case-sensitive prefix
    /// "inventory".
    /// </summary>
    static bool InventorySoundPlaying() => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
        .Any(source => source.isPlaying && source.clip != null && source.clip.name.StartsWith("inventory"));
    /// <summary>
    /// Save records sit under persistentDataPath/MineKnuckle/&lt;folder&gt;; Directory.GetFiles
    /// throws if that folder does not exist yet, so call this only after a save.
    /// </summary>
    static string[] Files(string folder) => Directory.GetFiles(Path.Combine(Application.persistentDataPath, "MineKnuckle", folder));

    /// <summary>
    /// Holds Sprint and Forward together for the given frames, then releases both so later input
    /// starts from rest.
    /// </summary>
    static void Sprint(int frames)
    {
        Host.Run("hold Sprint"); Host.Run("hold Forward");
        EngineHost.RunFrames(frames, 0.25f);
        Host.Run("release Forward"); Host.Run("release Sprint");
    }

    /// Runs frames until the orbs bring the total to at least points (or a few seconds pass).
    static void Collect(int points) { for (int i = 0; i < 40 && MinecraftExperience.Total < points; i++) Host.Run("frames 5"); Host.Run("frames 5"); }

    /// Presses the game's Play with the recorded session as the save to load; the save loads at once.
    static void LoadSave() { CL_SaveManager.loadSessionSaveOnLoad = true; Host.Screen.LoadGamemode(); }

    [Fact]
    public void HungerDrainsWithActivityFoodHealsEatingFillsAndTheSaveLoadsBack()
    {
        Session.Start();
        Session.StartRun("builder");
        ENT_Player player = ENT_Player.GetPlayer();
        // Starting from the 5 saturation of the default "20|5|0|0" record, dropping below 5 shows
        // that sprinting charged exhaustion.
        Sprint(28);
        Assert.True(Survival.Hunger.Saturation < 5f);

        player.Damage(Damageable.DamageInfo.CreateDamageInfo(30f, "Melee", null));
        EngineHost.RunFrames(40, 0.25f);
        // Health climbing back above 70 within 40 frames of a 30-point hit shows regeneration; the
        // food check below only needs room for eating to add.
        Assert.True(player.health > 70f);
        int food = Survival.Hunger.Food;
        Assert.True(food < 20);

        Host.Run("press Alpha9");
        Assert.Equal("WK_MineKnuckleCookedBeef", Held(1));
        Host.Run("hold Hand-Right"); EngineHost.RunFrames(9, 0.2f); Host.Run("release Hand-Right");
        // Holding use for 9 frames eats one beef: food rises by 8, capped at 20, and the stack of
        // 64 drops to 63.
        Assert.Equal(Math.Min(20, food + 8), Survival.Hunger.Food);
        Assert.Equal(63, StackData.Count(Bag.itemHands[1].currentItem));

        CL_SaveManager.SaveSession();
        string saved = Survival.Hunger.Save();
        Assert.Equal(saved, File.ReadAllText(Assert.Single(Files("Hunger"))));
        // The saved record must differ from the default, so the load below proves it was restored
        // and not reset.
        Assert.NotEqual("20|5|0|0", saved);
        LoadSave();
        // Loading builds a new player object, yet the hunger record applied to it matches the
        // saved one.
        Assert.NotSame(player, ENT_Player.GetPlayer());
        Assert.Equal(saved, Survival.Hunger.Save());
        Host.Run("frames 10");
        Assert.DoesNotContain("[Error", Session.Log.ToString());
    }

    [Fact]
    public void CreatureDeathsDropOrbsThatFillTheBarAndTheTotalLoadsBack()
    {
        Session.Start();
        Session.StartRun("builder");
        Transform body = ENT_Player.GetPlayer().transform;
        GameEntity Spawn(string kind, float x)
        {
            GameObject made = UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject(kind), body.position + new Vector3(x, 0f, 3f), Quaternion.identity);
            made.SetActive(true);
            return made.GetComponent<GameEntity>();
        }
        // Six kinds in a row at x from -2.5 to 2.5, three units ahead; the seventh is killed with
        // the "despawn" reason and must pay nothing, which the exact total checks.
        var kinds = new[] { "DEN_Crawler", "DEN_Hopper", "DEN_Phage", "DEN_SlugGrub", "DEN_Roach", "DEN_Bloodbug" };
        var creatures = kinds.Select((kind, i) => Spawn(kind, i - 2.5f)).ToList();
        GameEntity despawned = Spawn("DEN_Crawler", 0f);
        Host.Run("frames 2");
        foreach (GameEntity creature in creatures) creature.Damage(Damageable.DamageInfo.CreateDamageInfo(100f, "Melee", null));
        despawned.Kill("despawn", null);
        Collect(22);
        // Four kinds pay 5 and two pay 1, making 22. Under L² + 6L (which gives the 352 asserted
        // for level 16), level 2 starts at 16 and level 3 at 27, so 22 is level 2.
        Assert.Equal(5 * 4 + 1 * 2, MinecraftExperience.Total);
        Assert.Equal(2, MinecraftExperience.Level);

        // The loop below kills whatever LuckyMobEntity creatures this outcome leaves, so only a
        // range above the earlier 22 is asserted.
        Assert.True(Session.Plugin.Lucky.Execute("B067", body.position + body.forward * 3f, 0, out _));
        Host.Run("frames 2");
        foreach (LuckyMobEntity mob in UnityEngine.Object.FindObjectsByType<LuckyMobEntity>(FindObjectsSortMode.None))
            mob.Damage(Damageable.DamageInfo.CreateDamageInfo(1000f, "Melee", null));
        Collect(23);
        int total = MinecraftExperience.Total;
        Assert.InRange(total, 23, 25);

        CL_SaveManager.SaveSession();
        // The experience record is the bare decimal total.
        Assert.Equal(total.ToString(), File.ReadAllText(Assert.Single(Files("Experience"))));
        // Adding 100 before loading shows that the load replaces the live total rather than adding
        // to it.
        MinecraftExperience.Add(100);
        LoadSave();
        Assert.Equal(total, MinecraftExperience.Total);
        Assert.Equal(2, MinecraftExperience.Level);
        Host.Run("frames 10");
        Assert.Equal(total, MinecraftExperience.Total);
        Assert.DoesNotContain("[Error", Session.Log.ToString());
    }

    [Fact]
    public void HotbarKeysWheelAndSwapMoveItemsBetweenHandsAndBagWithoutInventorySounds()
    {
        Session.Start();
        Session.StartRun("good_luck");
        // The hotbar is a private field of the plug-in, read through reflection.
        var bar = (InventoryHotbar)Session.Private(Session.Plugin, "hotbar");
        Assert.Equal(new[] { "WK_MineKnuckleDiamondPickaxe", "WK_MineKnuckleLuckyBlock", "WK_MineKnuckleCookedBeef", "WK_MineKnuckleEnchantedGoldenApple" },
            bar.Slots.Take(4).Select(slot => slot.Item.prefabName));
        Assert.All(bar.Slots.Take(4), slot => Assert.NotNull(slot.Preview));

        // Number keys are one-based and bring the slot's item into hand 1 without an inventory
        // sound; the keypad digits do the same.
        Host.Run("press Alpha3");
        Assert.Equal("WK_MineKnuckleCookedBeef", Held(1));
        Assert.False(InventorySoundPlaying());
        Host.Run("press Keypad2");
        Assert.Equal("WK_MineKnuckleLuckyBlock", Held(1));
        // The four kit items are still all counted after the switches.
        Assert.Equal(4, Bag.GetItems(true, true, true).Count);
        // A wheel step up moves back one slot, from the lucky block in slot 2 to the pickaxe in
        // slot 1.
        Input.SetScroll(new Vector2(0f, 1f)); Host.Run("frames 1");
        Assert.Equal("WK_MineKnuckleDiamondPickaxe", Held(1));
        // F moves the held item from hand 1 to hand 0 and leaves hand 1 empty.
        Host.Run("press F");
        Assert.Equal("WK_MineKnuckleDiamondPickaxe", Held(0));
        Assert.Null(Held(1));
        Assert.False(InventorySoundPlaying());

        // Alpha0 empties both hands into the bag; a wheel step down from there selects the first
        // slot again.
        Host.Run("press Alpha0");
        Assert.Null(Held(0));
        Assert.Null(Held(1));
        Assert.Equal(4, Bag.bagItems.Count);
        Input.SetScroll(new Vector2(0f, -1f)); Host.Run("frames 1");
        Assert.Equal("WK_MineKnuckleDiamondPickaxe", Held(1));
        Assert.False(InventorySoundPlaying());

        // The game's own swap button is no hotbar action: its sound plays.
        Host.Run("frames 5");
        Host.Run("press SwapHands");
        Assert.Equal("WK_MineKnuckleDiamondPickaxe", Held(0));
        Assert.True(InventorySoundPlaying());
        Assert.DoesNotContain("[Error", Session.Log.ToString());
    }

    static string label;
    static int hearts, food;
    /// <summary>
    /// Harmony binds these prefix parameters to Draw's arguments by name; a void prefix lets the
    /// real Draw still run.
    /// </summary>
    static void CaptureHud(string reason, int health, int hunger) { label = reason; hearts = health; food = hunger; }

    [Fact]
    public void HudDrawsOnRepaintAndTheLabelFollowsTheHeldItemAndTheAim()
    {
        var harmony = new Harmony("tests.survival.hud");
        // A separate Harmony id, unpatched in finally, keeps the capture from reaching other tests
        // even when an assert fails.
        harmony.Patch(AccessTools.Method(typeof(MineHud), "Draw"), prefix: new HarmonyMethod(typeof(SurvivalTests), nameof(CaptureHud)));
        try
        {
            Session.Start();
            Session.StartRun("good_luck");
            label = null;
            Host.Run("frames 1");
            Assert.Equal("Diamond Pickaxe  |  AIM AT YOUR BLOCK", label);
            Assert.Equal(20, hearts);
            Assert.Equal(20, food);
            Host.Run("press Alpha3");
            Assert.Equal("COOKED BEEF  |  HUNGER FULL", label);
            Host.Run("press Alpha4");
            Assert.Equal("ENCHANTED GOLDEN APPLE  |  HOLD USE", label);

            // A hurt shows in the hearts; the apple's effects, a potion and wither show in the other HUDs.
            ENT_Player player = ENT_Player.GetPlayer();
            player.Damage(Damageable.DamageInfo.CreateDamageInfo(30f, "Melee", null));
            Host.Run("frames 2");
            // With health out of 100, a 30-point hit leaves 70, which shows as 14 of 20.
            Assert.Equal(14, hearts);
            Host.Run("hold Hand-Right"); Host.Run("frames 100"); Host.Run("release Hand-Right");
            Lucky127Status.Wither(player, 3f);
            Host.Run("frames 30");
            // The count must still equal HeartUnits of the current health after the apple, the
            // wither effect and 30 frames.
            Assert.Equal(HungerState.HeartUnits(player.health, player.maxHealth), hearts);

            Host.Run("press Alpha2");
            string aimless = label;
            Assert.StartsWith("LUCKY BLOCK  |  ", aimless);
            // Turning the view changes the aim, and the lucky block's hint after the separator
            // changes with it.
            Host.Run("turn 0 -60");
            Assert.StartsWith("LUCKY BLOCK  |  ", label);
            Assert.NotEqual(aimless, label);
            Assert.DoesNotContain("[Error", Session.Log.ToString());
        }
        finally { harmony.UnpatchAll("tests.survival.hud"); }
    }

    [Fact]
    public void SprintHealingAndEatingFollowTheFoodBar()
    {
        Session.Start();
        Session.StartRun("builder");
        ENT_Player player = ENT_Player.GetPlayer();
        Host.Run("hold Sprint");
        // Restore takes the same four-field string that Save produces; food 7 still allows
        // sprinting, 6 blocks it, and godmode lifts the block.
        Survival.Restore(player, "7|0|0|0");
        Assert.True(player.IsSprintHeld());
        Survival.Restore(player, "6|0|0|0");
        Assert.False(player.IsSprintHeld());
        player.godmode = true;
        Assert.True(player.IsSprintHeld());
        player.godmode = false;
        Host.Run("release Sprint");

        // Environmental damage costs no food; other damage costs 0.1 exhaustion.
        Survival.Restore(player, "20|5|0|0");
        player.Damage(Damageable.DamageInfo.CreateDamageInfo(5f, "falling", null));
        Assert.Equal(0f, Survival.Hunger.Exhaustion);
        player.Damage(Damageable.DamageInfo.CreateDamageInfo(5f, "Melee", null));
        Assert.Equal(0.1f, Survival.Hunger.Exhaustion);

        // A refused food is not spent.
        Item beef = Bag.bagItems.First(item => item.prefabName == "WK_MineKnuckleCookedBeef");
        // Eat refuses at full food and refuses a non-food item such as the axe; neither refusal
        // touches the stack of 64.
        Assert.False(Survival.Eat(beef, player));
        Assert.False(Survival.Eat(Bag.bagItems.First(item => item.prefabName == "WK_MineKnuckleDiamondAxe"), player));
        Assert.Equal(64, StackData.Count(beef));
        Survival.Restore(player, "10|0|0|0");
        Assert.True(Survival.Eat(beef, player));
        Assert.Equal(63, StackData.Count(beef));
        // From 10 food, one beef gives 8 food and 12.8 saturation.
        Assert.Equal("18|12.8|0|0", Survival.Hunger.Save());

        // NaN becomes 0 seconds; 500 is held to a 300 cap, and a later 10 leaves it at 300.
        Survival.ApplyFoodHunger(player, float.NaN);
        Assert.Equal(0f, Survival.FoodHungerSeconds);
        Survival.ApplyFoodHunger(player, 500f);
        Survival.ApplyFoodHunger(player, 10f);
        Assert.Equal(300f, Survival.FoodHungerSeconds);

        // Under 18 food nothing heals: the game's passive healing is off while the mod is on.
        Survival.Restore(player, "17|0|0|0");
        player.Damage(Damageable.DamageInfo.CreateDamageInfo(20f, "Melee", null));
        float hurt = player.health;
        EngineHost.RunFrames(24, 0.25f);
        Assert.Equal(hurt, player.health);
        ((ConfigEntry<bool>)Session.Private(Session.Plugin, "enabledMod")).Value = false;
        // With the mod switched off through its config entry, the same kind of frames heal by more
        // than 1 point.
        EngineHost.RunFrames(8, 0.25f);
        Assert.True(player.health > hurt + 1f);
    }

    [Fact]
    public void SaveRecordsAreKeyedByTheCanonicalSaveDataAndAPreparedRecordIsUsedOnce()
    {
        Session.Start();
        // instanceID values become 0 and whitespace is dropped, so records key on the save's
        // content and not on object ids.
        Assert.Equal("{\"a\":{\"instanceID\":0},\"b\":1}", HungerSave.CanonicalJson("{\"a\":{\"instanceID\": -1234},\"b\":1}"));
        var data = new ENT_Player.SaveData { health = 40f, maxHealth = 100f };
        var other = new ENT_Player.SaveData { health = 41f, maxHealth = 100f };
        var state = new CL_SaveManager.SaveState { playerData = other };
        var session = new CL_SaveManager.SessionSave { playerSave = new CL_SaveManager.SaveState { playerData = data } };
        HungerSave.Save(data);
        // Data with health 40 finds its record; the same data with health 41 does not.
        Assert.Equal("20|5|0|0", HungerSave.Read(data));
        Assert.Null(HungerSave.Read(other));
        // Prepare takes the record for the session's player data, not the state's; a null session
        // leaves HasPending set with no record.
        HungerSave.Prepare(state, session);
        Assert.Equal("20|5|0|0", HungerSave.Pending);
        HungerSave.Prepare(state, null);
        Assert.True(HungerSave.HasPending);
        Assert.Null(HungerSave.Pending);
        HungerSave.HasPending = false;

        // The experience record sits under the same key; bad or negative totals read as 0.
        string path = (string)AccessTools.Method(typeof(MinecraftExperienceSave), "PathFor").Invoke(null, new object[] { data });
        // The hunger and experience records share one file name, the key, each in its own folder.
        Assert.Equal(Path.GetFileName(Assert.Single(Files("Hunger"))), Path.GetFileName(path));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "-5");
        // A negative total and unparsable text both load as 0.
        Assert.Equal(0, MinecraftExperienceSave.BeginLoad(data));
        File.WriteAllText(path, "x");
        Assert.Equal(0, MinecraftExperienceSave.BeginLoad(data));
        File.WriteAllText(path, "42");
        // A prepared total goes once to the next BeginLoad, even for other. After that BeginLoad
        // reads the file for its own key, so other gets 0 and data gets 42.
        MinecraftExperienceSave.Prepare(state, session);
        Assert.Equal(42, MinecraftExperienceSave.BeginLoad(other));
        Assert.Equal(0, MinecraftExperienceSave.BeginLoad(other));
        Assert.Equal(42, MinecraftExperienceSave.BeginLoad(data));
        // Preparing with nulls makes the next load return 0 even though data's file still holds
        // 42.
        MinecraftExperienceSave.Prepare(null, null);
        Assert.Equal(0, MinecraftExperienceSave.BeginLoad(data));
    }

    [Fact]
    public void LevelsFollowTheTotalAndCreaturesPayByKind()
    {
        // These four values match L² + 6L up to level 16, 2.5L² − 40.5L + 360 from 17 to 31 and
        // 4.5L² − 162.5L + 2220 from 32, checked at each boundary.
        Assert.Equal(352.0, MinecraftExperience.AtLevel(16));
        Assert.Equal(394.0, MinecraftExperience.AtLevel(17));
        Assert.Equal(1507.0, MinecraftExperience.AtLevel(31));
        Assert.Equal(1628.0, MinecraftExperience.AtLevel(32));
        // A negative load clamps to 0, where no level can be spent. Add returns true here only
        // when the level rises: 7 reaches level 1, and 8 more makes 15, still short of 16.
        MinecraftExperience.Load(-3);
        Assert.Equal(0, MinecraftExperience.Total);
        Assert.False(MinecraftExperience.TrySpendLevel());
        Assert.False(MinecraftExperience.Add(0));
        Assert.True(MinecraftExperience.Add(7));
        Assert.False(MinecraftExperience.Add(8));
        Assert.Equal(1, MinecraftExperience.Level);
        MinecraftExperience.Load(373);
        Assert.Equal(16, MinecraftExperience.Level);
        // 373 is halfway from level 16 at 352 to level 17 at 394.
        Assert.Equal(0.5f, MinecraftExperience.Fraction);
        // Spending a level keeps the fraction: 315 for level 15 plus half of the 37 to level 16 is
        // 333.5, stored as 333.
        Assert.True(MinecraftExperience.TrySpendLevel());
        Assert.Equal(333, MinecraftExperience.Total);
        Assert.Equal(15, MinecraftExperience.Level);
        // Adding int.MaxValue saturates instead of wrapping negative; Reset then clears the static
        // total.
        MinecraftExperience.Add(int.MaxValue);
        Assert.Equal(int.MaxValue, MinecraftExperience.Total);
        MinecraftExperience.Reset();

        // The third argument changes a pig's pay from 3 at -5 to 2 at 4; the zero-size slime still
        // pays 1.
        Assert.Equal(50, CreatureExperience.Mob(LuckyMobKind.Wither, 1f, 0));
        Assert.Equal(4, CreatureExperience.Mob(LuckyMobKind.Slime, 2.08f, 0));
        Assert.Equal(11, CreatureExperience.Mob(LuckyMobKind.MagmaCube, 100f, 0));
        Assert.Equal(1, CreatureExperience.Mob(LuckyMobKind.Slime, 0f, 0));
        Assert.Equal(10, CreatureExperience.Mob(LuckyMobKind.Guardian, 1f, 0));
        Assert.Equal(3, CreatureExperience.Mob(LuckyMobKind.Pig, 1f, -5));
        Assert.Equal(2, CreatureExperience.Mob(LuckyMobKind.Pig, 1f, 4));
        Assert.Equal(1, CreatureExperience.Native("DEN_Bloodbug", 500f));
        // A crawler's native pay doubles from 5 to 10 when the second argument reaches 100; a
        // bloodbug stays at 1 even at 500.
        Assert.Equal(5, CreatureExperience.Native("DEN_Crawler", 99f));
        Assert.Equal(10, CreatureExperience.Native("DEN_Crawler", 100f));
    }

    [Fact]
    public void TheBarKeepsItsSlotsKeysFollowTheirBindingsAndPocketsEmptyIntoTheBag()
    {
        Session.Start();
        // A bare Inventory with two hands, built outside any run, so the bar's rules are seen
        // without a kit.
        var inventory = new GameObject("Bag").AddComponent<Inventory>();
        inventory.itemHands = new[] { new Inventory.ItemHand(), new Inventory.ItemHand() };
        Item Make(string name) => new Item { prefabName = name, itemName = name };
        Item a = Make("A"), b = Make("B"), c = Make("C"), d = Make("D"), trinket = Make("T");
        trinket.itemTags.Add("trinket");
        inventory.itemHands[1].currentItem = a;
        inventory.bagItems.AddRange(new[] { b, trinket, c });
        var bar = new InventoryHotbar();
        // The first refresh gives A, B and C the first three slots and skips the trinket-tagged
        // item.
        bar.Refresh(inventory);
        inventory.bagItems.Remove(b);
        inventory.bagItems.Add(d);
        inventory.itemHands[0].currentItem = c;
        bar.Refresh(inventory);
        // Slots keep their item when it moves: A stays first, C stays third after going to hand 0,
        // and D takes the slot B freed.
        Assert.Equal(new[] { "A", "D", "C", null }, bar.Slots.Take(4).Select(slot => slot?.Name));
        // HandMask is 1 for hand 0, 2 for hand 1 and 0 for an item in the bag.
        Assert.Equal(new[] { 2, 0, 1 }, bar.Slots.Take(3).Select(slot => slot.HandMask));
        // From -1, forward gives slot 0 and back gives EmptyHand; from EmptyHand, forward is 0;
        // from 2, forward is 3 though that slot is empty; a filter skips D's slot.
        Assert.Equal(0, bar.Next(-1, 1));
        Assert.Equal(InventoryHotbar.EmptyHand, bar.Next(-1, -1));
        Assert.Equal(0, bar.Next(InventoryHotbar.EmptyHand, 1));
        Assert.Equal(3, bar.Next(2, 1));
        Assert.Equal(2, bar.Next(0, 1, item => item != d));

        var pocketed = Make("P");
        inventory.pockets.Add(new Inventory.Pocket { targetHandID = 0 });
        inventory.pockets.Add(new Inventory.Pocket { targetHandID = 1 });
        inventory.pockets[0].pouch.pouchItems.Add(b);
        inventory.pockets[1].pouch.pouchItems.Add(pocketed);
        // Free empties only the pocket aimed at hand 1 into the bag and leaves hand 0's pocket as
        // it was.
        QuickPockets.Free(inventory, 1);
        Assert.Contains(pocketed, inventory.bagItems);
        Assert.Empty(inventory.pockets[1].pouch.pouchItems);
        Assert.Equal(new[] { b }, inventory.pockets[0].pouch.pouchItems);

        // A rebound slot loses its keypad key; an unbound action never fires; the wheel can be turned off.
        Input.SetKey(KeyCode.Keypad3, true); Input.SetKey(KeyCode.F, true); Input.SetScroll(Vector2.up); EngineHost.Step();
        // NumberDown is zero-based: Keypad3 gives 2.
        Assert.Equal(2, HotbarControls.NumberDown());
        Assert.True(HotbarControls.SwapDown());
        // The lookup binds slot3 to G and leaves every other action unbound, so the keypad key and
        // F stop working. The scroll still counts as a command until the wheel is disallowed.
        HotbarControls.KeyLookup = action => action == "slot3" ? KeyCode.G : KeyCode.None;
        Assert.Equal(-1, HotbarControls.NumberDown());
        Assert.False(HotbarControls.SwapDown());
        Assert.True(HotbarControls.HasCommand());
        HotbarControls.WheelAllowed = () => false;
        Assert.False(HotbarControls.HasCommand());
        Input.SetKey(KeyCode.G, true); EngineHost.Step();
        Assert.Equal(2, HotbarControls.NumberDown());

        // Begin and End nest: after two Begins and one End, suppression still holds, matching
        // inventory-drop in any case and passing null and other names.
        HotbarAudio.Begin(); HotbarAudio.Begin(); HotbarAudio.End();
        Assert.True(HotbarAudio.Suppress("Inventory-Drop"));
        Assert.False(HotbarAudio.Suppress("hit"));
        Assert.False(HotbarAudio.Suppress(null));
        // The extra End does not push the count below zero: a single Begin afterwards suppresses
        // again.
        HotbarAudio.End(); HotbarAudio.End();
        Assert.False(HotbarAudio.Suppress("inventory-drop"));
        HotbarAudio.Begin();
        Assert.True(HotbarAudio.Suppress("inventory-drop"));
        HotbarAudio.End();
    }
}
