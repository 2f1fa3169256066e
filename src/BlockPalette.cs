/*
 * Static lookup tables and predicates for block kinds. Names, texture names and localized names
 * are read by casting a BlockKind to int and indexing an array, so the enum order must stay in
 * step with every array. Category checks such as IsWool, IsGlazed, IsWood and IsStone mostly test
 * contiguous enum ranges, and Hardness and TopTexture build on them. Adding or reordering a kind
 * means updating the arrays, the offset tables and the range bounds together.
 */
using System;

namespace MineKnuckle {
    internal static class BlockPalette {
        /// <summary>
        /// Upper-case display names, one per kind in enum order. There are 79 entries, the same
        /// count as TextureNames, and the two arrays must stay aligned entry for entry.
        /// </summary>
        internal static readonly string[] Names = { "GRASS", "STONE", "OAK PLANKS", "TNT", "SLIME", "COBBLESTONE",
            "CHEST", "FURNACE", "CRAFTING TABLE", "OAK LOG", "SPRUCE LOG", "BIRCH LOG", "SPRUCE PLANKS",
            "BIRCH PLANKS", "DARK OAK LOG", "DARK OAK PLANKS", "GRANITE", "DIORITE", "ANDESITE",
            "STONE BRICKS", "MOSSY COBBLESTONE", "DEEPSLATE", "COBBLED DEEPSLATE", "REDSTONE TORCH",
            "LUCKY BLOCK", "ANVIL", "IRON BARS", "SANDSTONE", "GOLD BLOCK", "SANDSTONE STAIRS",
            "OBSIDIAN", "HAY BALE", "CAKE", "PUMPKIN", "JACK O'LANTERN", "IRON BLOCK", "DIAMOND BLOCK",
            "EMERALD BLOCK", "LAPIS BLOCK", "BEDROCK", "TORCH",
            "WHITE WOOL", "ORANGE WOOL", "MAGENTA WOOL", "LIGHT BLUE WOOL", "YELLOW WOOL", "LIME WOOL",
            "PINK WOOL", "GRAY WOOL", "LIGHT GRAY WOOL", "CYAN WOOL", "PURPLE WOOL", "BLUE WOOL",
            "BROWN WOOL", "GREEN WOOL", "RED WOOL", "BLACK WOOL",
            "BOOKSHELF", "QUARTZ BLOCK", "CHISELED QUARTZ BLOCK", "QUARTZ PILLAR", "QUARTZ SLAB",
            "QUARTZ STAIRS", "NETHER QUARTZ ORE", "PRISMARINE", "PRISMARINE BRICKS", "DARK PRISMARINE",
            "SEA LANTERN", "RED GLAZED TERRACOTTA", "ORANGE GLAZED TERRACOTTA",
            "YELLOW GLAZED TERRACOTTA", "LIME GLAZED TERRACOTTA", "LIGHT BLUE GLAZED TERRACOTTA",
            "BLUE GLAZED TERRACOTTA", "PURPLE GLAZED TERRACOTTA", "MAGENTA GLAZED TERRACOTTA",
            "PINK GLAZED TERRACOTTA", "DRAGON EGG", "ENDER CHEST" };

        /// <summary>
        /// Base texture per kind, which TopTexture falls back to through (int)kind. Several kinds
        /// share a texture: SandstoneStairs reuses sandstone, and QuartzSlab and QuartzStairs reuse
        /// quartz_block_side.
        /// </summary>
        internal static readonly string[] TextureNames = { "grass_block_side", "stone", "oak_planks", "tnt_side",
            "slime_block", "cobblestone", "chest_normal", "furnace_side", "crafting_table_side", "oak_log", "spruce_log",
            "birch_log", "spruce_planks", "birch_planks", "dark_oak_log", "dark_oak_planks", "granite", "diorite",
            "andesite", "stone_bricks", "mossy_cobblestone", "deepslate", "cobbled_deepslate", "redstone_torch", "lucky_block",
            "anvil", "iron_bars", "sandstone", "gold_block", "sandstone", "obsidian", "hay_block_side", "cake_side", "pumpkin_side",
            "jack_o_lantern", "iron_block", "diamond_block", "emerald_block", "lapis_block", "bedrock", "torch",
            "white_wool", "orange_wool", "magenta_wool", "light_blue_wool", "yellow_wool", "lime_wool", "pink_wool",
            "gray_wool", "light_gray_wool", "cyan_wool", "purple_wool", "blue_wool", "brown_wool", "green_wool", "red_wool",
            "black_wool", "bookshelf", "quartz_block_side", "chiseled_quartz_block", "quartz_pillar", "quartz_block_side",
            "quartz_block_side", "nether_quartz_ore", "prismarine", "prismarine_bricks", "dark_prismarine", "sea_lantern",
            "red_glazed_terracotta", "orange_glazed_terracotta", "yellow_glazed_terracotta", "lime_glazed_terracotta",
            "light_blue_glazed_terracotta", "blue_glazed_terracotta", "purple_glazed_terracotta",
            "magenta_glazed_terracotta", "pink_glazed_terracotta", "dragon_egg", "chest_ender" };

