/*
 * Pins anchor objects to surfaces and tracks which level each creature came from. MineArrowAnchor
 * stores its pose in a collider's local space in Bind and re-applies it on each Tick until the
 * collider goes away or an unheld anchor passes sixty seconds. A transpiler adds a call after the
 * random spawner's GameObject instantiation so RememberSptSpawn can tag the spawned denizen in a
 * weak table. SourceRoom later reads that tag, or else inspects parent spawner components, to name
 * the denizen's level or return null. A postfix hands each started denizen to the plugin's Lucky
 * object, and both injected callbacks send exceptions to AmbientLog.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Bind must run before Tick, because with no support set Tick returns false at once.
    /// </summary>
    public sealed class MineArrowAnchor : MonoBehaviour
    {
        private Collider support;
        private CL_Handhold hold;
        private Vector3 point;
        private Quaternion rotation;
        private float age;
        internal bool Held {
            // With no handhold this is false, so the sixty-second limit always applies.
            get { return hold != null && hold.GetHolding(); }
        }
        internal void Bind(Collider surface, CL_Handhold handhold)
        {
            support = surface;
            hold = handhold;
            // The world pose is stored relative to the surface, so an anchor one unit in front of
            // a surface is still one unit in front after the surface moves or turns.
            point = surface.transform.InverseTransformPoint(transform.position);
            rotation = Quaternion.Inverse(surface.transform.rotation) * transform.rotation;
        }
        /// <summary>
        /// Returns false without moving when the anchor should be dropped, and age only grows on
        /// ticks where the support is still valid.
        /// </summary>
        internal bool Tick(float dt)
        {
            if (support == null || !support.enabled ||
                !support.gameObject.activeInHierarchy) {
                return false;
            }
            age += dt;
            // a safety lifetime for anchors nobody holds
            if (age > 60f && !Held) {
                return false;
            }
            // Composing the surface rotation with the stored relative one undoes the inverse taken
            // in Bind.
            transform.SetPositionAndRotation(
                support.transform.TransformPoint(point),
                support.transform.rotation * rotation);
            return true;
        }
        /// <summary>
        /// Hands are released first so nothing keeps holding a handhold that is about to vanish,
        /// and deactivating hides the object at once, since Unity finishes Destroy at the end of
        /// the frame.
        /// </summary>
        internal void Remove()
        {
            if (hold != null) {
                hold.ForceDropHands();
            }
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }

    internal static class AmbientNativeSpawn
    {
        /// <summary>
        /// Denizens are weak keys here, so recording a spawn does not keep a denizen object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Denizen, SpawnHome> homes =
            new ConditionalWeakTable<Denizen, SpawnHome>();

        private sealed class SpawnHome
        {
            internal M_Level Level;
            internal bool Allowed;
        }

        /// <summary>
        /// Types are compared exactly, so subclasses of the listed types fall to Other, as does a
        /// bloodbug set to always target the player.
        /// </summary>
        internal static NativeEncounterSource Kind(Denizen d)
        {
            if (d == null) {
                return NativeEncounterSource.Other;
            }
            Type type = d.GetType();
            if (type == typeof(DEN_Bloodbug)) {
                return ((DEN_Bloodbug)d).alwaysTargetPlayer ?
                    NativeEncounterSource.Other :
                    NativeEncounterSource.Bloodbug;
            }
            if (type == typeof(DEN_Crawler) || type == typeof(DEN_Hopper) ||
                type == typeof(DEN_Phage) || type == typeof(DEN_SlugGrub)) {
                return NativeEncounterSource.GroundEnemy;
            }
            return NativeEncounterSource.Other;
        }

        /// <summary>
        /// Every classified denizen gets an entry, even when it is not allowed, and that entry
        /// makes SourceRoom return null for it. A repeated call reuses the entry and can set
        /// Allowed but never clear it.
        /// </summary>
        internal static void RememberSptSpawn(GameObject spawned,
                                              UT_SPT_Spawner spawner,
                                              string forcedId)
        {
            if (spawned == null || spawner == null) {
                return;
            }
            Denizen d = spawned.GetComponent<Denizen>();
            if (Kind(d) == NativeEncounterSource.Other) {
                return;
            }
            SpawnHome home = homes.GetValue(d, ignored => new SpawnHome());
            // Only a spawn with no forced id, started on start and with no persistent spawn
            // listeners counts as allowed.
            if (string.IsNullOrEmpty(forcedId) && spawner.spawnOnStart &&
                (spawner.OnSpawnEvent == null ||
                 spawner.OnSpawnEvent.GetPersistentEventCount() == 0)) {
                home.Allowed = true;
                home.Level = spawner.GetComponentInParent<M_Level>();
            }
        }

        /// <summary>
        /// Any damage listener counts as external. A death listener counts unless it is the OnDeath
        /// handler of a hitbox under this denizen that points back at it.
        /// </summary>
        internal static bool HasExternalListeners(Denizen d)
        {
            if (d._OnDamage != null) {
                return true;
            }
            if (d._OnDeath == null) {
                return false;
            }
            foreach (Delegate listener in d._OnDeath.GetInvocationList()) {
                ENT_Hitbox hitbox =
                    listener.Target as ENT_Hitbox;
                if (hitbox == null || hitbox.entity != d ||
                    !hitbox.transform.IsChildOf(d.transform) ||
                    !listener.Equals((System.Action<GameEntity>)
                        hitbox.OnDeath)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A recorded spawn takes precedence: if disallowed it yields null, and if allowed it
        /// yields the current parent level, falling back to the spawner's level once the denizen
        /// has left it. An unrecorded denizen is rejected under a spawn component with non-default
        /// settings and otherwise gets its nearest parent level, which may be null.
        /// </summary>
        internal static M_Level SourceRoom(Denizen d)
        {
            SpawnHome recorded;
            if (homes.TryGetValue(d, out recorded)) {
                if (!recorded.Allowed) {
                    return null;
                }
                M_Level active = d.GetComponentInParent<M_Level>();
                return active == null ? recorded.Level : active;
            }
            UT_SpawnEntityByID spawnByID =
                d.GetComponentInParent<UT_SpawnEntityByID>();
            if (spawnByID != null &&
                (!spawnByID.spawnOnStart || spawnByID.useCustomEntityData ||
                 spawnByID.respawnLimit >= 0 ||
                 spawnByID.forceKinematicIfRigidbody ||
                 spawnByID.customParent != null)) {
                return null;
            }
            UT_SpawnEntity spawn =
                d.GetComponentInParent<UT_SpawnEntity>();
            if (spawn != null &&
                (!spawn.spawnOnStart || spawn.forceKinematicIfRigidbody ||
                 spawn.customParent != null)) {
                return null;
            }
            return d.GetComponentInParent<M_Level>();
        }
    }

    [HarmonyPatch(typeof(Denizen), "Start")]
    internal static class AmbientDenizenBirthPatch
    {
        private static void Postfix(Denizen __instance)
        {
            // An exception here is logged rather than thrown into Denizen.Start.
            try {
                MineKnucklePlugin p = MineKnucklePlugin.Instance;
                if (p != null && p.ModEnabled && p.Lucky != null) {
                    p.Lucky.ObserveAmbient(__instance);
                }
            } catch (Exception e) {
                AmbientLog.Failed(e);
            }
        }
    }

    [HarmonyPatch(typeof(UT_SPT_Spawner), "Spawn", new Type[] { typeof(string) })]
    internal static class AmbientRandomSpawnerPatch
    {
        // Every matching Instantiate call is followed. Dup copies the returned GameObject, then
        // this and the id argument are pushed, and Record consumes all three, leaving the original
        // result for the code that follows.
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions) {
                yield return instruction;
                System.Reflection.MethodInfo method =
                    instruction.operand as System.Reflection.MethodInfo;
                if (instruction.opcode == OpCodes.Call &&
                    method != null && method.DeclaringType ==
                        typeof(UnityEngine.Object) &&
                    method.Name == "Instantiate" &&
                    method.IsGenericMethod &&
                    method.GetGenericArguments()[0] ==
                        typeof(GameObject) &&
                    method.GetParameters().Length == 3) {
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(AmbientRandomSpawnerPatch),
                                           "Record"));
                }
            }
        }

        // Parameter order must match the pushed order: instance, then argument 0 (the spawner),
        // then argument 1 (the id).
        private static void Record(GameObject instance,
                                   UT_SPT_Spawner spawner,
                                   string id)
        {
            try {
                AmbientNativeSpawn.RememberSptSpawn(instance, spawner, id);
            } catch (Exception e) {
                AmbientLog.Failed(e);
            }
        }
    }

    internal static class AmbientLog
    {
        private static bool reported;
        internal static void Failed(Exception error)
        {
            // Only the first failure is reported. If the plugin instance is missing, the flag
            // stays unset so a later failure can still be logged.
            if (!reported && MineKnucklePlugin.Instance != null) {
                reported = true;
                MineKnucklePlugin.Instance.Log(
                    "Ambient encounter skipped: " + error.Message);
            }
        }
    }
}
