/*
 * Builds a new LuckyMobModel on each Get call. Its root part has no boxes and one child, "main",
 * which holds seven boxes. The boxes' first arrays differ only in their first three values: one is
 * all zero, three have -4 in one slot, and three have 2 in one slot.
 */
namespace MineKnuckle
{

    internal static class LuckySpitGeometryData
    {
        internal static LuckyMobModel Get()
        {
            return new LuckyMobModel(64, 32, new LuckyMobPart("root", new float[] { 0f, 0f, 0f, 0f, 0f, 0f }, new LuckyMobBox[0], new LuckyMobPart[] { new LuckyMobPart("main", new float[] { 0f, 0f, 0f, 0f, 0f, 0f }, new LuckyMobBox[] { new LuckyMobBox(0, 0, new float[] { -4f, 0f, 0f, 2f, 2f, 2f }, new float[] { 0f, 0f, 0f }, false), new LuckyMobBox(0, 0, new float[] { 0f, -4f, 0f, 2f, 2f, 2f }, new float[] { 0f, 0f, 0f }, false), new LuckyMobBox(0, 0, new float[] { 0f, 0f, -4f, 2f, 2f, 2f }, new float[] { 0f, 0f, 0f }, false), new LuckyMobBox(0, 0, new float[] { 0f, 0f, 0f, 2f, 2f, 2f }, new float[] { 0f, 0f, 0f }, false), new LuckyMobBox(0, 0, new float[] { 2f, 0f, 0f, 2f, 2f, 2f }, new float[] { 0f, 0f, 0f }, false), new LuckyMobBox(0, 0, new float[] { 0f, 2f, 0f, 2f, 2f, 2f }, new float[] { 0f, 0f, 0f }, false), new LuckyMobBox(0, 0, new float[] { 0f, 0f, 2f, 2f, 2f, 2f }, new float[] { 0f, 0f, 0f }, false) }, new LuckyMobPart[0]) }));
        }
    }

}
