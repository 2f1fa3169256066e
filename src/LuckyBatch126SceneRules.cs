/*
 * Holds the constants and small helpers for the four scene events, whose ids IsScene recognises.
 * They cover the glazed terracotta pole, bottle and experience amounts, orb sizes and texture
 * frames, and caps on eggs, diamonds, projectiles, orbs and statues.
 */
using System;

namespace MineKnuckle
{
	internal static class LuckyBatch126SceneRules
	{
		internal static readonly BlockKind[] Pole = {BlockKind.RedGlazedTerracotta, BlockKind.OrangeGlazedTerracotta, BlockKind.YellowGlazedTerracotta, BlockKind.LimeGlazedTerracotta, BlockKind.LightBlueGlazedTerracotta, BlockKind.BlueGlazedTerracotta, BlockKind.PurpleGlazedTerracotta, BlockKind.MagentaGlazedTerracotta, BlockKind.PinkGlazedTerracotta, BlockKind.DiamondBlock};
		internal const int Eggs = 40, Diamonds = 20, ProjectileLimit = 256, OrbLimit = 512, StatueLimit = 24;
		internal const float LightningDelay = 5.3f, OrbLifetime = 300f;
		internal static bool IsScene(string id){return id == "B059" || id == "B060" || id == "B086" || id == "B088";}
		/// <summary>
		/// Gives 16 to 32 bottles.
		/// </summary>
		internal static int BottleCount(Random random){return 16 + random.Next(17);}
		/// <summary>
		/// Gives 3 to 11 experience, weighted toward the middle.
		/// </summary>
		internal static int BottleExperience(Random random){return 3 + random.Next(5) + random.Next(5);}
		/// <summary>
		/// Picks the largest orb size that fits the remaining experience, so 12 splits into 7, 3, 1
		/// and 1.
		/// </summary>
		internal static int OrbValue(int remaining){return remaining >= 7 ? 7 : (remaining >= 3 ? 3 : 1);}
		internal static int OrbFrame(int value){return value >= 7 ? 2 : (value >= 3 ? 1 : 0);}
		internal static float PoleHeight(int index)
		{
			if(index < 0 || index >= Pole.Length) throw new ArgumentOutOfRangeException("index");
			// Heights run 5, 10 and so on up to 50 for the ten blocks.
			return 5 * (index + 1);
		}
	}
}
