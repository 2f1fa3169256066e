/*
 * Fixed per-kind tables for diamond tools: display name, texture name and damage multiplier. Kinds
 * not listed fall back to the pickaxe values.
 */
namespace MineKnuckle
{
    internal static class ToolRules
    {
        internal static string Name(ToolKind tool)
        {
            switch (tool)
            {
                case ToolKind.Shovel: return "DIAMOND SHOVEL";
                case ToolKind.Axe: return "DIAMOND AXE";
                case ToolKind.Sword: return "DIAMOND SWORD";
                default: return "DIAMOND PICKAXE";
            }
        }
        internal static string Texture(ToolKind tool)
        {
            switch (tool)
            {
                case ToolKind.Shovel: return "diamond_shovel";
                case ToolKind.Axe: return "diamond_axe";
                case ToolKind.Sword: return "diamond_sword";
                default: return "diamond_pickaxe";
            }
        }
        /// <summary>
        /// The result multiplies a base damage: an axe gives 1.8 times, a shovel 0.9 times.
        /// </summary>
        internal static float DamageMultiplier(ToolKind tool)
        {
            switch (tool)
            {
                case ToolKind.Sword: return 1.4f;
                case ToolKind.Axe: return 1.8f;
                case ToolKind.Shovel: return .9f;
                default: return 1f;
            }
        }
        /// <summary>
        /// Pickaxe matches stone blocks; axe matches wood, pumpkin, jack-o-lantern, chest and
        /// crafting table; shovel matches only grass. A sword is never effective.
        /// </summary>
        internal static bool Effective(ToolKind tool, BlockKind block)
        {
            return (tool == ToolKind.Pickaxe && BlockPalette.IsStone(block))
                || (tool == ToolKind.Axe && (BlockPalette.IsWood(block) || block == BlockKind.Pumpkin
                    || block == BlockKind.JackOLantern || block == BlockKind.Chest || block == BlockKind.CraftingTable))
                || (tool == ToolKind.Shovel && block == BlockKind.Grass);
        }
    }
}
