/*
 * Declares block kinds, kit pools and fire-face flags, plus a per-cell fire environment interface
 * and grouped portrait layout settings.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal enum BlockKind
{
    Grass, Stone, Planks, Tnt, Slime, Cobblestone, Chest, Furnace, CraftingTable, OakLog, SpruceLog, BirchLog,
    SprucePlanks, BirchPlanks, DarkOakLog, DarkOakPlanks, Granite, Diorite, Andesite, StoneBricks,
    MossyCobblestone, Deepslate, CobbledDeepslate, RedstoneTorch, LuckyBlock, Anvil, IronBars, Sandstone,
    GoldBlock, SandstoneStairs, Obsidian, HayBale, Cake, Pumpkin, JackOLantern, IronBlock, DiamondBlock,
    EmeraldBlock, LapisBlock, Bedrock, Torch, WhiteWool, OrangeWool, MagentaWool, LightBlueWool, YellowWool,
    LimeWool, PinkWool, GrayWool, LightGrayWool, CyanWool, PurpleWool, BlueWool, BrownWool, GreenWool, RedWool, BlackWool,
    Bookshelf, QuartzBlock, ChiseledQuartzBlock, QuartzPillar, QuartzSlab, QuartzStairs, NetherQuartzOre,
    Prismarine, PrismarineBricks, DarkPrismarine, SeaLantern,
    RedGlazedTerracotta, OrangeGlazedTerracotta, YellowGlazedTerracotta, LimeGlazedTerracotta,
    LightBlueGlazedTerracotta, BlueGlazedTerracotta, PurpleGlazedTerracotta, MagentaGlazedTerracotta, PinkGlazedTerracotta,
    DragonEgg, EnderChest
}
internal enum KitPool { Fixed, Wood, Stone }

[System.Flags]
internal enum FireShape
{
    /// <summary>
    /// Each face is its own bit, so one value can name several faces: Floor | North is 1 + 2 = 3.
    /// </summary>
    Floor = 1, North = 2, South = 4, East = 8, West = 16, Ceiling = 32
}
/// <summary>
/// A fire simulation asks this per cell whether it is empty or supported, gets integer ignite and
/// burn odds, and can prime or consume the cell.
/// </summary>
internal interface IFireEnvironment
{
    bool Empty(Cell cell);
    bool Supported(Cell cell);
    int IgniteOdds(Cell cell);
    int BurnOdds(Cell cell);
    bool Prime(Cell cell);
    void Consume(Cell cell);
}
internal struct PortraitOptions
{
    /// <summary>
    /// Visibility toggles and float sizes travel together as one value, so layout code takes a
    /// single argument.
    /// </summary>
    internal bool Enabled, Center, HideLeft, HideRight;
    internal float Size, Spacing, Height, LeftHeight, RightHeight;
}
