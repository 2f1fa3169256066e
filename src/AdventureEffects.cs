/*
 * Slows the local player while a held item asks for it, and lets a raised shield cancel incoming
 * damage, by patching two player methods. The movement transpiler adds a call right after the
 * single read of the player's per-frame speed multiplier, so held adventure items can scale that
 * value. The damage prefix works out which way the hit came from, compares that with where the
 * camera looks, and skips the game's damage when a held shield blocks. ShieldUseMotion is a timer
 * that turns how long use has been held into a raise offset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    [HarmonyPatch(typeof(ENT_Player), "Movement")]
    internal static class AdventureMovementPatch
    {
        /// <summary>
        /// The original ldfld value stays on the stack; ldarg_0 then pushes the player, and the
        /// call consumes both, so Slow(original, player) replaces the value the method reads. The
        /// count check runs only after the last instruction has been yielded, so a method with zero
        /// or several such reads makes the patch throw rather than scale the wrong read.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo field = AccessTools.Field(typeof(ENT_Player), "frameSpeedMult");
            int count = 0;
            foreach (CodeInstruction code in instructions)
            {
                yield return code;
                if (code.opcode == OpCodes.Ldfld && Equals(code.operand, field))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AdventureMovementPatch), "Slow"));
                    ++count;
                }
            }
            if (count != 1)
            {
                throw new InvalidOperationException("WK movement speed read changed.");
            }
        }

        /// <summary>
        /// Only the player returned by GetPlayer is affected. The first hand holding a slowing item
        /// returns at once, so two such hands still apply one factor: 6.0 becomes 1.2, not 0.24.
        /// </summary>
        private static float Slow(float original, ENT_Player player)
        {
            if (player == ENT_Player.GetPlayer() && player.hands != null)
            {
                foreach (ENT_Player.Hand hand in player.hands)
                {
                    AdventureHand item = hand == null ? null : hand.GetHandItem() as AdventureHand;
                    if (item != null && item.SlowsMovement)
                    {
                        return original * 0.2f;
                    }
                }
            }
            return original;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Damage")]
    internal static class ShieldPatch
    {
        /// <summary>
        /// Priority.First runs this before other Damage prefixes. Returning true lets the original
        /// Damage run; returning false with __result set to false skips it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ENT_Player __instance, Damageable.DamageInfo __0, ref bool __result)
        {
            // Zero or negative amounts, other entities, a game that is not ready and a player
            // without hands all take normal damage.
            if (__0 == null || __0.amount <= 0f || __instance != ENT_Player.GetPlayer() || !MineKnucklePlugin.GameplayReady() || __instance.hands == null)
            {
                return true;
            }
            // Candidates are tried in order: the reversed damage direction, then the source
            // entity, then the source object, then the hit position seen from the camera. If none
            // applies, the vector stays zero.
            Vector3 incoming = Vector3.zero;
            if (__0.direction.sqrMagnitude > 0.0001f)
            {
                incoming = -__0.direction;
            }
            else if (__0.sourceEntity != null && __0.sourceEntity != __instance)
            {
                incoming = __0.sourceEntity.transform.position - __instance.transform.position;
            }
            else if (__0.sourceObject != null && __0.sourceObject != __instance.gameObject)
            {
                incoming = __0.sourceObject.transform.position - __instance.transform.position;
            }
            else if (__0.position != Vector3.zero)
            {
                incoming = __0.position - __instance.cam.transform.position;
            }
            // Both vectors are flattened, so only the horizontal angle decides a block; looking up
            // or down changes nothing.
            incoming.y = 0f;
            Vector3 facing = __instance.cam.transform.forward;
            facing.y = 0f;
            bool unavoidable = incoming.sqrMagnitude < 0.0001f || __0.HasTag("bypass_shield") || __0.HasTag("Unblockable");
            // This is the dot product of unit vectors: 1 when the camera faces the source, 0 at a
            // right angle, -1 from behind. A zero incoming vector normalizes to zero and gives 0.
            float towardSource = Vector3.Dot(incoming.normalized, facing.normalized);
            foreach (ENT_Player.Hand hand in __instance.hands)
            {
                AdventureHand item = hand == null ? null : hand.GetHandItem() as AdventureHand;
                // The first shield whose rules accept this damage type, flag, raise time and
                // alignment absorbs the whole hit.
                if (item != null && item.Kind == AdventureKind.Shield && AdventureRules.ShieldBlocks(__0.type, unavoidable, item.BlockingTime, towardSource))
                {
                    item.Blocked(__0.amount, __instance);
                    __result = false;
                    return false;
                }
            }
            return true;
        }
    }

    internal sealed class ShieldUseMotion
    {
        internal bool Using { get; private set; }
        internal float Elapsed { get; private set; }

        /// <summary>
        /// The first call with use set only starts the timer, so Elapsed counts from the next call.
        /// Negative deltas add nothing, and any call without use resets the timer.
        /// </summary>
        internal void Advance(float delta, bool use)
        {
            if (!use)
            {
                Reset();
                return;
            }
            if (!Using)
            {
                Using = true;
                Elapsed = 0f;
                return;
            }
            Elapsed += Math.Max(0f, delta);
        }

        internal float InverseHeight
        {
            get
            {
                if (!Using)
                {
                    return 0f;
                }
                // Elapsed is read at 20 steps per second, capped at 3. Each step adds 0.4 of lift
                // up to 1, blended linearly within a step, and the remainder is returned. Example:
                // 0.075 s gives frames 1.5, start 0.4, end 0.8, lift 0.6, result 0.4. At 0.15 s
                // the lift reaches 1 and the result is 0.
                float frames = Math.Min(3f, Elapsed * 20f);
                float floor = (float)Math.Floor(frames);
                float start = Math.Min(1f, floor * 0.4f);
                float end = Math.Min(1f, (floor + 1f) * 0.4f);
                return 1f - (start + (end - start) * (frames - floor));
            }
        }

        internal void Reset()
        {
            Using = false;
            Elapsed = 0f;
        }
    }
}
