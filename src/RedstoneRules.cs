/*
 * Finds the blocks a redstone change affects and primes them. A changed torch affects TNT in its
 * output cells, and changed TNT counts when a torch sits in a matching neighbour; Power runs
 * Targets and counts the successful prime calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace MineKnuckle
{
    internal static class RedstoneRules
    {
        /// <summary>
        /// Both x, both z and up, with no downward entry.
        /// </summary>
        private static readonly Cell[] outputs={new Cell(1,0,0),new Cell(-1,0,0),new Cell(0,0,1),
            new Cell(0,0,-1),new Cell(0,1,0)};

        internal static List<T> Targets<T>(Cell changed,IDictionary<Cell,T> blocks,
            Func<T,BlockKind> kind)
        {
            List<T> result=new List<T>();
            T source;
            // Unknown cells and any kind other than torch or TNT give an empty list.
            if(!blocks.TryGetValue(changed,out source)) return result;
            if(kind(source)==BlockKind.RedstoneTorch)
            {
                foreach(Cell direction in outputs)
                {
                    T target;
                    if(blocks.TryGetValue(changed.Next(direction),out target) &&
                        kind(target)==BlockKind.Tnt) result.Add(target);
                }
            }
            else if(kind(source)==BlockKind.Tnt)
            {
                foreach(Cell direction in outputs)
                {
                    T beneath;
                    // Directions are negated, so TNT checks the cells from which a torch's output
                    // would reach it; the up direction becomes a check of the cell below. The
                    // first torch found adds the TNT once and stops the loop.
                    if(blocks.TryGetValue(changed.Next(new Cell(-direction.X,-direction.Y,
                        -direction.Z)),out beneath) && kind(beneath)==BlockKind.RedstoneTorch)
                    {
                        result.Add(source);
                        break;
                    }
                }
            }
            return result;
        }

        internal static int Power<T>(Cell changed,IDictionary<Cell,T> blocks,
            Func<T,BlockKind> kind,Func<T,float,bool> prime)
        {
            List<T> targets=Targets(changed,blocks,kind);
            int primed=0;
            // Each target gets prime(target, 4f). The count is 0 or 1 for changed TNT and 0 to 5
            // for a torch.
            foreach(T target in targets) if(prime(target,4f)) primed++;
            return primed;
        }
    }

}
