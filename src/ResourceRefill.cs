/*
 * Tops up the inventory so each enabled block kind reaches a target count. Existing stacks are
 * raised toward StackData.Maximum first, then create is asked for new stacks. Stacks already above
 * the target are left as they are.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal static class ResourceRefill
    {
        internal static void Apply(IEnumerable<Item> inventory,int supply,
            Action<BlockKind,int> create,Func<BlockKind,bool> enabled=null)
        {
            // The snapshot is taken once, so any stacks that create adds are never counted by
            // later passes of the loop.
            List<Item> snapshot=new List<Item>(inventory);
            for(int kindIndex=0; kindIndex<ItemCatalog.BlockCount; kindIndex++)
            {
                BlockKind kind=(BlockKind)kindIndex;
                // TNT always targets 16, and other kinds clamp supply to 1..512, so supply 0 gives
                // 1 and supply 1000 gives 512.
                int target=kind==BlockKind.Tnt?16:
                    Math.Max(1,Math.Min(512,supply));
                if(enabled!=null && !enabled(kind)) continue;
                {
                    List<Item> stacks=new List<Item>();
                    int current=0,missing;
                    foreach(Item item in snapshot)
                    {
                        BlockKind detected;
                        if(item!=null && !item.hasBeenDestroyed &&
                            ItemCatalog.TryKind(item.prefabName,out detected) && detected==kind)
                        {
                            stacks.Add(item);
                            current+=StackData.Count(item);
                        }
                    }
                    // A count above the target gives zero missing, not a negative value.
                    missing=Math.Max(0,target-current);
                    foreach(Item stack in stacks)
                    {
                        int count=StackData.Count(stack);
                        int add=Math.Min(missing,StackData.Maximum-count);
                        if(add>0) { StackData.Set(stack,count+add); missing-=add; }
                    }
                    // The remaining need is split into chunks of at most Maximum. For example, a
                    // target of 100, one stack of 30 and a Maximum of 64: the stack rises to 64,
                    // leaving 36, which becomes one new stack.
                    while(missing>0)
                    {
                        int add=Math.Min(missing,StackData.Maximum);
                        create(kind,add);
                        missing-=add;
                    }
                }
            }
        }
    }
}
