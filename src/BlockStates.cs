/*
 * Two Unity components hold per-block state in internal fields and have no logic of their own: one
 * holds a mask and collider shapes, the other holds anvil fall, release and ignore-list objects
 * plus numeric settings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    public sealed class IronBarsState : MonoBehaviour
    {
        internal int Mask; internal bool FixedMask; internal BoxCollider[] Shapes;
    }

    public sealed class AnvilBlockState : MonoBehaviour
    {
        internal MineBlock Block; internal BoxCollider[] Shapes;
        /// <summary>
        /// These readonly fields are created with the component, so the objects they point to can
        /// be changed but never swapped out.
        /// </summary>
        internal readonly AnvilFallCycle Flight = new AnvilFallCycle();
        internal readonly AnvilPlayerRelease Release = new AnvilPlayerRelease();
        internal readonly List<AnvilIgnoredPair> Ignored = new List<AnvilIgnoredPair>();
        internal bool LuckyOwned; internal bool SettlesPermanently;
        internal float GravityScale = 1f;
        internal float FallRate = 1f;
        internal bool DamageOnFall = true;
        internal float IgnoreNativeAboveY = float.PositiveInfinity;
    }
}
