/*
 * Runs game sessions and checks held items by what they do to the player, spawned crawlers, mobs
 * and the inventory. Each scenario starts a run with a kit, sends input through Host.Run commands
 * and EngineHost frames, and ends by checking the session log with NoErrors. The helpers all work
 * on the live Inventory.instance and Session. Equip picks hotbar items, Give unlocks the developer
 * console before handing over test items, and Wait steps frames of fixed length. The last four
 * tests call the rule classes directly with chosen numbers and start no session.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using MineKnuckle;
using UnityEngine;
using Xunit;

/// Held items, from the start: bow, pearl, shield, torch, wind charge and mace, trident, splash
/// potions, consumables, fishing rod, spawn egg and pets; then the rules they rest on.
public class ItemTests
{
    /// <summary>
    /// Each scenario begins here with a new session and a run from the named kit, and gets back the
    /// player its checks read.
    /// </summary>
    static ENT_Player Run(string kit) { Session.Start(); Session.StartRun(kit); return ENT_Player.GetPlayer(); }

    /// <summary>
    /// Slot 1 of itemHands is the hand these tests act on with Hand-Right; after a throw its item
    /// reads null.
    /// </summary>
    static Item Held => Inventory.instance.itemHands[1].currentItem;

    /// Picks the item on the hotbar with its number key.
    static void Equip(string id)
    {
        // The hotbar is a private field of the plugin, reached by name through Session.Private.
        var bar = (InventoryHotbar)Session.Private(Session.Plugin, "hotbar");
        int slot = Array.FindIndex(bar.Slots, s => s != null && s.Item.prefabName == id);
        Assert.True(slot >= 0, id + " is not on the hotbar");
        // Slots count from 0 and number keys from 1, so a match in slot 2 is pressed as Alpha3. A
        // missing item gives -1 and fails with its id.
        Host.Run("press Alpha" + (slot + 1));
        Assert.Equal(id, Held?.prefabName);
    }

    /// Turns the developer console on (its command found at run time) and gives the item into
    /// hand, as the lucky test menu does.
    static Item Give(string id, int count = 1)
    {
        if (!DeveloperAccess.Enabled)
        {
            // The console's command states are private and are read by reflection. The command is
            // the one whose callback's invocation list holds a method declared on DeveloperAccess,
            // whatever name it is registered under. First throws if no command matches.
            var states = (IEnumerable)AccessTools.Field(typeof(CommandConsole), "states").GetValue(CommandConsole.instance);
            string name = states.Cast<CommandConsole.CommandState>().SelectMany(s => s.commandList)
                .First(c => c.callback != null && c.callback.GetInvocationList().Any(d => d.Method.DeclaringType == typeof(DeveloperAccess))).name;
            Host.Run("console " + name + " on");
        }
        // The item goes into the inventory and then to hand. Two frames let the hand take it
        // before Assert.Same checks it is that very instance.
        Item item = Session.Plugin.Registry.GiveTestItem(Inventory.instance, id, count);
        HotbarControls.EquipFromLoadout(Inventory.instance, item);
        Host.Run("frames 2");
        Assert.Same(item, Held);
        return item;
    }

    /// <summary>
    /// Stacks add their StackData count and other items count 1. Destroyed items still in the lists
    /// are skipped, so spent consumables drop out at once.
    /// </summary>
    static int Count(string id) => Inventory.instance.GetItems(true, true, true)
        .Where(i => i != null && !i.hasBeenDestroyed && i.prefabName == id).Sum(i => StackData.HasCount(i) ? StackData.Count(i) : 1);

    static GameEntity Crawler(Vector3 position)
    {
        // A new instance of the crawler asset, placed and activated here. The scenarios take 30 as
        // its starting health.
        GameObject made = UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject("DEN_Crawler"));
        made.transform.position = position;
        made.SetActive(true);
        return made.GetComponent<GameEntity>();
    }

    /// Lets time pass in frames of dt seconds (the frame loop of a slower machine).
    static void Wait(float seconds, float dt = 0.1f) => EngineHost.RunFrames(Mathf.CeilToInt(seconds / dt - 0.001f), dt);

    /// <summary>
    /// Holds the right-hand input through the whole wait, so draw and eating times are measured in
    /// Wait's frames.
    /// </summary>
    static void Use(float seconds) { Host.Run("hold Hand-Right"); Wait(seconds); Host.Run("release Hand-Right"); }

    static LuckyMobEntity[] Mobs() => UnityEngine.Object.FindObjectsByType<LuckyMobEntity>(FindObjectsSortMode.None);

    /// <summary>
    /// Run last in each scenario, so an error logged anywhere in the run fails the test even when
    /// its asserts passed.
    /// </summary>
    static void NoErrors()
    {
        Assert.DoesNotContain("[Error", Session.Log.ToString());
        Assert.DoesNotContain("[Exception", Session.Log.ToString());
    }

    [Fact]
    public void BowDrawsShootsAndHurtsByDraw()
    {
        Run("speedrunner");
        Equip("WK_MineKnuckleBow");
        GameEntity crawler = Crawler(new Vector3(0f, 1f, 3f));
        Use(0.3f); Wait(0.3f);
        // The first shot's damage is what the crawler lost from 30; the second is what it lost
        // beyond that.
        float shortDraw = 30f - crawler.health;
        Use(1.1f); Wait(0.3f);
        float fullDraw = 30f - shortDraw - crawler.health;
        Assert.True(shortDraw > 0f && fullDraw > shortDraw, shortDraw + " then " + fullDraw);
        Assert.Equal(126, Count("WK_MineKnuckleArrow"));
        // An arrow shot into the floor sticks there as a handhold.
        Host.Run("turn 0 -60");
        Use(1.1f); Wait(0.3f);
        Assert.Single(UnityEngine.Object.FindObjectsByType<MineArrowAnchor>(FindObjectsSortMode.None));
        NoErrors();
    }

    [Fact]
    public void PearlTeleportsToWhereItLandsAndHurts()
    {
        ENT_Player player = Run("speedrunner");
        Equip("WK_MineKnuckleEnderPearl");
        Host.Run("turn 0 -30");
        Host.Run("press Hand-Right"); Host.Run("press Hand-Right"); Wait(0.3f);
        // One pearl flew (the second press fell in the cooldown); the player now stands where it
        // landed, a quarter of max health poorer.
        Assert.Equal(31, Count("WK_MineKnuckleEnderPearl"));
        Assert.InRange(player.transform.position.z, 2f, 3f);
        Assert.Equal(75f, player.health);
        // Landings within the half-second hurt window count once.
        var damage = new PearlDamage();
        // The window counts from the landing that hurt. 100.4 falls inside it and is ignored.
        // 100.5 is half a second after 100 and hurts again, though it is only 0.1 after 100.4.
        // Each hurt takes 25.
        damage.Apply(player, 100f); damage.Apply(player, 100.4f);
        Assert.Equal(50f, player.health);
        damage.Apply(player, 100.5f);
        Assert.Equal(25f, player.health);
        NoErrors();
    }

    [Fact]
    public void ShieldBlocksHitsFromTheFrontAndWears()
    {
        ENT_Player player = Run("speedrunner");
        Equip("WK_MineKnuckleShield");
        // One crawler stands 2 ahead along z and one 2 behind, both just above the floor.
        GameEntity front = Crawler(new Vector3(0f, 0.05f, 2f)), back = Crawler(new Vector3(0f, 0.05f, -2f));
        // Holding 0.3 s gets past the quarter second of raising that a block needs.
        Host.Run("hold Hand-Right"); Wait(0.3f);
        // Damage returns false when the shield stops the hit, so health stays at 100.
        Assert.False(player.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, "Melee", null, front)));
        Assert.Equal(100f, player.health);
        // 1 + 10 / 100 * 20 = 3 durability points.
        Assert.Equal(333, AdventureItemState.Durability(Held));
        // The same hit from behind gets through while raised, and a front hit gets through after
        // release; the two 10-point hits leave 80.
        Assert.True(player.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, "Melee", null, back)));
        Host.Run("release Hand-Right");
        Assert.True(player.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, "Melee", null, front)));
        Assert.Equal(80f, player.health);
        NoErrors();
    }

    [Fact]
    public void HandTorchLightsWhileHeld()
    {
        ENT_Player player = Run("demolition");
        Func<CL_Lamp> lamp = () => UnityEngine.Object.FindObjectsByType<CL_Lamp>(FindObjectsSortMode.None)
            .FirstOrDefault(l => l.name == "MineKnuckle torch light" && l.lampActive && l.gameObject.activeInHierarchy);
        Assert.Null(lamp());
        Equip("WK_MineKnuckleTorch");
        Assert.NotNull(lamp());
        Assert.True(Vector3.Distance(lamp().transform.position, player.cam.transform.position) < 1.5f);
        // Alpha0 empties the hand, and that must put the light out.
        Host.Run("press Alpha0");
        Assert.Null(lamp());
        NoErrors();
    }

    [Fact]
    public void WindChargeLaunchesAndMaceStrikesWithTheFallsPower()
    {
        ENT_Player player = Run("wind_mace");
        Equip("WK_MineKnuckleWindCharge");
        Host.Run("turn 0 -90");
        Host.Run("press Hand-Right"); Host.Run("frames 30");
        // Used while looking straight down, the charge must lift the player above 2.5 within 30
        // frames.
        Assert.True(player.transform.position.y > 2.5f, "launched to " + player.transform.position.y);
        Assert.Equal(63, Count("WK_MineKnuckleWindCharge"));
        // A swing 1.7 blocks into the fall strikes the crawler below with the fall's bonus on
        // top of the plain 6 * MeleeDamage / 5.
        Equip("WK_MineKnuckleMace");
        // The crawler is placed right under the player, on the floor.
        GameEntity crawler = Crawler(new Vector3(player.transform.position.x, 0.05f, player.transform.position.z));
        float top = 0f;
        // Steps single frames, keeping top as the highest point seen, until the player is 1.7
        // below it. The swing then matches the SmashBonus(1.7) in the damage check.
        while (player.transform.position.y > top - 1.7f) { top = Mathf.Max(top, player.transform.position.y); Host.Run("frames 1"); }
        int strikes = TrialFx.MaceStrikeSequence;
        Host.Run("press Hand-Right");
        // The counter rises by exactly one, so the press landed one strike.
        Assert.Equal(strikes + 1, TrialFx.MaceStrikeSequence);
        Assert.True(30f - crawler.health >= (6f + TrialRules.SmashBonus(1.7f)) * Session.Plugin.Registry.MeleeDamage / 5f, "hit for " + (30f - crawler.health));
        NoErrors();
    }

    [Fact]
    public void TridentIsThrownHitsAndReturnsToHand()
    {
        ENT_Player player = Run("speedrunner");
        Equip("WK_MineKnuckleTrident");
        GameEntity crawler = Crawler(new Vector3(0f, 1f, 5f));
        Host.Run("press Hand-Right"); Wait(0.2f);
        // Right after the throw the hand is empty, a tagged trident is in flight, and the crawler
        // has already been hit.
        Assert.Null(Held);
        Assert.True(TridentProjectileTag.Any);
        Assert.True(crawler.health < 30f);
        Wait(2.5f);
        // Back in hand through the returning rebar, without the rebar's catch effect.
        Assert.Equal("WK_MineKnuckleTrident", Held?.prefabName);
        Assert.False(TridentProjectileTag.Any);
        Assert.False(player.HasEffect("rebar-catch"));
        NoErrors();
    }

    [Fact]
    public void EverySplashPotionReachesEntitiesInRangeAndTicksDown()
    {
        ENT_Player player = Run("speedrunner");
        GameEntity crawler = Crawler(new Vector3(0f, 0.05f, 2f));
        // Hurting both first leaves room for healing to show. The player's hit is typed "magic".
        crawler.Damage(10f); player.Damage(Damageable.DamageInfo.CreateDamageInfo(20f, "magic", null));
        // Each potion is thrown straight down at the player's feet, with the crawler 2 away, so it
        // must reach both.
        Host.Run("turn 0 -90");
        foreach (PotionDefinition potion in PotionRules.Catalog)
        {
            // Healths are read before each throw, so each potion is judged only by its own change.
            float creature = crawler.health, own = player.health;
            Give(potion.Id);
            Host.Run("press Hand-Right"); Wait(0.4f);
            Assert.Null(Held);
            // Healing must raise both healths and harming lower both. Any other effect must show
            // at least 59 s left on the player after the 0.4 s wait.
            foreach (PotionEffect effect in potion.Effects)
                if (effect == PotionEffect.Healing) Assert.True(crawler.health > creature && player.health > own, potion.Id);
                else if (effect == PotionEffect.Harming) Assert.True(crawler.health < creature && player.health < own, potion.Id);
                else Assert.True(PotionRuntime.Remaining(player, effect) >= 59f, potion.Id + " " + effect);
        }
        Assert.True(PotionHud.OccupiedArea(player).height > 0f);
        float speed = PotionRuntime.Remaining(player, PotionEffect.Speed);
        Wait(1f);
        // One second of 0.1 s frames must take about one second off the speed timer.
        Assert.InRange(speed - PotionRuntime.Remaining(player, PotionEffect.Speed), 0.9f, 1.1f);
        NoErrors();
    }

    [Fact]
    public void ApplesMilkAndPufferfishAreConsumedByHoldingUse()
    {
        ENT_Player player = Run("good_luck");
        Give("WK_MineKnuckleGoldenApple");
        // Holding 1.7 s is more than the 1.6 s a portion takes.
        Use(1.7f);
        // The plain apple gives 4 absorption and regeneration but no fire resistance. The
        // enchanted one lifts absorption to 16, after which fire damage is refused.
        Assert.Equal(4f, Lucky127AppleBuffRuntime.Absorption(player));
        Assert.True(Lucky127AppleBuffRuntime.HasRegeneration(player) && !Lucky127AppleBuffRuntime.Fireproof(player));
        Equip("WK_MineKnuckleEnchantedGoldenApple");
        Use(1.7f);
        Assert.Equal(4, Count("WK_MineKnuckleEnchantedGoldenApple"));
        Assert.Equal(16f, Lucky127AppleBuffRuntime.Absorption(player));
        Assert.False(player.Damage(Damageable.DamageInfo.CreateDamageInfo(10f, "fire", null)));
        Give("WK_MineKnuckleMilkBucket");
        // Milk clears absorption and fire resistance; two frames later an empty bucket is in the
        // inventory.
        Use(1.7f); Host.Run("frames 2");
        Assert.Equal(0f, Lucky127AppleBuffRuntime.Absorption(player));
        Assert.False(Lucky127AppleBuffRuntime.Fireproof(player));
        Assert.Equal(1, Count("WK_MineKnuckleBucket"));
        // A pufferfish needs room to eat; it feeds one point and brings hunger and poison.
        Survival survival = Session.Plugin.Survival;
        // Exhausting 40 and waiting 0.6 s lets ticks take food off the bar, since a full bar
        // refuses food.
        survival.Hunger.Exhaust(40f); Wait(0.6f);
        int food = survival.Hunger.Food;
        Give("WK_MineKnucklePufferfish", 2);
        // Of the two pufferfish one is eaten. It adds one food, 14 to 15 s of food hunger and
        // nearly 60 s of poison.
        Use(1.7f);
        Assert.Equal(1, Count("WK_MineKnucklePufferfish"));
        Assert.Equal(food + 1, survival.Hunger.Food);
        Assert.InRange(survival.FoodHungerSeconds, 14f, 15f);
        Assert.InRange(PotionRuntime.Remaining(player, PotionEffect.Poison), 59f, 60f);
        NoErrors();
    }

    [Fact]
    public void FishingRodCastsHooksAndReelsTheCatchIn()
    {
        Run("speedrunner");
        GameEntity crawler = Crawler(new Vector3(0f, 1f, 5f));
        Item rod = Give("WK_MineKnuckleFishingRod");
        // The first press casts, and 0.3 s later the rod counts as cast.
        Host.Run("press Hand-Right"); Wait(0.3f);
        Assert.True(Lucky127Fishing.IsCast(rod));
        // The second press reels in. The crawler at z 5 is pulled back toward the player and
        // upward, and half a second later the line is no longer cast.
        Host.Run("press Hand-Right");
        Assert.True(crawler.velocity.z < 0f && crawler.velocity.y > 0f, "pulled at " + crawler.velocity);
        Wait(0.5f);
        Assert.False(Lucky127Fishing.IsCast(rod));
        // The catch comes to the player (at z 0), not past it.
        Wait(2f);
        Assert.InRange(crawler.transform.position.z, 0f, 2f);
        NoErrors();
    }

    [Fact]
    public void SpawnEggSpawnsItsMobOnTheFloor()
    {
        Run("speedrunner");
        Item egg = Give("WK_MineKnuckleSpawnEgg", 2);
        // The egg is given as a stack of 2, and Configure gives it its species by name.
        Lucky127Eggs.Configure(egg, "Pig");
        // Aimed at the sky the egg is kept; aimed at the floor it spawns a pig there.
        Host.Run("turn 0 30");
        Host.Run("press Hand-Right");
        Assert.Empty(Mobs());
        Host.Run("turn 0 -80");
        // Five frames after the press, one pig stands between 0.5 and 5 ahead, and one of the two
        // eggs is spent.
        Host.Run("press Hand-Right"); Host.Run("frames 5");
        LuckyMobEntity pig = Assert.Single(Mobs());
        Assert.Equal(LuckyMobKind.Pig, pig.Kind);
        Assert.True(pig.transform.position.z > 0.5f && pig.transform.position.z < 5f);
        Assert.Equal(1, Count("WK_MineKnuckleSpawnEgg"));
        NoErrors();
    }

    [Fact]
    public void EmptyHandTogglesAPetAndWolfFoodHealsIt()
    {
        Run("speedrunner");
        Lucky127Eggs.Configure(Give("WK_MineKnuckleSpawnEgg"), "Wolf");
        Host.Run("turn 0 -50");
        Host.Run("press Hand-Right"); Host.Run("frames 5");
        LuckyMobEntity wolf = Assert.Single(Mobs());
        // A wolf from an egg comes out friendly and sitting.
        Assert.True(wolf.Friendly && wolf.CommandSitting);
        // With the hand emptied, each Hand-Right press flips the sitting command.
        Host.Run("press Alpha0");
        Host.Run("press Hand-Right");
        Assert.False(wolf.CommandSitting);
        Host.Run("press Hand-Right");
        Assert.True(wolf.CommandSitting);
        // Cooked beef (8 food) heals 8 * maxHealth / health units, up to what is missing.
        wolf.Damage(wolf.maxHealth / 2f);
        float hurt = wolf.health;
        Equip("WK_MineKnuckleCookedBeef");
        Host.Run("press Hand-Right");
        Assert.Equal(Math.Min(wolf.maxHealth, hurt + 8f * wolf.maxHealth / LuckyMobRules.HealthUnits(LuckyMobKind.Wolf)), wolf.health, 3);
        Assert.Equal(63, Count("WK_MineKnuckleCookedBeef"));
        NoErrors();
    }

    [Fact]
    public void BowShieldRules()
    {
        // A negative draw time gives 0 and 3 s is capped at 1. 0.5 s gives 1.25/3, which equals
        // (0.5² + 2 · 0.5) / 3.
        Assert.Equal(0f, AdventureRules.BowPower(-1f));
        Assert.Equal(1.25f / 3f, AdventureRules.BowPower(0.5f), 5);
        Assert.Equal(1f, AdventureRules.BowPower(3f));
        // The stage is 0 when not drawing. While drawing it turns from 1 to 2 between 0.64 and
        // 0.65, and is 3 at 0.9.
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { AdventureRules.BowStage(1f, false), AdventureRules.BowStage(0.64f, true),
            AdventureRules.BowStage(0.65f, true), AdventureRules.BowStage(0.9f, true) });
        // The left hand's bow is the right hand's mirrored in x, drawn or not.
        foreach (bool drawing in new[] { false, true })
        {
            // The two input points mirror each other in x, so their transformed points must mirror
            // too.
            ToolPoint left = AdventureMotion.Bow(1f, drawing, -1).Transform(new ToolPoint(0.3f, -0.2f, 0.5f)),
                right = AdventureMotion.Bow(1f, drawing, 1).Transform(new ToolPoint(-0.3f, -0.2f, 0.5f));
            Assert.Equal(-right.X, left.X, 4);
            Assert.Equal(right.Y, left.Y, 4);
            Assert.Equal(right.Z, left.Z, 4);
        }
        Assert.Equal(0.8179f, AdventureRules.Drag(1f), 3);
        // Blocking needs a quarter second of raising and a hit from in front; fire-like and
        // pearl damage get through whatever their case.
        Assert.True(AdventureRules.ShieldBlocks("Melee", false, 0.25f, 0.1f));
        Assert.True(AdventureRules.ShieldBlocks(null, false, 1f, 1f));
        Assert.False(AdventureRules.ShieldBlocks("Melee", false, 0.24f, 1f));
        Assert.False(AdventureRules.ShieldBlocks("Melee", false, 1f, 0f));
        Assert.False(AdventureRules.ShieldBlocks("Melee", true, 1f, 1f));
        Assert.False(AdventureRules.ShieldBlocks("FIRE", false, 1f, 1f));
        Assert.False(AdventureRules.ShieldBlocks("EnderPearl", false, 1f, 1f));
        // A value after the tag that cannot be read counts as full ShieldDurability.
        var shield = new Item { data = new System.Collections.Generic.List<string> { "mineknuckle-shield=x" } };
        Assert.Equal(AdventureRules.ShieldDurability, AdventureItemState.Durability(shield));
        // A negative durability clamps to 0. The entry is rewritten in place, leaving one
        // "mineknuckle-shield=0".
        AdventureItemState.SetDurability(shield, 40); AdventureItemState.SetDurability(shield, -3);
        Assert.Equal(new[] { "mineknuckle-shield=0" }, shield.data);
        Assert.Equal(0, AdventureItemState.Durability(shield));
        // The raised shield rises over three twentieths of a second after the first frame.
        var motion = new ShieldUseMotion();
        // The first 0.5 s frame leaves the shield down at inverse height 1. Two 0.075 s frames
        // then raise it to 0.4 and then to 0, full height.
        motion.Advance(0.5f, true);
        Assert.Equal(1f, motion.InverseHeight);
        motion.Advance(0.075f, true);
        Assert.Equal(0.4f, motion.InverseHeight, 4);
        motion.Advance(0.075f, true);
        Assert.Equal(0f, motion.InverseHeight, 4);
        motion.Advance(0.1f, false);
        Assert.False(motion.Using);
    }

    [Fact]
    public void SplashPotionRules()
    {
        // A direct hit gives full strength. Otherwise strength falls from 0.75 at 1 away to 0 at
        // 4, and a NaN distance gives 0.
        Assert.Equal(new[] { 1f, 0.75f, 0f, 0f }, new[] { PotionRules.SplashStrength(4f, true), PotionRules.SplashStrength(1f, false),
            PotionRules.SplashStrength(4f, false), PotionRules.SplashStrength(float.NaN, false) });
        // Healing gives 6 at strength 0.75 and 2 at 0.3, harming gives −6 at 0.5, and poison gives
        // no instant change.
        Assert.Equal(new[] { 6f, 2f, -6f, 0f }, new[] { PotionRules.InstantHealth(PotionEffect.Healing, 0.75f),
            PotionRules.InstantHealth(PotionEffect.Healing, 0.3f), PotionRules.InstantHealth(PotionEffect.Harming, 0.5f),
            PotionRules.InstantHealth(PotionEffect.Poison, 1f) });
        // Durations round to whole seconds with halves going to the even one, so 60.5 gives 60 and
        // 61.5 gives 62. They are capped at 300, and NaN becomes 180.
        Assert.Equal(new[] { 60, 62, 300, 180 }, new[] { PotionRules.ClampDuration(60.5f), PotionRules.ClampDuration(61.5f),
            PotionRules.ClampDuration(400f), PotionRules.ClampDuration(float.NaN) });
        // Just under 180 s shows 3:00 rather than 2:59, and a negative time shows 0:00.
        Assert.Equal(new[] { "3:00", "1:05", "0:00" }, new[] { PotionRules.DurationText(179.99995f), PotionRules.DurationText(65f), PotionRules.DurationText(-5f) });
        // Poison takes 1 at 10 health but does not go below 1: it takes 0.5 at 1.5 and nothing at
        // 1.
        Assert.Equal(new[] { 1f, 0.5f, 0f }, new[] { PotionRules.PoisonAmount(10f, 20f), PotionRules.PoisonAmount(1.5f, 20f), PotionRules.PoisonAmount(1f, 20f) });
        Assert.Equal("Speed (1:00)", PotionRules.HeldName(PotionRules.Find("WK_MineKnuckleSplashSpeed"), false, 30f));
        Assert.Equal("Hero Potion (5:00)", PotionRules.HeldName(PotionRules.Catalog[8], false, 400f));
        // Effects keep the longer time, pulse by elapsed time and combine their factors.
        var state = new PotionEffectState();
        // A shorter ApplyExact keeps the longer 100, and Healing applied as a timed effect does
        // not become active.
        state.ApplyExact(PotionEffect.Poison, 100f); state.ApplyExact(PotionEffect.Poison, 50f); state.ApplyExact(PotionEffect.Healing, 50f);
        Assert.Equal(100f, state.Remaining(PotionEffect.Poison));
        Assert.False(state.Active(PotionEffect.Healing));
        // A zero-length Slowness is not applied.
        state.Apply(PotionEffect.Speed, 0.1f, 90f); state.Apply(PotionEffect.Slowness, 0f);
        Assert.Equal(90f, state.Remaining(PotionEffect.Speed));
        Assert.False(state.Active(PotionEffect.Slowness));
        int pulses = 0;
        // The counts fit a 1.25 s pulse period with carry. 3 s gives 2 pulses with 0.5 s left, and
        // 0.75 s more completes the third.
        state.Tick(3f, e => pulses++);
        Assert.Equal(2, pulses);
        state.Tick(0.75f, e => pulses++);
        Assert.Equal(3, pulses);
        state.ApplyExact(PotionEffect.Slowness, 10f); state.ApplyExact(PotionEffect.Strength, 10f); state.ApplyExact(PotionEffect.Weakness, 10f);
        // With speed and slowness both active the factor is 0.9, or 1.5 with the flag set.
        // Strength and weakness together give melee −1, and the attack rate is 0.5.
        Assert.Equal(0.9f, state.Speed(false), 4);
        Assert.Equal(1.5f, state.Speed(true), 4);
        Assert.Equal(-1f, state.Melee(false));
        Assert.Equal(0.5f, state.AttackRate);
        // Ten more seconds end the 10 s effects, so melee goes back to 0.
        state.Tick(10f, null);
        Assert.Equal(0f, state.Melee(false));
        var gate = new PotionSplashGate();
        // The gate commits once, and a second try fails.
        Assert.True(gate.TryCommit());
        Assert.False(gate.TryCommit());
    }

    [Fact]
    public void WindAndMaceRules()
    {
        // A fall of 1.5 gives nothing. The bonus then counts 4 per block for the first 3, 2 for
        // the next 5 and 1 after that. So 1.6 gives 6.4, 6 gives 12 + 6 = 18, and 10 gives 12 + 10
        // + 2 = 24.
        Assert.Equal(new[] { 0f, 6.4f, 18f, 24f }, new[] { TrialRules.SmashBonus(1.5f), TrialRules.SmashBonus(1.6f),
            TrialRules.SmashBonus(6f), TrialRules.SmashBonus(10f) });
        Assert.Equal(1f, TrialRules.Charge(8f));
        Assert.Equal(0f, TrialRules.Charge(1f));
        Assert.Equal(2.25f, TrialRules.SplashDamage(10f, 1.75f), 4);
        // No sound at 1 block. With the flag off it is mace_hit; with it on, smash at 4 and heavy
        // at 6.
        Assert.Equal(new[] { null, "mace_hit", "mace_smash", "mace_heavy" }, new[] { TrialRules.SmashSound(1f, true),
            TrialRules.SmashSound(6f, false), TrialRules.SmashSound(4f, true), TrialRules.SmashSound(6f, true) });
        Assert.Equal(5f, TrialRules.MaceReach(1f, 2.5f));
        // Zero bursts give no velocity, three give some under 6, and a larger fourth argument
        // raises it.
        Assert.Equal(0f, TrialRules.BurstVelocity(0, 1f, 20f, 0f, 0f, 0.02f));
        float burst = TrialRules.BurstVelocity(3, 1f, 20f, 0f, 0f, 0.02f);
        Assert.True(burst > 0f && burst < 6f);
        Assert.True(TrialRules.BurstVelocity(3, 1f, 20f, 0.5f, 0f, 0.02f) > burst);
        // The fall peak rises in the air, restarts on the ground and is spent by a smash.
        var fall = new TrialFallState();
        // After a grounded 4, two airborne frames raise the peak to 10. Descent gives 3 here with
        // the last flag set and 0 without it, and after Smashed it gives 0.
        fall.Observe(4f, true); fall.Observe(10f, false); fall.Observe(8f, false);
        Assert.Equal(3f, fall.Descent(4f, 2f, true));
        Assert.Equal(0f, fall.Descent(4f, 2f, false));
        fall.Smashed(4f, 0f);
        Assert.Equal(0f, fall.Descent(1f, 1f, true));
        // Rising again in the air after a smash starts a combo swing without marking the fall
        // spent. Landing clears both the peak and the combo.
        fall.Observe(4.5f, false);
        Assert.True(fall.ComboSwing && !fall.Spent);
        fall.Observe(0f, true);
        Assert.Equal(0f, fall.Peak);
        Assert.False(fall.ComboSwing);
    }

    [Fact]
    public void ConsumableFishingEggAndPetRules()
    {
        // Buffs take the larger value; damage loses 20% to resistance, then absorption soaks it.
        var apple = new Lucky127AppleState();
        // The enchanted apple then the plain one keep the larger of each: 20 s regeneration, 16
        // absorption and 300 s fire resistance.
        apple.Apply(true); apple.Apply(false);
        Assert.Equal(new[] { 20f, 16f, 300f }, new[] { apple.Regeneration, apple.AbsorptionUnits, apple.FireResistance });
        // With the first flag set, 5 damage comes to 0. Then 10 loses 20% to 8, all soaked,
        // leaving 8 absorption. 15 becomes 12; the last 8 are absorbed and 4 gets through.
        Assert.Equal(0f, apple.Damage(5f, true, false));
        Assert.Equal(0f, apple.Damage(10f, false, false));
        Assert.Equal(4f, apple.Damage(15f, false, false), 4);
        int heals = 0;
        // Four heals come in 5 s, and 16 in all once the 20 s of regeneration has run out; by then
        // absorption is gone too.
        apple.Tick(5f, () => heals++);
        Assert.Equal(4, heals);
        apple.Tick(200f, () => heals++);
        Assert.Equal(16, heals);
        Assert.Equal(0f, apple.AbsorptionUnits);
        // A portion takes 1.6 s of holding; steps are capped at 0.25 s and the overshoot carries.
        var eating = new EatingClock();
        Assert.False(eating.Advance(1f, true, true));
        Assert.Equal(0.25f, eating.Elapsed);
        for (int i = 0; i < 5; i++) eating.Advance(0.25f, true, true);
        Assert.True(eating.Advance(0.25f, true, true));
        Assert.Equal(0.15f, eating.Elapsed, 4);
        // Letting go of the hold returns false and puts the clock back to 0.
        Assert.False(eating.Advance(0.1f, false, true));
        Assert.Equal(0f, eating.Elapsed);
        // One use per press; a press held through unavailability waits for a release.
        var use = new UseGate();
        // A press already down at the first tick does not count. Only a press after a release
        // does, and Pressed lasts for that one tick.
        use.Tick(true, true);
        Assert.False(use.Held);
        use.Tick(false, true); use.Tick(true, true);
        Assert.True(use.Pressed && use.Held);
        use.Tick(true, true);
        Assert.True(use.Held && !use.Pressed);
        // A tick while the use is unavailable voids the held press until it is released.
        use.Tick(true, false); use.Tick(true, true);
        Assert.False(use.Held);
        // Pull is 0 at 1, about 8.48 at 5 and 31.5 at 24, compared after rounding to 2 places.
        Assert.Equal(new[] { 0f, 8.48f, 31.5f }, new[] { Lucky127ItemRules.PullMagnitude(1f), Lucky127ItemRules.PullMagnitude(5f),
            Lucky127ItemRules.PullMagnitude(24f) }.Select(v => (float)Math.Round(v, 2)));
        Assert.Equal(36f, Lucky127ItemRules.PullImpulseLimit(30f));
        Assert.Equal(0f, Lucky127ItemRules.PullLift(float.NaN));
        string tag = Lucky127ItemRules.EggKey;
        // The species comes from the single entry that starts with EggKey. Two such entries, even
        // equal ones, or an unknown name give null.
        Assert.Equal("Wolf", Lucky127ItemRules.EggSpeciesOf(new[] { "x", tag + "Wolf" }));
        Assert.Null(Lucky127ItemRules.EggSpeciesOf(new[] { tag + "Wolf", tag + "Wolf" }));
        Assert.Null(Lucky127ItemRules.EggSpeciesOf(new[] { tag + "Dragon" }));
        // Cooked beef feeds a wolf 8 and rotten flesh 4. Carrot and unknown ids give 0.
        Assert.Equal(new[] { 8, 4, 0, 0 }, new[] { "CookedBeef", "RottenFlesh", "Carrot", "Nothing" }.Select(id => ResourceItems.WolfNutrition("WK_MineKnuckle" + id)));
        Assert.True(LuckyMobRules.Pet(LuckyMobKind.Wolf));
        Assert.False(LuckyMobRules.Pet(LuckyMobKind.Creeper));
    }
}
