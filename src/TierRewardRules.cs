/*
 * Plans tool reward ids for three ids: B001 gives all three tier-0 tools, B004 gives two or three
 * tier-2 tools and B005 gives one or two tier-3 tools. Any other id gives an empty list.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class TierRewardRules
    {
        internal static List<string> Plan(string id, Random random)
        {
            int tier = id == "B001" ? 0 : id == "B004" ? 2 : id == "B005" ? 3 : -1;
            List<string> result = new List<string>();
            if (tier < 0) return result;
            List<ToolKind> tools = new List<ToolKind>
            {
                ToolKind.Pickaxe,
                ToolKind.Sword,
                ToolKind.Axe
            };
            int count = tier == 0 ? 3 : tier == 2 ? random.Next(2, 4) : random.Next(1, 3);
            for (int i = 0; i < count; i++)
            {
                // Each chosen tool is removed, so no tool repeats.
                int offset = random.Next(tools.Count);
                result.Add(ToolTiers.Id(tools[offset], tier));
                tools.RemoveAt(offset);
            }
            return result;
        }
    }
}