        /// <summary>
        /// Localized names for the 22 kinds from Bookshelf onward, in enum order; DecorNameRu reads
        /// it by offset from Bookshelf.
        /// </summary>
        internal static readonly string[] DecorNamesRu = { "Книжная полка", "Кварцевый блок", "Резной кварцевый блок", "Кварцевая колонна",
            "Кварцевая плита", "Кварцевые ступени", "Кварцевая руда", "Призмарин", "Призмариновые кирпичи", "Тёмный призмарин",
            "Морской фонарь", "Красная глазурованная керамика", "Оранжевая глазурованная керамика", "Жёлтая глазурованная керамика",
            "Лаймовая глазурованная керамика", "Голубая глазурованная керамика", "Синяя глазурованная керамика",
            "Фиолетовая глазурованная керамика", "Пурпурная глазурованная керамика", "Розовая глазурованная керамика",
            "Яйцо дракона", "Эндер-сундук" };

        /// <summary>
        /// Valid only for Bookshelf and the 21 kinds after it. Bookshelf maps to index 0, and any
        /// earlier kind gives a negative index and throws IndexOutOfRangeException.
        /// </summary>
        internal static string DecorNameRu(BlockKind kind) => DecorNamesRu[(int)kind - (int)BlockKind.Bookshelf];
        internal static bool IsChest(BlockKind kind) => kind == BlockKind.Chest || kind == BlockKind.EnderChest;

        /// <summary>
        /// Sixteen localized wool names in wool enum order, with WhiteWool at index 0.
        /// </summary>
        internal static readonly string[] WoolNamesRu = { "Белая шерсть", "Оранжевая шерсть", "Пурпурная шерсть",
            "Голубая шерсть", "Жёлтая шерсть", "Лаймовая шерсть", "Розовая шерсть", "Серая шерсть",
            "Светло-серая шерсть", "Бирюзовая шерсть", "Фиолетовая шерсть", "Синяя шерсть", "Коричневая шерсть",
            "Зелёная шерсть", "Красная шерсть", "Чёрная шерсть" };
        internal static bool IsStairs(BlockKind kind) => kind == BlockKind.SandstoneStairs || kind == BlockKind.QuartzStairs;
        /// <summary>
        /// Range test, so the nine glazed kinds must stay contiguous in the enum from red to pink.
        /// </summary>
        internal static bool IsGlazed(BlockKind kind) => kind >= BlockKind.RedGlazedTerracotta && kind <= BlockKind.PinkGlazedTerracotta;
        internal static bool IsWool(BlockKind kind) => kind >= BlockKind.WhiteWool && kind <= BlockKind.BlackWool;
        /// <summary>
        /// Clamps the dye to 0..15 before offsetting from WhiteWool, so the result is always a wool
        /// kind: dye 20 becomes 15, the last wool, and -3 becomes WhiteWool.
        /// </summary>
        internal static BlockKind Wool(int dye) => (BlockKind)((int)BlockKind.WhiteWool + Math.Max(0, Math.Min(15, dye)));
        /// <summary>
        /// Throws for any non-wool kind, because its offset from WhiteWool falls outside the 16
        /// entries.
        /// </summary>
        internal static string WoolNameRu(BlockKind kind) => WoolNamesRu[(int)kind - (int)BlockKind.WhiteWool];
        internal static bool IsTorch(BlockKind kind) => kind == BlockKind.RedstoneTorch || kind == BlockKind.Torch;
        internal static bool IsLog(BlockKind kind) => kind == BlockKind.OakLog || kind == BlockKind.SpruceLog ||
            kind == BlockKind.BirchLog || kind == BlockKind.DarkOakLog;
        /// <summary>
        /// Bookshelf and Planks count as wood alongside the OakLog through DarkOakPlanks range;
        /// Hardness uses this for its 2.0 case.
        /// </summary>
        internal static bool IsWood(BlockKind kind) => kind == BlockKind.Bookshelf || kind == BlockKind.Planks ||
            (kind >= BlockKind.OakLog && kind <= BlockKind.DarkOakPlanks);
        /// <summary>
        /// Groups mineral-like kinds for the last step of Hardness. Granite through
        /// CobbledDeepslate covers variants such as Diorite and StoneBricks.
        /// </summary>
        internal static bool IsStone(BlockKind kind) => kind == BlockKind.DragonEgg || kind == BlockKind.EnderChest ||
            (kind >= BlockKind.QuartzBlock && kind <= BlockKind.PinkGlazedTerracotta) ||
            kind == BlockKind.Obsidian || (kind >= BlockKind.IronBlock && kind <= BlockKind.Bedrock) ||
            kind == BlockKind.Sandstone || kind == BlockKind.GoldBlock || kind == BlockKind.SandstoneStairs ||
            kind == BlockKind.Anvil || kind == BlockKind.IronBars || kind == BlockKind.Stone ||
            kind == BlockKind.Cobblestone || kind == BlockKind.Furnace || (kind >= BlockKind.Granite && kind <= BlockKind.CobbledDeepslate);

