/*
 * Keeps a crouching player from walking off the edge of a MineBlock by patching
 * ENT_Player.Movement. The transpiler routes each CharacterController.isGrounded read through
 * Grounded and the single Move call through Constrain. Both first check Eligible and otherwise
 * fall back to the game's own values. Constrain shortens horizontal motion with
 * CrouchEdgeRules.Limit, using Support to test foot positions, then snaps the player onto the
 * floor it ends over. That floor is kept in the shared owner and standingOn fields so later
 * Grounded calls can stay true on it, and Clear drops it whenever the guard stops applying.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace MineKnuckle
{
    internal static class CrouchEdgeGuard
    {
        /// <summary>
        /// Shared scratch buffers for the non-allocating physics queries; a query that fills one is
        /// treated as unsupported.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[64];
        private static readonly Collider[] floors = new Collider[64];
        /// <summary>
        /// Private game fields read by reflection; if either is not found, Eligible treats the
        /// player as not grappled and not forced airborne.
        /// </summary>
        private static readonly System.Reflection.FieldInfo grappled = AccessTools.Field(typeof(GameEntity), "grappled");
        private static readonly System.Reflection.FieldInfo airborne = AccessTools.Field(typeof(ENT_Player), "forceAirbornTime");
        /// <summary>
        /// The player and collider last confirmed as the floor; kept between frames so Grounded can
        /// stay true on a known block.
        /// </summary>
        private static ENT_Player owner;
        private static Collider standingOn;

        internal static void Clear() { owner = null; standingOn = null; }

        private static bool Eligible(ENT_Player player)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            // Requires the mod toggle, a ready world and simulation, and that the player is the
            // current local player.
            if(plugin==null || !plugin.TintEnabled || plugin.World==null || !plugin.World.Ready || !MineKnucklePlugin.SimulationReady() || player==null || player!=ENT_Player.GetPlayer()) return false;
            if(player.noclip || player.IsMoveLocked() || player.isFrozen() || player.IsHanging() || player.IsSwimming()) return false;
            bool isGrappled = grappled != null && (bool)grappled.GetValue(player);
            float forcedAir = airborne != null ? (float)airborne.GetValue(player) : 0f;
            // Applies only while crouch is held and the controller is enabled; any upward velocity
            // above 0.0001 ends it.
            return !isGrappled && forcedAir <= 0f && player.GetVelocity().y <= 0.0001f && player.cCon!=null && player.cCon.enabled && InputManager.GetButton("Crouch").Pressed;
        }

        internal static bool Grounded(bool native, ENT_Player player)
        {
            if(!Eligible(player))
            {
                Clear();
                return native;
            }
            Bounds body=player.cCon.bounds;
            // A remembered floor that is still usable and under the feet, checked with no edge
            // reserve, keeps the player grounded even when the controller says otherwise.
            if(owner==player && standingOn!=null && Usable(player, standingOn) && Overlaps(Foot(body), body, standingOn.bounds, Tolerance(player), 0f)) return true;
            // Falling faster than 0.01 with no native ground contact is left as a fall.
            if(!native && player.GetVelocity().y < -0.01f)
            {
                Clear();
                return false;
            }
            Collider candidate;
            // Only a MineBlock may become the new remembered floor; a ray hit on other geometry
            // leaves the native value.
            if(Support(player, Foot(body), body, Tolerance(player), out candidate, 0f) && candidate.GetComponent<MineBlock>()!=null)
            {
                owner=player;
                standingOn=candidate;
                return true;
            }
            Clear();
            return native;
        }

        internal static Vector3 Constrain(Vector3 motion, ENT_Player player, ref Vector3 velocity)
        {
            // Upward motion, ineligibility, or no ground according to Grounded leaves the move
            // untouched.
            if(!Eligible(player) || motion.y > 0.001f || !Grounded(player.cCon.isGrounded, player))
            {
                Clear();
                return motion;
            }
            try
            {
                Bounds body=player.cCon.bounds;
                Vector3 foot=Foot(body);
                float tolerance=Tolerance(player);
                Collider startFloor;
                // The starting floor must be a MineBlock; the guard does not limit walking off
                // other geometry.
                if(!Support(player, foot, body, tolerance, out startFloor, 0f) || startFloor.GetComponent<MineBlock>()==null)
                {
                    Clear();
                    return motion;
                }
                // Each candidate offset is tested from the starting foot position through
                // Supported, whose box check shrinks each floor by 0.02 on every side.
                EdgeStep safe=CrouchEdgeRules.Limit(motion.x, motion.z, delegate(float x, float z)
                {
                    return Supported(player, foot + new Vector3(x,0f,z), body, tolerance);
                });
                // Scale the velocity along with any shortened axis.
                if(Mathf.Abs(safe.X-motion.x)>.000001f)
                {
                    // Velocity is scaled by the same ratio as the motion; for example, x cut from
                    // 0.1 to 0.05 halves velocity.x. The division runs only when the axis changed,
                    // and Limit never changes a zero axis, so motion.x is nonzero here.
                    velocity.x*=safe.X/motion.x;
                    motion.x=safe.X;
                }
                if(Mathf.Abs(safe.Z-motion.z)>.000001f)
                {
                    velocity.z*=safe.Z/motion.z;
                    motion.z=safe.Z;
                }
                // Stay attached to the current floor instead of turning a permitted
                // small downward correction into falling over the edge.
                Collider endFloor;
                if(Support(player, foot + new Vector3(motion.x,0f,motion.z), body, tolerance, out endFloor, 0f) && endFloor.GetComponent<MineBlock>()!=null)
                {
                    // Sets y so the move lands exactly on the floor top: a foot 0.03 above it
                    // gives motion.y -0.03, and vertical velocity is cleared so no fall speed
                    // builds up.
                    motion.y=endFloor.bounds.max.y-foot.y;
                    velocity.y=0f;
                    owner=player;
                    standingOn=endFloor;
                }
                else Clear();
                return motion;
            }
            catch(Exception ex)
            {
                // On any exception the guard forgets its floor, logs the error and hands the
                // motion back, so the Move call still happens.
                Clear();
                MineKnucklePlugin.Instance.Error("crouch edge guard", ex);
                return motion;
            }
        }

        private static Vector3 Foot(Bounds body)
        {
            return new Vector3(body.center.x, body.min.y, body.center.z);
        }

        private static float Tolerance(ENT_Player p)
        {
            // Twice the skin width, kept within 0.06..0.16: skinWidth 0.02 gives 0.06, 0.05 gives
            // 0.1, and 0.1 gives 0.16.
            return Mathf.Clamp(p.cCon.skinWidth * 2f, .06f, .16f);
        }

        private static float Radius(Bounds body)
        {
            // Half-size of the square footprint: the smaller horizontal extent less 0.02, but at
            // least 0.01. Extents 0.5 by 0.4 give 0.38.
            return Mathf.Max(.01f, Mathf.Min(body.extents.x, body.extents.z)-.02f);
        }

        private static bool Overlaps(Vector3 foot, Bounds body, Bounds floor, float tolerance, float reserve)
        {
            float radius=Radius(body);
            // Needs the foot within tolerance of the floor top, and the footprint square
            // overlapping the floor rectangle shrunk by reserve on every side; because the
            // comparisons are strict, touching edges do not count.
            return Mathf.Abs(foot.y-floor.max.y)<=tolerance && foot.x+radius>floor.min.x+reserve && foot.x-radius<floor.max.x-reserve && foot.z+radius>floor.min.z+reserve && foot.z-radius<floor.max.z-reserve;
        }

        private static bool Supported(ENT_Player p, Vector3 foot, Bounds body, float tolerance)
        {
            Collider floor;
            return Support(p, foot, body, tolerance, out floor, .02f);
        }

        private static bool Usable(ENT_Player p, Collider c)
        {
            if(c==null) return false;
            MineBlock block=c.GetComponent<MineBlock>();
            if(block!=null && !block.isActiveAndEnabled) return false;
            // Rejects triggers and disabled colliders, the player's own controller, capsule and
            // children, held items, and any collider that physics would not let the controller
            // touch.
            return c.enabled && !c.isTrigger && c!=p.cCon && c!=p.capsuleCollider && !c.transform.IsChildOf(p.transform)
                && c.GetComponentInParent<HandItem>()==null
                && !Physics.GetIgnoreLayerCollision(p.cCon.gameObject.layer,c.gameObject.layer) && !Physics.GetIgnoreCollision(p.cCon,c);
        }

        private static bool Support(ENT_Player p, Vector3 foot, Bounds body, float tolerance, out Collider support, float reserve=.02f)
        {
            support=null;
            RaycastHit hit;
            // A flat usable surface directly below the foot centre wins first, whatever its
            // components; only otherwise does the box search look for MineBlocks under the
            // footprint.
            if(Surface(p, foot, tolerance, out hit))
            {
                support=hit.collider;
                return true;
            }
            float radius=Radius(body);
            int count=Physics.OverlapBoxNonAlloc(foot, new Vector3(radius,tolerance,radius), floors, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            if(count==floors.Length) return false; // Never grant from loss of information.
            float closest=float.MaxValue;
            for(int i=0;i<count;i++)
            {
                Collider c=floors[i];
                if(!Usable(p,c)) continue;
                MineBlock block=c.GetComponent<MineBlock>();
                if(block==null || !block.isActiveAndEnabled) continue;
                Bounds b=c.bounds;
                if(!Overlaps(foot, body, b, tolerance, reserve)) continue;
                float d=Mathf.Abs(foot.y-b.max.y);
                // Among overlapping blocks, the one whose top is vertically closest to the foot is
                // chosen.
                if(d<closest){ closest=d; support=c; }
            }
            return support!=null;
        }

        private static bool Surface(ENT_Player player, Vector3 foot, float tolerance, out RaycastHit hit)
        {
            hit=default(RaycastHit);
            // The ray starts 0.12 above the foot and reaches tolerance below it, so a floor
            // slightly above or below the foot is found.
            int count=Physics.RaycastNonAlloc(foot + Vector3.up*.12f, Vector3.down, hits, .12f+tolerance, ~0, QueryTriggerInteraction.Ignore);
            if(count==hits.Length) return false; // Buffer pressure never becomes permission to descend
            float closest=float.MaxValue; bool found=false;
            for(int i=0;i<count;i++) if(Usable(player,hits[i].collider) && hits[i].distance<closest){ closest=hits[i].distance; hit=hits[i]; found=true; }
            // Only the nearest usable hit is judged; if its normal y is under 0.7 the result is
            // false even when a flatter surface lies further down.
            return found && hit.normal.y>=.7f;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Movement")]
    internal static class CrouchEdgePatch
    {
        /// <summary>
        /// Before each Move call it pushes the player and a reference to the vel field, so the
        /// stack holds controller, motion, player and ref vel, and Constrain's return becomes
        /// Move's argument. After each isGrounded read it pushes the player and calls Grounded,
        /// with the native value already on the stack. Unless exactly one Move and four isGrounded
        /// reads are found, it throws once the instructions have been enumerated.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo move=AccessTools.Method(typeof(CharacterController),"Move",new Type[]{typeof(Vector3)});
            System.Reflection.FieldInfo velocity=AccessTools.Field(typeof(ENT_Player),"vel");
            System.Reflection.MethodInfo constrain=AccessTools.Method(typeof(CrouchEdgeGuard),"Constrain");
            System.Reflection.MethodInfo grounded=AccessTools.Method(typeof(CharacterController),"get_isGrounded");
            int count=0;
            int groundReads=0;
            foreach(CodeInstruction instruction in instructions)
            {
                if((instruction.opcode==OpCodes.Callvirt || instruction.opcode==OpCodes.Call) && object.Equals(instruction.operand,move))
                {
                    CodeInstruction loadPlayer=new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the first inserted instruction, so
                    // branches that targeted the Move call also run Constrain.
                    instruction.MoveLabelsTo(loadPlayer);
                    instruction.MoveBlocksTo(loadPlayer);
                    yield return loadPlayer;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldflda, velocity);
                    yield return new CodeInstruction(OpCodes.Call, constrain);
                    count++;
                }
                yield return instruction;
                if((instruction.opcode==OpCodes.Callvirt || instruction.opcode==OpCodes.Call) && object.Equals(instruction.operand,grounded))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CrouchEdgeGuard),"Grounded"));
                    groundReads++;
                }
            }
            if(count!=1 || groundReads!=4) throw new InvalidOperationException("WK Movement must have one verified controller Move for crouch edge protection.");
        }
    }
}
