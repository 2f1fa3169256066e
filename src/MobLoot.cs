/*
 * Pairs a loot item id with its count.
 */
namespace MineKnuckle
{
    internal struct MobLoot
    {
        internal readonly string Id;
        internal readonly int Count;
        internal MobLoot(string id, int count) { Id = id; Count = count; }
    }
}