        /// <summary>
        /// Checks run top to bottom and the first match wins, so specific kinds must come before
        /// the broad IsWood and IsStone tests. Bookshelf is wood but returns 1.5 first, and glazed
        /// terracotta is inside IsStone's range but returns 1.4 earlier. Moving a line can change a
        /// kind's hardness.
        /// </summary>
        internal static double Hardness(BlockKind kind) {
            if (kind == BlockKind.DragonEgg) return 3.0;
            if (kind == BlockKind.EnderChest) return 22.5;
            if (kind == BlockKind.Bookshelf) return 1.5;
            if (kind == BlockKind.NetherQuartzOre) return 3.0;
            if (kind >= BlockKind.QuartzBlock && kind <= BlockKind.QuartzStairs) return 0.8;
            if (kind == BlockKind.SeaLantern) return 0.3;
            if (IsGlazed(kind)) return 1.4;
            if (IsWool(kind)) return 0.8;
            // Bedrock gets positive infinity rather than a large finite number, so callers receive
            // an unbounded value.
            if (kind == BlockKind.Bedrock) return double.PositiveInfinity;
            if (kind == BlockKind.Obsidian) return 50.0;
            if (kind == BlockKind.HayBale || kind == BlockKind.Cake) return 0.5;
            if (kind == BlockKind.Pumpkin || kind == BlockKind.JackOLantern) return 1.0;
            // Within this range LapisBlock gives 3.0 and the other kinds give 5.0.
            if (kind >= BlockKind.IronBlock && kind <= BlockKind.LapisBlock) return kind == BlockKind.LapisBlock ? 3.0 : 5.0;
            if (kind == BlockKind.LuckyBlock) return 0.2;
            if (kind == BlockKind.Sandstone || kind == BlockKind.SandstoneStairs) return 0.8;
            if (kind == BlockKind.GoldBlock) return 3.0;
            if (kind == BlockKind.Anvil) return 5.0;
            if (kind == BlockKind.IronBars) return 5.0;
            if (kind == BlockKind.Tnt || kind == BlockKind.Slime || IsTorch(kind)) return 0.0;
            if (kind == BlockKind.Furnace || kind == BlockKind.CobbledDeepslate) return 3.5;
            if (kind == BlockKind.Deepslate) return 3.0;
            if (kind == BlockKind.Chest || kind == BlockKind.CraftingTable) return 2.5;
            if (IsWood(kind) || kind == BlockKind.Cobblestone || kind == BlockKind.MossyCobblestone) return 2.0;
            // Final fallback: remaining stone kinds such as Stone or Granite give 1.5, and
            // anything else, for example Grass, gives 0.6.
            return IsStone(kind) ? 1.5 : 0.6;
        }

        internal static string TopTexture(BlockKind kind) {
            if (kind == BlockKind.QuartzBlock || kind == BlockKind.QuartzSlab || kind == BlockKind.QuartzStairs) return "quartz_block_top";
            if (kind == BlockKind.ChiseledQuartzBlock) return "chiseled_quartz_block_top";
            if (kind == BlockKind.QuartzPillar) return "quartz_pillar_top";
            // The Bookshelf top reuses the planks texture by indexing TextureNames with Planks.
            if (kind == BlockKind.Bookshelf) return TextureNames[(int)BlockKind.Planks];
            if (kind == BlockKind.HayBale) return "hay_block_top";
            if (kind == BlockKind.Pumpkin || kind == BlockKind.JackOLantern) return "pumpkin_top";
            string texture = TextureNames[(int)kind];
            // Logs and Deepslate append _top to their base name, so OakLog yields oak_log_top.
            // Every other kind, for example Stone, returns its base texture unchanged.
            return IsLog(kind) || kind == BlockKind.Deepslate ? texture + "_top" : texture;
        }
    }
}
