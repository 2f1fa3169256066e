/*
 * Data types for starter kits. A kit is a named list of slots, and each slot is either a fixed
 * item id with a count or a wood or stone pool resolved when the kit is rolled.
 */
namespace MineKnuckle
{
    internal struct KitItem
    {
        internal readonly string Id;
        internal readonly int Count;
        internal readonly KitPool Pool;
        internal KitItem(string id, int count = 1) { Id = id; Count = count; Pool = KitPool.Fixed; }
        internal KitItem(BlockKind kind, int count = 64) : this(ItemCatalog.BlockId(kind), count) { }
        /// <summary>
        /// Pool slots carry a placeholder id (oak log for wood, cobblestone otherwise) and 64 items
        /// until rolled.
        /// </summary>
        internal KitItem(KitPool pool)
        {
            Id = ItemCatalog.BlockId(pool == KitPool.Wood ? BlockKind.OakLog : BlockKind.Cobblestone);
            Count = 64;
            Pool = pool;
        }
    }

    internal sealed class StarterKit
    {
        internal readonly string Id;
        internal readonly string Name;
        internal readonly string Description;
        internal readonly KitItem[] Items;
        internal StarterKit(string id, string name, string description, params KitItem[] items)
        {
            Id = id; Name = name; Description = description; Items = items;
        }
    }

}
