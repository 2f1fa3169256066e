/*
 * Rolls the item drops for eleven resource events, identified by the ids in Ids. Roll fills a list
 * of item id and count pairs. It uses fixed single stacks, uniform count ranges, or weighted pools
 * drawn with replacement. Every random choice comes from the given Random, in a fixed order, so a
 * seeded Random gives the same loot each time. Chest marks the two events whose loot comes from
 * pools.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
	internal static class LuckyBatch126Rules
	{
		/// <summary>
		/// Roll handles exactly these ids and throws on any other.
		/// </summary>
		internal static readonly string[] Ids = {"B018", "B019", "B023", "B024", "B028", "B032", "B035", "B036", "B041", "B051", "B056"};
		internal static bool Chest(string id){return id == "B023" || id == "B024";}
		private sealed class Entry
		{
			internal readonly string Id;
			internal readonly int Weight, Min, Max;
			internal Entry(string id, int weight = 1, int min = 1, int max = 1){Id = id; Weight = weight; Min = min; Max = max;}
		}
		/// <summary>
		/// R wraps an item texture name and B wraps a block kind into a pool entry.
		/// </summary>
		private static Entry R(string texture, int weight = 1, int min = 1, int max = 1){return new Entry(ResourceItems.Id(texture), weight, min, max);}
		private static Entry B(BlockKind kind, int weight = 1, int min = 1, int max = 1){return new Entry(ItemCatalog.BlockId(kind), weight, min, max);}
		/// <summary>
		/// Each roll draws a number below the total weight and walks the entries, subtracting their
		/// weights. With weights 3, 1 and 1 (total 5), draws 0–2 pick the first entry, 3 picks the
		/// second and 4 picks the third. With no entries nothing is added.
		/// </summary>
		private static void Pool(List<Batch126Loot> result, Random random, int rolls, params Entry[] choices)
		{
			int total = 0;
			foreach(Entry choice in choices) total += choice.Weight;
			for(int i = 0; i < rolls; i++)
			{
				int chosen = random.Next(total);
				foreach(Entry choice in choices)
				{
					chosen -= choice.Weight;
					if(chosen < 0)
					{
						// The upper bound of Next is exclusive, so Max + 1 makes Max itself
						// possible.
						result.Add(new Batch126Loot(choice.Id, random.Next(choice.Min, choice.Max + 1)));
						break;
					}
				}
			}
		}
		private static void Add(List<Batch126Loot> result, string texture, Random r, int min, int max){result.Add(new Batch126Loot(ResourceItems.Id(texture), r.Next(min, max + 1)));}
		private static void Block(List<Batch126Loot> result, BlockKind kind, Random r, int min, int max){result.Add(new Batch126Loot(ItemCatalog.BlockId(kind), r.Next(min, max + 1)));}
		internal static List<Batch126Loot> Roll(string id, Random r)
		{
			if(r == null) throw new ArgumentNullException("r");
			List<Batch126Loot> result = new List<Batch126Loot>();
			switch(id)
			{
				case "B018": Block(result, BlockKind.DragonEgg, r, 1, 1); break;
				case "B019": Block(result, BlockKind.EnderChest, r, 2, 2); break;
				case "B023":
					// Tool tiers 0, 2 and 3 are picked with weights 3 : 1 : 1.
					Pool(result, r, 1, new Entry(ToolTiers.Id(ToolKind.Axe, 0), 3), new Entry(ToolTiers.Id(ToolKind.Axe, 2)), new Entry(ToolTiers.Id(ToolKind.Axe, 3)));
					Pool(result, r, 1, new Entry(ToolTiers.Id(ToolKind.Pickaxe, 0), 3), new Entry(ToolTiers.Id(ToolKind.Pickaxe, 2)), new Entry(ToolTiers.Id(ToolKind.Pickaxe, 3)));
					Pool(result, r, 3, R("apple", 5, 1, 2), R("bread", 3, 1, 2), R("salmon", 3, 1, 2));
					Pool(result, r, 4, R("stick", 10, 1, 12), B(BlockKind.Planks, 10, 1, 12), B(BlockKind.OakLog, 12, 1, 3), B(BlockKind.SpruceLog, 3, 1, 3), B(BlockKind.BirchLog, 3, 1, 3), B(BlockKind.DarkOakLog, 3, 1, 3));
					break;
				case "B024":
					// The roll count is drawn before the pool, from 1 to 4.
					Pool(result, r, r.Next(1, 5), R("iron_ingot", 10, 1, 4), R("bread", 20, 1, 1), R("wheat", 20, 1, 4), R("redstone", 15, 1, 4), R("coal", 15, 1, 4));
					List<Entry> bonus = new List<Entry>();
					foreach(ToolKind kind in new[]{ToolKind.Pickaxe, ToolKind.Sword, ToolKind.Axe})
						foreach(int tier in new[]{0, 2, 3}) bonus.Add(new Entry(ToolTiers.Id(kind, tier), tier == 3 ? 1 : (tier == 2 ? 2 : 3)));
					Pool(result, r, 1, bonus.ToArray());
					Pool(result, r, 3, R("bone", 10, 1, 8), R("gunpowder", 10, 1, 8), R("rotten_flesh", 10, 1, 8), R("string", 10, 1, 8));
					break;
				case "B028": Add(result, "stick", r, 1, 1); break;
				case "B032": Add(result, "rotten_flesh", r, 1, 1); break;
				case "B035": Add(result, "rabbit_stew", r, 5, 7); break;
				case "B036":
					Block(result, BlockKind.Bookshelf, r, 6, 12);
					Add(result, "book", r, 1, 1);
					break;
				case "B041":
					// The three food bundles are equally likely.
					int choice = r.Next(3);
					if(choice == 0)
					{
						Add(result, "carrot", r, 8, 16);
						Add(result, "golden_carrot", r, 4, 8);
					}
					else if(choice == 1)
					{
						Add(result, "potato", r, 8, 16);
						Add(result, "baked_potato", r, 4, 8);
						Add(result, "poisonous_potato", r, 2, 4);
					}
					else Add(result, "pumpkin_pie", r, 6, 12);
					break;
				case "B051":
					Block(result, BlockKind.QuartzSlab, r, 4, 8);
					Block(result, BlockKind.NetherQuartzOre, r, 16, 32);
					Block(result, BlockKind.QuartzBlock, r, 4, 8);
					Block(result, BlockKind.ChiseledQuartzBlock, r, 4, 8);
					Block(result, BlockKind.QuartzPillar, r, 4, 8);
					Block(result, BlockKind.QuartzStairs, r, 4, 8);
					Add(result, "quartz", r, 24, 32);
					break;
				case "B056":
					foreach(BlockKind kind in new[]{BlockKind.Prismarine, BlockKind.PrismarineBricks, BlockKind.DarkPrismarine, BlockKind.SeaLantern}) Block(result, kind, r, 4, 8);
					Add(result, "prismarine_shard", r, 15, 30);
					Add(result, "prismarine_crystals", r, 10, 20);
					break;
				default: throw new ArgumentException("Unknown 1.2.6 resource event: " + id);
			}
			return result;
		}
	}
	internal struct Batch126Loot
	{
		internal readonly string Id; internal readonly int Count;
		internal Batch126Loot(string id, int count){Id = id; Count = count;}
	}
}
