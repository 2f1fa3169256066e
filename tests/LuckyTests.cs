/*
 * Drives the running game through a host to check lucky-block events end to end, and calls the
 * pure rule classes directly for choosing, mobs and the test journal. Helpers reach private plugin
 * state by reflection through Session.Private, type console commands, and turn menu units into
 * screen clicks. In-game tests start a session, begin a "good_luck" run and switch the developer
 * command on before pinning an event with the test menu. Some tests restart the session from the
 * same folder, so what one session writes to the config is read back by the next. The static drawn
 * list is filled only while a Harmony postfix is installed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MineKnuckle;
using UnityEngine;
using Xunit;

public class LuckyTests
{
    static MineKnucklePlugin Plugin => Session.Plugin;
    /// <summary>
    /// Menu and Journal are read from private fields on every access, so after Session.Start they
    /// follow the newly created plugin rather than an old one.
    /// </summary>
    static LuckyTestMenu Menu => (LuckyTestMenu)Session.Private(Plugin, "luckyMenu");
    static LuckyTestProgress Journal => (LuckyTestProgress)Session.Private(Menu, "progress");
    static ENT_Player Player => ENT_Player.GetPlayer();
    static string Bag => Host.Run("inv");
    /// <summary>
    /// Counts inventory lines containing the text, so "…LuckyBlock x64" counts full stacks only;
    /// two full stacks give 2.
    /// </summary>
    static int Lines(string item) => Bag.Split('\n').Count(line => line.Contains(item));
    static int Count(object owner, string field) => ((ICollection)Session.Private(owner, field)).Count;

    /// The name the developer command was registered under, read back from the game's console.
    static string DeveloperCommand()
    {
        // Walks every command state in the console's private "states" field and returns the first
        // command whose callback has a delegate declared by DeveloperAccess, so the name is read
        // back rather than typed in; it is null if none matches.
        foreach (CommandConsole.CommandState state in (IEnumerable)AccessTools.Field(typeof(CommandConsole), "states").GetValue(CommandConsole.instance))
            foreach (CommandConsole.Command command in state.commandList)
                if (command.callback.GetInvocationList().Any(d => d.Method.DeclaringType == typeof(DeveloperAccess))) return command.name;
        return null;
    }

    /// Types the developer command with its arguments and returns what the console printed last.
    static string Developer(string args)
    {
        // Trim removes the trailing space when args is empty, so Developer("") sends the bare
        // command name.
        Host.Run(("console " + DeveloperCommand() + " " + args).Trim());
        // Only the last console line is returned, so a command that prints several lines is judged
        // by its final one.
        return CommandConsole.lines.Last();
    }

    /// <summary>
    /// Every in-run lucky test starts here; the lucky menu key only answers once the developer
    /// command is on.
    /// </summary>
    static void StartLuckyRun()
    {
        Session.Start();
        Session.StartRun("good_luck");
        Developer("on");
    }

    /// Clicks a point of a mod menu drawn at 2x (1920x1080), given in the menu's own units.
    static void Click(float x, float y) => Host.Run("click " + x * 2f + " " + y * 2f);

    /// Pins an event as a tester does: Insert, the page arrows, the event's row, then Escape.
    static void Pin(string id)
    {
        // Insert is pressed only when the menu is closed.
        if (!Menu.Open) Host.Run("press Insert");
        // Clicks the header control at x 286 of a panel whose origin is (128, 30), which is (828,
        // 82) on screen.
        Click(128 + 286, 30 + 11);
        // The event's place in Available gives its page (ten rows each) and its row; index 23
        // means page 2 and row 3.
        int index = LuckyCatalog.Available.ToList().FindIndex(e => e.Id == id);
        while ((int)Session.Private(Menu, "page") != index / 10) Click(128 + 311, 30 + 394);
        // The row's y is 30 + 149 + row × 24; for row 3 that is 251 menu units, or 502 pixels.
        Click(128 + 185, 30 + 149 + index % 10 * 24);
        // Escape closes the menu, and the twelve frames let it close before the caller acts.
        Host.Run("press Escape");
        Host.Run("frames 12");
    }

    /// Clicks a button on the kit menu's action row, x from the kit list's left edge.
    static void KitButton(float x)
    {
        int kits = StarterKits.All.Length;
        // The kit menu here is outside the Play screen, so no Play anchor (0) enters the scale.
        float scale = LoadoutMenu.MenuScale(Screen.width, Screen.height, kits, 0f);
        LoadoutMenu.RowLayout(Screen.height / scale, kits, 0f, out float top, out _);
        // x centres the 520-unit kit list. y is 283 below the rows' top plus 42 for each kit
        // beyond five; with seven kits that adds 84. Both are then multiplied by the scale to get
        // pixels.
        Host.Run("click " + ((Screen.width / scale - 520f) / 2f + x) * scale + " " + (top + 283f + Mathf.Max(0, kits - 5) * 42f) * scale);
    }

    /// Takes an item in hand with its hotbar number key.
    static void Hold(string prefab)
    {
        var bar = (InventoryHotbar)Session.Private(Plugin, "hotbar");
        // Presses the number key of the first hotbar slot holding the prefab; FindIndex gives -1
        // when none does, which presses Alpha0.
        Host.Run("press Alpha" + (Array.FindIndex(bar.Slots, s => s != null && s.Item.prefabName == prefab) + 1));
        // Two frames let the hand switch before the next input.
        Host.Run("frames 2");
    }

    /// Places a lucky block on the floor ahead and mines it with the pickaxe.
    static void PlaceAndMine()
    {
        Hold("WK_MineKnuckleLuckyBlock");
        // Pitching 40 degrees down aims the placement at the floor ahead.
        Host.Run("turn 0 -40");
        Host.Run("hold Hand-Right"); Host.Run("release Hand-Right");
        // Single requires exactly one lucky block in the scene and throws otherwise.
        MineBlock block = UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None).Single(b => b.Kind == BlockKind.LuckyBlock);
        Hold("WK_MineKnuckleDiamondPickaxe");
        Host.Run("hold Hand-Right");
        // Holds the mine button for up to 90 frames. Unity's overloaded == makes a destroyed block
        // compare equal to null, so the loop stops as soon as the block breaks.
        for (int i = 0; i < 90 && block != null; i++) Host.Run("frames 1");
        Host.Run("release Hand-Right");
        Assert.True(block == null);
    }

    /// Turns the view toward a point on the next frame.
    static void Look(Vector3 point)
    {
        Transform cam = Player.cam.transform;
        // flat is the direction to the target with its height removed, so yaw is measured in the
        // horizontal plane alone.
        Vector3 to = point - cam.position, flat = new Vector3(to.x, 0f, to.z);
        float yaw = Vector3.SignedAngle(new Vector3(cam.forward.x, 0f, cam.forward.z), flat, Vector3.up);
        // Pitch is the current downward angle minus the target's downward angle; negative turns
        // down, as "turn 0 -40" does. Looking level at a point 1 below and 1 ahead gives asin(0) −
        // atan2(1, 1) = −45.
        float pitch = Mathf.Asin(-cam.forward.y) * Mathf.Rad2Deg - Mathf.Atan2(-to.y, flat.magnitude) * Mathf.Rad2Deg;
        InputManager.SetLook(new Vector2(yaw, pitch));
    }

    [Fact]
    public void MiningAPlacedLuckyBlockRunsThePinnedEventWithItsStatusAndScene()
    {
        StartLuckyRun();
        Pin("B023");
        Assert.Equal("B023", Menu.Selection);
        PlaceAndMine();
        // The HUD description has the form "id | English name".
        Assert.Equal("B023 | Bonus chest (WK)", CL_UIManager.instance.description);
        MineBlock chest = UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None).Single();
        Assert.Equal(BlockKind.Chest, chest.Kind);
        Assert.Contains(chest.GetComponent<LootChestContents>().Slots.Items, item => item != null);
        // Placing used one of the kit's 64 lucky blocks.
        Assert.Contains("WK_MineKnuckleLuckyBlock x63", Bag);
        // The journal counts this opening, so a mined block is recorded just like a menu test.
        Assert.Equal(1, Journal.Get("B023").CountOpened);
    }

    static bool Busy()
    {
        // Counts pending work: anvils still in flight, charges, every entry in the listed effect
        // and projectile lists, and every active scenario. Any non-zero total means the event has
        // not settled.
        int n = ((List<AnvilBlockState>)Session.Private(Plugin.World, "fallingBlocks")).Count(s => s.Flight.Falling) + Count(Plugin.World, "charges");
        foreach (string list in new[] { "fallingParticles", "lightningVisuals", "batch126Projectiles", "batch126Shards", "batch126Strikes", "sparks", "shots127", "mobProjectiles", "witchBottles" })
            n += Count(Plugin.Lucky, list);
        foreach (object scene in (IEnumerable)Session.Private(Plugin.Lucky, "scenarios")) if ((bool)Session.Private(scene, "Active")) n++;
        return n > 0;
    }

    /// What an event leaves: items, blocks, mobs, a statue, health, experience, effects.
    static string Scene() => string.Join(" ", Inventory.instance.GetItems(true, true, true).Sum(i => StackData.Count(i)), UnityEngine.Object.FindObjectsByType<Item_Object>(FindObjectsSortMode.None).Length,
        string.Join(",", UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None).Select(b => b.Kind).OrderBy(k => k)), UnityEngine.Object.FindObjectsByType<LuckyMobEntity>(FindObjectsSortMode.None).Length,
        Count(Plugin.Lucky, "batch126Statues"), Player.health, MinecraftExperience.Total, Enum.GetValues(typeof(PotionEffect)).Cast<PotionEffect>().Count(e => PotionRuntime.Remaining(Player, e) > 0));

    [Fact]
    public void EveryImplementedEventRunsToItsEndWhenPinned()
    {
        // Failures are collected rather than asserted at once, so one run reports every broken
        // event.
        var failures = new List<string>();
        StartLuckyRun();
        foreach (LuckyEventDefinition definition in LuckyCatalog.Available)
        {
            // Clears the previous event's leftovers so each event starts from the same empty
            // scene.
            Plugin.ClearLuckyEvents();
            // Full health keeps damage from earlier events from carrying over into the next one.
            Player.health = Player.maxHealth;
            // Calls the menu's private Select directly, pinning without clicking through pages.
            AccessTools.Method(typeof(LuckyTestMenu), "Select").Invoke(Menu, new object[] { definition.Id });
            // The block goes 3 units ahead and half a unit up, inside the lucky grid cell
            // LuckyCell picks.
            Vector3 ahead = Player.transform.position + Player.transform.forward * 3f + Vector3.up * 0.5f;
            Assert.True(Plugin.World.LuckySpawnBatch(new[] { new LuckyBlockSpec(Plugin.World.LuckyCell(ahead), BlockKind.LuckyBlock) }, Player, out List<MineBlock> made, out string why), why);
            // The log length is marked so only this event's output is searched for errors and its
            // name.
            int mark = Session.Log.GetStringBuilder().Length;
            // A snapshot of the scene before opening; an event that changes nothing leaves an
            // identical string.
            string before = Scene();
            bool opened = Plugin.OpenLuckyBlock(made[0]);
            // A well is opened a second time through its centre block.
            foreach (MineBlock trigger in ((IDictionary)Session.Private(Plugin.Lucky, "special")).Keys.Cast<MineBlock>().ToList()) Plugin.OpenLuckyBlock(trigger);
            int frames = 0;
            // Steps at least once by 0.1 s, then continues while Busy, for at most 120 steps (12
            // simulated seconds).
            do EngineHost.Step(0.1f); while (Busy() && ++frames < 120);
            string log = Session.Log.ToString().Substring(mark);
            // An event fails when it is refused, never settles, changes nothing, logs an error or
            // exception, or never logs its "id | name" line.
            if (!opened || frames >= 120 || Scene() == before || log.Contains("[Error") || log.Contains("[Exception") || !log.Contains(definition.Id + " | " + definition.EnName))
                failures.Add(definition.Id + (opened ? "" : " refused") + (frames >= 120 ? " never ends" : "") + (Scene() == before ? " left no scene" : "") + ": " + log.Substring(0, Math.Min(400, log.Length)));
            // A deadly outcome ends the run: the tester starts a fresh one.
            if (Player.dead) StartLuckyRun();
        }
        Assert.Empty(failures);
    }

    [Fact]
    public void ChoosingWeighsEventsByLuckAndSteppingSkipsWhatTheFilterRejects()
    {
        var available = LuckyCatalog.Available;
        // A pinned, implemented event wins over any roll; an unimplemented or unknown one is ignored.
        Assert.Equal("B015", LuckyRules.Choose(" b015 ", -100, 0.99).Id);
        // B002 is not implemented, so the choice falls back to random, and roll 0.0 lands on the
        // first available event.
        Assert.Equal(available[0], LuckyRules.Choose("B002", 0, 0.0));
        // Roll 1.0 lands on the last event, and a NaN roll is treated like 0.
        Assert.Equal(available[available.Count - 1], LuckyRules.Choose("Random", 0, 1.0));
        Assert.Equal(available[0], LuckyRules.Choose("Random", 0, double.NaN));
        // Luck 0 weighs by the table alone; good luck favours lucky events, bad luck unlucky ones.
        LuckyEventDefinition good = LuckyCatalog.Find("B105");
        // At luck 0 the effective weight is the table weight × 100, to three decimals.
        Assert.Equal(good.Weight * 100, LuckyRules.EffectiveWeight(good, 0), 3);
        // Luck above 100 gives the same weight as 100, so luck is capped there.
        Assert.Equal(LuckyRules.EffectiveWeight(good, 100), LuckyRules.EffectiveWeight(good, 500));
        // 2000 evenly spaced rolls at bucket centres ((i + 0.5) / 2000) give the share of picks
        // whose luck sign matches eventLuck.
        double Share(int luck, int eventLuck) => Enumerable.Range(0, 2000).Select(i => LuckyRules.Choose("Random", luck, (i + 0.5) / 2000))
            .Count(e => Math.Sign(e.Luck) == eventLuck) / 2000.0;
        // Luck ±100 pushes more than 80% of picks toward the matching sign, while luck 0 keeps
        // lucky picks under 60%.
        Assert.True(Share(100, 1) > 0.8 && Share(-100, -1) > 0.8 && Share(0, 1) < 0.6);
        // The filter applies to random choices and stepping, never to a pinned event.
        Assert.Null(LuckyRules.Choose("Random", 0, () => 0.5, id => false));
        Assert.Equal("B090", LuckyRules.Choose("B090", 0, () => 0.5, id => false).Id);
        // With B105 the only accepted id, any roll gives B105.
        Assert.Equal("B105", LuckyRules.Choose("Random", 0, () => 0.9, id => id == "B105").Id);
        // Stepping from Random goes to the first event, backwards to the last, and stepping past
        // the last wraps to the first.
        Assert.Equal(available[0].Id, LuckyRules.Next("Random"));
        Assert.Equal(available[available.Count - 1].Id, LuckyRules.Previous("Random"));
        Assert.Equal(available[0].Id, LuckyRules.Next(available[available.Count - 1].Id));
        // The filter is applied while stepping, so rejected ids are skipped on the way from B001
        // to B005.
        Assert.Equal("B005", LuckyRules.Next("B001", id => id != "B004"));
        // When the filter rejects every event, stepping lands on Random.
        Assert.Equal("Random", LuckyRules.Next("B001", id => false));
        // An id that is not available validates to Random, and TryValidateSelection reports false
        // with Random as the canonical value.
        Assert.Equal("Random", LuckyRules.ValidateSelection("B002"));
        Assert.False(LuckyRules.TryValidateSelection("nothing", out string canonical));
        Assert.Equal("Random", canonical);
    }

    [Fact]
    public void LuckyMobsWalkAttackTakeHitsDieAndDropLootAndExperience()
    {
        StartLuckyRun();
        // B067 brings a single killer rabbit.
        Pin("B067");
        PlaceAndMine();
        LuckyMobEntity rabbit = UnityEngine.Object.FindObjectsByType<LuckyMobEntity>(FindObjectsSortMode.None).Single();
        Assert.Equal(LuckyMobKind.KillerRabbit, rabbit.Kind);
        Vector3 start = rabbit.transform.position;
        float health = rabbit.health;
        // Waits up to 100 frames, in steps of 5, until the rabbit has hurt the player.
        for (int i = 0; i < 20 && Player.health == Player.maxHealth; i++) Host.Run("frames 5");
        Assert.True(Vector3.Distance(start, rabbit.transform.position) > 0.3f);
        // One bite takes 6 points of a 20-point health scale; at a max of 100 that leaves 70,
        // checked to one decimal.
        Assert.Equal(Player.maxHealth - 6 * Player.maxHealth / 20f, Player.health, 1);
        // Counts taken now let later checks see only rewards and experience from this kill.
        int rewards = Count(Plugin.Lucky, "nativeRewards"), experience = MinecraftExperience.Total;
        Host.Run("hold Hand-Right");
        bool hurt = false;
        // Re-aims at the rabbit's body before every step; hurt records a health drop while it is
        // still alive, so a one-hit kill would fail the assertion below.
        for (int i = 0; i < 90 && !rabbit.dead; i++) { Look(rabbit.transform.position + Vector3.up * 0.2f); EngineHost.Step(); hurt |= !rabbit.dead && rabbit.health < health; }
        Host.Run("release Hand-Right");
        Assert.True(hurt && rabbit.dead);
        // Thirty frames let the drops spawn.
        Host.Run("frames 30");
        var drops = ((List<Item_Object>)Session.Private(Plugin.Lucky, "nativeRewards")).Skip(rewards).Select(o => o.itemData.prefabName).ToList();
        Assert.Contains(ResourceItems.Id("rabbit"), drops);
        // The experience is either already added or still waiting in a flying orb.
        Assert.True(MinecraftExperience.Total > experience || Count(Plugin.Lucky, "batch126Orbs") > 0);
    }

    [Fact]
    public void MobRulesGiveHealthFusesLootAndDamageCaps()
    {
        // Health comes from pickaxe hits where the table has them, else from health units.
        Assert.Equal(2 * 7f, LuckyMobRules.InitialHealth(LuckyMobKind.KillerRabbit, 5f, 7f));
        Assert.Equal(20 * 5f, LuckyMobRules.InitialHealth(LuckyMobKind.Creeper, 5f, 7f));
        // A creeper's fuse fills near and in sight, drains twice as fast otherwise, within 0..1.5.
        Assert.Equal(0.6f, LuckyMobRules.StepFuse(0.5f, 0.1f, true, true), 4);
        Assert.Equal(0.3f, LuckyMobRules.StepFuse(0.5f, 0.1f, true, false), 4);
        // 1.45 + 0.1 is capped at CreeperFuse, and 0.1 − 0.2 is floored at 0.
        Assert.Equal(LuckyMobRules.CreeperFuse, LuckyMobRules.StepFuse(1.45f, 0.1f, true, true));
        Assert.Equal(0f, LuckyMobRules.StepFuse(0.1f, 0.1f, false, true));
        // Monsters and friendly wolves strike after the grace; creepers never do.
        bool Melee(LuckyMobKind kind, bool friendly, float age) => LuckyMobRules.MeleeReady(kind, friendly, true, true, age, 0f, 1f, 0f, 1.5f, 2f);
        Assert.True(Melee(LuckyMobKind.Bob, false, 2f) && Melee(LuckyMobKind.Wolf, true, 2f));
        Assert.False(Melee(LuckyMobKind.Wolf, false, 2f) || Melee(LuckyMobKind.Creeper, false, 2f) || Melee(LuckyMobKind.Bob, false, 1f));
        // A full-size slime splits into two halves down to the smallest size, which splits no more.
        float scale = 5.72f; int generations = 0;
        // Halves the slime until it no longer splits in two; starting from 5.72 this takes three
        // generations.
        while (LuckyMobRules.SplitCount(LuckyMobKind.Slime, scale) == 2) { scale = LuckyMobRules.SplitScale(scale); generations++; }
        Assert.Equal(3, generations);
        // The split health for scale 5.72 at 5 per unit is 30.25 × 5 = 151.25, to two decimals.
        Assert.Equal(30.25f * 5f, LuckyMobRules.SplitHealth(5.72f, 5f), 2);
        // Every creature a mob event can plan has a model, and the invasion brings only monsters.
        var planned = Enumerable.Range(0, 20).SelectMany(seed => LuckyMobRules.Ids.SelectMany(id => LuckyMobRules.Plan(id, new System.Random(seed)))
            .Concat(new[] { "B064", "B069", "B089" }.SelectMany(id => Lucky127MobRules.Plan(id, new System.Random(seed))))).ToList();
        var parent = new GameObject("plans").transform;
        // A visual is built and disposed for each distinct planned kind, so a kind whose model
        // cannot be created throws here.
        foreach (LuckyMobKind kind in planned.Select(s => s.Kind).Distinct()) LuckyMobVisual.Create(parent, kind, 1f).Dispose();
        UnityEngine.Object.Destroy(parent.gameObject);
        // Over the same 20 seeds, B089 plans only hostile kinds.
        Assert.All(Enumerable.Range(0, 20).SelectMany(seed => Lucky127MobRules.Plan("B089", new System.Random(seed))), s => Assert.True(LuckyMobRules.Hostile(s.Kind)));
        // Loot: fire cooks the meat, sheep drop wool of their colour, slimes drop only when they no
        // longer split, and rabbit feet need the player's kill.
        var random = new System.Random(5);
        var cooked = LuckyMobLoot.Roll(LuckyMobKind.Pig, 0, true, true, random);
        // A burning pig gives one cooked porkchop stack of 1 to 3.
        Assert.True(cooked.Count == 1 && cooked[0].Id == ResourceItems.Id("cooked_porkchop") && cooked[0].Count >= 1 && cooked[0].Count <= 3);
        // Sheep colour 14 gives exactly one wool block of the same colour.
        Assert.Contains(LuckyMobLoot.Roll(LuckyMobKind.Sheep, 14, false, true, random), l => l.Id == ItemCatalog.BlockId(BlockPalette.Wool(14)) && l.Count == 1);
        Assert.Empty(LuckyMobLoot.Roll(LuckyMobKind.Slime, 0, false, false, random));
        Assert.Equal(ItemCatalog.BlockId(BlockKind.Slime), LuckyMobLoot.Roll(LuckyMobKind.Slime, 0, false, true, random).Single().Id);
        // Three hundred rolls without the player's kill give no rabbit foot, while 300 with it
        // give at least one.
        Assert.DoesNotContain(Enumerable.Range(0, 300).SelectMany(i => LuckyMobLoot.Roll(LuckyMobKind.Rabbit, 0, false, true, random, false)), l => l.Id == ResourceItems.Id("rabbit_foot"));
        Assert.Contains(Enumerable.Range(0, 300).SelectMany(i => LuckyMobLoot.Roll(LuckyMobKind.Rabbit, 0, false, true, random)), l => l.Id == ResourceItems.Id("rabbit_foot"));
        // A null random is rejected with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => LuckyMobLoot.Roll(LuckyMobKind.Cow, 0, false, true, null));
        // A recorded hit is capped at its amount whatever the game adds; others pass unchanged.
        Damageable.DamageInfo capped = Damageable.DamageInfo.CreateDamageInfo(9f, "Melee", null, null), free = Damageable.DamageInfo.CreateDamageInfo(9f, "Melee", null, null);
        LuckyMobDamage.Record(capped, 4f);
        LuckyMobDamage.Clamp(capped);
        LuckyMobDamage.Clamp(free);
        // The recorded hit is cut from 9 to 4, and the unrecorded one keeps its 9.
        Assert.True(capped.amount == 4f && free.amount == 9f);
    }

    [Fact]
    public void TheDeveloperCommandReportsSwitchesAndRefusesWhileTheModIsOff()
    {
        Session.Start();
        string name = DeveloperCommand();
        Assert.NotNull(name);
        // Both "status" and no argument report the state.
        Assert.Equal(name + ": off", Developer("status"));
        Assert.Equal(name + ": off", Developer(""));
        // The argument's case is ignored.
        Assert.Equal(name + ": on", Developer("ON"));
        Assert.True(DeveloperAccess.Enabled);
        Assert.Equal(name + ": on", Developer("status"));
        // Extra words or an unknown argument print the usage line.
        Assert.Equal("Usage: " + name + " on | off | status", Developer("status now"));
        Assert.Equal("Usage: " + name + " on | off | status", Developer("maybe"));
        Assert.Equal(name + ": off", Developer("off"));
        Assert.False(DeveloperAccess.Enabled);
        // The game pushes and pops command contexts (a terminal, a menu); the command stays typed.
        CommandConsole.instance.CommandContextPush();
        // From here each typed command adds two console lines, so two commands add four.
        int lines = CommandConsole.lines.Count;
        Assert.Equal(name + ": off", Developer("status"));
        CommandConsole.instance.CommandContextPop();
        Assert.Equal(name + ": off", Developer("status"));
        Assert.Equal(lines + 4, CommandConsole.lines.Count);
        // Off at every start, and refused while MineKnuckle is disabled.
        Developer("on");
        // Restarts from the same folder, so the "on" typed above must not survive the restart.
        Session.Start(Session.Folder);
        Assert.Equal(name + ": off", Developer("status"));
        ((ConfigEntry<bool>)Session.Private(Plugin, "enabledMod")).Value = false;
        Assert.Equal("MineKnuckle is disabled.", Developer("on"));
        Assert.False(DeveloperAccess.Enabled);
    }

    [Fact]
    public void DeveloperKeysRestoreToolsRefillStacksAndOpenTheKitMenu()
    {
        Session.Start();
        Session.StartRun("good_luck");
        // Destroys the item in hand 1 so F8 has a tool to restore.
        Inventory.instance.itemHands[1].currentItem.Destroy(true);
        // F8 does nothing while the developer command is off.
        Host.Run("press F8");
        Host.Run("frames 3");
        Assert.DoesNotContain("DiamondPickaxe", Bag);
        Developer("on");
        Host.Run("press F8");
        Host.Run("frames 3");
        Assert.Contains("WK_MineKnuckleDiamondPickaxe", Bag);
        Hold("WK_MineKnuckleLuckyBlock");
        Host.Run("turn 0 -40");
        // Placing one lucky block leaves 63, and F9 then brings the stack back to 64.
        Host.Run("hold Hand-Right"); Host.Run("release Hand-Right");
        Assert.Contains("WK_MineKnuckleLuckyBlock x63", Bag);
        Host.Run("press F9");
        Host.Run("frames 3");
        Assert.Contains("WK_MineKnuckleLuckyBlock x64", Bag);
        // F7: the kit menu clears the mod's items, refills them, and gives the kit again.
        Host.Run("press F7");
        Assert.True(Plugin.KitMenuOpen);
        // The button at x 306 removes every MineKnuckle item from the inventory.
        KitButton(306);
        Assert.DoesNotContain("WK_MineKnuckle", Bag);
        // The button at x 184 gives the items back, and the kit, again.
        KitButton(184);
        Assert.Contains("WK_MineKnuckleLuckyBlock x64", Bag);
        Assert.Contains("WK_MineKnuckleDiamondPickaxe", Bag);
        // The button at x 443 closes the menu; twelve frames let it close.
        KitButton(443);
        Host.Run("frames 12");
        Assert.False(Plugin.KitMenuOpen);
        // Exactly one full lucky-block stack means the refill did not leave a duplicate.
        Assert.Equal(1, Lines("WK_MineKnuckleLuckyBlock x64"));
    }

    /// <summary>
    /// Harmony passes arguments to a postfix by parameter name, so Drawn's "text" must match the
    /// patched Text method's parameter.
    /// </summary>
    static readonly List<string> drawn = new List<string>();
    static void Drawn(string text) => drawn.Add(text);

    [Fact]
    public void TheTestMenuPinsStepsGivesClearsAndKeepsItsJournal()
    {
        StartLuckyRun();
        Host.Run("press Insert");
        Assert.True(Menu.Open);
        // Opening the menu pauses the game.
        Assert.True(CL_GameManager.gMan.isPaused);
        // PageDown steps the pin away from Random and PageUp steps it back.
        Host.Run("press PageDown");
        string first = Menu.Selection;
        Assert.NotEqual("Random", first);
        Host.Run("press PageDown");
        Assert.NotEqual(first, Menu.Selection);
        Host.Run("press PageUp");
        Assert.Equal(first, Menu.Selection);
        // Marks the pinned event and writes a note.
        Click(480 + 165, 168 + 126);
        Assert.Equal(LuckyTestStatus.Passed, Journal.Get(first).Status);
        Click(480 + 282, 168 + 126);
        Click(480 + 176, 168 + 200);
        // Ctrl+A selects the note field's existing text, so the typed characters replace it.
        EngineHost.QueueEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.A, modifiers = EventModifiers.Control });
        // One character per step, so each keystroke is handled before the next.
        foreach (char c in "ok!") { EngineHost.TypeKey(KeyCode.None, c); EngineHost.Step(); }
        Assert.Equal(LuckyTestStatus.Questions, Journal.Get(first).Status);
        Assert.Equal("ok!", Journal.Get(first).Note);
        // Gives 64 lucky blocks, a potion from the potions page, and a diamond pickaxe.
        Click(128 + 112, 30 + 433);
        Host.Run("frames 12");
        Assert.False(Menu.Open);
        Assert.Equal("WK_MineKnuckleLuckyBlock", Inventory.instance.itemHands[1].currentItem.prefabName);
        Assert.Equal(2, Lines("WK_MineKnuckleLuckyBlock x64"));
        Host.Run("press Insert");
        // Switches to the potions page; PageDown there moves to the second potion, Catalog[1].
        Click(128 + 378, 30 + 11);
        Host.Run("press PageDown");
        Click(128 + 112, 30 + 433);
        Host.Run("frames 12");
        Assert.Contains(PotionRules.Catalog[1].Id, Bag);
        Host.Run("press Insert");
        Click(128 + 284, 30 + 433);
        Host.Run("frames 12");
        Assert.Equal(2, Lines("WK_MineKnuckleDiamondPickaxe"));
        // Clears the scene of an opened event.
        Pin("B096");
        PlaceAndMine();
        Assert.Contains(UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None), b => b.Kind == BlockKind.Bedrock);
        Host.Run("press Insert");
        Click(128 + 537, 30 + 11);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None), b => b.Kind == BlockKind.Bedrock);
        Host.Run("press Escape");
        Host.Run("frames 12");
        Assert.False(Menu.Open);
        // In play, PageDown switches the pin too, and the HUD names the pinned event.
        Host.Run("press PageDown");
        LuckyEventDefinition pinned = LuckyCatalog.Find(Menu.Selection);
        Assert.NotEqual("B096", pinned.Id);
        var harmony = new Harmony("lucky-tests");
        // The patch records every text drawn during one frame; finally removes it even if the
        // frame throws.
        harmony.Patch(AccessTools.Method(typeof(MinecraftUi), "Text"), postfix: new HarmonyMethod(typeof(LuckyTests), nameof(Drawn)));
        try { drawn.Clear(); Host.Run("frames 1"); }
        finally { harmony.UnpatchAll("lucky-tests"); }
        // The HUD joins id and name with an em dash, unlike the " | " of the description.
        Assert.Contains(pinned.Id + " — " + pinned.EnName, drawn);
        // The journal and the pin are saved to the config and read back on the next start.
        string config = File.ReadAllText(Path.Combine(Session.Folder, "BepInEx", "config", MineKnucklePlugin.Guid + ".cfg"));
        // The config line holds exactly what Save returns.
        Assert.Contains("TestProgress = " + Journal.Save(), config);
        Session.Start(Session.Folder);
        // The developer switch is off after every start, so it is turned on again before the pin
        // is read.
        Developer("on");
        Assert.Equal(pinned.Id, Menu.Selection);
        Assert.Equal(LuckyTestStatus.Questions, Journal.Get(first).Status);
        Assert.Equal("ok!", Journal.Get(first).Note);
        // B096's single opening survived the restart.
        Assert.Equal(1, Journal.Get("B096").CountOpened);
    }

    [Fact]
    public void TheJournalRoundTripsAndKeepsWhatItCannotReadUntouched()
    {
        // An empty string starts a journal with no records.
        var journal = new LuckyTestProgress("");
        Assert.True(journal.SetStatus("B001", LuckyTestStatus.Passed));
        // Setting the status it already has changes nothing and returns false.
        Assert.False(journal.SetStatus("B001", LuckyTestStatus.Passed));
        // The note has ';' and '|' plus more than 300 characters, to test escaping and truncation.
        Assert.True(journal.SetNote("B001", "a;b|c " + new string('x', 300)));
        Assert.True(journal.RecordOpening("B001", true, "done"));
        // A failed opening is recorded as the last result but does not add to CountOpened.
        Assert.True(journal.RecordOpening("B001", false, "no room"));
        // An out-of-range status and a blank id are refused.
        Assert.False(journal.SetStatus("B001", (LuckyTestStatus)7));
        Assert.False(journal.SetNote(" ", "blank id"));
        var read = new LuckyTestProgress(journal.Save());
        LuckyTestRecord record = read.Get("B001");
        Assert.False(read.HadLoadErrors);
        Assert.Equal(LuckyTestStatus.Passed, record.Status);
        // The note is cut to MaximumTextLength, and its separators survive the round trip.
        Assert.Equal(LuckyTestProgress.MaximumTextLength, record.Note.Length);
        Assert.StartsWith("a;b|c x", record.Note);
        Assert.Equal(1, record.CountOpened);
        Assert.True(record.HasResult && !record.LastSuccess && record.LastResult == "no room");
        // An id with no record reads as Unchecked.
        Assert.Equal(LuckyTestStatus.Unchecked, read.Get("B999").Status);
        // Bad fields are repaired and flagged; an oversized count clamps.
        var repaired = new LuckyTestProgress("MKLP1;seed=0;QjAwMQ==|9|eA==|99999999999|0|0|1|eA==;garbage");
        Assert.True(repaired.HadLoadErrors);
        Assert.Equal(LuckyTestStatus.Unchecked, repaired.Get("B001").Status);
        Assert.Equal(LuckyTestProgress.MaximumOpened, repaired.Get("B001").CountOpened);
        Assert.True(repaired.Get("B001").AutoSeen && !repaired.Get("B001").LastSuccess && repaired.Get("B001").LastResult == "");
        // An unknown header or a newer revision is kept as read, and every change is refused.
        foreach (string foreign in new[] { "MKLP9;seed=1", "MKLP1;seed=1;feedback=99;QjAwMQ==|1|eA==|0|0|0|0|" })
        {
            var locked = new LuckyTestProgress(foreign);
            Assert.True(locked.UnsupportedVersion);
            // Every mutation, including seeding, is refused, and Save returns the input exactly as
            // read.
            Assert.False(locked.SetStatus("B001", LuckyTestStatus.Passed) || locked.RecordOpening("B001", true, "") || locked.SetIncludePassed(true) || locked.SeedInitialFeedbackOnce());
            Assert.Equal(foreign, locked.Save());
        }
        // Seeding runs once, keeps the player's counts, and marks reviewed events.
        Assert.True(read.SeedInitialFeedbackOnce());
        Assert.False(read.SeedInitialFeedbackOnce());
        // Seeding keeps the player's opening count and marks reviewed events such as B024 as
        // Questions.
        Assert.Equal(1, read.Get("B001").CountOpened);
        Assert.Equal(LuckyTestStatus.Questions, read.Get("B024").Status);
        Assert.False(new LuckyTestProgress(read.Save()).SeedInitialFeedbackOnce());
    }
}
