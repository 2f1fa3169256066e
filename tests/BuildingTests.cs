/*
 * Tests block building, mining, tools, fire, TNT and landings, partly by running a live game run
 * through Host commands and engine frames and partly by calling the rule types with plain numbers
 * and fakes. The live tests read the plug-in's private aim, fire simulation, hotbar and mining
 * session by reflection to check the reason text and state the player would see. The rule tests
 * fix MiningRules, ToolTiers, MiningSession, Grid, FireSimulation on a fake Ground, RedstoneRules,
 * FuseClock, ExplosiveRules, the hay and slime impacts and CrouchEdgeRules case by case. Each live
 * test begins with Session.Start and a run, so it starts from a fresh scene and kit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MineKnuckle;
using UnityEngine;
using Xunit;

/// Placing and mining blocks, tools at creatures and pitons, fire and TNT, and landings.
public class BuildingTests
{
    static MineKnucklePlugin Plugin => Session.Plugin;
    static ENT_Player Player => ENT_Player.GetPlayer();
    /// <summary>
    /// Reason is the text the plug-in shows for the current aim, read from its private Aim.
    /// </summary>
    static string Reason => ((Aim)Session.Private(Plugin, "aim")).Reason;
    static Item Held => Inventory.instance.itemHands[1].currentItem;
    static MineBlock[] Blocks => UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None);
    /// <summary>
    /// No fire simulation counts as zero fires.
    /// </summary>
    static int Fires => ((FireSimulation)Session.Private(Plugin.World, "fire"))?.Fires.Count ?? 0;
    static int Charges => UnityEngine.Object.FindObjectsByType<PrimedExplosive>(FindObjectsSortMode.None).Length;

    /// Presses the number key of the first hotbar slot whose item matches.
    static Item Select(Func<Item, bool> match)
    {
        var bar = (InventoryHotbar)Session.Private(Plugin, "hotbar");
        // A match that finds no slot presses Alpha0, so the returned Held shows what is actually
        // in hand.
        Host.Run("press Alpha" + (Array.FindIndex(bar.Slots, s => s != null && match(s.Item)) + 1));
        return Held;
    }

    static Item Select(string id) => Select(i => i.prefabName == id);
    static Item SelectStone() => Select(i => ItemCatalog.TryKind(i.prefabName, out BlockKind kind) && BlockPalette.IsStone(kind));
    static void Use(int frames) { Host.Run("hold Hand-Right"); Host.Run("frames " + frames); Host.Run("release Hand-Right"); }
    /// Long waits run in coarse frames.
    static void Wait(float seconds, float step = 0.25f) => EngineHost.RunFrames(Mathf.CeilToInt(seconds / step), step);

    /// A stack handed over as a lucky block's reward is: no kit carries slime, hay, anvils or bedrock.
    static Item Give(string id, int count)
    {
        // Eight frames follow the add before the stack is returned.
        Item item = Plugin.Registry.CreateWorldItem(id, count);
        Inventory.instance.AddItemToInventoryCenter(item);
        Host.Run("frames 8");
        return item;
    }

    static GameEntity Creature(Vector3 at)
    {
        // The crawler prefab is instantiated and activated by hand; the tests expect it to start
        // with 30 health.
        var made = UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject("DEN_Crawler"), at, Quaternion.identity);
        made.SetActive(true);
        return made.GetComponent<GameEntity>();
    }

    /// <summary>
    /// Config values live in private ConfigEntry&lt;float&gt; fields, so setting one changes the
    /// live setting the plug-in reads.
    /// </summary>
    static void SetConfig(string field, float value) => ((ConfigEntry<float>)Session.Private(Plugin, field)).Value = value;

    [Fact]
    public void HoldingUseWithABlockStackFillsCellsEveryRepeatDelayUntilTooClose()
    {
        Session.Start();
        Session.StartRun("miner");
        Item stack = SelectStone();
        ItemCatalog.TryKind(stack.prefabName, out BlockKind kind);
        // The floor 5.5 m ahead; each block then takes the face of the last one, towards the player.
        Host.Run("turn 0 -16.7");
        Host.Run("hold Hand-Right");
        Host.Run("frames 29");
        // After 29 frames of holding use, three blocks stand in a row at Z 3, 4 and 5, each placed
        // on the face of the one before.
        Assert.Equal(new[] { "0,0,3", "0,0,4", "0,0,5" }, Blocks.Select(b => b.Cell.ToString()).OrderBy(c => c));
        Assert.All(Blocks, b => Assert.Equal(kind, b.Kind));
        Assert.All(Blocks, b => Assert.Same(BlockAssets.Material(kind), b.GetComponent<MeshRenderer>().sharedMaterial));
        Assert.Equal(61, StackData.Count(stack));
        // Holding on fills cells towards the player until the next one would be too close, ending
        // at six blocks.
        Host.Run("frames 90");
        Host.Run("release Hand-Right");
        Assert.Equal("TOO CLOSE TO YOU", Reason);
        // Each placed block takes one item from the 64-stack.
        Assert.Equal(64 - Blocks.Length, StackData.Count(stack));
        Assert.Equal(6, Blocks.Length);

        // A save loaded afterwards starts without the placed blocks.
        CL_SaveManager.SaveSession();
        // The load flag is reset in finally so a failed replay cannot leave later sessions loading
        // this save.
        CL_SaveManager.loadSessionSaveOnLoad = true;
        try { Host.Play(); Host.Run("frames 70"); }
        finally { CL_SaveManager.loadSessionSaveOnLoad = false; }
        Assert.Empty(Blocks);
        // The reload has no blocks but keeps the stack at 58, the 64 less the six spent.
        Assert.Contains(Inventory.instance.GetItems(true, true, true), i => i.prefabName == stack.prefabName && StackData.Count(i) == 58);
    }

    [Fact]
    public void PlacementRefusesOutOfReachAnOccupiedCellAnEmptyStackAndAStaleAim()
    {
        Session.Start();
        Session.StartRun("demolition");
        Select("WK_MineKnuckleRedstoneTorch");
        // With a 2 m reach the floor 1.07 m ahead is in reach, but the torch's cell centre is not.
        SetConfig("reach", 2f);
        Host.Run("turn 0 -57");
        Assert.Equal("OUT OF REACH", Reason);
        SetConfig("reach", 6f);
        Host.Run("frames 1");
        Assert.Equal("USE TO PLACE REDSTONE TORCH", Reason);
        Use(1);
        Assert.Equal(BlockKind.RedstoneTorch, Assert.Single(Blocks).Kind);
        // The aim passes through the torch's trigger to the floor of its own cell.
        Assert.Equal("CELL OCCUPIED", Reason);
        // GetAim with a count of 0 refuses before any other check.
        Assert.Equal("NO BLOCKS LEFT", Plugin.World.GetAim(Player, 6f, false, 0).Reason);

        Item tnt = Select("WK_MineKnuckleTNT");
        Host.Run("turn 90 24");
        Aim aim = Plugin.World.GetAim(Player, 6f, false, 64, BlockKind.Tnt);
        Assert.True(aim.Valid);
        // Place checks reach itself: at 1 m it refuses and the stack stays at 64.
        Assert.False(Plugin.World.Place(aim, tnt, Player, 1f));
        Assert.Equal(64, StackData.Count(tnt));
        Assert.True(Plugin.World.Place(aim, tnt, Player, 6f));
        // The same aim used again is refused because its cell now holds the TNT, so only one item
        // is spent.
        Assert.False(Plugin.World.Place(aim, tnt, Player, 6f));
        Assert.Equal(63, StackData.Count(tnt));
    }

    [Fact]
    public void APickaxeCracksAPlacedBlockAtItsMaterialsSpeedAndTheDropFliesBack()
    {
        Session.Start();
        Session.StartRun("miner");
        Item stack = SelectStone();
        ItemCatalog.TryKind(stack.prefabName, out BlockKind kind);
        Host.Run("turn 0 -47.7");
        Use(1);
        Assert.Single(Blocks);
        Select("WK_MineKnuckleDiamondPickaxe");
        Assert.Equal("HOLD USE TO MINE", Reason);
        Host.Run("hold Hand-Right");
        int frames = 1, cracked = -1;
        // Frames are counted one by one until the block is gone, stopping at 300 if it never
        // breaks.
        for (; Blocks.Length > 0 && frames < 300; frames++)
        {
            Host.Run("frames 1");
            // While the crack overlay is shown, the highest stage the mining session reaches is
            // kept.
            if (((GameObject)Session.Private(Plugin.World, "damage")).activeSelf)
                cracked = Math.Max(cracked, ((MiningSession)Session.Private(Plugin, "miningSession")).Stage);
        }
        Host.Run("release Hand-Right");
        // At 60 frames a second the count must match the material's mining time within one frame
        // early or two late.
        Assert.InRange(frames, MiningRules.Seconds(kind) * 60 - 1, MiningRules.Seconds(kind) * 60 + 2);
        Assert.True(cracked >= 5);
        Assert.Equal(63, StackData.Count(stack));
        Host.Run("frames 70");
        // The drop takes one stack item back from 63 to 64 within 70 frames.
        Assert.Equal(64, StackData.Count(stack));
    }

    [Fact]
    public void BedrockIsUnbreakableAndAnvilsNeedAPickaxe()
    {
        Session.Start();
        Session.StartRun("good_luck");
        Item axe = Give("WK_MineKnuckleIronAxe", 1), anvil = Give(ItemCatalog.BlockId(BlockKind.Anvil), 1);
        Item bedrock = Give(ItemCatalog.BlockId(BlockKind.Bedrock), 1);
        Select(i => i == anvil);
        Host.Run("turn 18.4 -47.7");
        Use(1);
        Select(i => i == axe);
        // An axe on an anvil does not mine it, and the block stays.
        Use(3);
        Assert.Equal("PICKAXE REQUIRED", Reason);
        Assert.Equal(BlockKind.Anvil, Assert.Single(Blocks).Kind);
        Select("WK_MineKnuckleDiamondPickaxe");
        Use(60);
        Assert.Empty(Blocks);

        Select(i => i == bedrock);
        Use(1);
        MineBlock placed = Assert.Single(Blocks);
        Select("WK_MineKnuckleDiamondPickaxe");
        Use(3);
        Assert.Equal("UNBREAKABLE", Reason);
        // Mine refuses bedrock directly as well as through the aim.
        Assert.False(Plugin.World.Mine(placed));
        Assert.Single(Blocks);
    }

    [Fact]
    public void WithNothingAimedAToolStrikesTheCreatureInFrontByItsFigures()
    {
        Session.Start();
        Session.StartRun("miner");
        GameEntity crawler = Creature(new Vector3(0f, 0f, 1.5f));
        Host.Run("turn 0 -30");
        Assert.Equal("USE TO STRIKE", Reason);
        Use(30);
        // The diamond pickaxe hits for 5, so the crawler's lost health from 30 must be an exact
        // multiple of 5.
        float hit = Plugin.Registry.MeleeDamage * ToolTiers.Damage("WK_MineKnuckleDiamondPickaxe");
        Assert.Equal(5f, hit);
        Assert.True(crawler.health < 30f);
        Assert.Equal(0f, (30f - crawler.health) % hit, 3);
    }

    [Fact]
    public void APickaxeAimedAtTheGamesHandholdHammersThePitonIn()
    {
        Session.Start();
        Session.StartRun("miner");
        // A plain object with a collider and a hammerable handhold stands in the view; nothing
        // else marks it as a piton.
        var piton = new GameObject("Piton");
        piton.transform.position = new Vector3(0f, 0.9f, 1.2f);
        piton.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        CL_Handhold hold = piton.AddComponent<CL_Handhold>();
        hold.canHammer = true;
        Host.Run("turn 0 -30");
        Assert.Equal("USE PICKAXE TO HAMMER PITON", Reason);
        Use(60);
        Assert.True(hold.secure);
        Assert.Equal("PITON SECURED", Reason);
        // Hammering stops once progress reaches the amount needed.
        Assert.Equal(hold.hammerNeeded, hold.hammerProgress);
    }

    [Fact]
    public void FlintLightsAFireThatBurnsOutAndPickaxesAndMeleeHitsPutItOut()
    {
        Session.Start();
        Session.StartRun("demolition");
        Select("WK_MineKnuckleFlintAndSteel");
        Host.Run("turn 0 -47.7");
        Assert.Equal("USE TO LIGHT A FIRE", Reason);
        Use(1);
        Assert.Equal(1, Fires);
        // A fire on bare ground with no fuel around dies once it is older than three.
        Wait(90f, 0.75f);
        Assert.Equal(0, Fires);

        Use(1);
        Assert.Equal(1, Fires);
        Select("WK_MineKnuckleDiamondPickaxe");
        // Two frames of use with a pickaxe put the fire out.
        Use(2);
        Assert.Equal(0, Fires);

        Select("WK_MineKnuckleFlintAndSteel");
        Use(1);
        Assert.Equal(1, Fires);
        Inventory.instance.AddItemToHand(CL_AssetManager.CreateItem("Item_Hammer"), 0);
        // A left-hand hit with the hammer also puts the fire out.
        Host.Run("press Hand-Left");
        Assert.Equal(0, Fires);
    }

    [Fact]
    public void ARedstoneTorchBesideTntPrimesItAndTheBlastBreaksBlocksAndHurtsCreatures()
    {
        Session.Start();
        Session.StartRun("demolition");
        Select("WK_MineKnuckleTNT");
        Host.Run("turn 0 -33.4");
        Use(1);
        Assert.Equal(BlockKind.Tnt, Assert.Single(Blocks).Kind);
        GameEntity crawler = Creature(new Vector3(2f, 0f, 2.5f));
        Select("WK_MineKnuckleRedstoneTorch");
        // The torch goes on the floor beside the TNT, and placing it primes the TNT at once: one
        // charge appears.
        Host.Run("turn 0 -14.3");
        Use(1);
        Assert.Equal(BlockKind.RedstoneTorch, Assert.Single(Blocks).Kind);
        Assert.Equal(1, Charges);
        // The charge is still there after 3.5 s and gone by 4.5 s.
        Wait(3.5f);
        Assert.Equal(1, Charges);
        Wait(1f);
        Assert.Equal(0, Charges);
        // The blast removes both blocks and hurts the crawler, while the player stays at 100
        // health.
        Assert.Empty(Blocks);
        Assert.True(crawler.health < 30f);
        Assert.Equal(100f, Player.health);
    }

    [Fact]
    public void SlimeBouncesWithoutFallDamageAndHayCutsIt()
    {
        Session.Start();
        Session.StartRun("good_luck");
        Item slime = Give(ItemCatalog.BlockId(BlockKind.Slime), 1), hay = Give(ItemCatalog.BlockId(BlockKind.HayBale), 1);
        Select(i => i == slime);
        Host.Run("turn 0 -33.4");
        Use(1);
        Select(i => i == hay);
        Host.Run("turn 90 0");
        Use(1);
        Vector3 hayTop = Blocks.Single(b => b.Kind == BlockKind.HayBale).transform.position + Vector3.up * 0.5f;

        float Fall(Vector3 top, bool bounce)
        {
            float health = Player.health, highest = 0f;
            Player.Teleport(top + Vector3.up * 11f, Player.transform.rotation, false);
            // Forty steps of 1/30 s track the highest upward speed; a peak above 5 counts as a
            // bounce.
            for (int i = 0; i < 40; i++) { EngineHost.Step(1f / 30f); highest = Math.Max(highest, Player.GetVelocity().y); }
            Assert.Equal(bounce, highest > 5f);
            return health - Player.health;
        }
        // The slime block is at (0, 0, 2), so its top centre is (0.5, 1, 2.5); landing there
        // bounces and costs no health.
        Assert.Equal(0f, Fall(new Vector3(0.5f, 1f, 2.5f), true));
        // Landing on hay costs what HayLandingRules gives for 11 m, compared to three places.
        Assert.Equal(HayLandingRules.Damage(11f, Player.GetCurrentMaxFallDistance()), Fall(hayTop, false), 3);
        // Bare floor away from both blocks costs more than 20 health.
        Assert.True(Fall(new Vector3(-3f, 0f, -3f), false) > 20f);
    }

    [Fact]
    public void CrouchingStopsThePlayerWalkingOffAPlacedBlock()
    {
        Session.Start();
        Session.StartRun("miner");
        SelectStone();
        Host.Run("turn 0 -33.4");
        Use(1);
        Player.Teleport(new Vector3(0.5f, 1.05f, 2.5f), Player.transform.rotation, false);
        Host.Run("hold Crouch");
        Host.Run("hold Forward");
        Host.Run("frames 50");
        // Crouching holds the player on top of the block near its far edge at Z 3, and Y stays at
        // about 1.
        Assert.InRange(Player.transform.position.z, 3.2f, 3.4f);
        Assert.Equal(1f, Player.transform.position.y, 1);
        Host.Run("release Crouch");
        Host.Run("frames 40");
        // Without crouch the player walks off and drops to the floor.
        Assert.True(Player.transform.position.y < 0.1f);
        Host.Run("release Forward");
    }

    [Fact]
    public void MiningTimeFollowsMaterialToolAndTierAndASessionWaitsAfterABreak()
    {
        Assert.Equal(6, MiningRules.Ticks(BlockKind.Stone));
        Assert.Equal(45, MiningRules.Ticks(BlockKind.Stone, ToolKind.Axe));
        Assert.Equal(8, MiningRules.Ticks(BlockKind.Planks, ToolKind.Axe));
        Assert.Equal(188, MiningRules.Ticks(BlockKind.Obsidian));
        Assert.Equal(3, MiningRules.Ticks(BlockKind.Grass, ToolKind.Shovel));
        Assert.Equal(18, MiningRules.Ticks(BlockKind.Grass, ToolKind.Sword));
        Assert.Equal(1, MiningRules.Ticks(BlockKind.Tnt));
        Assert.Equal(0, MiningRules.Ticks(BlockKind.Torch));
        Assert.Equal(int.MaxValue, MiningRules.Ticks(BlockKind.Bedrock));
        // Progress 0 gives no stage (−1), 0.55 gives stage 5 and full progress stage 9.
        Assert.Equal(new[] { -1, 5, 9 }, new[] { 0d, .55, 1d }.Select(MiningRules.Stage));
        // Pickaxe tiers scale stone speed, and an unknown id counts as full speed.
        Assert.Equal(new[] { .25, .75, 1d, 1d }, new[] { "WK_MineKnuckleWoodenPickaxe", "WK_MineKnuckleIronPickaxe", "WK_MineKnuckleDiamondPickaxe", "Unknown" }
            .Select(id => ToolTiers.Mining(id, BlockKind.Stone)));
        // A wooden pickaxe is at full speed on planks, which are not stone.
        Assert.Equal(1d, ToolTiers.Mining("WK_MineKnuckleWoodenPickaxe", BlockKind.Planks));
        Assert.Equal(.75, ToolTiers.Mining("WK_MineKnuckleIronAxe", BlockKind.Chest));
        // No id exists for a shovel at tier 0.
        Assert.Null(ToolTiers.Id(ToolKind.Shovel, 0));
        Assert.Equal(new[] { .8f, 1.4f, 1.4f, .4f, 1f }, new[] { "WK_MineKnuckleWoodenSword", "WK_MineKnuckleDiamondSword", "WK_MineKnuckleWoodenAxe",
            "WK_MineKnuckleWoodenPickaxe", "Unknown" }.Select(ToolTiers.Damage).Select(d => (float)Math.Round(d, 3)));

        var session = new MiningSession();
        object block = new object(), other = new object();
        // The 0.1 s and 5 s frames leave stone at stage 6 without breaking, and the next 0.1 s
        // frame breaks it.
        Assert.False(session.Advance(block, BlockKind.Stone, true, .1));
        Assert.False(session.Advance(block, BlockKind.Stone, true, 5));
        Assert.Equal(6, session.Stage);
        Assert.True(session.Advance(block, BlockKind.Stone, true, .1));
        Assert.Equal(-1, session.Stage);
        // The 0.25 s break delay: its last frame does not count for the next block.
        for (int i = 0; i < 3; i++) Assert.False(session.Advance(block, BlockKind.Stone, true, .1));
        Assert.Equal(-1, session.Stage);
        Assert.False(session.Advance(block, BlockKind.Stone, true, .1));
        Assert.Equal(3, session.Stage);
        // Turning to another block while still holding keeps stage 3; releasing resets it to −1.
        Assert.False(session.Advance(other, BlockKind.Stone, true, .1));
        Assert.Equal(3, session.Stage);
        Assert.False(session.Advance(other, BlockKind.Stone, false, .1));
        Assert.Equal(-1, session.Stage);
        // A wooden pickaxe's speed is a quarter; speeds are clamped to 0.125..8 and NaN counts as 1.
        var stageAfter = new Func<double, double, int>((delta, speed) =>
        { var fresh = new MiningSession(); fresh.Advance(block, BlockKind.Stone, true, delta, ToolKind.Pickaxe, speed); return fresh.Stage; });
        // Each case is a fresh session after one frame: speed 0.25 gives stage 0, speed 1 stage 3,
        // speed 100 is held to 8 and reaches stage 8, 0.01 is raised to 0.125 and gives 0, and NaN
        // acts as 1.
        Assert.Equal(new[] { 0, 3, 8, 0, 3 }, new[] { (.1, .25), (.1, 1), (.03, 100), (.1, .01), (.1, double.NaN) }.Select(c => stageAfter(c.Item1, c.Item2)));
        // The same clamped speed does not break a block in one 0.03 s frame.
        Assert.False(session.Advance(other, BlockKind.Stone, true, .03, ToolKind.Pickaxe, 100));
    }

    [Fact]
    public void GridCellsFacesAndTheCellOutsideAFace()
    {
        // At cell size 1 the point (−0.1, 0.5, 2.9) rounds down to (−1, 0, 2); at 0.5 the same
        // point is cell (−1, 1, 5).
        Assert.Equal(new Cell(-1, 0, 2), Grid.At(-.1, .5, 2.9, 1));
        Assert.Equal(new Cell(-1, 1, 5), Grid.At(-.1, .5, 2.9, .5));
        // Face gives the direction of the cell's face a local point is nearest to; the exact
        // centre gives up.
        Assert.Equal(new Cell(0, 1, 0), Grid.Face(0, 0, 0));
        Assert.Equal(new Cell(0, -1, 0), Grid.Face(.5, -.5, .5));
        Assert.Equal(new Cell(-1, 0, 0), Grid.Face(-.7, .1, .7));
        Assert.Equal(new Cell(0, 0, 1), Grid.Face(.1, .1, .7));
        // A point a hair past a boundary is put in the cell on the side the face direction points,
        // so 3.0000001 along +X is cell 3 and 2.9999999 along −X is cell 2.
        Assert.Equal(new Cell(3, 0, 0), Grid.Outside(3.0000001, .5, .5, 1, new Cell(1, 0, 0)));
        Assert.Equal(new Cell(2, 0, 0), Grid.Outside(2.9999999, .5, .5, 1, new Cell(-1, 0, 0)));
        Assert.Equal(new Cell(0, 2, -1), Grid.Outside(.2, 1, -.3, .5, new Cell(0, 1, 0)));
    }

    /// <summary>
    /// A fake fire environment over a dictionary: a cell is supported on the floor row or above a
    /// block, odds come from ExplosiveRules for the block there, and Prime records only TNT cells.
    /// </summary>
    sealed class Ground : IFireEnvironment
    {
        internal readonly Dictionary<Cell, BlockKind> Blocks = new Dictionary<Cell, BlockKind>();
        internal readonly List<Cell> Primed = new List<Cell>();
        public bool Empty(Cell cell) => !Blocks.ContainsKey(cell);
        public bool Supported(Cell cell) => cell.Y == 0 || Blocks.ContainsKey(cell.Next(FireSimulation.Down));
        public int IgniteOdds(Cell cell) => Blocks.TryGetValue(cell, out BlockKind kind) ? ExplosiveRules.IgniteOdds(kind) : 0;
        public int BurnOdds(Cell cell) => Blocks.TryGetValue(cell, out BlockKind kind) ? ExplosiveRules.BurnOdds(kind) : 0;
        public bool Prime(Cell cell) { if (Blocks.TryGetValue(cell, out BlockKind kind) && kind == BlockKind.Tnt) Primed.Add(cell); return true; }
        public void Consume(Cell cell) => Blocks.Remove(cell);
    }

    [Fact]
    public void FireSpreadsIntoFuelPrimesTntAndDiesOnBareGround()
    {
        // Every roll at its lowest: the plank burns and the flame moves into its cell.
        var ground = new Ground();
        ground.Blocks[new Cell(1, 0, 0)] = BlockKind.Planks;
        ground.Blocks[new Cell(0, 0, 1)] = BlockKind.Tnt;
        // The roll delegate always returns 0, so every random check takes its lowest value.
        var fire = new FireSimulation(ground, max => 0);
        Assert.True(fire.Ignite(new Cell(0, 0, 0)));
        // Lighting a cell primes the TNT beside it.
        Assert.Equal(new Cell(0, 0, 1), Assert.Single(ground.Primed));
        // A burning cell, a cell holding a block and an unsupported cell high above the floor all
        // refuse a new fire.
        Assert.False(fire.Ignite(new Cell(0, 0, 0)));
        Assert.False(fire.Ignite(new Cell(1, 0, 0)));
        Assert.False(fire.Ignite(new Cell(5, 3, 5)));
        Assert.Equal(FireShape.Floor, fire.Shape(new Cell(0, 0, 0)));
        ground.Blocks[new Cell(3, 1, 0)] = BlockKind.Planks;
        // A fire in the air beside a plank takes the shape of the side that plank is on, and with
        // nothing near the shape is 0.
        Assert.Equal(FireShape.East, fire.Shape(new Cell(2, 1, 0)));
        Assert.Equal((FireShape)0, fire.Shape(new Cell(2, 2, 2)));
        // After 1.6 s the plank is consumed and a fire burns in its cell.
        fire.Advance(1.6f);
        Assert.False(ground.Blocks.ContainsKey(new Cell(1, 0, 0)));
        Assert.True(fire.Fires.ContainsKey(new Cell(1, 0, 0)));

        // Every roll at its highest: nothing burns or spreads, and a fire with no fuel beside it
        // lives through four ticks as its age climbs past three.
        var bare = new Ground();
        // Every roll returns max − 1, its highest value.
        var lonely = new FireSimulation(bare, max => max - 1);
        Assert.True(lonely.Ignite(new Cell(0, 0, 0)));
        // Each tick waits the delay for 9; after four ticks the fire is still there at age 4.
        for (int tick = 0; tick < 4; tick++) lonely.Advance(FireSimulation.Delay(9));
        Assert.Equal(4, Assert.Single(lonely.Fires.Values).Age);
        lonely.Advance(FireSimulation.Delay(9));
        Assert.Empty(lonely.Fires);
        // A flame left hanging with neither support nor fuel goes out at once.
        bare.Blocks[new Cell(0, 0, 0)] = BlockKind.Planks;
        Assert.True(lonely.Ignite(new Cell(0, 1, 0)));
        bare.Blocks.Clear();
        // The plank under the flame is removed, so in the next advance it has neither support nor
        // fuel.
        lonely.Advance(.01f);
        Assert.Empty(lonely.Fires);
        // The spread bound is 100 up to age 1 and 300 at age 3.
        Assert.Equal(new[] { 100, 100, 300 }, new[] { -1, 1, 3 }.Select(FireSimulation.SpreadBound));
        // With 30, the strength is 2 at age 0 and 1 at age 15.
        Assert.Equal(new[] { 2, 1 }, new[] { 0, 15 }.Select(age => FireSimulation.SpreadStrength(30, age)));
    }

    [Fact]
    public void RedstoneTorchesPowerTntBesideAndAboveButNotBelow()
    {
        var blocks = new Dictionary<Cell, BlockKind>
        {
            [new Cell(0, 0, 0)] = BlockKind.RedstoneTorch, [new Cell(1, 0, 0)] = BlockKind.Tnt,
            [new Cell(0, 1, 0)] = BlockKind.Tnt, [new Cell(0, -1, 0)] = BlockKind.Tnt, [new Cell(5, 0, 5)] = BlockKind.Tnt,
        };
        // From the torch, the TNT beside and the one above are targets; the one below and the one
        // far off are not.
        Assert.Equal(2, RedstoneRules.Targets(new Cell(0, 0, 0), blocks, k => k).Count);
        // From the TNT beside it, the torch is found as the one target.
        Assert.Single(RedstoneRules.Targets(new Cell(1, 0, 0), blocks, k => k));
        Assert.Empty(RedstoneRules.Targets(new Cell(0, -1, 0), blocks, k => k));
        Assert.Empty(RedstoneRules.Targets(new Cell(5, 0, 5), blocks, k => k));
        Assert.Empty(RedstoneRules.Targets(new Cell(9, 9, 9), blocks, k => k));
        var fuses = new List<float>();
        // Power primes each target with ExplosiveRules.FuseSeconds and returns how many priming
        // calls succeeded.
        Assert.Equal(2, RedstoneRules.Power(new Cell(0, 0, 0), blocks, k => k, (k, s) => { fuses.Add(s); return true; }));
        Assert.Equal(0, RedstoneRules.Power(new Cell(0, 0, 0), blocks, k => k, (k, s) => false));
        Assert.All(fuses, s => Assert.Equal(ExplosiveRules.FuseSeconds, s));

        // A zero fuse fires on the second 0.04 s tick and never fires again.
        var fuse = new FuseClock(0f);
        Assert.False(fuse.Tick(.04f));
        Assert.True(fuse.Tick(.04f));
        Assert.False(fuse.Tick(1f));
        // Bedrock's block radius gives no exposure.
        Assert.Equal(0f, ExplosiveRules.Exposure(1f, ExplosiveRules.BlockRadius(BlockKind.Bedrock)));
        Assert.Equal(30f, ExplosiveRules.Damage(.5f, 10f));
        Assert.Equal(43f, ExplosiveRules.DroppedItemDamage(4f, 1f));
    }

    [Fact]
    public void LandingsCountOnlyDownwardHitsOnTheirOwnBlockFromTheAir()
    {
        var hay = new HayImpact();
        hay.Begin(false);
        // A hit with a normal of 0.5 does not count as a landing; a normal of 1 does.
        Assert.False(hay.Hit(true, .5f, -1f, -10f));
        Assert.True(hay.Hit(true, 1f, -1f, -10f));
        // Finish reports a landing only when the player started in the air and hit only this
        // block.
        Assert.True(hay.Finish(true));
        hay.Begin(false);
        hay.Hit(true, 1f, -1f, -10f);
        hay.Hit(false, 1f, -1f, -10f);
        Assert.False(hay.Finish(true));
        // Starting grounded means no landing, and Hit after Finish counts for nothing.
        hay.Begin(true);
        hay.Hit(true, 1f, -1f, -10f);
        Assert.False(hay.Finish(true));
        Assert.False(hay.Hit(true, 1f, -1f, -10f));
        // With a maximum safe fall of 8, falls up to 8 cost nothing, longer falls cost more, and
        // NaN costs 0.
        Assert.Equal(new[] { 0f, .2f, .4f, .8f, 0f }, new[] { 8f, 8.1f, 20f, 50f, float.NaN }.Select(d => HayLandingRules.Damage(d, 8f)));

        var slime = new SlimeImpact();
        float Land(bool grounded, float speed, bool crouching, bool floorToo = false)
        {
            slime.Begin(grounded);
            slime.Hit(true, 1f, -1f, speed);
            if (floorToo) slime.Hit(false, 1f, -1f, speed);
            return slime.Finish(crouching, out float upward) ? upward : -1f;
        }
        // The upward speed returned equals the downward impact speed, 12.
        Assert.Equal(12f, Land(false, -12f, false));
        // Crouching, starting grounded or a near-zero speed return no bounce, and a hit on the
        // floor too refuses the landing.
        Assert.Equal(0f, Land(false, -12f, true));
        Assert.Equal(0f, Land(true, -12f, false));
        Assert.Equal(0f, Land(false, -.001f, false));
        Assert.Equal(-1f, Land(false, -12f, false, true));
        // After Finish the landing is over, so a second Finish returns false.
        Assert.False(slime.Finish(false, out _));
    }

    [Fact]
    public void TheCrouchEdgeStepStopsAtTheEdgeAndSlidesAlongIt()
    {
        // The player can stand only where X is 0.05 or less.
        EdgeStep Limit(float x, float z) => CrouchEdgeRules.Limit(x, z, (px, pz) => px <= .05f);
        Assert.Equal(.05f, Limit(.1f, 0f).X, 3);
        // Along an edge the step stops on X but keeps its full Z.
        EdgeStep slide = Limit(.1f, .1f);
        Assert.Equal(.05f, slide.X, 3);
        Assert.Equal(.1f, slide.Z, 5);
        // A move away from the edge is not limited.
        Assert.Equal(-.3f, Limit(-.3f, .2f).X, 5);
        // If no point on the path can be stood on, the step is cut to 0.
        Assert.Equal(0f, CrouchEdgeRules.Limit(.1f, 0f, (px, pz) => false).X);
        Assert.True(float.IsNaN(Limit(float.NaN, 0f).X));
        // Moves longer than 128 steps of 0.04 are cut short.
        Assert.Equal(5.12f, CrouchEdgeRules.Limit(9f, 0f, (px, pz) => true).X, 3);
    }
}
