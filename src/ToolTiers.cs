/*
 * Holds a fixed table of ten tool tiers (wood, iron and diamond picks, swords and axes, plus a
 * diamond shovel) and answers lookups against it by id or by tool kind and material rank. Every
 * lookup is a linear scan of the table. Unknown ids give null for text lookups and a neutral 1.0
 * for the numeric ones, so callers can pass any item id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle {
    internal static class ToolTiers {
        /// <summary>
        /// The relative value scales the per-kind multiplier from ToolRules, so a wooden pickaxe
        /// gets DamageMultiplier(Pickaxe) × 0.4 and an iron or diamond axe gets the full axe
        /// multiplier.
        /// </summary>
        private static ToolTier Make(string id, ToolKind tool, int rank, string texture, string ru, string en,
            float relative, double speed) {
            return new ToolTier(id, tool, rank, texture, ru, en, ToolRules.DamageMultiplier(tool) * relative, speed);
        }
        /// <summary>
        /// The table is wrapped read-only, so it cannot be added to or reordered at runtime.
        /// </summary>
        internal static readonly IReadOnlyList<ToolTier> All = Array.AsReadOnly(new ToolTier[] {
            Make("WK_MineKnuckleWoodenPickaxe", ToolKind.Pickaxe, 0, "wooden_pickaxe", "Деревянная кирка", "Wooden Pickaxe",
                2.0f / 5.0f, 2.0d),
            Make("WK_MineKnuckleWoodenSword", ToolKind.Sword, 0, "wooden_sword", "Деревянный меч", "Wooden Sword",
                4.0f / 7.0f, 2.0d),
            Make("WK_MineKnuckleWoodenAxe", ToolKind.Axe, 0, "wooden_axe", "Деревянный топор", "Wooden Axe",
                7.0f / 9.0f, 2.0d),
            Make("WK_MineKnuckleIronPickaxe", ToolKind.Pickaxe, 2, "iron_pickaxe", "Железная кирка", "Iron Pickaxe",
                4.0f / 5.0f, 6.0d),
            Make("WK_MineKnuckleIronSword", ToolKind.Sword, 2, "iron_sword", "Железный меч", "Iron Sword",
                6.0f / 7.0f, 6.0d),
            Make("WK_MineKnuckleIronAxe", ToolKind.Axe, 2, "iron_axe", "Железный топор", "Iron Axe",
                9.0f / 9.0f, 6.0d),
            Make("WK_MineKnuckleDiamondPickaxe", ToolKind.Pickaxe, 3, "diamond_pickaxe", "Алмазная кирка", "Diamond Pickaxe",
                5.0f / 5.0f, 8.0d),
            Make("WK_MineKnuckleDiamondSword", ToolKind.Sword, 3, "diamond_sword", "Алмазный меч", "Diamond Sword",
                7.0f / 7.0f, 8.0d),
            Make("WK_MineKnuckleDiamondAxe", ToolKind.Axe, 3, "diamond_axe", "Алмазный топор", "Diamond Axe",
                9.0f / 9.0f, 8.0d),
            Make("WK_MineKnuckleDiamondShovel", ToolKind.Shovel, 3, "diamond_shovel", "Алмазная лопата", "Diamond Shovel",
                5.0f / 5.0f, 8.0d) });
        /// <summary>
        /// Returns the first entry whose id matches exactly.
        /// </summary>
        internal static ToolTier Find(string id) {
            foreach (ToolTier tier in All)
                if (tier.Id == id) return tier;
            return null;
        }
        /// <summary>
        /// No entry has rank 1, and the shovel exists only at rank 3, so those combinations return
        /// null.
        /// </summary>
        internal static string Id(ToolKind tool, int materialRank) {
            foreach (ToolTier tier in All) if (tier.Tool == tool && tier.MaterialRank == materialRank) return tier.Id;
            return null;
        }
        internal static string Name(string id, bool ru) {
            ToolTier tier = Find(id);
            return tier == null ? null : ru ? tier.RuName : tier.EnName;
        }
        internal static string Texture(string id) {
            ToolTier tier = Find(id);
            return tier == null ? null : tier.Texture;
        }
        internal static float Damage(string id) {
            ToolTier tier = Find(id);
            return tier == null ? 1.0f : tier.DamageMultiplier;
        }
        /// <summary>
        /// The speed is normalised so diamond's 8 gives 1.0, iron's 6 gives 0.75 and wood's 2 gives
        /// 0.25. A tool that is ineffective on the block, or an unknown id, gives 1.0.
        /// </summary>
        internal static double Mining(string id, BlockKind block) {
            ToolTier tier = Find(id);
            return tier != null && ToolRules.Effective(tier.Tool, block) ? tier.MiningSpeed / 8.0d : 1.0d;
        }
    }
}
