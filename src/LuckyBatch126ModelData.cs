/*
 * Holds hard-coded part trees for three models: an armor stand on a 64×64 texture and two leather
 * armor layers on 64×32 textures. Each tree is a root with no boxes whose children are named
 * parts. Each part has a six-float pose, and LuckyBatch126Assets.Part uses the first three floats
 * as a position in pixels. Each part also has one box, given as two integers, a six-float array, a
 * three-float array and, on some parts, a trailing true flag. MiniSteve looks parts up by these
 * names, so renaming a part changes which pieces it mounts.
 */
namespace MineKnuckle
{
	internal static class LuckyBatch126ModelData
	{
		/// <summary>
		/// Its boxes are thinner than the armor boxes. It also has body sticks, a shoulder stick
		/// and a base plate. Its legs pivot at 12 rather than 11, and its left limbs use their own
		/// texture offsets.
		/// </summary>
		internal static LuckyMobModel Stand()
		{
			return new LuckyMobModel(64, 64, new LuckyMobPart("root", new float[6], new LuckyMobBox[0],
				new LuckyMobPart("head", new float[]{0, 1, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 0, new float[]{-1, -7, -1, 2, 7, 2}, new float[3])}),
				new LuckyMobPart("hat", new float[6], new[]{new LuckyMobBox(32, 0, new float[]{-4, -8, -4, 8, 8, 8}, new float[]{.5f, .5f, .5f})}),
				new LuckyMobPart("body", new float[6], new[]{new LuckyMobBox(0, 26, new float[]{-6, 0, -1.5f, 12, 3, 3}, new float[3])}),
				new LuckyMobPart("right_arm", new float[]{-5, 2, 0, 0, 0, 0}, new[]{new LuckyMobBox(24, 0, new float[]{-2, -2, -1, 2, 12, 2}, new float[3])}),
				new LuckyMobPart("left_arm", new float[]{5, 2, 0, 0, 0, 0}, new[]{new LuckyMobBox(32, 16, new float[]{0, -2, -1, 2, 12, 2}, new float[3], true)}),
				new LuckyMobPart("right_leg", new float[]{-1.9f, 12, 0, 0, 0, 0}, new[]{new LuckyMobBox(8, 0, new float[]{-1, 0, -1, 2, 11, 2}, new float[3])}),
				new LuckyMobPart("left_leg", new float[]{1.9f, 12, 0, 0, 0, 0}, new[]{new LuckyMobBox(40, 16, new float[]{-1, 0, -1, 2, 11, 2}, new float[3], true)}),
				new LuckyMobPart("right_body_stick", new float[6], new[]{new LuckyMobBox(16, 0, new float[]{-3, 3, -1, 2, 7, 2}, new float[3])}),
				new LuckyMobPart("left_body_stick", new float[6], new[]{new LuckyMobBox(48, 16, new float[]{1, 3, -1, 2, 7, 2}, new float[3])}),
				new LuckyMobPart("shoulder_stick", new float[6], new[]{new LuckyMobBox(0, 48, new float[]{-4, 10, -1, 8, 2, 2}, new float[3])}),
				new LuckyMobPart("base_plate", new float[]{0, 12, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 32, new float[]{-6, 11, -6, 12, 1, 12}, new float[3])})));
		}

		/// <summary>
		/// This is the outer armor layer. Its head and hat parts are defined but not mounted by
		/// MiniSteve. The left arm and left leg reuse the right side's texture offsets and add the
		/// true flag.
		/// </summary>
		internal static LuckyMobModel Armor()
		{
			return new LuckyMobModel(64, 32, new LuckyMobPart("root", new float[6], new LuckyMobBox[0],
				new LuckyMobPart("head", new float[]{0, 1, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 0, new float[]{-4, -8, -4, 8, 8, 8}, new float[]{1, 1, 1})}),
				new LuckyMobPart("hat", new float[]{0, 1, 0, 0, 0, 0}, new[]{new LuckyMobBox(32, 0, new float[]{-4, -8, -4, 8, 8, 8}, new float[]{1.5f, 1.5f, 1.5f})}),
				new LuckyMobPart("body", new float[6], new[]{new LuckyMobBox(16, 16, new float[]{-4, 0, -2, 8, 12, 4}, new float[]{1, 1, 1})}),
				new LuckyMobPart("right_arm", new float[]{-5, 2, 0, 0, 0, 0}, new[]{new LuckyMobBox(40, 16, new float[]{-3, -2, -2, 4, 12, 4}, new float[]{1, 1, 1})}),
				new LuckyMobPart("left_arm", new float[]{5, 2, 0, 0, 0, 0}, new[]{new LuckyMobBox(40, 16, new float[]{-1, -2, -2, 4, 12, 4}, new float[]{1, 1, 1}, true)}),
				new LuckyMobPart("right_leg", new float[]{-1.9f, 11, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 16, new float[]{-2, 0, -2, 4, 12, 4}, new float[]{.9f, .9f, .9f})}),
				new LuckyMobPart("left_leg", new float[]{1.9f, 11, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 16, new float[]{-2, 0, -2, 4, 12, 4}, new float[]{.9f, .9f, .9f}, true)})));
		}

		/// <summary>
		/// The boxes and poses are identical to Armor, and the two models differ only in the
		/// three-float array of each box. Here those values are 0.5 on the head, body and arms, 1
		/// on the hat and 0.4 on the legs, against 1, 1.5 and 0.9 in Armor.
		/// </summary>
		internal static LuckyMobModel Leggings()
		{
			return new LuckyMobModel(64, 32, new LuckyMobPart("root", new float[6], new LuckyMobBox[0],
				new LuckyMobPart("head", new float[]{0, 1, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 0, new float[]{-4, -8, -4, 8, 8, 8}, new float[]{.5f, .5f, .5f})}),
				new LuckyMobPart("hat", new float[]{0, 1, 0, 0, 0, 0}, new[]{new LuckyMobBox(32, 0, new float[]{-4, -8, -4, 8, 8, 8}, new float[]{1, 1, 1})}),
				new LuckyMobPart("body", new float[6], new[]{new LuckyMobBox(16, 16, new float[]{-4, 0, -2, 8, 12, 4}, new float[]{.5f, .5f, .5f})}),
				new LuckyMobPart("right_arm", new float[]{-5, 2, 0, 0, 0, 0}, new[]{new LuckyMobBox(40, 16, new float[]{-3, -2, -2, 4, 12, 4}, new float[]{.5f, .5f, .5f})}),
				new LuckyMobPart("left_arm", new float[]{5, 2, 0, 0, 0, 0}, new[]{new LuckyMobBox(40, 16, new float[]{-1, -2, -2, 4, 12, 4}, new float[]{.5f, .5f, .5f}, true)}),
				new LuckyMobPart("right_leg", new float[]{-1.9f, 11, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 16, new float[]{-2, 0, -2, 4, 12, 4}, new float[]{.4f, .4f, .4f})}),
				new LuckyMobPart("left_leg", new float[]{1.9f, 11, 0, 0, 0, 0}, new[]{new LuckyMobBox(0, 16, new float[]{-2, 0, -2, 4, 12, 4}, new float[]{.4f, .4f, .4f}, true)})));
		}
	}
}
