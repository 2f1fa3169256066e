/*
 * Builds a fixed list of selectable loadout entries once, when the class is first used. The list
 * comes from block kinds, a fixed list of tools and consumables, lower tool tiers, resource items
 * and two extra items. Each entry is tagged with an index into Groups. LoadoutEntry.Count picks a
 * default stack size per item, and ordinary blocks fall back to the supply value. Find looks
 * entries up by id, and Preset tests whether an entry belongs to one of the numbered preset
 * filters.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal sealed class LoadoutEntry
    {
        internal readonly string Id;
        internal readonly string Name;
        /// <summary>
        /// Index into LoadoutCatalog.Groups, from 0 to 5, as assigned in CreateEntries.
        /// </summary>
        internal readonly int Group;
        internal LoadoutEntry(string id, string name, int group) { Id = id; Name = name; Group = group; }
        /// <summary>
        /// Default amount for this entry. For ids that are not block kinds, resource items give 1
        /// when their stack limit is 1, 16 for food, and otherwise their stack limit. Arrows give
        /// 64, wind charge, ender pearl and cooked beef give 16, and anything else gives 1. For
        /// blocks, TNT gives 16 and torches give 64. Every other block gets supply clamped to
        /// 1..512, so a supply of 0 gives 1 and a supply of 1000 gives 512.
        /// </summary>
        internal int Count(int supply)
        {
            BlockKind kind;
            if (!ItemCatalog.TryKind(Id, out kind))
                return ResourceItems.Contains(Id) ? (ResourceItems.Find(Id).StackLimit == 1 ? 1 : (ResourceItems.IsFood(Id) ? 16 : ResourceItems.Find(Id).StackLimit)) : (Id == "WK_MineKnuckleArrow" ? 64 : Id == "WK_MineKnuckleWindCharge" || Id == "WK_MineKnuckleEnderPearl" || Id == "WK_MineKnuckleCookedBeef" ? 16 : 1);
            if (kind == BlockKind.Tnt) return 16;
            if (BlockPalette.IsTorch(kind)) return 64;
            return Math.Max(1, Math.Min(512, supply));
        }
    }

    internal static class LoadoutCatalog
    {
        /// <summary>
        /// Entries refer to these labels by position, so reordering the array changes which label
        /// every entry's Group points at.
        /// </summary>
        internal static readonly string[] Groups = { "Природа", "Дерево", "Камень", "Постройки", "Снаряжение", "Расходники" };
        /// <summary>
        /// Static initializer, so the list is built once and its order is the order items are added
        /// in CreateEntries.
        /// </summary>
        internal static readonly LoadoutEntry[] Entries = CreateEntries();

        private static LoadoutEntry[] CreateEntries()
        {
            List<LoadoutEntry> entries = new List<LoadoutEntry>();
            // Indexed by the integer value of BlockKind, so its order must follow the enum. It is
            // read only for kinds below 57 that are not wool.
            string[] blockNames = {
                "Земля с травой", "Камень", "Дубовые доски", "TNT", "Слизь", "Булыжник", "Сундук", "Печь", "Верстак", "Дубовое бревно", "Еловое бревно",
                "Берёзовое бревно", "Еловые доски", "Берёзовые доски", "Бревно тёмного дуба", "Доски тёмного дуба", "Гранит", "Диорит", "Андезит",
                "Каменные кирпичи", "Замшелый булыжник", "Глубинный сланец", "Колотый сланец", "Редстоун-факел", "Лаки-блок", "Наковальня", "Железные прутья",
                "Песчаник", "Золотой блок", "Ступени из песчаника", "Обсидиан",
                "Сноп сена", "Торт", "Тыква", "Светильник Джека", "Железный блок", "Алмазный блок", "Изумрудный блок", "Лазуритовый блок", "Бедрок"
            };
            for (int i = 0; i < ItemCatalog.BlockCount; i++)
            {
                BlockKind kind = (BlockKind)i;
                // The torch block is left out here; a torch is offered through the tool list below
                // instead.
                if (kind == BlockKind.Torch) continue;
                // Wood goes to group 1, stone except the furnace to 2, grass and slime to 0, and
                // everything else to 3.
                int group = BlockPalette.IsWood(kind) ? 1 : (BlockPalette.IsStone(kind) && kind != BlockKind.Furnace ? 2 : kind == BlockKind.Grass || kind == BlockKind.Slime ? 0 : 3);
                // Kinds from 57 up take their name from DecorNameRu, wool kinds from WoolNameRu,
                // and the rest from blockNames.
                entries.Add(new LoadoutEntry(ItemCatalog.BlockId(kind), i >= 57 ? BlockPalette.DecorNameRu(kind) : (BlockPalette.IsWool(kind) ? BlockPalette.WoolNameRu(kind) : blockNames[i]), group));
            }
            // ids and names are parallel arrays. The first nine go to group 4; cooked beef, arrows
            // and ender pearl go to group 5.
            string[] ids = { "WK_MineKnuckleDiamondPickaxe", "WK_MineKnuckleDiamondAxe", "WK_MineKnuckleDiamondShovel", "WK_MineKnuckleDiamondSword", "WK_MineKnuckleFlintAndSteel", "WK_MineKnuckleTrident", "WK_MineKnuckleBow", "WK_MineKnuckleShield", "WK_MineKnuckleTorch", "WK_MineKnuckleCookedBeef", "WK_MineKnuckleArrow", "WK_MineKnuckleEnderPearl" };
            string[] names = { "Алмазная кирка", "Алмазный топор", "Алмазная лопата", "Алмазный меч", "Огниво", "Трезубец", "Лук", "Щит", "Факел", "Жареная говядина", "Стрелы", "Эндер-жемчуг" };
            for (int i = 0; i < ids.Length; i++) entries.Add(new LoadoutEntry(ids[i], names[i], i < 9 ? 4 : 5));
            // Only tiers with MaterialRank below 3 are listed.
            foreach (ToolTier tier in ToolTiers.All)
                if (tier.MaterialRank < 3) entries.Add(new LoadoutEntry(tier.Id, tier.RuName, 4));
            foreach (ResourceDefinition resource in ResourceItems.All)
                if (resource.Id != "WK_MineKnuckleCookedBeef")
                    entries.Add(new LoadoutEntry(resource.Id, resource.Ru, resource.IsFood ? 5 : 3));
            entries.Add(new LoadoutEntry("WK_MineKnuckleMace", "Булава", 4));
            entries.Add(new LoadoutEntry("WK_MineKnuckleWindCharge", "Заряд ветра", 5));
            return entries.ToArray();
        }

        /// <summary>
        /// Linear scan that returns the first entry with an exactly equal id, or null when none
        /// matches.
        /// </summary>
        internal static LoadoutEntry Find(string id)
        { foreach (LoadoutEntry entry in Entries) if (entry.Id == id) return entry; return null; }
        /// <summary>
        /// Preset 0 selects everything and 3 selects nothing. Preset 1 selects groups 0 to 3 except
        /// TNT, plus the diamond pickaxe, axe, shovel, the torch and cooked beef. Because
        /// &amp;&amp; binds tighter than ||, the TNT test applies only to the group clause. Any
        /// other preset selects the axe, bow, shield, trident, torch and all of group 5.
        /// </summary>
        internal static bool Preset(LoadoutEntry e, int preset) { if (preset == 0) return true; if (preset == 3) return false; if (preset == 1) return e.Group < 4 && e.Id != ItemCatalog.BlockId(BlockKind.Tnt) || e.Id == "WK_MineKnuckleDiamondPickaxe" || e.Id == "WK_MineKnuckleDiamondAxe" || e.Id == "WK_MineKnuckleDiamondShovel" || e.Id == "WK_MineKnuckleTorch" || e.Id == "WK_MineKnuckleCookedBeef"; return e.Id == "WK_MineKnuckleDiamondAxe" || e.Id == "WK_MineKnuckleBow" || e.Id == "WK_MineKnuckleShield" || e.Id == "WK_MineKnuckleTrident" || e.Group == 5 || e.Id == "WK_MineKnuckleTorch"; }
    }
}
