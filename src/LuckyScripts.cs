/*
 * Declares two marker components, one carrying an integer luck value, and a small value type that
 * bundles a Cell, a BlockKind and a luck that defaults to zero.
 */
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

namespace MineKnuckle
{
    public sealed class LuckyChargeTag : MonoBehaviour { }

    public sealed class LuckyBlockState : MonoBehaviour
    {
        internal int Luck;
    }

    internal struct LuckyBlockSpec
    {
        internal Cell Cell;
        internal BlockKind Kind;
        internal int Luck;
        internal LuckyBlockSpec(Cell cell, BlockKind kind, int luck = 0) { Cell = cell; Kind = kind; Luck = luck; }
    }
}
