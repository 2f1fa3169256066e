/*
 * Lets diamond pickups act as recycler currency: a diamond is worth its stack size, always counts
 * as tagged "currency", and recycles at a ratio of 1 instead of roachRecycleRatio. DiamondCurrency
 * provides these substitutions. DiamondRecyclerPatch rewrites the IL of ENV_Recycler.Update so
 * that its worth reads, HasTag calls and ratio read go through them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class DiamondCurrency
    {
        internal static bool IsDiamond(Item item)
        {
            return item != null && !item.hasBeenDestroyed &&
                item.prefabName == "WK_MineKnuckleDiamond";
        }

        internal static int Worth(Item item)
        {
            // A stack of seven diamonds is worth 7. Every other item keeps its native worth field.
            return IsDiamond(item) ? StackData.Count(item) : item.worth;
        }

        internal static bool HasTag(Item item, string tag)
        {
            return (tag == "currency" && IsDiamond(item)) || item.HasTag(tag);
        }

        internal static float CurrencyRatio(float native, Item_Object item)
        {
            // Receives the native ratio already on the stack plus the pushed pickup object, and
            // returns 1 only for diamonds.
            return item != null && IsDiamond(item.itemData) ? 1f : native;
        }
    }

    [HarmonyPatch(typeof(ENV_Recycler), "Update")]
    internal static class DiamondRecyclerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int worthReads = 0;
            int hooks = 0;
            FieldInfo worth = AccessTools.Field(typeof(Item), "worth");
            FieldInfo ratio = AccessTools.Field(typeof(ENV_Recycler), "roachRecycleRatio");
            FieldInfo itemData = AccessTools.Field(typeof(Item_Object), "itemData");
            MethodInfo hasTag = AccessTools.Method(typeof(Item), "HasTag", new Type[] { typeof(string) });
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            CodeInstruction itemLocal = null;
            // The pattern looks five instructions back: an Item_Object load, ldfld itemData, ldfld
            // worth, two more instructions, then ldfld roachRecycleRatio.
            for (int i = 5; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, ratio)) continue;
                if (code[i - 4].opcode != OpCodes.Ldfld || !Equals(code[i - 4].operand, itemData) ||
                    code[i - 3].opcode != OpCodes.Ldfld || !Equals(code[i - 3].operand, worth))
                    throw new InvalidOperationException("WK recycler currency stack layout changed.");
                // The instruction that loads the Item_Object is remembered so it can be replayed
                // later to push the same object again.
                itemLocal = code[i - 5];
                hooks++;
            }
            // Exactly one ratio read must match, otherwise the patch throws instead of emitting
            // guessed IL.
            if (hooks != 1 || itemLocal == null)
                throw new InvalidOperationException("WK recycler currency ratio layout changed.");
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, worth))
                {
                    worthReads++;
                    // Both the field read and Worth consume an Item and produce an int, so the
                    // stack shape is unchanged. This also rewrites the worth read that sits next
                    // to the ratio.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(DiamondCurrency), "Worth");
                    yield return instruction;
                }
                else if (instruction.opcode == OpCodes.Callvirt && Equals(instruction.operand, hasTag))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(DiamondCurrency), "HasTag");
                    yield return instruction;
                }
                else if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, ratio))
                {
                    yield return instruction;
                    // A fresh copy is emitted because the original instruction still sits earlier
                    // in the stream.
                    yield return new CodeInstruction(itemLocal.opcode, itemLocal.operand);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(DiamondCurrency), "CurrencyRatio"));
                }
                else yield return instruction;
            }
            // The count is only known after the loop, so this check runs when the caller
            // enumerates past the last yielded instruction.
            if (worthReads != 5)
                throw new InvalidOperationException("WK recycler worth layout changed; expected five verified reads.");
        }
    }
}
