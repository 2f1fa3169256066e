/*
 * Turns a lucky-block outcome id into an effect in the world. Execute routes each id to a handler
 * that spawns item drops, blocks, mob groups, projectiles, experience orbs or timed scenes, and
 * records what it made in owned lists so Clear can remove it. Handlers set operationCommitted once
 * something irreversible exists, and the catch blocks in Execute and TrySpecial return that flag
 * so the caller knows whether the source block was consumed. Tick runs every frame with the
 * player: it advances effects, particles, mobs, scenes and projectiles in a fixed order, and
 * clears everything when the player is missing or dead. Ambient swaps take two steps:
 * ObserveAmbient queues native denizens, and TickAmbient later replaces them with leased mob
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle {
    /// <summary>
    /// Dispose first runs Clear for this runner's own world objects. It then releases the mesh,
    /// material and asset caches, which are static and so shared with any other runner instance.
    /// </summary>
    internal sealed class LuckyEventRunner : IDisposable {
        readonly MineKnucklePlugin plugin;
        readonly BlockWorld world;
        readonly ToolRegistry registry;
        /// <summary>
        /// Parent transform for spawned visuals, mob holders and projectiles. Root creates it on
        /// first access, and Clear destroys it and sets it to null, so the next access builds a
        /// fresh one in the player's current scene.
        /// </summary>
        GameObject root;
        /// <summary>
        /// Execute and TrySpecial reset this to false. Handlers set it to true as soon as a drop,
        /// block, mob or projectile exists in the world. Catch blocks read it to decide whether a
        /// failed event still counts as consumed (true) or whether the lucky block should be kept
        /// (false).
        /// </summary>
        bool operationCommitted;
        /// <summary>
        /// Incremented by each structure-style event (walls, wells, giant block, pole, resource
        /// blocks, buildings). StructureBudget refuses new ones at 16, and ClearEffects resets it
        /// to zero.
        /// </summary>
        int structureCount;
        /// <summary>
        /// Re-entrancy flag for InvokeLuckyEquipmentEffect. A nested call that arrives while an
        /// effect is being applied returns at once instead of stacking a second effect. The finally
        /// block there resets it even when an effect throws.
        /// </summary>
        bool luckyEquipmentDispatching;
        /// <summary>
        /// Static link to the runner that most recently published a mob group, so the static
        /// MobOwnerAttacked can reach its groups. ClearMobs sets it back to null only if it still
        /// points at that runner.
        /// </summary>
        static LuckyEventRunner mobOwner;
        /// <summary>
        /// Shared camera-facing quad for fireballs. ProjectileVisual builds it lazily on first use,
        /// and DisposeMobProjectileAssets destroys it.
        /// </summary>
        static Mesh mobProjectileMesh;

        /// <summary>
        /// Per-room cache entry kept in ambientRooms, so the recursive child search for a security
        /// lockout component runs once per room rather than once per observed denizen.
        /// </summary>
        sealed class RoomFlags { internal bool Lockout; }
        /// <summary>
        /// Empty marker type: only the presence of an entry in ambientSeen matters, not its
        /// contents.
        /// </summary>
        sealed class SeenSpawn { }
        /// <summary>
        /// A queued ambient replacement. TickAmbient ignores it until Time.time reaches NotBefore,
        /// then removes it and makes one attempt.
        /// </summary>
        sealed class PendingAmbient {
            internal Denizen Source;
            internal M_Level Room;
            internal AmbientEncounter Kind;
            internal float NotBefore;
        }
        /// <summary>
        /// Ties a mob group that replaced a native denizen back to that denizen and its room. The
        /// native stays deactivated while the lease lasts, and End decides whether it is destroyed
        /// or brought back.
        /// </summary>
        sealed class AmbientLease {
            internal M_Level Room;
            internal Denizen Source;
            internal LuckyMobEntity Primary;
            internal bool Defeated;
            internal bool PrimaryGone;
            /// <summary>
            /// False once the room stops being active in the hierarchy, the native has been
            /// destroyed, or something has reactivated the native. TickMobs drops the whole group
            /// at that point, so the mobs do not outlive the room they came from.
            /// </summary>
            internal bool OwnerAlive {
                get {
                    return Room != null && Room.gameObject.activeInHierarchy &&
                           Source != null && !Source.gameObject.activeSelf;
                }
            }
            /// <summary>
            /// Runs when the group is removed. The native is destroyed when the encounter was won
            /// (Defeated set, or the primary mob is dead), when the room reference is gone, or when
            /// the room is inactive and the native is no longer parented under it. In every other
            /// case a hidden native is reactivated, so an abandoned or evicted encounter leaves the
            /// room as it was.
            /// </summary>
            internal void End() {
                if (Source == null) return;
                bool roomMissing = Room != null && !Room.gameObject.activeInHierarchy &&
                                   !Source.transform.IsChildOf(Room.transform);
                if (Defeated || (Primary != null && Primary.dead) || Room == null || roomMissing)
                    UnityEngine.Object.Destroy(Source.gameObject);
                else if (!Source.gameObject.activeSelf)
                    Source.gameObject.SetActive(true);
            }
        }
        /// <summary>
        /// Capped at AmbientEcologyRules.MaxPending by ObserveAmbient; TickAmbient drains it, and
        /// ClearMobs empties it.
        /// </summary>
        readonly List<PendingAmbient> pendingAmbient = new List<PendingAmbient>();
        readonly System.Random ambientRandom = new System.Random();
        readonly ConditionalWeakTable<Denizen, SeenSpawn> ambientSeen =
            new ConditionalWeakTable<Denizen, SeenSpawn>();
        /// <summary>
        /// Weak table keyed by room, so cached lockout flags disappear together with unloaded
        /// rooms.
        /// </summary>
        readonly ConditionalWeakTable<M_Level, RoomFlags> ambientRooms =
            new ConditionalWeakTable<M_Level, RoomFlags>();
        /// <summary>
        /// Fixed buffer for OverlapCapsuleNonAlloc. A result that fills all 48 slots is treated as
        /// blocked, because further overlaps could have been cut off.
        /// </summary>
        readonly Collider[] ambientClearance = new Collider[48];
        /// <summary>
        /// Fixed buffer for the downward ground ray. As with ambientClearance, a full buffer makes
        /// TryAmbientPosition give up.
        /// </summary>
        readonly RaycastHit[] ambientGround = new RaycastHit[48];
        /// <summary>
        /// A skull or arrow created by Fire127 and moved each frame by Tick127. Age limits its life
        /// to 8 seconds, and Blue selects the blue skull visual and the blue blast variant on
        /// impact.
        /// </summary>
        sealed class Shot127 {
            internal GameObject Object;
            internal Vector3 Velocity;
            internal LuckyMobEntity Source;
            internal float Age;
            internal bool Arrow;
            internal bool Blue;
        }
        /// <summary>
        /// At most one beam per source mob, keyed by that mob in beams127. Tick127 redraws it from
        /// source to target and widens it as Charge grows.
        /// </summary>
        sealed class Beam127State {
            internal GameObject Object;
            internal LineRenderer Line;
            internal LuckyMobEntity Source;
            internal GameEntity Target;
            internal float Charge;
        }
        /// <summary>
        /// Fire127 refuses new shots once 96 are in flight.
        /// </summary>
        readonly List<Shot127> shots127 = new List<Shot127>();
        readonly Dictionary<LuckyMobEntity, Beam127State> beams127 =
            new Dictionary<LuckyMobEntity, Beam127State>();
        /// <summary>
        /// Shared sphere-cast buffer for Tick127. It is reused across shots, so its results are
        /// only valid inside the loop that filled it.
        /// </summary>
        readonly RaycastHit[] hits127 = new RaycastHit[96];
        /// <summary>
        /// Festive caps this list at 256 entries, and TickEffects moves and expires them.
        /// </summary>
        readonly List<Spark> sparks = new List<Spark>();
        /// <summary>
        /// Blocks placed by events. Clear hands them to LuckyRemoveBatch, StructureBudget caps them
        /// at 1024, and TickEffects prunes entries whose objects were destroyed, for example by
        /// mining.
        /// </summary>
        readonly List<MineBlock> ownedBlocks = new List<MineBlock>();
        /// <summary>
        /// Drops created by Rewards, appended in creation order. ExecuteBatch126Scene depends on
        /// that order to find the drops it just made. Clear destroys the ones not yet stored by the
        /// player, and Tick prunes stored or destroyed ones.
        /// </summary>
        readonly List<Item_Object> nativeRewards = new List<Item_Object>();
        /// <summary>
        /// Timed or interactive scenes (wells and giant blocks). Tick advances and disposes them,
        /// and Clear disposes all of them.
        /// </summary>
        readonly List<Scenario> scenarios = new List<Scenario>();
        /// <summary>
        /// Maps each well's trigger block to its scenario, so TrySpecial can tell that hitting this
        /// block should run the scene instead of a normal lucky outcome.
        /// </summary>
        readonly Dictionary<MineBlock, Scenario> special = new Dictionary<MineBlock, Scenario>();
        /// <summary>
        /// Source of display names for mob labels. Names are drawn in CreateMob and handed back
        /// through Release when a mob or group is removed, so they can be drawn again.
        /// </summary>
        readonly ViewerNameDeck viewerNames = new ViewerNameDeck(new System.Random());
        /// <summary>
        /// Queues at most one replacement attempt per native denizen; the actual swap happens later
        /// in TickAmbient. Kinds classified as Other, inactive natives, a full queue, a missing
        /// game manager or a nonzero noReplaceCount all return before the denizen is marked, so it
        /// can be observed again later.
        /// </summary>
        internal void ObserveAmbient(Denizen native) {
            NativeEncounterSource kind = AmbientNativeSpawn.Kind(native);
            if (kind == NativeEncounterSource.Other) return;
            if (pendingAmbient.Count >= AmbientEcologyRules.MaxPending || !native.gameObject.activeInHierarchy) return;
            var manager = CL_GameManager.gMan;
            if (manager == null || manager.noReplaceCount != 0) return;
            SeenSpawn seen;
            // The native is marked seen before the roll, so each denizen gets exactly one chance
            // at replacement even when Choose returns Native. The weak table does not keep the
            // denizen alive, and its entry disappears when the denizen is collected.
            if (ambientSeen.TryGetValue(native, out seen)) return;
            ambientSeen.Add(native, new SeenSpawn());
            // Next(100) gives a roll from 0 to 99, which Choose maps to a native-only result or to
            // an encounter kind.
            var encounter = AmbientEcologyRules.Choose(kind, ambientRandom.Next(100));
            if (encounter == AmbientEncounter.Native) return;
            // Returns after marking on purpose: denizens spawned by a wave zone, in a safe room or
            // in a room with a lockout are marked seen here, so they are never considered again.
            if (native.GetComponentInParent<ENV_DenizenWaveZone>() != null) return;
            var room = AmbientNativeSpawn.SourceRoom(native);
            if (room == null || room.safeArea) return;
            // GetValue runs the factory only the first time a room is seen. Passing true to
            // GetComponentInChildren also finds lockouts on inactive children.
            RoomFlags blocked = ambientRooms.GetValue(room,
                r => new RoomFlags {
                    Lockout = r.GetComponentInChildren<ENV_DenizenSecurityLockout>(true) != null
                });
            if (blocked.Lockout) return;
            // The 0.05 s delay means the checks in TickAmbient run a moment after the denizen
            // appears, rather than in the same call that observed it.
            pendingAmbient.Add(new PendingAmbient {
                Source = native, Room = room, Kind = encounter,
                NotBefore = Time.time + 0.05f
            });
        }
        /// <summary>
        /// Walks the queue from the end, so RemoveAt never shifts entries that have not been
        /// visited yet. Entries whose source or room is gone are dropped; entries not yet due stay
        /// queued. A due entry is removed before any check, so it gets exactly one attempt whatever
        /// the outcome.
        /// </summary>
        void TickAmbient(ENT_Player player) {
            if (pendingAmbient.Count == 0) return;
            for (int i = pendingAmbient.Count - 1; i >= 0; i--) {
                PendingAmbient item = pendingAmbient[i];
                if (item.Source == null || item.Room == null || !item.Room.gameObject.activeInHierarchy) {
                    pendingAmbient.RemoveAt(i); continue;
                }
                if (Time.time < item.NotBefore) continue;
                pendingAmbient.RemoveAt(i);
                try {
                    var source = item.Source;
                    // The swap happens only for a living, damageable, enabled native at full
                    // health with no external listeners, in the same scene as a living player,
                    // with registry and world ready. Any failed condition just abandons the entry,
                    // which was already removed above.
                    if (source.dead || !source.damageable || !source.isActiveAndEnabled ||
                        source.health < source.maxHealth || AmbientNativeSpawn.HasExternalListeners(source) ||
                        player == null || player.dead ||
                        source.gameObject.scene != player.gameObject.scene ||
                        !registry.Ready || !world.Ready) continue;
                    var manager = CL_GameManager.gMan;
                    if (manager == null || manager.noReplaceCount != 0 ||
                        manager.lockPlayer || manager.lockPlayerInput) continue;
                    // A horseman plan puts three mobs on the field and others put one, so the cost
                    // is checked against the global active limit. For example, with two free slots
                    // a creeper still fits but a horseman is skipped.
                    int cost = item.Kind == AmbientEncounter.Horseman ? 3 : 1;
                    if (MobCount + cost > LuckyMobRules.ActiveLimit) continue;
                    int ambient = 0;
                    // Only groups that carry a lease count toward MaxEncounters; mobs from lucky
                    // events do not take up ambient slots.
                    foreach (MobGroup existing in mobGroups)
                        if (existing.Ambient != null) ambient++;
                    if (ambient >= AmbientEcologyRules.MaxEncounters) continue;
                    Vector3 position;
                    // No usable spot leaves the native in place; the entry is already gone, so
                    // this denizen is not tried again.
                    if (!TryAmbientPosition(source, item.Kind, out position)) continue;
                    // Exceptions from the replacement are caught just below and logged through
                    // AmbientLog, so one failed swap does not stop the rest of the queue.
                    ReplaceAmbient(source, item.Room, item.Kind, position, player);
                } catch (Exception exception) { AmbientLog.Failed(exception); }
            }
        }
        /// <summary>
        /// Treats a non-trigger collider as an obstacle unless it belongs to a denizen (including
        /// the native being replaced), the player, a lucky mob, a held item or a dropped item.
        /// Those bodies move or vanish and should not stop placement.
        /// </summary>
        bool SolidForAmbient(Collider collider) {
            return collider != null && !collider.isTrigger &&
                   collider.GetComponentInParent<Denizen>() == null &&
                   collider.GetComponentInParent<ENT_Player>() == null &&
                   collider.GetComponentInParent<LuckyMobEntity>() == null &&
                   collider.GetComponentInParent<HandItem>() == null &&
                   collider.GetComponentInParent<Item_Object>() == null;
        }
        /// <summary>
        /// Tests a vertical capsule standing on basePoint. The bottom sphere centre is raised by
        /// its radius plus 0.035 × Scale, so the floor under the point does not count as an
        /// overlap. The top sphere centre sits at height − radius, so the capsule's top reaches
        /// basePoint + height. Example with Scale 1, height 1.95 and radius 0.3: the centres are at
        /// 0.335 and 1.65, covering 0.035 to 1.95.
        /// </summary>
        bool HasAmbientSpace(Vector3 basePoint, float height, float radius) {
            Vector3 bottom = basePoint + Vector3.up * (radius + 0.035f * Scale);
            Vector3 top = basePoint + Vector3.up * (height - radius);
            int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, ambientClearance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Fewer results than the buffer size means the list is complete, and then any solid
            // entry blocks the spot.
            if (count == ambientClearance.Length) return false;
            for (int i = 0; i < count; i++)
                if (SolidForAmbient(ambientClearance[i])) return false;
            return true;
        }
        /// <summary>
        /// Horseman encounters keep the native's own position and try it, then 0.55, 1.1 and 1.65 ×
        /// Scale lower, until a capsule 3.55 tall with radius 0.61 fits. Other kinds cast a ray
        /// down from 0.8 above the native and require the nearest solid hit to be fairly flat and
        /// to leave a 1.95 by 0.3 capsule free. Returns false when no candidate qualifies.
        /// </summary>
        bool TryAmbientPosition(Denizen source, AmbientEncounter encounter, out Vector3 at) {
            at = source.transform.position;
            if (encounter == AmbientEncounter.Horseman) {
                for (int i = 0; i < 4; i++) {
                    Vector3 candidate = at - Vector3.up * (i * 0.55f * Scale);
                    if (HasAmbientSpace(candidate, 3.55f * Scale, 0.61f * Scale)) {
                        at = candidate;
                        return true;
                    }
                }
                return false;
            }
            // The ray starts above the native so that ground level with, or slightly above, its
            // feet is still found. It reaches 4 × Scale, which is 3.2 × Scale below the native.
            Vector3 origin = at + Vector3.up * (0.8f * Scale);
            float requested = 4f * Scale;
            float nearest = requested;
            bool horizontal = false;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, ambientGround, requested,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (count == ambientGround.Length) return false;
            for (int i = 0; i < count; i++) {
                RaycastHit hit = ambientGround[i];
                // nearest starts at the ray length, so the loop keeps only the closest solid hit.
                // horizontal describes that hit alone: a normal with y above 0.55 means a surface
                // no steeper than about 57 degrees.
                if (!SolidForAmbient(hit.collider) || hit.distance >= nearest) continue;
                nearest = hit.distance;
                horizontal = hit.normal.y > 0.55f;
                at = hit.point;
            }
            // The lift matches the clearance offset in HasAmbientSpace, so the spawn point sits
            // just above the surface that was hit. With no hit, horizontal stays false and the
            // method fails.
            at += Vector3.up * (0.035f * Scale);
            return horizontal && HasAmbientSpace(at, 1.95f * Scale, 0.3f * Scale);
        }
        /// <summary>
        /// Expects the plan's first three members in bottom-to-top order: member 1 rides member 0,
        /// and member 2 rides member 1. TickMobs then snaps each rider onto its mount after every
        /// step.
        /// </summary>
        static void MountHorseman(MobGroup group) {
            group.Members[1].Mount = group.Members[0];
            group.Members[2].Mount = group.Members[1];
        }
        /// <summary>
        /// Builds and activates the group first, then hides the native and publishes the group with
        /// a lease. published becomes true as soon as the native is hidden, so the catch knows it
        /// has to restore it. Any failure removes the group, restores the native if needed and
        /// rethrows to TickAmbient, which logs it.
        /// </summary>
        void ReplaceAmbient(Denizen native, M_Level room, AmbientEncounter kind,
                            Vector3 at, ENT_Player player) {
            var group = new MobGroup();
            bool published = false;
            try {
                if (kind == AmbientEncounter.Horseman) {
                    var plan = Lucky127MobRules.Plan("B069", ambientRandom);
                    // The plan's offsets are shifted by the first spawn's Y, so the bottom mob
                    // stands on the position found for it. Example: plan[0].Y of 0.5 and a spec
                    // with Y 1.5 put that mob 1.0 × Scale above the spot.
                    float nativeY = plan[0].Y;
                    foreach (LuckyMobSpawn spec in plan)
                        CreateMob(group, spec, at + new Vector3(spec.X, spec.Y - nativeY, spec.Z) * Scale, player);
                    MountHorseman(group);
                } else {
                    LuckyMobKind mob = kind == AmbientEncounter.Creeper
                        ? LuckyMobKind.Creeper : LuckyMobKind.Skeleton;
                    // Ambient creepers get variant −1. DetonateMob reads a negative variant as the
                    // ordinary creeper blast instead of the lucky explosion.
                    CreateMob(group, new LuckyMobSpawn(mob, 0f, 0f, 0f, 1f,
                        kind == AmbientEncounter.Creeper ? -1 : 0, false, -1), at, player);
                }
                foreach (LuckyMobEntity mob in group.Members) mob.Activate(player);
                // Deactivating the native, rather than destroying it, keeps it around for
                // AmbientLease.End to restore if the encounter ends without a win.
                native.gameObject.SetActive(false);
                published = true;
                // Primary is the last member created. For the horseman that is the top rider, and
                // OnMobDeath marks the lease Defeated only when this mob dies.
                group.Ambient = new AmbientLease {
                    Room = room, Source = native, Primary = group.Members[group.Members.Count - 1]
                };
                mobGroups.Add(group);
                mobOwner = this;
                // Every path that publishes mobs, drops or scenes sets this flag, so leaderboard
                // submission is turned off once any lucky effect has run.
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            } catch {
                // Remove does nothing if the group was never added; RemoveMobGroup then frees
                // labels and names and ends any lease already attached.
                mobGroups.Remove(group);
                RemoveMobGroup(group);
                if (published && native != null && !native.gameObject.activeSelf)
                    native.gameObject.SetActive(true);
                throw;
            }
        }
        /// <summary>
        /// Bottles and eggs in flight. New volleys are refused once the total would pass
        /// ProjectileLimit.
        /// </summary>
        readonly List<Batch126Projectile> batch126Projectiles = new List<Batch126Projectile>();
        /// <summary>
        /// Experience orbs. Past OrbLimit, new value is merged into the last orb instead of
        /// creating more objects.
        /// </summary>
        readonly List<Batch126Orb> batch126Orbs = new List<Batch126Orb>();
        /// <summary>
        /// Short-lived debris sprites, capped at 384 by Batch126Burst.
        /// </summary>
        readonly List<Batch126Shard> batch126Shards = new List<Batch126Shard>();
        readonly List<Batch126Strike> batch126Strikes = new List<Batch126Strike>();
        /// <summary>
        /// Breakable statues; Batch126Baby refuses new ones at StatueLimit.
        /// </summary>
        readonly List<LuckyBatch126Statue> batch126Statues = new List<LuckyBatch126Statue>();
        readonly RaycastHit[] batch126Hits = new RaycastHit[64];
        readonly System.Random batch126Random = new System.Random();
        /// <summary>
        /// Unscaled-time stamps before which the pickup and glass sounds stay silent, so bursts of
        /// orbs or bottles do not stack dozens of sounds.
        /// </summary>
        float batch126PickupSound;
        float batch126GlassSound;
        /// <summary>
        /// Spawns orbs worth amount, capped at 1000, by taking OrbValue of the remainder again and
        /// again. Once OrbLimit is reached, each further value is added to the newest orb, so the
        /// total experience is kept even when no new objects are made. Zero, negative amounts and a
        /// world that is not ready spawn nothing.
        /// </summary>
        internal void SpawnExperience(Vector3 point, int amount) {
            if (amount <= 0 || !world.Ready) return;
            int remaining = Math.Min(1000, amount);
            while (remaining > 0) {
                int value = LuckyBatch126SceneRules.OrbValue(remaining);
                remaining -= value;
                if (batch126Orbs.Count >= LuckyBatch126SceneRules.OrbLimit) {
                    batch126Orbs[batch126Orbs.Count - 1].Value += value;
                    continue;
                }
                GameObject o = LuckyBatch126Assets.Orb(Root, value, world.Layer);
                // Orbs appear slightly above the point with a random sideways and upward velocity.
                // TickBatch126Scenes then applies gravity, attraction to the player and pickup.
                o.transform.position = point + Vector3.up * (0.1f * Scale);
                o.transform.localScale = Vector3.one * (0.32f * Scale);
                batch126Orbs.Add(new Batch126Orb {
                    Object = o, Renderer = o.GetComponent<MeshRenderer>(), Value = value,
                    Velocity = new Vector3(UnityEngine.Random.Range(-2f, 2f),
                        UnityEngine.Random.Range(1f, 4f), UnityEngine.Random.Range(-2f, 2f)) * Scale
                });
            }
        }
        /// <summary>
        /// Handles the three ids whose plans come from Lucky127MobRules. The plan uses a fresh
        /// System.Random seeded from Unity's generator, so each run differs. An empty plan fails
        /// with no reason text.
        /// </summary>
        bool Execute127(string id, Vector3 origin, ENT_Player player, out string reason) {
            reason = null;
            var plan = Lucky127MobRules.Plan(id, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
            if (plan.Count == 0) return false;
            // Evicts whole groups from the front of the list (the oldest) until the plan fits
            // under the active limit. Evicted groups are not brought back if the spawn then fails.
            while (MobCount + plan.Count > LuckyMobRules.ActiveLimit && mobGroups.Count > 0) { RemoveMobGroup(mobGroups[0]); mobGroups.RemoveAt(0); }
            var group = new MobGroup();
            try {
                foreach (LuckyMobSpawn spec in plan)
                    CreateMob(group, spec, origin + new Vector3(spec.X, spec.Y - 0.45f, spec.Z) * Scale, player);
                if (id == "B069") MountHorseman(group);
                // Marked committed before the group is published. If Activate or the status effect
                // throws afterwards, the catch keeps the mobs and Execute reports the event as
                // consumed.
                operationCommitted = true;
                mobGroups.Add(group); mobOwner = this;
                // Members are activated only after the group is in mobGroups, so TickMobs and the
                // defence lookups can see them from the first frame. B089 also applies the
                // invasion status to the player.
                foreach (LuckyMobEntity mob in group.Members) mob.Activate(player); if (id == "B089") Lucky127Status.Invasion(player);
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                reason = id == "B089" ? Text(
                    "Вторжение: временная слепота и замедление, без смены сложности или времени суток.",
                    "Invasion: temporary blindness and slowness; difficulty and world time stay unchanged.") : null;
                return true;
            } catch { if (!operationCommitted) RemoveMobGroup(group); throw; }
        }
        /// <summary>
        /// Fires one skull or arrow at a target. Skulls from a multi-headed source leave from a
        /// side offset of (head − 1) × 0.85 × Scale, so heads 0, 1 and 2 fire from left, middle and
        /// right, with the middle raised by 0.55. Nothing fires for a missing source or target, or
        /// once 96 shots exist.
        /// </summary>
        internal void Fire127(LuckyMobEntity source, GameEntity target, int head, bool arrow) {
            if (source == null || target == null || shots127.Count >= 96) return;
            Vector3 origin = source.AimPoint;
            if (!arrow) origin += source.transform.right * ((head - 1) * 0.85f * Scale) +
                                   Vector3.up * (head == 1 ? 0.55f : 0f) * Scale;
            Vector3 point = Target127(target);
            // Flight time is distance over speed, clamped to 0.2–2 s, and the velocity reaches the
            // aim point in that time. For an arrow, the extra upward 5 × Scale × flight cancels
            // the 10 × Scale gravity Tick127 applies, apart from frame stepping: at Scale 1 over 9
            // units, flight is 0.5 s, the lift adds 1.25 units and gravity removes 1.25.
            float speed = (arrow ? 18f : 7f) * Scale;
            float flight = Mathf.Clamp(Vector3.Distance(origin, point) / speed, 0.2f, 2f);
            Vector3 velocity = (point - origin) / flight;
            if (arrow) velocity += Vector3.up * (5f * Scale * flight);
            // Roughly 15% of skulls are blue; arrows never are.
            bool blue = !arrow && UnityEngine.Random.value < 0.15f;
            var o = arrow ? AdventureAssets.Arrow(Root, world.Layer) : Lucky127Assets.Skull(Root, world.Layer, blue);
            o.transform.position = origin; o.transform.rotation = Quaternion.LookRotation(velocity);
            o.transform.localScale = Vector3.one * (arrow ? Scale : 0.45f * Scale);
            shots127.Add(new Shot127 { Object = o, Velocity = velocity, Source = source, Arrow = arrow, Blue = blue });
        }
        /// <summary>
        /// Chooses where shots, beams and strikes aim: the centre of a player's character
        /// controller bounds, a lucky mob's AimPoint, or else 0.7 units above the entity's
        /// transform.
        /// </summary>
        static Vector3 Target127(GameEntity entity) {
            var player = entity as ENT_Player;
            if (player != null && player.cCon != null) return player.cCon.bounds.center;
            var mob = entity as LuckyMobEntity;
            return mob != null ? mob.AimPoint : entity.transform.position + Vector3.up * 0.7f;
        }
        /// <summary>
        /// A null target removes this source's beam, if it has one. Otherwise the beam object is
        /// created on first use and its target and charge are updated, and Tick127 draws it every
        /// frame.
        /// </summary>
        internal void Beam127(LuckyMobEntity source, GameEntity target, float charge) {
            Beam127State state;
            if (target == null) {
                if (beams127.TryGetValue(source, out state)) {
                    UnityEngine.Object.Destroy(state.Object); beams127.Remove(source);
                }
                return;
            }
            if (!beams127.TryGetValue(source, out state)) {
                var o = new GameObject("Minecraft guardian beam"); o.layer = world.Layer; o.transform.SetParent(Root, false);
                var line = o.AddComponent<LineRenderer>(); line.positionCount = 2; line.useWorldSpace = true;
                line.sharedMaterial = LuckyMobAssets.Material("lucky127_guardian_beam", -1, false, false, false);
                line.textureMode = LineTextureMode.Tile; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false; state = new Beam127State { Object = o, Line = line, Source = source }; beams127.Add(source, state);
            }
            state.Target = target; state.Charge = charge;
        }
        /// <summary>
        /// Deals damage in units. One unit is the source's HealthUnit, or one twentieth of the
        /// target's max health when there is no source; for example 8 units with no source on a
        /// 100-health target deals 40. Dead, non-damageable, god-mode and noclip targets are
        /// skipped.
        /// </summary>
        internal void Strike127(LuckyMobEntity source, GameEntity target, float units, string type, bool poison) {
            if (target == null || target.dead || !target.damageable) return;
            var player = target as ENT_Player;
            if (player != null && (player.GetGodmode() || player.noclip)) return;
            // The damage is tagged with mineknuckle_127, so code that reads those tags can tell
            // these hits from ordinary enemy attacks.
            float unit = source != null ? source.HealthUnit : target.maxHealth / 20f, damage = units * unit;
            var info = Damageable.DamageInfo.CreateDamageInfo(damage, type,
                new List<string> { "enemy", "LightAttack", "mineknuckle_127" }, source);
            info.position = Target127(target); info.direction = source != null ? (info.position - source.AimPoint).normalized : Vector3.zero;
            info.force = Vector3.zero; info.sourceObject = source != null ? source.gameObject : null; target.Damage(info);
            // Poison is applied only to players, for 7 seconds, and only after the damage call.
            if (player != null & poison) PotionRuntime.ConsumablePoison(player, 7f);
        }
        /// <summary>
        /// Skull explosion. Every entity with a collider within 1.8 × Scale (triggers included) is
        /// hit at most once, thanks to the HashSet; the shooter is skipped. An entity needs a clear
        /// line from the blast point to its aim point, then takes 8 units of explosion damage, and
        /// non-god players also get 8 s of wither. The block blast, sound and camera shake follow
        /// whether or not anything was hit.
        /// </summary>
        void SkullImpact127(Shot127 shot, Vector3 point, ENT_Player player) {
            var done = new HashSet<GameEntity>();
            foreach (Collider collider in Physics.OverlapSphere(point, 1.8f * Scale, -1, QueryTriggerInteraction.Collide)) {
                if (collider == null) continue;
                var entity = BlastCombat.Entity(collider); if (entity == null || entity == shot.Source || !done.Add(entity)) continue;
                if (!BlastCombat.Visible(point, Target127(entity), collider, shot.Source, false)) continue;
                Strike127(shot.Source, entity, 8f, "explosion", false);
                var target = entity as ENT_Player; if (target != null && !target.GetGodmode()) Lucky127Status.Wither(target, 8f);
            }
            world.Lucky127Blast(point, shot.Blue); MinecraftAudio.Explosion(point); CL_CameraControl.ShakeAtPosition?.Invoke(point, 0.1f, 12f);
        }
        /// <summary>
        /// Moves shots with the frame time clamped to 0.1 s, so a long frame cannot carry a shot
        /// far past the geometry between two checks. Shots older than 8 s are removed.
        /// </summary>
        void Tick127(ENT_Player player, float delta) {
            float frame = Mathf.Clamp(delta, 0f, 0.1f);
            for (int i = shots127.Count - 1; i >= 0; i--) {
                var shot = shots127[i]; if (shot.Object == null) { shots127.RemoveAt(i); continue; }
                shot.Age += frame; if (shot.Age > 8f) { UnityEngine.Object.Destroy(shot.Object); shots127.RemoveAt(i); continue; }
                Vector3 point = shot.Object.transform.position, move = shot.Velocity * frame;
                float distance = move.magnitude; RaycastHit closest = default(RaycastHit); bool blocked = false;
                if (distance > 0.00001f) {
                    // A sphere cast along this frame's movement. The layer mask −5 includes every
                    // layer except layer 2, Unity's Ignore Raycast layer, and trigger colliders
                    // are reported so entities with trigger hitboxes can be hit.
                    int count = Physics.SphereCastNonAlloc(point, (shot.Arrow ? 0.04f : 0.16f) * Scale,
                        move / distance, hits127, distance, -5, QueryTriggerInteraction.Collide);
                    float nearest = float.MaxValue;
                    for (int h = 0; h < count; h++) {
                        // Skipped hits: the shooter's own colliders, held or stored items,
                        // triggers that belong to no entity, the shooter itself, the mob it rides
                        // and that mob's mount, and other riders of the same mount. So a rider
                        // cannot hit its own stack.
                        var collider = hits127[h].collider; if (collider == null) continue;
                        if (shot.Source != null && collider.transform.IsChildOf(shot.Source.transform)) continue;
                        if (collider.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(collider)) continue;
                        var entity = BlastCombat.Entity(collider);
                        if (collider.isTrigger && entity == null) continue; if (entity == shot.Source || (shot.Source != null && shot.Source.Mount != null && (entity == shot.Source.Mount || entity == shot.Source.Mount.Mount))) continue;
                        if (entity is LuckyMobEntity && shot.Source != null &&
                            ((LuckyMobEntity)entity).Mount == shot.Source.Mount && shot.Source.Mount != null) continue;
                        // The closest remaining hit wins; blocked only says that one was found.
                        if (hits127[h].distance >= nearest) continue; nearest = hits127[h].distance; closest = hits127[h]; blocked = true;
                    }
                }
                if (blocked) {
                    Vector3 contact = closest.point; var target = BlastCombat.Entity(closest.collider);
                    // Arrows deal 4 units to the entity they hit, or just play the sound on
                    // terrain. Skulls explode at the contact point either way.
                    if (shot.Arrow) { if (target != null) Strike127(shot.Source, target, 4f, "Projectile", false); MinecraftAudio.ArrowHit(contact); }
                    else SkullImpact127(shot, contact, player);
                    UnityEngine.Object.Destroy(shot.Object); shots127.RemoveAt(i); continue;
                }
                shot.Object.transform.position = point + move;
                // Only arrows fall; skulls keep a straight line. Each shot's rotation follows its
                // velocity.
                if (shot.Arrow) shot.Velocity += Vector3.down * (10f * Scale * frame);
                shot.Object.transform.rotation = Quaternion.LookRotation(shot.Velocity);
            }
            // Finished beams are collected first and removed after the loop, because removing from
            // a Dictionary while enumerating it throws.
            var stale = new List<LuckyMobEntity>();
            foreach (var pair in beams127) {
                var beam = pair.Value;
                if (beam.Source == null || beam.Source.dead || beam.Target == null || beam.Target.dead) { UnityEngine.Object.Destroy(beam.Object); stale.Add(pair.Key); continue; }
                beam.Line.SetPosition(0, beam.Source.AimPoint); beam.Line.SetPosition(1, Target127(beam.Target));
                // The width grows with charge: 0.035 × Scale at charge 0 and 0.155 × Scale at
                // charge 1.
                beam.Line.startWidth = beam.Line.endWidth = (0.035f + 0.12f * beam.Charge) * Scale;
            }
            foreach (var source in stale) beams127.Remove(source);
        }
        void Clear127() {
            foreach (var shot in shots127) if (shot.Object != null) UnityEngine.Object.Destroy(shot.Object);
            shots127.Clear();
            foreach (var beam in beams127.Values) if (beam.Object != null) UnityEngine.Object.Destroy(beam.Object);
            beams127.Clear(); Lucky127Status.Clear();
        }
        /// <summary>
        /// Builds the item list for the four selected-item ids and passes it to Rewards.
        /// Random.Range with ints excludes the upper bound, so this gives 2–4 golden apples, 1–2
        /// enchanted apples, 4–8 eggs and 10–20 fish. Unknown ids fail with a reason and spawn
        /// nothing.
        /// </summary>
        internal bool SelectedItemRewards(string id, Vector3 position, ENT_Player player, out string reason) {
            reason = null; var rewards = new List<Reward>();
            switch (id) {
                case "B038":
                    rewards.Add(new Reward("WK_MineKnuckleGoldenApple", UnityEngine.Random.Range(2, 5)));
                    rewards.Add(new Reward("WK_MineKnuckleEnchantedGoldenApple", UnityEngine.Random.Range(1, 3))); break;
                case "B039": rewards.Add(new Reward("WK_MineKnuckleMilkBucket", 3)); break;
                case "B044":
                    int eggs = UnityEngine.Random.Range(4, 9);
                    for (int i = 0; i < eggs; i++) {
                        // species is declared inside the loop body, so each egg's configure
                        // callback keeps its own randomly picked species.
                        string species = Lucky127ItemRules.EggSpecies[UnityEngine.Random.Range(0, Lucky127ItemRules.EggSpecies.Length)];
                        rewards.Add(new Reward("WK_MineKnuckleSpawnEgg", 1,
                            item => Lucky127Eggs.Configure(item, species))); } break;
                case "B052":
                    rewards.Add(new Reward("WK_MineKnuckleFishingRod"));
                    string[] fish = { "WK_MineKnuckleRawCod", "WK_MineKnucklePufferfish", "WK_MineKnuckleRawSalmon", "WK_MineKnuckleTropicalFish" };
                    rewards.Add(new Reward(fish[UnityEngine.Random.Range(0, fish.Length)], UnityEngine.Random.Range(10, 21))); break;
                default: reason = Text("Набор не найден.", "Reward set not found."); return false;
            }
            return Rewards(position, rewards, player, out reason);
        }
        /// <summary>
        /// Uses one spawn egg on a surface. It needs a species on the item, a non-empty stack, a
        /// living player, a ready world and a hit normal with y of at least 0.4, meaning a floor or
        /// a block top rather than a wall.
        /// </summary>
        internal bool SpawnEgg(Item item, RaycastHit hit, ENT_Player player, out string reason) {
            reason = null;
            var species = Lucky127Eggs.Species(item);
            if (species == null || StackData.Count(item) <= 0 || player == null || player.dead ||
                !world.Ready || hit.collider == null || hit.normal.y < 0.4f) {
                reason = Text("Наведись яйцом на пол или верх блока.",
                    "Aim the spawn egg at the ground or a block's top."); return false; }
            // The stored species string must match a LuckyMobKind member name exactly; Enum.Parse
            // throws otherwise.
            var kind = (LuckyMobKind)Enum.Parse(typeof(LuckyMobKind), species);
            // Ghasts spawn at scale 4.5 and everything else at 1. The variant is random in 0–15
            // for sheep and 0–5 for other kinds, and LuckyMobRules.Pet decides whether the mob
            // spawns tame.
            var spec = new LuckyMobSpawn(kind, 0f, 0f, 0f, kind == LuckyMobKind.Ghast ? 4.5f : 1f,
                UnityEngine.Random.Range(0, kind == LuckyMobKind.Sheep ? 16 : 6), LuckyMobRules.Pet(kind), -1);
            var group = new MobGroup();
            bool spent = false;
            try {
                LuckyMobEntity mob = CreateMob(group, spec,
                    hit.point + Vector3.up * (Scale * 0.025f), player);
                if (mob == null) throw new InvalidOperationException("Spawn egg entity configuration failed.");
                if (kind == LuckyMobKind.Slime || kind == LuckyMobKind.MagmaCube)
                    mob.ConfigureSplitHealth(spec.Scale);
                // The mob is created before the item is spent. If Spend fails, the mob is removed
                // again and the egg is kept, with no reason text.
                if (!StackData.Spend(item)) { RemoveMobGroup(group); return false; }
                spent = true;
                // Evicts the oldest groups only after the egg is spent, so a refused spend never
                // costs other mobs.
                while (MobCount + 1 > LuckyMobRules.ActiveLimit && mobGroups.Count > 0) { RemoveMobGroup(mobGroups[0]); mobGroups.RemoveAt(0); }
                mobGroups.Add(group); mobOwner = this;
                mob.Activate(player); CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                StackData.DestroyIfEmpty(item); return true;
            } catch { mobGroups.Remove(group); RemoveMobGroup(group);
                if (spent && !item.hasBeenDestroyed) StackData.Set(item, StackData.Count(item) + 1); throw; }
        }
        /// <summary>
        /// Rolls a hero kind list from the id, then a profile per kind, and turns each into a
        /// one-item reward whose configure callback applies that profile.
        /// </summary>
        bool HeroRewards(string id, Vector3 origin, ENT_Player player, out string reason) {
            var random = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            var rewards = new List<Reward>();
            foreach (HeroKind kind in HeroRules.Plan(id, random)) {
                HeroProfile profile = HeroRules.Roll(kind, random);
                rewards.Add(new Reward(HeroRules.BaseId(kind), 1, item => HeroItems.Apply(item, profile)));
            }
            return Rewards(origin, rewards, player, out reason);
        }
        /// <summary>
        /// Chest ids keep their loot inside a placed chest; all other ids drop the same rolled loot
        /// as loose items.
        /// </summary>
        bool Batch126Rewards(string id, Vector3 position, ENT_Player player, out string reason) {
            List<Batch126Loot> loot = LuckyBatch126Rules.Roll(id, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
            if (LuckyBatch126Rules.Chest(id)) return Batch126Chest(id, position, loot, player, out reason);
            var rewards = new List<Reward>();
            foreach (Batch126Loot item in loot) rewards.Add(new Reward(item.Id, item.Count));
            return Rewards(position, rewards, player, out reason);
        }

        /// <summary>
        /// Splits each loot entry into stacks no larger than its stack limit (100 items with a
        /// limit of 64 become 64 and 36), then places one chest holding them. More than 27 stacks
        /// throws before anything is placed. The finally block destroys the prepared items unless
        /// the placement callback handed them to the chest, whether the placement failed, returned
        /// false or succeeded.
        /// </summary>
        bool Batch126Chest(string id, Vector3 position, List<Batch126Loot> loot, ENT_Player player, out string reason) {
            var preparedItems = new List<Item>();
            bool assigned = false;
            try {
                foreach (Batch126Loot entry in loot) {
                    int remaining = entry.Count;
                    while (remaining > 0) {
                        int amount = Math.Min(ItemCatalog.StackLimit(entry.Id), remaining);
                        Item item = registry.CreateWorldItem(entry.Id, amount);
                        if (item == null) throw new InvalidOperationException("Chest item unavailable: " + entry.Id);
                        preparedItems.Add(item);
                        remaining -= amount;
                    }
                }
                if (preparedItems.Count > 27) throw new InvalidOperationException("Chest loot exceeds its real slots.");
                List<MineBlock> spawned;
                // The callback runs inside LuckySpawnBatch with the newly created blocks; index 0
                // is the only chest in the plan.
                if (!world.LuckySpawnBatch(new[] {
                    new LuckyBlockSpec(world.LuckyCell(position), BlockKind.Chest, 0)
                }, player, out spawned, out reason, blocks => {
                    LootChestContents contents = LootChestContents.Attach(blocks[0]);
                    contents.Seed(preparedItems);
                    assigned = true;
                    contents.Source = id;
                })) return false;
                // Placed chests are tracked like other structure blocks, so Clear removes them,
                // but they do not raise structureCount.
                operationCommitted = true;
                ownedBlocks.AddRange(spawned);
                return true;
            } finally {
                if (!assigned) foreach (Item item in preparedItems)
                    if (item != null && !item.hasBeenDestroyed) item.Destroy(true);
            }
        }
        /// <summary>
        /// Runs the four scene ids. B086 and B088 go to their own methods, B060 throws experience
        /// bottles, and B059 throws eggs and drops diamonds. Any other id returns false.
        /// </summary>
        bool ExecuteBatch126Scene(string id, Vector3 origin, ENT_Player player, out string reason) {
            reason = null;
            if (id == "B086") return Batch126Pole(origin, player, out reason);
            if (id == "B088") return Batch126Baby(origin, player, out reason);
            bool bottles = id == "B060";
            int count = bottles ? LuckyBatch126SceneRules.BottleCount(batch126Random) : LuckyBatch126SceneRules.Eggs;
            if (!bottles && id != "B059") return false;
            // A volley is refused as a whole when it would push the in-flight total past
            // ProjectileLimit; eggs and bottles share that limit.
            if (batch126Projectiles.Count + count > LuckyBatch126SceneRules.ProjectileLimit) {
                reason = Text("Дождись приземления предыдущего залпа.",
                    "Wait for the previous burst to land.");
                return false;
            }
            // Projectiles are built inactive into a local list. The finally block destroys
            // whatever is still in that list, which is everything after a failure and nothing
            // after success, because the list is cleared once the items move into
            // batch126Projectiles.
            var prepared = new List<Batch126Projectile>();
            try {
                for (int i = 0; i < count; i++) {
                    var o = LuckyBatch126Assets.Sprite(Root, bottles ? "experience_bottle" : "egg", world.Layer);
                    o.SetActive(false);
                    o.transform.position = origin + Vector3.up * (0.3f * Scale) +
                                           UnityEngine.Random.insideUnitSphere * (0.12f * Scale);
                    o.transform.localScale = Vector3.one * (0.35f * Scale);
                    if (player.cam != null) o.transform.rotation = player.cam.transform.rotation;
                    prepared.Add(new Batch126Projectile {
                        Object = o, Bottle = bottles,
                        Velocity = Batch126Launch(bottles ? 0.9f : 0.6f, 15f)
                    });
                }
                // The egg volley also drops Diamonds real diamond items, then rearranges the new
                // drops on a ring of radius 1.2 × Scale and launches each upward in a 15 degree
                // cone.
                if (!bottles) {
                    var rewards = new List<Reward>();
                    for (int i = 0; i < LuckyBatch126SceneRules.Diamonds; i++)
                        rewards.Add(new Reward(ResourceItems.Id("diamond")));
                    // Rewards appends its drops to nativeRewards in order, so the entries from
                    // first onward are exactly the diamonds created here.
                    int first = nativeRewards.Count;
                    if (!Rewards(origin, rewards, player, out reason)) return false;
                    for (int i = first; i < nativeRewards.Count; i++) {
                        Item_Object native = nativeRewards[i];
                        if (native == null) continue;
                        // Spreads the drops evenly around the ring: drop k sits at angle k × 2π /
                        // Diamonds.
                        float direction = (i - first) * Mathf.PI * 2f / LuckyBatch126SceneRules.Diamonds;
                        native.transform.position = origin + new Vector3(Mathf.Sin(direction) * 1.2f,
                            0.45f, Mathf.Cos(direction) * 1.2f) * Scale;
                        Rigidbody body = native.GetComponent<Rigidbody>();
                        if (body != null) body.linearVelocity = Batch126Launch(0.7f, 18f);
                    }
                }
                // Committed before the projectiles are shown, so a failure in the sound or flag
                // below still counts the event as used.
                operationCommitted = true;
                foreach (Batch126Projectile item in prepared) {
                    batch126Projectiles.Add(item);
                    item.Object.SetActive(true);
                }
                prepared.Clear();
                MinecraftAudio.Creature("random_bow", origin, 0.45f, 1f);
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                reason = bottles
                    ? Text("Бутылочки разбиваются и оставляют собираемый опыт.",
                        "The bottles shatter into experience orbs you can collect.")
                    : Text("40 летящих яиц и 20 настоящих алмазов.",
                        "40 flying eggs and 20 collectible diamonds.");
                return true;
            } finally {
                foreach (Batch126Projectile item in prepared)
                    if (item.Object != null) UnityEngine.Object.Destroy(item.Object);
            }
        }
        /// <summary>
        /// Returns a random launch velocity: the yaw is anywhere on the circle, the tilt from
        /// vertical is up to angle degrees, and the speed is power × 20 × Scale. For example, power
        /// 0.6 at Scale 1 gives 12 units/s inside a 15 or 20 degree cone around straight up.
        /// </summary>
        Vector3 Batch126Launch(float power, float angle) {
            float yaw = UnityEngine.Random.Range(-Mathf.PI, Mathf.PI);
            float pitch = UnityEngine.Random.Range(-angle, angle) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yaw) * Mathf.Sin(pitch), Mathf.Cos(pitch),
                Mathf.Cos(yaw) * Mathf.Sin(pitch)) * (power * 20f * Scale);
        }
        /// <summary>
        /// Drops the pole's blocks one by one from heights set by PoleHeight, stopping at the first
        /// one the world refuses. Any block already created commits the event. If none was created
        /// it fails; otherwise it counts as one structure and schedules a delayed lightning strike.
        /// </summary>
        bool Batch126Pole(Vector3 origin, ENT_Player player, out string reason) {
            reason = null;
            if (!StructureBudget(out reason)) return false;
            int created = 0;
            for (int i = 0; i < LuckyBatch126SceneRules.Pole.Length; i++) {
                MineBlock spawned;
                if (!world.LuckySpawnFallingBlock(LuckyBatch126SceneRules.Pole[i], origin,
                    LuckyBatch126SceneRules.PoleHeight(i) * Scale, player, out spawned, out reason))
                    break;
                operationCommitted = true;
                ownedBlocks.Add(spawned);
                created++;
            }
            if (created == 0) return false;
            structureCount++;
            // The strike point is stored in Root's local space, so moving Root through Offset
            // moves the strike with it; TickBatch126Scenes turns it back into a world point when
            // it fires.
            batch126Strikes.Add(new Batch126Strike {
                Local = Root.InverseTransformPoint(origin + Vector3.up * (10f * Scale)),
                Left = LuckyBatch126SceneRules.LightningDelay
            });
            // The reason text treats 10 created blocks as the complete tower and any smaller count
            // as a partial one.
            reason = created == 10
                ? Text("Девять цветов керамики, алмазный блок и отложенная молния.",
                    "Nine terracotta colors, a diamond block and delayed lightning.")
                : Text("Часть башни создана; лимит падающих блоков достигнут.",
                    "Part of the tower was created; the falling-block limit was reached.");
            return true;
        }
        /// <summary>
        /// Places one breakable statue, up to StatueLimit. The holder stays inactive until fully
        /// built, so no half-configured statue is ever visible or hittable.
        /// </summary>
        bool Batch126Baby(Vector3 origin, ENT_Player player, out string reason) {
            reason = null;
            if (batch126Statues.Count >= LuckyBatch126SceneRules.StatueLimit) {
                reason = Text("Сначала разбей одну из маленьких стоек.",
                    "Break one of the small stands first.");
                return false;
            }
            GameObject holder = null;
            LuckyBatch126Statue statue = null;
            try {
                holder = new GameObject("Lucky Baby Steve");
                holder.SetActive(false);
                holder.transform.SetParent(Root, false);
                holder.transform.localScale = Vector3.one * Scale;
                RaycastHit hit;
                Vector3 rayStart = origin + Vector3.up * (0.5f * Scale);
                Vector3 rayMove = Vector3.down * (2f * Scale);
                // Traces 2 × Scale down from half a block above the origin to find the floor. With
                // no hit, the statue sits 0.5 × Scale below the origin.
                holder.transform.position = Batch126Trace(rayStart, rayMove, player, out hit)
                    ? hit.point + Vector3.up * (0.015f * Scale)
                    : origin - Vector3.up * (0.5f * Scale);
                // A yaw of the player's yaw plus 180 degrees turns the statue to face the player.
                holder.transform.rotation = Quaternion.Euler(0f, player.transform.eulerAngles.y + 180f, 0f);
                // The three random indices from 0 to 15 choose the colours used by MiniSteve.
                LuckyBatch126Assets.MiniSteve(holder.transform, world.Layer,
                    UnityEngine.Random.Range(0, 16), UnityEngine.Random.Range(0, 16), UnityEngine.Random.Range(0, 16));
                statue = holder.AddComponent<LuckyBatch126Statue>();
                statue.Configure(world.Layer, registry.MeleeDamage);
                statue.Label = LuckyEventGeometry.Label(holder.transform, Vector3.up * 1.15f, world.Layer, 0.45f);
                statue.Label.SetText(Text("Малыш Стив", "Baby Steve"));
                batch126Statues.Add(statue);
                operationCommitted = true;
                holder.SetActive(true);
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                reason = Text("Маленькая разрушаемая стойка: голова Стива, цветная кожаная броня и каменная кирка.",
                    "A small breakable stand: Steve's head, dyed leather armor and a stone pickaxe.");
                return true;
            } catch {
                // Cleanup runs only when nothing was committed. A configured statue goes through
                // its own Remove; otherwise the bare holder is destroyed.
                if (!operationCommitted && holder != null) {
                    if (statue != null) statue.Remove();
                    else UnityEngine.Object.Destroy(holder);
                }
                throw;
            }
        }
        /// <summary>
        /// Finds the nearest non-trigger hit along a segment. Colliders belonging to the player,
        /// held items, dropped items and stored items are ignored, so thrown objects and orbs pass
        /// through the player and loose items. A zero-length move returns false.
        /// </summary>
        bool Batch126Trace(Vector3 from, Vector3 move, ENT_Player player, out RaycastHit closest) {
            closest = default(RaycastHit);
            float distance = move.magnitude;
            if (distance < 0.0001f) return false;
            int count = Physics.RaycastNonAlloc(from, move / distance, batch126Hits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool hit = false;
            for (int i = 0; i < count; i++) {
                Collider collider = batch126Hits[i].collider;
                if (collider == null || player != null && collider.transform.IsChildOf(player.transform)) continue;
                if (collider.GetComponentInParent<HandItem>() != null || collider.GetComponentInParent<Item_Object>() != null ||
                    StoredItems.ColliderIsStored(collider)) continue;
                if (batch126Hits[i].distance >= nearest) continue;
                nearest = batch126Hits[i].distance;
                closest = batch126Hits[i];
                hit = true;
            }
            return hit;
        }
        /// <summary>
        /// Every impact leaves 8 shards. Bottles also play a glass sound, limited to one per 0.08 s
        /// of real time, and release a random amount of experience.
        /// </summary>
        void Batch126Impact(Batch126Projectile p, Vector3 point) {
            Batch126Burst(point, p.Bottle ? "experience_bottle" : "egg", 8);
            if (!p.Bottle) return;
            if (Time.unscaledTime >= batch126GlassSound) {
                batch126GlassSound = Time.unscaledTime + 0.08f;
                LuckyNextBatchAssets.Sound("lucky126_glass" + UnityEngine.Random.Range(1, 4), point, 0.5f);
            }
            SpawnExperience(point, LuckyBatch126SceneRules.BottleExperience(batch126Random));
        }
        void Batch126Burst(Vector3 origin, string texture, int count) {
            // The request is trimmed so the list never passes 384 shards; a full list makes the
            // count zero or negative, and nothing spawns.
            count = Math.Min(count, 384 - batch126Shards.Count);
            for (int i = 0; i < count; i++) {
                var o = LuckyBatch126Assets.Shard(Root, texture, UnityEngine.Random.Range(0, 16), world.Layer);
                o.transform.position = origin;
                o.transform.localScale = Vector3.one * (0.12f * Scale);
                batch126Shards.Add(new Batch126Shard {
                    Object = o, Velocity = (UnityEngine.Random.insideUnitSphere * 2f + Vector3.up) * Scale,
                    Life = UnityEngine.Random.Range(0.25f, 0.65f)
                });
            }
        }
        /// <summary>
        /// Advances eggs, bottles, orbs, shards, pending strikes and statues, with each step capped
        /// at 0.1 s. A zero, negative or non-finite delta does nothing.
        /// </summary>
        void TickBatch126Scenes(ENT_Player player, float delta) {
            if (delta <= 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return;
            float dt = Mathf.Min(delta, 0.1f);
            Camera camera = player.cam;
            for (int i = batch126Projectiles.Count - 1; i >= 0; i--) {
                Batch126Projectile p = batch126Projectiles[i];
                if (p.Object == null) { batch126Projectiles.RemoveAt(i); continue; }
                p.Age += dt;
                Vector3 at = p.Object.transform.position, move = p.Velocity * dt;
                RaycastHit hit;
                bool struck = Batch126Trace(at, move, player, out hit);
                // A projectile bursts where it hit, nudged 0.03 × Scale off the surface, or in
                // mid-air once it is 12 s old.
                if (struck || p.Age > 12f) {
                    Batch126Impact(p, struck ? hit.point + hit.normal * (0.03f * Scale) : at);
                    UnityEngine.Object.Destroy(p.Object); batch126Projectiles.RemoveAt(i); continue;
                }
                p.Object.transform.position = at + move;
                // The drag factor 0.99 raised to the power dt × 20 keeps about 82% of speed per
                // second whatever the frame rate. Gravity is 28 × Scale for bottles and 12 × Scale
                // for eggs.
                p.Velocity = p.Velocity * Mathf.Pow(0.99f, dt * 20f) + Vector3.down * ((p.Bottle ? 28f : 12f) * Scale * dt);
                // Sprites face the camera and spin at 150 degrees per second around the view axis.
                if (camera != null) p.Object.transform.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, p.Age * 150f);
            }
            // Orbs fall, are pulled toward the player within 8 × Scale, bounce off surfaces and
            // are collected within 0.8 × Scale. Orbs older than OrbLifetime vanish.
            for (int i = batch126Orbs.Count - 1; i >= 0; i--) {
                Batch126Orb orb = batch126Orbs[i];
                if (orb.Object == null) { batch126Orbs.RemoveAt(i); continue; }
                orb.Age += dt;
                if (orb.Age > LuckyBatch126SceneRules.OrbLifetime) { UnityEngine.Object.Destroy(orb.Object); batch126Orbs.RemoveAt(i); continue; }
                Vector3 at = orb.Object.transform.position,
                    target = player.cCon != null ? player.transform.TransformPoint(player.cCon.center)
                        : player.transform.position + Vector3.up * (0.65f * Scale),
                    toTarget = target - at;
                float distance = toTarget.magnitude;
                // The 0.2 s minimum age keeps an orb from being collected in the same moment it
                // appears at the player's feet.
                if (orb.Age > 0.2f && distance < 0.8f * Scale) {
                    bool level = MinecraftExperience.Add(orb.Value);
                    // A level-up sound always plays; plain pickup sounds are limited to one per
                    // 0.07 s.
                    if (level || Time.unscaledTime >= batch126PickupSound) {
                        batch126PickupSound = Time.unscaledTime + 0.07f;
                        LuckyNextBatchAssets.Sound(level ? "lucky126_xp_levelup" : "lucky126_xp_pickup", target, level ? 0.45f : 0.25f);
                    }
                    UnityEngine.Object.Destroy(orb.Object); batch126Orbs.RemoveAt(i); continue;
                }
                orb.Velocity += Vector3.down * (12f * Scale * dt);
                // The pull grows with closeness squared: at Scale 1 and distance 4 the factor is
                // 0.5, giving 0.25 × 40 = 10 units/s² toward the player. Nothing is added below
                // 0.01, which avoids dividing by a near-zero distance.
                if (distance < 8f * Scale && distance > 0.01f) {
                    float attraction = 1f - distance / (8f * Scale);
                    orb.Velocity += toTarget / distance * (attraction * attraction * 40f * Scale * dt);
                }
                Vector3 move = orb.Velocity * dt; RaycastHit hit;
                if (Batch126Trace(at, move, player, out hit)) {
                    orb.Object.transform.position = hit.point + hit.normal * (0.03f * Scale);
                    // On contact the orb is placed just off the surface and its velocity is
                    // reflected, keeping 55% of the speed.
                    orb.Velocity = Vector3.Reflect(orb.Velocity, hit.normal) * 0.55f;
                } else orb.Object.transform.position = at + move;
                // The air drag keeps about 67% of speed per second, independent of the frame rate.
                orb.Velocity *= Mathf.Pow(0.98f, 20f * dt);
                if (camera != null) orb.Object.transform.rotation = camera.transform.rotation;
                // The animation runs at 8 frames per second, offset by the list index so
                // neighbouring orbs do not flash in step. The material changes only when the frame
                // changes; the starting Phase of −1 forces the first assignment.
                int phase = ((int)(orb.Age * 8f) + i) % 8;
                if (phase != orb.Phase) {
                    orb.Phase = phase;
                    orb.Renderer.sharedMaterial = LuckyBatch126Assets.OrbMaterial(LuckyBatch126SceneRules.OrbFrame(orb.Value), phase);
                }
            }
            // Shards have no collision: they drift, fall at 10 × Scale, face the camera and are
            // destroyed at the end of their random life.
            for (int i = batch126Shards.Count - 1; i >= 0; i--) {
                Batch126Shard shard = batch126Shards[i]; shard.Age += dt;
                if (shard.Object == null || shard.Age >= shard.Life) {
                    if (shard.Object != null) UnityEngine.Object.Destroy(shard.Object); batch126Shards.RemoveAt(i); continue;
                }
                shard.Object.transform.position += shard.Velocity * dt;
                shard.Velocity += Vector3.down * (10f * Scale * dt);
                if (camera != null) shard.Object.transform.rotation = camera.transform.rotation;
            }
            // The countdown is decremented inside the condition; when it reaches zero, lightning
            // hits the strike's current world position.
            for (int i = batch126Strikes.Count - 1; i >= 0; i--) {
                Batch126Strike strike = batch126Strikes[i];
                if ((strike.Left -= dt) > 0f) continue;
                batch126Strikes.RemoveAt(i); Lightning(Root.TransformPoint(strike.Local), player);
            }
            // A broken statue plays a plank break sound, bursts into 12 plank shards and is
            // removed. A living one has its label text refreshed and turned to the camera each
            // frame, so a language change shows at once.
            for (int i = batch126Statues.Count - 1; i >= 0; i--) {
                if (batch126Statues[i] == null) { batch126Statues.RemoveAt(i); continue; }
                if (batch126Statues[i].dead) {
                    MinecraftAudio.Break(BlockKind.Planks, batch126Statues[i].transform.position);
                    Batch126Burst(batch126Statues[i].transform.position + Vector3.up * (0.45f * Scale), "oak_planks", 12);
                    batch126Statues[i].Remove(); batch126Statues.RemoveAt(i);
                } else {
                    batch126Statues[i].Label.SetText(Text("Малыш Стив", "Baby Steve"));
                    batch126Statues[i].Label.Face(camera);
                }
            }
        }
        void OffsetBatch126Scenes(float amount) {}
        /// <summary>
        /// Destroys every scene object and empties the lists. Pending lightning strikes are dropped
        /// without firing.
        /// </summary>
        void ClearBatch126Scenes() {
            foreach (Batch126Projectile item in batch126Projectiles) if (item.Object != null) UnityEngine.Object.Destroy(item.Object);
            batch126Projectiles.Clear();
            foreach (Batch126Orb item in batch126Orbs) if (item.Object != null) UnityEngine.Object.Destroy(item.Object);
            batch126Orbs.Clear();
            foreach (Batch126Shard item in batch126Shards) if (item.Object != null) UnityEngine.Object.Destroy(item.Object);
            batch126Shards.Clear();
            foreach (LuckyBatch126Statue item in batch126Statues) if (item != null) item.Remove();
            batch126Statues.Clear(); batch126Strikes.Clear();
            // Resetting the sound stamps lets the first sounds after a clear play at once.
            batch126PickupSound = batch126GlassSound = 0f;
        }
        /// <summary>
        /// Allows a new structure while fewer than 16 exist and fewer than 1024 event blocks are
        /// owned; the reason text points the player at the clear button.
        /// </summary>
        bool StructureBudget(out string reason) {
            reason = null;
            if (structureCount < 16 && ownedBlocks.Count < 1024) return true;
            reason = Text("Лимит построек Lucky достигнут. Нажми «Убрать события» в меню Lucky.",
                "Lucky structure limit reached. Click Clear events in the Lucky menu.");
            return false;
        }
        /// <summary>
        /// Maps a schematic offset (x to the side, y up, z ahead) to a world cell, using forward
        /// snapped to an axis as Away returns it. With forward +Z the result is (X + x, Y + y, Z +
        /// z); with forward +X it is (X + z, Y + y, Z − x).
        /// </summary>
        static Cell Relative(Cell origin, Vector3 forward, int x, int y, int z) {
            int fx = Mathf.RoundToInt(forward.x), fz = Mathf.RoundToInt(forward.z);
            return new Cell(origin.X + fz * x + fx * z, origin.Y + y, origin.Z - fx * x + fz * z);
        }
        /// <summary>
        /// Places a whole plan in one batch with no callback and records it as a single structure;
        /// nothing is committed when the world refuses the batch.
        /// </summary>
        bool CommitBlocks(IList<LuckyBlockSpec> plan, ENT_Player player, out List<MineBlock> made, out string reason) {
            if (!world.LuckySpawnBatch(plan, player, out made, out reason, null)) return false;
            ownedBlocks.AddRange(made);
            operationCommitted = true;
            structureCount++;
            return true;
        }
        /// <summary>
        /// Places two lucky blocks either side of the source cell, one with luck +100 and one with
        /// −100. A coin flip decides which side is the good one.
        /// </summary>
        bool Choice(Vector3 position, ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            Cell cell = world.LuckyCell(position);
            Vector3 forward = Away(position, player);
            bool leftGood = UnityEngine.Random.value < 0.5f;
            var specs = new[] {
                new LuckyBlockSpec(Relative(cell, forward, -1, 0, 0), BlockKind.LuckyBlock, leftGood ? 100 : -100),
                new LuckyBlockSpec(Relative(cell, forward, 1, 0, 0), BlockKind.LuckyBlock, leftGood ? -100 : 100)
            };
            List<MineBlock> made;
            if (!CommitBlocks(specs, player, out made, out reason)) return false;
            reason = Text("Два одинаковых блока: удача +100 и −100. Тестовый выбор исхода сохраняет приоритет.",
                "Two identical blocks: luck +100 and -100. A forced test outcome still takes priority.");
            return true;
        }
        /// <summary>
        /// A 5×5 slime shell starting at the source cell and extending away from the player. The
        /// count in the reason text follows from the loops: a 25-block floor, walls of 15 on layers
        /// 1 and 2 (the 16-block ring minus the doorway), a full 16-block ring on layer 3, and 2
        /// front corner posts on layer 4, for 73 in all.
        /// </summary>
        bool SlimeCastle(Vector3 position, ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            Cell cell = world.LuckyCell(position);
            Vector3 forward = Away(position, player);
            var specs = new List<LuckyBlockSpec>();
            for (int y = 0; y < 5; y++)
                for (int z = 0; z < 5; z++)
                    for (int x = 0; x < 5; x++) {
                        // x runs 0–4 and is shifted by −2, so the castle is centred on the source
                        // column; z = 0 is the front wall, which holds the two-block doorway.
                        bool wall = x == 0 || x == 4 || z == 0 || z == 4;
                        bool door = x == 2 && z == 0 && (y == 1 || y == 2);
                        bool place = y == 0 || (y <= 3 && wall && !door) ||
                                     (y == 4 && z == 0 && (x == 0 || x == 4));
                        if (place) specs.Add(new LuckyBlockSpec(Relative(cell, forward, x - 2, y, z), BlockKind.Slime, 0));
                    }
            List<MineBlock> made;
            if (!CommitBlocks(specs, player, out made, out reason)) return false;
            reason = Text("73 блока слизи: замок с открытым входом рядом с исходной клеткой.",
                "73 slime blocks: a castle with an open entrance beside the source cell.");
            return true;
        }
        /// <summary>
        /// Builds a well that is activated later. It has 8 cobblestone base blocks around an open
        /// centre, 8 oak log posts at the four corners, a 9-plank roof at height 3, and a lucky
        /// block above the open centre that serves as the trigger. Hitting that block later goes
        /// through TrySpecial, which pays out based on the id.
        /// </summary>
        bool Well(string id, Vector3 position, ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            Cell cell = world.LuckyCell(position);
            Vector3 forward = Away(position, player);
            var specs = new List<LuckyBlockSpec>();
            for (int z = 0; z < 3; z++)
                for (int x = -1; x <= 1; x++) {
                    if (x != 0 || z != 1) specs.Add(new LuckyBlockSpec(Relative(cell, forward, x, 0, z), BlockKind.Cobblestone, 0));
                    specs.Add(new LuckyBlockSpec(Relative(cell, forward, x, 3, z), BlockKind.Planks, 0));
                }
            foreach (int x in new[] { -1, 1 })
                foreach (int z in new[] { 0, 2 })
                    for (int y = 1; y <= 2; y++)
                        specs.Add(new LuckyBlockSpec(Relative(cell, forward, x, y, z), BlockKind.OakLog, 0));
            // The trigger sits at (0, 1, 1), directly above the missing base block at (0, 0, 1).
            Cell triggerCell = Relative(cell, forward, 0, 1, 1);
            specs.Add(new LuckyBlockSpec(triggerCell, BlockKind.LuckyBlock, 0));
            GameObject holder = null;
            LuckyPixelLabel label = null;
            Scenario scene = null;
            try {
                List<MineBlock> spawned;
                // The callback runs once the blocks exist. It finds the trigger block among them,
                // hangs a prompt label 0.9 × Scale above it, and builds the scenario, which is
                // only registered after the batch succeeds.
                if (!world.LuckySpawnBatch(specs, player, out spawned, out reason, blocks => {
                        holder = new GameObject("Lucky wishing well interaction");
                        holder.transform.SetParent(Root, false);
                        MineBlock trigger = blocks.Find(b => b.Cell.Equals(triggerCell));
                        label = LuckyEventGeometry.Label(holder.transform, Vector3.zero, world.Layer, Scale);
                        label.Object.transform.position = trigger.transform.position + Vector3.up * (0.9f * Scale);
                        label.SetText(Text("УДАРЬ LUCKY-БЛОК", "HIT THE LUCKY BLOCK"));
                        scene = new Scenario { Id = id, Object = holder, Trigger = trigger, Blocks = blocks, Label = label };
                    })) {
                    // A refused batch may still have run the callback, so any label or holder it
                    // made is disposed here.
                    if (label != null) label.Dispose();
                    if (holder != null) UnityEngine.Object.Destroy(holder);
                    return false;
                }
                scenarios.Add(scene);
                special.Add(scene.Trigger, scene);
                ownedBlocks.AddRange(spawned);
                operationCommitted = true;
                structureCount++;
                reason = Text("Колодец: ударь центральный Lucky-блок ещё раз. Это WK-адаптация без монеты и воды.",
                    "Well: hit the central Lucky Block again. This WK adaptation uses no coin or water.");
                return true;
            } catch {
                if (label != null) label.Dispose();
                if (holder != null) UnityEngine.Object.Destroy(holder);
                throw;
            }
        }
        /// <summary>
        /// Opens a giant lucky block that pays out after five seconds. It first reserves an 8 ×
        /// Scale cube, shrunk by 0.03 so faces that just touch do not count, centred 4.75 × Scale
        /// ahead of the cell centre and 3.5 × Scale up. The scenario starts Active, and Tick runs
        /// the countdown, the cracks and the finale.
        /// </summary>
        bool Giant(string id, Vector3 position, ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            Vector3 forward = Away(position, player);
            Cell cell = world.LuckyCell(position);
            Vector3 center = world.LuckyCenter(cell);
            Vector3 giantCenter = center + forward * (4.75f * Scale) + Vector3.up * (3.5f * Scale);
            BlockWorld.LuckyReplacement replacement;
            if (!world.LuckyBeginReplacement(new[] { new Bounds(giantCenter, Vector3.one * (8f * Scale - 0.03f)) },
                null, player, out replacement, out reason)) return false;
            GameObject holder = null;
            LuckyPixelLabel label = null;
            try {
                holder = new GameObject("Giant Lucky Block event");
                holder.SetActive(false);
                holder.transform.SetParent(Root, false);
                GameObject giant = BlockAssets.Visual(holder.transform, "Giant Lucky Block", BlockKind.LuckyBlock, world.Layer);
                giant.transform.position = giantCenter;
                giant.transform.localScale = Vector3.one * (8f * Scale);
                // The BoxCollider's unit size is scaled by the 8 × Scale transform, so it matches
                // the visual cube.
                giant.AddComponent<BoxCollider>().size = Vector3.one;
                var cracks = new GameObject("Giant Lucky Block cracks") { layer = world.Layer };
                cracks.transform.SetParent(giant.transform, false);
                // The crack overlay is drawn 0.3% larger than the block, so it renders on top of
                // the block's faces instead of flickering against them.
                cracks.transform.localScale = Vector3.one * 1.003f;
                cracks.AddComponent<MeshFilter>().sharedMesh = ToolAssets.CrackMesh(1);
                MeshRenderer crackRenderer = cracks.AddComponent<MeshRenderer>();
                crackRenderer.sharedMaterial = ToolAssets.CrackMaterial(1);
                crackRenderer.enabled = true;
                label = LuckyEventGeometry.Label(holder.transform, Vector3.zero, world.Layer, Scale);
                label.Object.transform.position = center + Vector3.up * (1.2f * Scale);
                label.SetText(Text("ОТКРЫТИЕ 5.0", "OPENING 5.0"));
                var scene = new Scenario {
                    Id = id, Object = holder, Giant = giant, Blocks = new List<MineBlock>(), Label = label,
                    Cracks = crackRenderer, Active = true, Elapsed = 0f
                };
                holder.SetActive(true);
                // SyncTransforms pushes the new collider positions into the physics engine before
                // the reservation is committed.
                Physics.SyncTransforms();
                // Commit runs only on the success path; the finally block disposes the reservation
                // whether or not it was committed.
                replacement.Commit();
                scenarios.Add(scene);
                operationCommitted = true;
                structureCount++;
                reason = Text("Большой блок уже открывается. Развязка через 5 секунд.",
                    "The giant block is opening now. The finale begins in 5 seconds.");
                return true;
            } catch {
                if (label != null) label.Dispose();
                if (holder != null) { holder.SetActive(false); UnityEngine.Object.Destroy(holder); }
                throw;
            } finally {
                replacement.Dispose();
            }
        }
        /// <summary>
        /// Builds the anvil cage through the world and records its blocks as one structure.
        /// </summary>
        bool Cage(ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            List<MineBlock> made;
            if (!world.LuckySpawnAnvilCage(player, out made, out reason)) return false;
            ownedBlocks.AddRange(made);
            operationCommitted = true;
            structureCount++;
            return true;
        }
        /// <summary>
        /// Spawns up to amount small coloured boxes with random upward velocities, trimmed so no
        /// more than 256 sparks exist at once.
        /// </summary>
        void Festive(Vector3 position, int amount) {
            amount = Math.Min(amount, 256 - sparks.Count);
            for (int i = 0; i < amount; i++) {
                GameObject o = LuckyEventGeometry.Box(Root, "Lucky festive spark", Vector3.zero,
                    new Vector3(0.05f, 0.07f, 0.025f) * Scale, LuckyEventGeometry.ColorMaterial(i), world.Layer, false);
                o.transform.position = position;
                sparks.Add(new Spark {
                    Object = o, Life = UnityEngine.Random.Range(1.5f, 2.8f),
                    Velocity = (UnityEngine.Random.insideUnitSphere * 3f + Vector3.up * 3f) * Scale
                });
            }
        }
        /// <summary>
        /// Sparks use the raw delta, without the 0.1 s clamp used elsewhere: they fall at 4 ×
        /// Scale, move in Root-local space and tumble. The block list is pruned here because Unity
        /// objects destroyed elsewhere compare equal to null.
        /// </summary>
        void TickEffects(ENT_Player player, float delta) {
            for (int i = sparks.Count - 1; i >= 0; i--) {
                Spark spark = sparks[i]; spark.Age += delta;
                if (spark.Object == null || spark.Age >= spark.Life) {
                    if (spark.Object != null) UnityEngine.Object.Destroy(spark.Object); sparks.RemoveAt(i); continue;
                }
                spark.Velocity += Vector3.down * (4f * Scale * delta);
                spark.Object.transform.localPosition += spark.Velocity * delta;
                spark.Object.transform.Rotate(new Vector3(90f, 150f, 70f) * delta);
            }
            for (int i = ownedBlocks.Count - 1; i >= 0; i--)
                if (ownedBlocks[i] == null) ownedBlocks.RemoveAt(i);
        }
        /// <summary>
        /// Clears anvils, sparks and the structure counter. The spark objects are not destroyed
        /// here; Clear destroys Root afterwards.
        /// </summary>
        void ClearEffects() {
            world.ClearLuckyAnvils();
            sparks.Clear();
            structureCount = 0;
        }
        /// <summary>
        /// Rolls equipment profiles for the id and gives one item per profile, each configured with
        /// its own profile by its callback. B115 adds fireworks, but only after the items were
        /// created.
        /// </summary>
        bool LuckyEquipmentRewards(string id, Vector3 origin, ENT_Player player, out string reason) {
            List<LuckyEquipmentProfile> plan = LuckyEquipmentRules.Plan(id, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
            var rewards = new List<Reward>();
            foreach (LuckyEquipmentProfile profile in plan) {
                LuckyEquipmentProfile value = profile;
                rewards.Add(new Reward(LuckyEquipmentRules.BaseId(value), 1, item => LuckyEquipmentItems.Apply(item, value)));
            }
            if (!Rewards(origin, rewards, player, out reason)) return false;
            if (id == "B115") LuckyEquipmentFireworks(origin + Vector3.up * Scale, player);
            return true;
        }
        /// <summary>
        /// Applies one equipment effect at point. Sword profiles aim healing and knockback at the
        /// holder; other kinds act on an area around point. Nothing happens for unsupported profile
        /// and effect pairs, a world or registry that is not ready, a dead player, or a call made
        /// while another effect is still running.
        /// </summary>
        internal void InvokeLuckyEquipmentEffect(LuckyEquipmentProfile profile, LuckyEquipmentEffect effect,
                                                 Vector3 point, ENT_Player player, GameEntity direct) {
            if (luckyEquipmentDispatching || !LuckyEquipmentRules.Supports(profile, effect) || !world.Ready ||
                !registry.Ready || player == null || player.dead) return;
            luckyEquipmentDispatching = true;
            try {
                bool sword = profile.Kind == LuckyEquipmentKind.Sword;
                switch (effect) {
                    case LuckyEquipmentEffect.HealRegenerate:
                        if (sword) {
                            PotionRuntime.EquipmentEffect(player, PotionEffect.Healing, 1f, player, 0f);
                            PotionRuntime.EquipmentEffect(player, PotionEffect.Regeneration, 1f, player, 8f);
                            PotionRuntime.EquipmentParticles(player.transform.position, PotionRules.Catalog[0]);
                        } else EquipmentPotionArea(point, player, direct,
                            new[] { PotionEffect.Healing, PotionEffect.Regeneration }, 300f, PotionRules.Catalog[0]);
                        break;
                    case LuckyEquipmentEffect.Knockback:
                        // A sword pushes away everything within 6 units of the player except the
                        // player; other kinds push within 4 units of the hit point, the player
                        // included unless in noclip.
                        EquipmentKnockback(sword ? player.transform.position : point, player, direct, sword ? 6f : 4f, sword);
                        break;
                    case LuckyEquipmentEffect.Uppercut:
                        // Only the direct target is launched, with an upward force of 90 and a
                        // small spark burst; a missing, dead or self target does nothing.
                        if (direct != null && !direct.dead && direct != player) {
                            direct.AddForce(Vector3.up * 90f, "");
                            Festive(point, 12);
                        }
                        break;
                    case LuckyEquipmentEffect.Fire:
                        // Burns everyone within 4 units of the player except the player. The fire
                        // lasts 5 / fireTimeMult seconds, capped at 15: a multiplier of 1 gives 5
                        // s, and 0.25 would give 20 s but is capped at 15. Targets with a zero
                        // multiplier are skipped.
                        foreach (GameEntity target in EquipmentTargets(player.transform.position, 4f, direct))
                            if (target != player && target != null && !target.dead && target.fireTimeMult > 0f)
                                target.AddEffect("fire", Mathf.Min(15f, 5f / target.fireTimeMult));
                        PotionRuntime.EquipmentParticles(point, PotionRules.Catalog[6]);
                        break;
                    case LuckyEquipmentEffect.Lightning:
                        Lightning(point, player);
                        break;
                    case LuckyEquipmentEffect.Chicken:
                        EquipmentMobs(point, player, new[] { LuckyMobKind.Chicken });
                        break;
                    case LuckyEquipmentEffect.Explosion:
                        world.LuckyEquipmentExplosion(point, player, registry);
                        break;
                    case LuckyEquipmentEffect.HarmSplash:
                        EquipmentPotionArea(point, player, direct, new[] { PotionEffect.Harming }, 0f, PotionRules.Catalog[1]);
                        break;
                    case LuckyEquipmentEffect.ChargedCreeper:
                        // The strike follows only when the creeper actually spawned, so a full mob
                        // limit does not produce a lone lightning bolt.
                        if (EquipmentMobs(point, player, new[] { LuckyMobKind.Creeper })) Lightning(point, player);
                        break;
                    case LuckyEquipmentEffect.Speed:
                        EquipmentPotionArea(point, player, direct, new[] { PotionEffect.Speed }, 300f, PotionRules.Catalog[4]);
                        break;
                    case LuckyEquipmentEffect.Strength:
                        EquipmentPotionArea(point, player, direct, new[] { PotionEffect.Strength }, 300f, PotionRules.Catalog[6]);
                        break;
                    case LuckyEquipmentEffect.Food: {
                        // The hunger refill needs the player within 4 world units of the point,
                        // but the food drop and particles appear either way; a failed drop is
                        // ignored.
                        if (Vector3.Distance(point, player.transform.position) < 4f) {
                            plugin.Survival.Bind(player);
                            plugin.Survival.Hunger.Eat(20, 20f);
                        }
                        string ignored;
                        string[] food = { "WK_MineKnuckleCookedBeef", ResourceItems.Id("bread"), ResourceItems.Id("carrot") };
                        Rewards(point, new[] { new Reward(food[UnityEngine.Random.Range(0, food.Length)], 20) }, player, out ignored);
                        PotionRuntime.EquipmentParticles(point, PotionRules.Catalog[6]);
                        break;
                    }
                    case LuckyEquipmentEffect.Experience:
                        EquipmentExperience(point, player);
                        break;
                    case LuckyEquipmentEffect.Poison:
                        EquipmentPotionArea(point, player, direct, new[] { PotionEffect.Poison }, 30f, PotionRules.Catalog[3]);
                        break;
                    case LuckyEquipmentEffect.WeaknessMonsters:
                        EquipmentPotionArea(point, player, direct, new[] { PotionEffect.Weakness }, 30f, PotionRules.Catalog[7]);
                        // Weakness goes out first, then two skeletons and a spider spawn around
                        // the point, if the mob limit allows.
                        EquipmentMobs(point, player, new[] { LuckyMobKind.Skeleton, LuckyMobKind.Spider, LuckyMobKind.Skeleton });
                        break;
                }
                // The leaderboard flag is set even when the chosen effect had nothing to act on.
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            } finally {
                luckyEquipmentDispatching = false;
            }
        }
        /// <summary>
        /// Collects targets in priority order: the direct target first, then the current player if
        /// within radius, then other entities found by an overlap sphere (triggers included) until
        /// MaximumTargets is reached. The HashSet prevents adding an entity twice through several
        /// colliders. The direct target is included even when it is outside the radius.
        /// </summary>
        List<GameEntity> EquipmentTargets(Vector3 point, float radius, GameEntity direct) {
            var targets = new List<GameEntity>();
            var seen = new HashSet<GameEntity>();
            if (direct != null && !direct.dead && seen.Add(direct)) targets.Add(direct);
            ENT_Player player = ENT_Player.GetPlayer();
            if (player != null && !player.dead && Vector3.Distance(point, player.transform.position) < radius && seen.Add(player))
                targets.Add(player);
            foreach (Collider collider in Physics.OverlapSphere(point, radius, -1, QueryTriggerInteraction.Collide)) {
                if (targets.Count >= LuckyEquipmentRules.MaximumTargets) break;
                if (collider == null || collider.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(collider)) continue;
                GameEntity entity = BlastCombat.Entity(collider);
                if (entity != null && !entity.dead && seen.Add(entity)) targets.Add(entity);
            }
            return targets;
        }
        /// <summary>
        /// Applies every listed effect to the players, denizens and lucky mobs among the targets,
        /// with a strength given by SplashStrength from the distance and whether the target was hit
        /// directly. Particles are shown even when no target received anything.
        /// </summary>
        void EquipmentPotionArea(Vector3 point, ENT_Player player, GameEntity direct, PotionEffect[] effects,
                                 float seconds, PotionDefinition visual) {
            foreach (GameEntity target in EquipmentTargets(point, 4f, direct)) {
                if (!(target is ENT_Player) && !(target is Denizen) && !(target is LuckyMobEntity)) continue;
                float strength = PotionRules.SplashStrength(Vector3.Distance(point, target.transform.position), target == direct);
                if (strength <= 0f) continue;
                foreach (PotionEffect effect in effects) PotionRuntime.EquipmentEffect(target, effect, strength, player, seconds);
            }
            PotionRuntime.EquipmentParticles(point, visual);
        }
        /// <summary>
        /// Pushes each target away from origin. Targets beyond radius (possible only for the direct
        /// target), and the player when excluded or in noclip, are skipped.
        /// </summary>
        void EquipmentKnockback(Vector3 origin, ENT_Player player, GameEntity direct, float radius, bool excludePlayer) {
            foreach (GameEntity target in EquipmentTargets(origin, radius, direct)) {
                if (target == null || target.dead) continue;
                if (excludePlayer && target == player) continue;
                if (target == player && player.noclip) continue;
                Vector3 push = target.transform.position - origin;
                float distance = push.magnitude;
                if (distance > radius) continue;
                // Raising y to at least 0.2 and adding 0.3 up keeps the push from driving targets
                // into the floor. A target exactly at origin is pushed straight up.
                push.y = Mathf.Max(0.2f, push.y);
                if (push.sqrMagnitude < 0.001f) push = Vector3.up;
                // The force is 180 for players and 65 for others, scaled by max(0.2, 1 −
                // distance/radius). At radius 4 and distance 2 a player gets 90; from distance 3.2
                // outward the factor stays at 0.2.
                target.AddForce((push.normalized + Vector3.up * 0.3f) * (target is ENT_Player ? 180f : 65f) *
                    Mathf.Max(0.2f, 1f - distance / radius), "");
            }
            Festive(origin + Vector3.up * 0.4f, 20);
        }
        /// <summary>
        /// Unlike event spawns, this never evicts older groups; it returns false when the kind list
        /// is empty, too long, or would exceed the active limit.
        /// </summary>
        bool EquipmentMobs(Vector3 origin, ENT_Player player, LuckyMobKind[] kinds) {
            if (kinds == null || kinds.Length == 0 || kinds.Length > LuckyEquipmentRules.MaximumMobsPerEffect || MobCount + kinds.Length > LuckyMobRules.ActiveLimit) return false;
            var group = new MobGroup();
            bool published = false;
            try {
                for (int i = 0; i < kinds.Length; i++) {
                    float angle = i * Mathf.PI * 2f / kinds.Length;
                    // Several mobs are set on a ring of radius 1 × Scale, evenly spaced (three
                    // kinds sit at 0, 120 and 240 degrees); a single mob spawns at the origin.
                    Vector3 offset = kinds.Length == 1 ? Vector3.zero : new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Scale;
                    if (CreateMob(group, new LuckyMobSpawn(kinds[i], 0f, 0f, 0f, 1f, 0, false, -1), origin + offset, player) == null)
                        throw new InvalidOperationException("Lucky equipment mob configuration failed.");
                }
                mobGroups.Add(group);
                mobOwner = this;
                published = true;
                foreach (LuckyMobEntity mob in group.Members) mob.Activate(player);
                return true;
            } finally {
                // The finally block removes the group only when it never reached mobGroups,
                // whether CreateMob threw or returned null.
                if (!published) RemoveMobGroup(group);
            }
        }
        /// <summary>
        /// Throws 20–30 experience bottles straight up in a 20 degree cone. The whole burst is
        /// skipped when it would exceed ProjectileLimit; no partial volley is thrown.
        /// </summary>
        void EquipmentExperience(Vector3 origin, ENT_Player player) {
            int count = UnityEngine.Random.Range(20, 31);
            if (batch126Projectiles.Count + count > LuckyBatch126SceneRules.ProjectileLimit) return;
            var prepared = new List<Batch126Projectile>();
            try {
                for (int i = 0; i < count; i++) {
                    var o = LuckyBatch126Assets.Sprite(Root, "experience_bottle", world.Layer);
                    o.SetActive(false);
                    prepared.Add(new Batch126Projectile { Object = o, Bottle = true, Velocity = Batch126Launch(0.6f, 20f) });
                    o.transform.position = origin + Vector3.up * (0.3f * Scale);
                    o.transform.localScale = Vector3.one * (0.35f * Scale);
                    if (player.cam != null) o.transform.rotation = player.cam.transform.rotation;
                }
                // The bottles are added to the live list before being made visible. prepared is
                // then cleared, so the finally block destroys nothing on success.
                foreach (Batch126Projectile item in prepared) batch126Projectiles.Add(item);
                Batch126Projectile[] launched = prepared.ToArray();
                prepared.Clear();
                foreach (Batch126Projectile item in launched) item.Object.SetActive(true);
                MinecraftAudio.Creature("random_bow", origin, 0.45f, 1f);
            } finally {
                foreach (Batch126Projectile item in prepared)
                    if (item.Object != null) UnityEngine.Object.Destroy(item.Object);
            }
        }
        /// <summary>
        /// Counts the fireworks already under Root, including inactive ones, and launches at most
        /// FireworkCount new ones, keeping the total within FireworkLimit. A negative count
        /// launches none and plays no sound.
        /// </summary>
        void LuckyEquipmentFireworks(Vector3 origin, ENT_Player player) {
            int existing = Root.GetComponentsInChildren<LuckyEquipmentFirework>(true).Length;
            int count = Math.Min(LuckyEquipmentRules.FireworkCount, LuckyEquipmentRules.FireworkLimit - existing);
            for (int i = 0; i < count; i++) {
                float angle = i * Mathf.PI * 2f / Math.Max(1, count);
                var o = LuckyBatch126Assets.Sprite(Root, "firework_rocket", world.Layer);
                o.SetActive(false);
                o.transform.position = origin + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (1.5f * Scale);
                o.transform.localScale = Vector3.one * 0.3f * Scale;
                if (player.cam != null) o.transform.rotation = player.cam.transform.rotation;
                // Each firework's callback spawns 10 sparks on a burst and 1 otherwise; the sparks
                // count against Festive's 256 cap.
                o.AddComponent<LuckyEquipmentFirework>().Configure(Scale, 1f, (point, burst) => Festive(point, burst ? 10 : 1));
                o.SetActive(true);
            }
            if (count > 0) MinecraftAudio.Creature("random_bow", origin, 0.5f, 0.8f);
        }

        internal LuckyEventRunner(MineKnucklePlugin plugin, BlockWorld world, ToolRegistry registry) {
            this.plugin = plugin;
            this.world = world;
            this.registry = registry;
        }
        /// <summary>
        /// Picks the string for the current language when called. Labels are refreshed every tick,
        /// so displayed text follows a language switch without rebuilding anything.
        /// </summary>
        internal static string Text(string ru, string en) {
            return ModText.Russian ? ru : en;
        }
        /// <summary>
        /// A missing block or a block without a LuckyBlockState reports luck 0.
        /// </summary>
        internal static int LuckOf(MineBlock block) {
            LuckyBlockState state = block != null ? block.GetComponent<LuckyBlockState>() : null;
            return state != null ? state.Luck : 0;
        }
        /// <summary>
        /// World size factor. Most world-space distances, speeds and scales here are multiplied by
        /// it, so effects keep their proportions at any block size.
        /// </summary>
        float Scale { get { return world.Size; } }
        Transform Root {
            get {
                if (root == null) {
                    root = new GameObject("MineKnuckle Lucky events");
                    ENT_Player player = ENT_Player.GetPlayer();
                    // Moving the root into the player's scene ties the lifetime of every spawned
                    // object to that scene rather than to the scene that was active when the root
                    // was created.
                    if (player != null) SceneManager.MoveGameObjectToScene(root, player.gameObject.scene);
                }
                return root.transform;
            }
        }
        /// <summary>
        /// Runs one outcome and reports whether it happened. True means the lucky block is spent;
        /// false with a reason means the block stays. An exception is logged and turned into true
        /// when something was already committed, otherwise into false.
        /// </summary>
        internal bool Execute(string eventId, Vector3 position, int luck, out string reason) {
            reason = null;
            // Reset per call, so a commit left over from an earlier event cannot make a failed
            // event look consumed.
            operationCommitted = false;
            ENT_Player player = ENT_Player.GetPlayer();
            // The same not-ready reason is used for every precondition, and nothing is touched
            // before these checks pass.
            if (!world.Ready || !registry.Ready || player == null || player.dead) {
                reason = Text("Событие пока недоступно.", "The event is not ready.");
                return false;
            }
            try {
                switch (eventId) {
                    // Each case group forwards to one handler, and a handler's return value
                    // becomes the event result unchanged.
                    case "B018": case "B019": case "B023": case "B024": case "B028": case "B032":
                    case "B035": case "B036": case "B041": case "B051": case "B056":
                        return Batch126Rewards(eventId, position, player, out reason);
                    case "B059": case "B060": case "B086": case "B088":
                        return ExecuteBatch126Scene(eventId, position, player, out reason);
                    case "B105": case "B106": case "B107": case "B108":
                        return HeroRewards(eventId, position, player, out reason);
                    case "B057": case "B058": case "B062": case "B063": case "B067": case "B068": case "B073":
                    case "B074": case "B075": case "B077": case "B065": case "B070": case "B071": case "B072": case "B076":
                        return Mobs(eventId, position, player, out reason);
                    case "B015": case "B022": case "B031": case "B037": case "B081": case "B082":
                    case "B083": case "B084": case "B085": case "B096":
                        return NextBatch(eventId, position, player, out reason);
                    case "B001": case "B004": case "B005":
                        return TierRewards(eventId, position, player, out reason);
                    case "B055":
                        return EnchantedBookRewards(position, player, out reason);
                    case "B034":
                        return Rewards(position, new[] { new Reward("WK_MineKnuckleRomanticRose") }, player, out reason);
                    case "B038": case "B039": case "B044": case "B052":
                        return SelectedItemRewards(eventId, position, player, out reason);
                    case "B064": case "B069": case "B089":
                        return Execute127(eventId, position, player, out reason);
                    case "B112": case "B113": case "B114": case "B115":
                        return LuckyEquipmentRewards(eventId, position, player, out reason);
                    case "B119":
                        return Rewards(position, new[] { new Reward("WK_MineKnuckleMace"), new Reward("WK_MineKnuckleWindCharge", 16) }, player, out reason);
                    case "B116":
                        return Rewards(position, new[] { new Reward("WK_MineKnuckleShield") }, player, out reason);
                    case "B117": case "B118": {
                        LuckyEquipmentProfile profile = LuckyEquipmentRules.InstantBottleProfile(eventId);
                        // The gate records whether the splash actually applied. The finally block
                        // folds that into operationCommitted, so a splash that took effect before
                        // an exception still consumes the block.
                        var gate = new PotionSplashGate();
                        try {
                            return PotionRuntime.SplashAt(position, PotionRules.Find(LuckyEquipmentRules.BaseId(profile)),
                                player, gate, 0f, player, null, profile);
                        } finally { operationCommitted |= gate.Committed; }
                    }
                    case "B012":
                        return Rewards(position, new[] { new Reward("WK_MineKnuckleBow"),
                            new Reward("WK_MineKnuckleArrow", UnityEngine.Random.Range(16, 33)) }, player, out reason);
                    case "B014":
                        return Rewards(position, new[] { new Reward(ItemCatalog.BlockId(BlockKind.Tnt), 8) }, player, out reason);
                    case "B040":
                        return Rewards(position, new[] { new Reward("WK_MineKnuckleCookedBeef", UnityEngine.Random.Range(12, 25)) }, player, out reason);
                    case "B042":
                        return Rewards(position, new[] { new Reward("WK_MineKnuckleEnderPearl", 10) }, player, out reason);
                    case "B043": {
                        var potions = new List<Reward>();
                        int count = UnityEngine.Random.Range(4, 9);
                        for (int i = 0; i < count; i++)
                            potions.Add(new Reward(PotionRules.NormalIds[UnityEngine.Random.Range(0, PotionRules.NormalIds.Length)]));
                        return Rewards(position, potions, player, out reason);
                    }
                    case "B110":
                        return Rewards(position, new[] { new Reward(PotionRules.Catalog[8].Id) }, player, out reason);
                    case "B111": {
                        // The splash's commit state is copied from the gate in the finally block,
                        // so the catch below sees whether the potion was applied.
                        var gate = new PotionSplashGate();
                        try {
                            return PotionRuntime.SplashAt(position, PotionRules.Catalog[9], player, gate, 0f, player, null, null);
                        } finally { operationCommitted = gate.Committed; }
                    }
                    case "B049": {
                        BlockKind[] kit = UnityEngine.Random.value < 0.5f ? StarterKits.Woods : StarterKits.Stones;
                        return Rewards(position, new[] { new Reward(ItemCatalog.BlockId(kit[UnityEngine.Random.Range(0, kit.Length)]), 64) }, player, out reason);
                    }
                    case "B050":
                        // The rich set uses the small counts; sparks are only spawned after all
                        // drops succeed.
                        if (!Rewards(position, RichRewards(false), player, out reason)) return false;
                        Festive(position + Vector3.up * Scale, 48);
                        return true;
                    case "B061":
                        return TntBurst(position + Vector3.up * (2f * Scale), 15, player, out reason);
                    case "B087":
                        return TntColumn(position, player, out reason);
                    case "B090":
                        return Cage(player, out reason);
                    case "B094": case "B095":
                        return LuckyBuilding(eventId, position, player, out reason);
                    case "B097":
                        // Committed before the explosion runs, so even an exception inside the
                        // explosion counts the event as used.
                        operationCommitted = true;
                        world.LuckyExplode(position, player, registry);
                        return true;
                    case "B098":
                        return Choice(position, player, out reason);
                    case "B099": case "B100": case "B101":
                        return Well(eventId, position, player, out reason);
                    case "B102":
                        return SlimeCastle(position, player, out reason);
                    case "B103": case "B104":
                        return Giant(eventId, position, player, out reason);
                    // Unknown ids fail with the id added to the reason, and nothing is created.
                    default:
                        reason = Text("Этот исход ещё не реализован: ", "This outcome is not implemented: ") + eventId;
                        return false;
                }
            } catch (Exception exception) {
                // Whatever the handler threw is logged under the event id, and the player sees a
                // short message instead.
                plugin.Error("Lucky event " + eventId, exception);
                // The message tells the player whether the block was used up (part of the effect
                // ran) or kept (nothing was created).
                reason = operationCommitted
                    ? Text("Событие уже сработало; дополнительный эффект не завершён.", "The event was consumed; an additional effect did not finish.")
                    : Text("Событие не создано. Блок сохранён.", "The event was not created. The block was retained.");
                return operationCommitted;
            }
        }
        /// <summary>
        /// The same ten rewards in two sizes. large doubles arrows, steak, slime and TNT; the
        /// diamond tools, bow and 16 ender pearls stay the same.
        /// </summary>
        IList<Reward> RichRewards(bool large) {
            return new[] {
                new Reward("WK_MineKnuckleDiamondSword"), new Reward("WK_MineKnuckleDiamondPickaxe"),
                new Reward("WK_MineKnuckleDiamondAxe"), new Reward("WK_MineKnuckleDiamondShovel"),
                new Reward("WK_MineKnuckleBow"), new Reward("WK_MineKnuckleArrow", large ? 64 : 32),
                new Reward("WK_MineKnuckleEnderPearl", 16), new Reward("WK_MineKnuckleCookedBeef", large ? 64 : 32),
                new Reward(ItemCatalog.BlockId(BlockKind.Slime), large ? 64 : 32),
                new Reward(ItemCatalog.BlockId(BlockKind.Tnt), large ? 32 : 16)
            };
        }
        /// <summary>
        /// Creates loose item drops in three phases. First every item stack is made and configured.
        /// Then every drop spot is checked for space. Only then are the drops wired up inactive,
        /// committed and shown together. A failure before the commit removes everything created;
        /// after the commit the drops stay and the result is still success.
        /// </summary>
        bool Rewards(Vector3 position, IList<Reward> rewards, ENT_Player player, out string reason) {
            reason = null;
            var items = new List<Item>();
            var positions = new List<Vector3>();
            var drops = new List<Item_Object>();
            bool committed = false;
            try {
                foreach (Reward reward in rewards) {
                    int remaining = reward.Count;
                    while (remaining > 0) {
                        // Counts above the stack limit are split into several stacks, and the
                        // configure callback runs once for each stack.
                        int amount = Math.Min(ItemCatalog.StackLimit(reward.Id), remaining);
                        Item item = registry.CreateWorldItem(reward.Id, amount);
                        if (item == null) throw new InvalidOperationException("Reward prefab is unavailable: " + reward.Id);
                        items.Add(item);
                        if (reward.Configure != null) reward.Configure(item);
                        remaining -= amount;
                    }
                }
                // Zero stacks, or more than 32, throw before any space check; the catch below then
                // destroys the created items.
                if (items.Count == 0 || items.Count > 32) throw new InvalidOperationException("Invalid reward count.");
                // Drops are laid out in rows of three across side, stepping away from the player
                // along forward.
                Vector3 forward = Away(position, player), side = new Vector3(forward.z, 0f, -forward.x);
                for (int i = 0; i < items.Count; i++) {
                    // Example with five stacks: side offsets of −0.72, 0 and 0.72 for the first
                    // row, then −0.72 and 0 one row (0.72) further ahead, all 0.55 above the
                    // position. A single stack sits centred.
                    float offset = items.Count == 1 ? 0f : (i % 3 - 1) * 0.72f;
                    Vector3 at = position + side * offset + forward * (i / 3 * 0.72f) + Vector3.up * 0.55f;
                    // A blocked spot destroys all items and returns the world's reason; no drop
                    // object has been created at this point.
                    if (!world.LuckyClearance(new Bounds(at, Vector3.one * 0.62f), player, false, null, out reason, false)) {
                        foreach (Item item in items) item.Destroy(true);
                        return false;
                    }
                    positions.Add(at);
                }
                // Each drop is configured while inactive, so nothing can see or pick up a
                // half-built item.
                for (int i = 0; i < items.Count; i++) {
                    Item item = items[i];
                    Item_Object drop = item.GetDropObject(true);
                    if (drop == null) throw new InvalidOperationException("Native reward has no drop object.");
                    drops.Add(drop);
                    drop.gameObject.SetActive(false);
                    // Detaching the drop from its parent keeps its world position and lets the
                    // scene move below apply to it alone.
                    drop.transform.SetParent(null, true);
                    SceneManager.MoveGameObjectToScene(drop.gameObject, player.gameObject.scene);
                    drop.transform.SetPositionAndRotation(positions[i], Quaternion.identity);
                    // The drop and its item data are linked in both directions before pickup is
                    // enabled, so picking it up yields the configured item.
                    drop.itemData = item;
                    item.InitializeItemData(drop);
                    drop.canPickup = true;
                    GameEntity entity = drop.GetComponent<GameEntity>();
                    if (entity != null) { entity.entityPrefabID = item.prefabName; entity.canSave = true; }
                    Rigidbody body = drop.GetComponent<Rigidbody>();
                    if (body != null) { body.isKinematic = false; body.useGravity = true; body.linearVelocity = Vector3.up * 1.5f; }
                }
                // The commit flags are set before activation, so an exception raised while
                // activating drops is reported as a committed grant rather than undone and
                // retried.
                committed = operationCommitted = true;
                foreach (Item_Object drop in drops) nativeRewards.Add(drop);
                foreach (Item_Object drop in drops) drop.gameObject.SetActive(true);
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                return true;
            } catch (Exception exception) {
                plugin.Error("Lucky reward spawn", exception);
                // Before the commit: hide and destroy partial drops and destroy every created item
                // that still exists.
                if (!committed) {
                    foreach (Item_Object drop in drops)
                        if (drop != null) { drop.gameObject.SetActive(false); UnityEngine.Object.Destroy(drop.gameObject); }
                    foreach (Item item in items)
                        if (item != null && !item.hasBeenDestroyed) item.Destroy(true);
                } else {
                    // After the commit: drops whose activation was interrupted are still switched
                    // on, so the granted items are not left invisible.
                    foreach (Item_Object drop in drops)
                        if (drop != null && !drop.gameObject.activeSelf) drop.gameObject.SetActive(true);
                }
                reason = committed
                    ? Text("Награда создана, но native callback сообщил ошибку; повторной выдачи нет.", "Rewards were created, but a native callback failed; no duplicate grant was made.")
                    : Text("Награда не создана; частичные предметы удалены.", "Reward creation failed; partial items were removed.");
                return committed;
            }
        }
        /// <summary>
        /// Returns the horizontal direction from the player to the position, snapped to the
        /// dominant axis. Ties go to the z axis. Example: (2, 5, −3) gives Vector3.back, since |x|
        /// = 2 &lt; |z| = 3.
        /// </summary>
        static Vector3 Away(Vector3 position, ENT_Player player) {
            Vector3 direction = position - player.transform.position;
            direction.y = 0f;
            // Within 0.1 units horizontally of the player the direction is undefined, so the
            // camera's flattened forward is used instead.
            if (direction.sqrMagnitude < 0.01f) { direction = player.cam.transform.forward; direction.y = 0f; }
            if (Mathf.Abs(direction.x) > Mathf.Abs(direction.z))
                return direction.x >= 0f ? Vector3.right : Vector3.left;
            return direction.z >= 0f ? Vector3.forward : Vector3.back;
        }
        /// <summary>
        /// Launches count TNT charges from a grid centred on the position, spaced 1.05 × Scale: 4
        /// columns for up to 16 charges and 5 for more, with rows rounded up. Example: 15 charges
        /// use 4 columns and 4 rows, and the last charge sits at x = 0.525, z = 1.575 (× Scale).
        /// </summary>
        bool TntBurst(Vector3 position, int count, ENT_Player player, out string reason) {
            var points = new List<Vector3>();
            var velocities = new List<Vector3>();
            int columns = count > 16 ? 5 : 4;
            int rows = (count + columns - 1) / columns;
            for (int i = 0; i < count; i++) {
                float x = (i % columns - (columns - 1) * 0.5f) * Scale * 1.05f;
                float z = (i / columns - (rows - 1) * 0.5f) * Scale * 1.05f;
                points.Add(position + new Vector3(x, 0f, z));
                // Each charge flies outward in proportion to its grid offset (0.6 of it) and
                // upward at a random 3–5 × Scale, so the grid spreads as it rises.
                velocities.Add(new Vector3(x * 0.6f, UnityEngine.Random.Range(3f, 5f) * Scale, z * 0.6f));
            }
            // Commits only when the world accepted the charges; `|=` keeps any earlier commit from
            // the same event.
            bool spawned = world.LuckySpawnCharges(points, velocities, 2.5f, 0f, player, out reason);
            operationCommitted |= spawned;
            return spawned;
        }
        /// <summary>
        /// Stacks 9 motionless charges straight up, starting 1.5 × Scale above the position and
        /// ending at 1.5 + 8 × 1.05 = 9.9 × Scale.
        /// </summary>
        bool TntColumn(Vector3 position, ENT_Player player, out string reason) {
            var points = new List<Vector3>();
            var velocities = new List<Vector3>();
            for (int i = 0; i < 9; i++) {
                points.Add(position + Vector3.up * ((1.5f + i * 1.05f) * Scale));
                velocities.Add(Vector3.zero);
            }
            bool spawned = world.LuckySpawnCharges(points, velocities, 2.5f, 0.15f, player, out reason);
            operationCommitted |= spawned;
            if (spawned) reason = Text("Компактный столб: 9 TNT, без редстоун-блока.", "Compact column: 9 TNT, no redstone block.");
            return spawned;
        }
        /// <summary>
        /// True only for a trigger block of an unconsumed well; TrySpecial clears the mapping once
        /// it pays out.
        /// </summary>
        internal bool HasSpecial(MineBlock block) {
            return block != null && special.ContainsKey(block);
        }
        internal string SpecialId(MineBlock block) {
            Scenario scene;
            return block != null && special.TryGetValue(block, out scene) ? scene.Id : null;
        }
        /// <summary>
        /// Runs the deferred payout of a special block. The block is suspended first, and the
        /// finally block resumes it unless the payout was consumed, so a failed attempt leaves it
        /// able to be hit again.
        /// </summary>
        internal bool TrySpecial(MineBlock block, out string reason) {
            reason = null;
            Scenario scene;
            if (block == null || !special.TryGetValue(block, out scene)) return false;
            // An active scene refuses a second activation with a reason.
            if (scene.Active) {
                reason = Text("Событие уже запущено.", "The event has already started.");
                return false;
            }
            ENT_Player player = ENT_Player.GetPlayer();
            // A dead player or a source block the world will not suspend returns false with no
            // reason and without touching the scene.
            if (player == null || player.dead || !world.LuckySuspendSource(block)) return false;
            bool consumed = false;
            operationCommitted = false;
            try {
                // The giant-block ids only start the five-second countdown that Tick runs.
                if (scene.Id == "B103" || scene.Id == "B104") {
                    consumed = true;
                    scene.Active = true;
                    scene.Elapsed = 0f;
                    reason = Text("Большой блок откроется через 5 секунд.", "The giant block will open in 5 seconds.");
                } else {
                    Vector3 at = block.transform.position;
                    // B101 fires a 20-charge TNT burst 3.5 × Scale above the trigger block.
                    if (scene.Id == "B101") consumed = TntBurst(at + Vector3.up * (3.5f * Scale), 20, player, out reason);
                    else {
                        // B100 gives 192 steaks, split by Rewards into stacks; any other well id
                        // gives the large rich set.
                        IList<Reward> rewards = scene.Id == "B100"
                            ? new[] { new Reward("WK_MineKnuckleCookedBeef", 192) } : RichRewards(true);
                        consumed = Rewards(at + Vector3.up * (3.5f * Scale), rewards, player, out reason);
                    }
                    if (consumed) {
                        scene.Active = true;
                        scene.Elapsed = 0f;
                        if (scene.Id != "B101") Festive(at + Vector3.up * (2f * Scale), 48);
                        reason = scene.Id == "B100" ? Text("Еда из колодца: 192 стейка вместо картофеля.", "Well food: 192 steaks replace the potatoes.")
                            : scene.Id == "B101" ? Text("Взрывное желание: 20 TNT!", "Explosive wish: 20 TNT!")
                            : Text("Награда из колодца!", "Well reward!");
                    }
                }
                // On consumption the trigger is unregistered, the world commits the source block,
                // and the scene loses its trigger. Tick then disposes the holder and label on its
                // next pass.
                if (consumed) {
                    special.Remove(block);
                    world.LuckyCommitSource(block);
                    scene.Trigger = null;
                    MinecraftAudio.Break(BlockKind.LuckyBlock, block.transform.position);
                    Survival.ExhaustAction(0.005f);
                }
                return consumed;
            } catch (Exception exception) {
                // A payout that committed before throwing still counts, and the scene is marked
                // Active and detached, so it cannot pay out twice.
                consumed |= operationCommitted;
                plugin.Error("Lucky special interaction", exception);
                if (consumed) {
                    special.Remove(block);
                    world.LuckyCommitSource(block);
                    scene.Trigger = null;
                    scene.Active = true;
                }
                reason = consumed
                    ? Text("Событие запущено; повторной выдачи нет.", "The event was consumed; no duplicate grant was made.")
                    : Text("Активация не удалась; можно повторить.", "Activation failed; you can try again.");
                return consumed;
            } finally {
                // Resuming only unconsumed blocks means a successful or partly successful payout
                // never restores its trigger.
                if (!consumed) world.LuckyResumeSource(block);
            }
        }
        /// <summary>
        /// The per-frame entry point. Its order matters: effects, falling particles, mobs
        /// (including ambient swaps and mob projectiles), scene projectiles and orbs, skull and
        /// arrow shots, then scenarios and the cleanup of rewards.
        /// </summary>
        internal void Tick(ENT_Player player, float delta) {
            // A missing or dead player ends every event at once; a bad delta only skips this
            // frame.
            if (player == null || player.dead) { Clear(); return; }
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta <= 0f) return;
            TickEffects(player, delta);
            TickNextBatch(player, delta);
            TickMobs(player, delta);
            // Mob attacks and projectiles inside TickMobs can kill the player, so the later stages
            // check again rather than running on a dead player.
            if (player != null && !player.dead) TickBatch126Scenes(player, delta);
            if (player != null && !player.dead) Tick127(player, delta);
            if (player == null || player.dead) { Clear(); return; }
            // Walks scenarios backward so disposal by index stays valid.
            for (int i = scenarios.Count - 1; i >= 0; i--) {
                Scenario scene = scenarios[i];
                // An inactive scene without a trigger (its block was lost) has nothing left to do
                // and is disposed.
                if (!scene.Active && scene.Trigger == null) { DisposeScenario(scene); scenarios.RemoveAt(i); continue; }
                if (scene.Label != null) {
                    // Giant scenes show a countdown with one decimal in invariant format: at
                    // Elapsed 1.26 the label reads 3.7. Other scenes keep their prompt.
                    scene.Label.SetText(scene.Active && scene.Giant != null
                        ? Text("ОТКРЫТИЕ ", "OPENING ") + Mathf.Max(0f, 5f - scene.Elapsed).ToString("0.0", CultureInfo.InvariantCulture)
                        : Text("УДАРЬ LUCKY-БЛОК", "HIT THE LUCKY BLOCK"));
                    scene.Label.Face(player.cam);
                }
                if (!scene.Active) continue;
                scene.Elapsed += delta;
                // An active scene without a giant is a consumed well, which is disposed on the
                // tick after its payout.
                if (scene.Giant == null) { DisposeScenario(scene); scenarios.RemoveAt(i); continue; }
                // The crack stage is the whole seconds elapsed, capped at 4, so meshes 1, 3, 5, 7
                // and 9 appear in turn; they only change when the stage does.
                int stage = Mathf.Clamp((int)scene.Elapsed, 0, 4);
                if (stage != scene.Stage) {
                    scene.Stage = stage;
                    if (scene.Cracks != null) {
                        scene.Cracks.enabled = true;
                        scene.Cracks.GetComponent<MeshFilter>().sharedMesh = ToolAssets.CrackMesh(stage * 2 + 1);
                        scene.Cracks.sharedMaterial = ToolAssets.CrackMaterial(stage * 2 + 1);
                    }
                }
                // At five seconds the giant is removed first and physics is synced, so its
                // collider no longer blocks the space checks for the finale.
                if (scene.Elapsed < 5f) continue;
                Vector3 center = scene.Giant.transform.position;
                scene.Giant.SetActive(false);
                UnityEngine.Object.Destroy(scene.Giant);
                scene.Giant = null;
                Physics.SyncTransforms();
                string failure;
                // B104 ends in a 15-charge TNT burst at the giant's centre; the other id ends with
                // the large rich rewards and 80 sparks. A failed finale only reports a status
                // message, and the scene is disposed either way.
                bool finished = scene.Id == "B104" ? TntBurst(center, 15, player, out failure)
                    : Rewards(center, RichRewards(true), player, out failure);
                if (finished && scene.Id == "B103") Festive(center, 80);
                if (!finished) plugin.Status(Text("Развязка остановлена: ", "Finale stopped: ") + failure);
                DisposeScenario(scene);
                scenarios.RemoveAt(i);
            }
            // Drops that the player has stored, or that were destroyed, are forgotten, so Clear
            // never deletes items the player already owns.
            for (int i = nativeRewards.Count - 1; i >= 0; i--)
                if (nativeRewards[i] == null || StoredItems.Contains(nativeRewards[i].itemData)) nativeRewards.RemoveAt(i);
        }
        /// <summary>
        /// Unregisters the trigger, disposes the label and hides and destroys the holder. The
        /// scene's blocks stay, since they belong to ownedBlocks.
        /// </summary>
        void DisposeScenario(Scenario scene) {
            if (scene.Trigger != null) special.Remove(scene.Trigger);
            if (scene.Label != null) { scene.Label.Dispose(); scene.Label = null; }
            if (scene.Object != null) { scene.Object.SetActive(false); UnityEngine.Object.Destroy(scene.Object); }
        }
        /// <summary>
        /// Shifts every root-parented object vertically by amount and syncs physics. Strike points
        /// kept in Root-local space move with it.
        /// </summary>
        internal void Offset(float amount) {
            if (root == null) return;
            root.transform.position += Vector3.up * amount;
            OffsetBatch126Scenes(amount);
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Removes everything this runner made: scenes and trigger mappings, placed blocks, TNT
        /// charges, unclaimed drops, effects, particles, mobs, scene projectiles and shots. Root
        /// goes last, so children still under it are destroyed with it.
        /// </summary>
        internal void Clear() {
            foreach (Scenario scene in scenarios) DisposeScenario(scene);
            scenarios.Clear();
            special.Clear();
            // The world removes the tracked blocks as a batch; blocks already mined are skipped as
            // null entries.
            world.LuckyRemoveBatch(ownedBlocks);
            ownedBlocks.Clear();
            world.LuckyClearCharges();
            // Only drops still lying in the world are destroyed; items the player stored are kept.
            foreach (Item_Object reward in nativeRewards)
                if (reward != null && reward.itemData != null && !StoredItems.Contains(reward.itemData)) {
                    reward.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(reward.gameObject);
                }
            nativeRewards.Clear();
            ClearEffects();
            ClearNextBatch();
            ClearMobs();
            ClearBatch126Scenes();
            Clear127();
            // The root is hidden before Destroy, which only takes effect at the end of the frame,
            // so it does not linger visibly.
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); root = null; }
            operationCommitted = false;
        }
        /// <summary>
        /// After Clear, the static asset caches shared by the lucky event code are released too, so
        /// this should be the last call on the runner.
        /// </summary>
        public void Dispose() {
            Clear();
            LuckyEventGeometry.Dispose();
            LuckyNextBatchAssets.Dispose();
            LuckyBatch126Assets.Dispose();
            DisposeMobAssets();
        }

        /// <summary>
        /// Published groups, oldest first. Eviction removes from index 0, and TickMobs walks the
        /// list backward.
        /// </summary>
        readonly List<MobGroup> mobGroups = new List<MobGroup>();
        /// <summary>
        /// Witch bottles in flight, capped at 24 by MobPotion.
        /// </summary>
        readonly List<WitchBottle> witchBottles = new List<WitchBottle>();
        readonly LuckyMobHearts mobHearts = new LuckyMobHearts();
        readonly LuckyMobDeathVisual mobDeathVisual = new LuckyMobDeathVisual();
        readonly RaycastHit[] witchBottleHits = new RaycastHit[64];
        /// <summary>
        /// Fireballs and spit in flight, capped at 24 by LaunchMobProjectile.
        /// </summary>
        readonly List<MobProjectile> mobProjectiles = new List<MobProjectile>();
        readonly RaycastHit[] mobProjectileHits = new RaycastHit[64];
        readonly List<FallingParticle> fallingParticles = new List<FallingParticle>();
        readonly List<LightningVisual> lightningVisuals = new List<LightningVisual>();
        readonly List<BedrockSign> bedrockSigns = new List<BedrockSign>();
        /// <summary>
        /// Fireball materials cached by projectile type, shared statically and destroyed in
        /// DisposeMobProjectileAssets.
        /// </summary>
        static readonly Dictionary<bool, Material> mobProjectileMaterials =
            new Dictionary<bool, Material>();
        /// <summary>
        /// Sums the member lists, so dead mobs still waiting for removal count toward the active
        /// limit.
        /// </summary>
        int MobCount {
            get {
                int count = 0;
                foreach (MobGroup group in mobGroups) count += group.Members.Count;
                return count;
            }
        }
        /// <summary>
        /// Spawns the creature plan for an event id. The oldest groups are evicted until the plan
        /// fits, and then every mob must configure, or the new group is removed and the exception
        /// rethrown.
        /// </summary>
        bool Mobs(string id, Vector3 origin, ENT_Player player, out string reason) {
            reason = null;
            var plan = LuckyMobRules.Plan(id, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
            if (plan.Count == 0) {
                reason = Text("Сценарий существ не найден.", "Creature scenario not found."); return false;
            }
            bool cleared = false;
            while (MobCount + plan.Count > LuckyMobRules.ActiveLimit && mobGroups.Count > 0) {
                RemoveMobGroup(mobGroups[0]);
                mobGroups.RemoveAt(0);
                cleared = true;
            }
            // NamedLlamas is set before CreateMob runs, so llamas in this group get no viewer
            // names and can take the llama names chosen below.
            var group = new MobGroup { NamedLlamas = id == "B072" };
            try {
                foreach (LuckyMobSpawn spec in plan) {
                    Vector3 position = origin + new Vector3(spec.X, spec.Y - 0.45f, spec.Z) * Scale;
                    if (CreateMob(group, spec, position, player) == null)
                        throw new InvalidOperationException("Mob configuration failed.");
                }
                // B070 chains every member onto the one before it, giving a single stack in plan
                // order.
                if (id == "B070") { for (int i = 1; i < group.Members.Count; i++) group.Members[i].Mount = group.Members[i - 1]; }
                if (id == "B072") {
                    foreach (LuckyMobEntity mob in group.Members) {
                        string name = LuckyMobMorePlans.LlamaNames[UnityEngine.Random.Range(0, LuckyMobMorePlans.LlamaNames.Length)];
                        // Each llama gets a random name from LlamaNames; duplicates within a group
                        // are possible, since names are drawn with replacement.
                        group.CustomNames.Add(mob, name); group.Labels[mob].SetText(name);
                    }
                }
                // Committed before publishing, so a failure in the lightning or hearts below keeps
                // the mobs and consumes the block.
                operationCommitted = true;
                mobGroups.Add(group);
                mobOwner = this;
                foreach (LuckyMobEntity mob in group.Members) mob.Activate(player);
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                if (id == "B062") Lightning(origin, player);
                // Heart particles appear at the origin for the three ids listed.
                if (id == "B075" || id == "B076" || id == "B077")
                    mobHearts.Emit(Root, origin, world.Layer, Scale);
                reason = cleared ? Text("Существа появились; самые старые группы убраны по лимиту 160.",
                    "Creatures spawned; the oldest groups were cleared at the 160-creature limit.") : null;
                return true;
            } catch {
                if (!operationCommitted) RemoveMobGroup(group);
                throw;
            }
        }
        /// <summary>
        /// Builds one mob under an inactive holder with a random yaw and returns it; callers call
        /// Activate once the group is published. On failure the half-built mob is removed and the
        /// exception rethrown.
        /// </summary>
        LuckyMobEntity CreateMob(MobGroup group, LuckyMobSpawn spec, Vector3 position, ENT_Player player) {
            var holder = new GameObject("MineKnuckle " + spec.Kind);
            holder.SetActive(false);
            holder.transform.SetParent(Root, false);
            holder.transform.position = position;
            holder.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            LuckyMobEntity mob = null;
            try {
                mob = holder.AddComponent<LuckyMobEntity>();
                // Added to the group before Configure, so a throw inside Configure is cleaned up
                // through RemoveMob, which also releases labels and names.
                group.Members.Add(mob);
                mob.Configure(this, spec, Scale, world.Layer, player);
                // A bat with variant −69 gets no label; every other mob gets one floating 0.25 ×
                // Scale above its body.
                if (spec.Kind != LuckyMobKind.Bat || spec.Variant != -69) {
                    LuckyPixelLabel label = LuckyEventGeometry.Label(holder.transform,
                        Vector3.up * (mob.Body.height + 0.25f * Scale), world.Layer, Scale * 0.65f);
                    group.Labels.Add(mob, label);
                    // Viewer names go to every kind except Bob, the killer rabbit, the wither and
                    // llamas in a named-llama group. Skeletons draw with the flag set.
                    if (spec.Kind != LuckyMobKind.Bob && spec.Kind != LuckyMobKind.KillerRabbit
                        && spec.Kind != LuckyMobKind.Wither
                        && (!group.NamedLlamas || spec.Kind != LuckyMobKind.Llama)) {
                        group.CustomNames[mob] = viewerNames.Draw(spec.Kind == LuckyMobKind.Skeleton); }
                    string custom;
                    // A custom name is shown as a viewer name; otherwise the label shows the
                    // localized kind name, which TickMobs refreshes.
                    if (group.CustomNames.TryGetValue(mob, out custom)) label.SetViewerName(custom);
                    else label.SetText(LuckyMobRules.Name(spec.Kind, ModText.Russian));
                }
                return mob;
            } catch {
                if (mob != null) RemoveMob(group, mob); else UnityEngine.Object.Destroy(holder);
                throw;
            }
        }
        /// <summary>
        /// Rallies defenders. When the player hits a hostile mob, every defender within 100 units
        /// of the player attacks that mob. When anything else hits a friendly mob, defenders within
        /// 100 units of the victim attack the attacker. The player hitting a friendly mob rallies
        /// no one.
        /// </summary>
        internal void MobAttacked(LuckyMobEntity victim, GameEntity attacker) {
            if (victim == null || attacker == null) return;
            if (attacker is ENT_Player) {
                if (victim.Friendly) return;
                foreach (MobGroup group in mobGroups) foreach (LuckyMobEntity member in group.Members)
                    if (member != null && member.CanDefend && Vector3.Distance(member.transform.position, attacker.transform.position) < 100f) member.Engage(victim);
            } else if (victim.Friendly) {
                foreach (MobGroup group in mobGroups) foreach (LuckyMobEntity member in group.Members)
                    if (member != null && member.CanDefend && Vector3.Distance(member.transform.position, victim.transform.position) < 100f) member.Engage(attacker);
            }
        }
        /// <summary>
        /// A contact attack by a lucky mob. It needs a living source whose kind and scale allow
        /// contact attacks, and a living, damageable target that is not a god-mode or noclip
        /// player.
        /// </summary>
        internal void MobStrike(LuckyMobEntity source, GameEntity target) {
            if (source == null || source.dead || target == null || target.dead || !target.damageable ||
                !LuckyMobRules.CanContactAttack(source.Kind, source.ModelScale)) return;
            var player = target as ENT_Player;
            if (player != null && (player.GetGodmode() || player.noclip)) return;
            // Damage is the kind's damage units times the source's HealthUnit.
            float unit = source.HealthUnit, damage = LuckyMobRules.DamageUnits(source.Kind) * unit;
            Vector3 diff = target.transform.position - source.transform.position;
            // The knockback direction is horizontal with y fixed at 0.15 before normalising,
            // giving a slight upward lift (about 8.5 degrees when the horizontal gap is 1).
            diff.y = 0.15f; diff.Normalize();
            var info = Damageable.DamageInfo.CreateDamageInfo(damage, "Melee",
                new List<string> { "mineknuckle_mob", "enemy", "LightAttack" }, source);
            info.position = target.transform.position; info.direction = diff; info.force = Vector3.zero;
            info.sourceObject = source.gameObject;
            // The damage is recorded before it is applied, so anything triggered by the damage
            // call can already find the record.
            LuckyMobDamage.Record(info, damage);
            target.Damage(info);
            // Knockback applies only to targets that survive, at 12 times the kind and scale
            // multiplier. Hitting the player then sends nearby defenders after the attacker.
            if (target != null && !target.dead) target.AddForce(diff * (12f *
                LuckyMobRules.AttackForceMultiplier(source.Kind, source.ModelScale)), "");
            if (player != null) foreach (MobGroup group in mobGroups) foreach (LuckyMobEntity member in group.Members)
                if (member != null && member.CanDefend && Vector3.Distance(member.transform.position, player.transform.position) < 100f) member.Engage(source);
        }
        /// <summary>
        /// Static hook for attacks on the player. Only the current player counts, and living
        /// attackers other than the player itself draw the mobs of mobOwner that are within 100
        /// units.
        /// </summary>
        internal static void MobOwnerAttacked(ENT_Player player, GameEntity attacker) {
            if (mobOwner == null || player == null || player != ENT_Player.GetPlayer() || attacker == null || attacker == player || attacker.dead) return;
            foreach (MobGroup group in mobOwner.mobGroups) foreach (LuckyMobEntity member in group.Members)
                if (member != null && member.CanDefend && Vector3.Distance(member.transform.position, player.transform.position) < 100f) member.Engage(attacker);
        }
        /// <summary>
        /// Kills the mob before blasting. Creepers with a negative variant (ambient ones) use the
        /// ordinary creeper blast; others use the lucky explosion at 0.6 × Scale above their feet.
        /// </summary>
        internal void DetonateMob(LuckyMobEntity source, ENT_Player player) {
            if (source == null || source.dead) return;
            Vector3 center = source.transform.position + Vector3.up * Scale * 0.6f;
            source.Kill("explosion", (Damageable.DamageInfo)null);
            if (source.Variant < 0) world.OrdinaryCreeperBlast(center, player, registry);
            else world.LuckyExplode(center, player, registry);
        }
        /// <summary>
        /// A witch throws a potion at its current target. Throws need a living caster, target and
        /// player, and are refused while 24 bottles are in flight.
        /// </summary>
        internal void MobPotion(LuckyMobEntity caster, ENT_Player player) {
            if (caster == null || caster.dead || caster.Target == null || caster.Target.dead || player == null || player.dead || witchBottles.Count >= 24) return;
            // The potion cycles every 3 s of the caster's age: window 0 uses catalog entry 3,
            // window 1 entry 5 and window 2 entry 1. At age 7, for example, the window is 2.
            PotionDefinition potion = PotionRules.Catalog[((int)(caster.Age / 3f) % 3) == 0 ? 3 : ((int)(caster.Age / 3f) % 3) == 1 ? 5 : 1];
            var o = PotionAssets.Visual(Root, world.Layer, potion.Id); o.transform.localScale = Vector3.one * 0.24f;
            Vector3 start = caster.AimPoint + caster.transform.forward * (0.45f * Scale), end = caster.Target.transform.position + Vector3.up * 0.8f * Scale;
            // Flight time is distance over 8 × Scale, clamped to 0.45–1.8 s. The extra upward 10 ×
            // Scale × flight cancels the 20 × Scale gravity in TickWitchBottles, since both come
            // to 10t².
            float flight = Mathf.Clamp(Vector3.Distance(start, end) / (8f * Scale), 0.45f, 1.8f);
            Vector3 velocity = (end - start) / flight + Vector3.up * (10f * Scale * flight);
            o.transform.position = start; o.SetActive(true);
            witchBottles.Add(new WitchBottle { Object = o, Velocity = velocity, Caster = caster, Potion = potion });
            MinecraftAudio.Pearl(start, false);
        }
        /// <summary>
        /// Advances mobs in substeps. Ambient swaps run first, then every group's members step,
        /// riders snap to mounts, groups that are empty or have lost their primary or lease are
        /// dropped, and witch bottles, mob projectiles and death visuals advance. A player death at
        /// any point clears every mob.
        /// </summary>
        void TickMobs(ENT_Player player, float delta) {
            if (player == null || player.dead) { ClearMobs(); return; }
            TickAmbient(player);
            // The frame is clamped by the rules and then split into steps of at most 0.04 s: a 0.1
            // s frame runs as 0.04, 0.04 and 0.02.
            float frame = LuckyMobRules.ClampedDelta(delta);
            if (frame <= 0f) return;
            mobHearts.Tick(player.cam, frame, Scale);
            while (frame > 0.00001f) {
                float h = Mathf.Min(frame, 0.04f);
                frame -= h;
                for (int g = mobGroups.Count - 1; g >= 0; g--) {
                    MobGroup group = mobGroups[g];
                    // Groups whose lease lost its room or native are removed before any member
                    // steps.
                    if (group.Ambient != null && !group.Ambient.OwnerAlive) {
                        RemoveMobGroup(group);
                        mobGroups.RemoveAt(g);
                        continue;
                    }
                    for (int m = group.Members.Count - 1; m >= 0; m--) {
                        LuckyMobEntity mob = group.Members[m];
                        // A destroyed or deactivated mob is removed without death effects.
                        if (mob == null) { RemoveMob(group, mob); continue; }
                        if (!mob.gameObject.activeInHierarchy) { RemoveMob(group, mob); continue; }
                        // DeathHandled makes loot, experience and splitting run once per death,
                        // even though a dead mob stays in the list for another second.
                        if (mob.dead && !mob.DeathHandled) { mob.DeathHandled = true; OnMobDeath(group, mob, player); }
                        // After a second of being dead the mob shows its death visual and is
                        // removed. Living mobs farther than 500 × Scale from the player are
                        // removed silently; all others take a step.
                        if (mob.dead && mob.DeadAge >= 1f) {
                            mobDeathVisual.Emit(Root, mob.transform.position,
                                Scale * Mathf.Max(0.5f, mob.ModelScale), 0f);
                            RemoveMob(group, mob);
                        } else if (!mob.dead && Vector3.Distance(mob.transform.position, player.transform.position) > 500f * Scale) RemoveMob(group, mob);
                        else { mob.Step(player, h); if (player.dead) break; }
                    }
                    // Riders are set on their mounts after all members stepped: at 0.75 of the
                    // mount's body height, 0.65 × Scale lower for skeletons, and with the mount's
                    // rotation.
                    foreach (LuckyMobEntity mob in group.Members) if (mob != null && !mob.dead && mob.Mount != null && !mob.Mount.dead) {
                        mob.transform.position = mob.Mount.transform.position + Vector3.up * (mob.Mount.Body.height * 0.75f - (mob.Kind == LuckyMobKind.Skeleton ? 0.65f * Scale : 0f));
                        mob.transform.rotation = mob.Mount.transform.rotation;
                    }
                    // Losing the primary ends the encounter, and RemoveMobGroup then ends the
                    // lease, which restores or destroys the native.
                    if (group.Members.Count == 0 || (group.Ambient != null && group.Ambient.PrimaryGone)) {
                        RemoveMobGroup(group); mobGroups.RemoveAt(g);
                    }
                    if (player.dead) break;
                }
                if (player.dead) { ClearMobs(); return; }
                TickWitchBottles(player, h);
                if (player.dead) { ClearMobs(); return; }
                TickMobProjectiles(player, h);
                if (player.dead) { ClearMobs(); return; }
                mobDeathVisual.Tick(h, player.cam);
            }
            // Labels are refreshed once per frame, not per substep. Kind names follow the current
            // language, and custom names are left alone.
            foreach (MobGroup group in mobGroups)
                foreach (KeyValuePair<LuckyMobEntity, LuckyPixelLabel> label in group.Labels) {
                    if (label.Key == null || label.Value == null) continue;
                    if (!group.CustomNames.ContainsKey(label.Key))
                        label.Value.SetText(LuckyMobRules.Name(label.Key.Kind, ModText.Russian));
                    label.Value.Face(player.cam);
                }
            // Mobs moved their transforms directly, so physics is synced once before other systems
            // query colliders this frame.
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Death side effects. The lease is marked won if the dying mob is the primary, experience
        /// is spawned, splitting kinds produce children, and loot is rolled and dropped. A failed
        /// drop is ignored.
        /// </summary>
        void OnMobDeath(MobGroup group, LuckyMobEntity mob, ENT_Player player) {
            if (group.Ambient != null && group.Ambient.Primary == mob) group.Ambient.Defeated = true;
            SpawnExperience(mob.transform.position,
                CreatureExperience.Mob(mob.Kind, mob.ModelScale, UnityEngine.Random.Range(0, 3)));
            int split = LuckyMobRules.SplitCount(mob.Kind, mob.ModelScale);
            // Splitting never evicts: children appear only when all of them fit under the limit.
            // They are appended to the end of Members, past TickMobs' backward index, so they do
            // not step until the next substep.
            if (split > 0 && MobCount + split <= LuckyMobRules.ActiveLimit) {
                float nextScale = LuckyMobRules.SplitScale(mob.ModelScale);
                for (int i = 0; i < split; i++) {
                    // Two children spawn 0.6 to either side, scaled by the smaller size, with
                    // health fitted to that size.
                    LuckyMobEntity child = CreateMob(group, new LuckyMobSpawn(mob.Kind, 0f, 0f, 0f, nextScale, 0, false, -1),
                        mob.transform.position + new Vector3(i == 0 ? -0.6f : 0.6f, 0.2f, 0f) * nextScale * Scale, player);
                    child.ConfigureSplitHealth(nextScale);
                    child.Activate(player);
                }
            }
            var rewards = new List<Reward>();
            // Passing whether the mob split, whether it burned and whether the player killed it
            // lets the loot rules vary the drops by how the mob died.
            foreach (MobLoot loot in LuckyMobLoot.Roll(mob.Kind, mob.Variant, mob.BurningAtDeath, split == 0, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)), mob.KilledByPlayer))
                rewards.Add(new Reward(loot.Id, loot.Count));
            if (rewards.Count > 0) { string ignored; Rewards(mob.transform.position, rewards, player, out ignored); }
        }
        /// <summary>
        /// Moves each bottle with a sphere cast of radius 0.07 × Scale, ignoring its caster, held
        /// and stored items, and triggers without an entity. A hit splashes the potion at the
        /// contact point; a full hit buffer or an age over 8 s just removes the bottle.
        /// </summary>
        void TickWitchBottles(ENT_Player player, float delta) {
            for (int i = witchBottles.Count - 1; i >= 0; i--) {
                WitchBottle bottle = witchBottles[i];
                if (bottle.Object == null) { witchBottles.RemoveAt(i); continue; }
                Vector3 point = bottle.Object.transform.position, step = bottle.Velocity * delta; float distance = step.magnitude;
                int best = -1; float nearest = distance; bottle.Age += delta;
                int count = distance > 0.0001f ? Physics.SphereCastNonAlloc(point, 0.07f * Scale, step / distance,
                    witchBottleHits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide) : 0;
                for (int h = 0; h < count; h++) { Collider collider = witchBottleHits[h].collider;
                    if (collider == null || collider.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(collider)) continue;
                    GameEntity entity = BlastCombat.Entity(collider);
                    if (bottle.Caster != null && entity == bottle.Caster) continue;
                    if (collider.isTrigger && entity == null) continue;
                    if (witchBottleHits[h].distance < nearest) { nearest = witchBottleHits[h].distance; best = h; }
                }
                // A full buffer may hide closer hits, so the bottle is discarded without a splash
                // rather than splashing at the wrong place.
                bool fell = count == witchBottleHits.Length;
                if (best >= 0 | fell || bottle.Age > 8f) {
                    witchBottles.RemoveAt(i); bottle.Object.SetActive(false); UnityEngine.Object.Destroy(bottle.Object);
                    // The splash uses the bottle's own gate and the entity at the contact; the
                    // caller stops at once if the splash killed the player.
                    if (best >= 0 && !fell) { RaycastHit contact = PearlCollision.Contact(witchBottleHits[best], point, step, 0.07f * Scale); PotionRuntime.SplashAt(contact.point, bottle.Potion, player, bottle.Gate, 60f, BlastCombat.Entity(contact.collider), bottle.Caster, null); }
                    if (player.dead) return;
                } else { bottle.Object.transform.position = point + step; bottle.Object.transform.Rotate(Vector3.forward, delta * 220f, Space.Self); bottle.Velocity += Vector3.down * (20f * Scale * delta); }
            }
        }
        /// <summary>
        /// Removes one mob and everything tied to it. The object-cast comparisons check real
        /// references rather than Unity's destroyed-object equality, so a mob whose GameObject is
        /// already gone still has its name, label and dictionary entries cleaned up.
        /// </summary>
        void RemoveMob(MobGroup group, LuckyMobEntity mob) {
            // A true null entry is simply dropped from the list.
            if ((object)mob == null) { group.Members.Remove(null); return; }
            // Losing the primary by any route (death cleanup, distance or destruction) flags the
            // lease, and TickMobs removes the group later in the same substep.
            if (group.Ambient != null && (object)group.Ambient.Primary == (object)mob) group.Ambient.PrimaryGone = true;
            string custom; LuckyPixelLabel label;
            if (group.CustomNames.TryGetValue(mob, out custom)) viewerNames.Release(custom);
            if (group.Labels.TryGetValue(mob, out label)) { label.Dispose(); group.Labels.Remove(mob); }
            group.Members.Remove(mob);
            // Remove is called only when the Unity object still exists; the name entry is dropped
            // either way.
            if (mob != null) mob.Remove(); group.CustomNames.Remove(mob);
        }
        /// <summary>
        /// Releases names, disposes labels, removes members and ends the lease. It does not touch
        /// mobGroups, so every caller removes the group from that list itself.
        /// </summary>
        void RemoveMobGroup(MobGroup group) {
            foreach (string name in group.CustomNames.Values) viewerNames.Release(name);
            foreach (LuckyPixelLabel label in group.Labels.Values) label.Dispose();
            group.Labels.Clear();
            group.CustomNames.Clear();
            foreach (LuckyMobEntity mob in group.Members) if (mob != null) mob.Remove();
            group.Members.Clear();
            if (group.Ambient != null) { group.Ambient.End(); group.Ambient = null; }
        }
        /// <summary>
        /// Drops queued ambient swaps, every group (each lease restores or destroys its native),
        /// hearts, death visuals, projectiles, audio and witch bottles.
        /// </summary>
        void ClearMobs() {
            pendingAmbient.Clear();
            foreach (MobGroup group in mobGroups) RemoveMobGroup(group);
            mobGroups.Clear(); mobHearts.Clear(); mobDeathVisual.Clear();
            ClearMobProjectiles();
            LuckyMobAudio.Clear();
            foreach (WitchBottle bottle in witchBottles)
                if (bottle.Object != null) { bottle.Object.SetActive(false); UnityEngine.Object.Destroy(bottle.Object); }
            witchBottles.Clear();
            // Only clears the static owner when it still points here, so clearing one runner
            // cannot disconnect another.
            if (mobOwner == this) mobOwner = null;
        }
        static void DisposeMobAssets() {
            LuckyMobAssets.Dispose();
            LuckyMobHearts.DisposeAssets();
            LuckyMobDeathVisual.DisposeAssets();
            DisposeMobProjectileAssets();
        }
        /// <summary>
        /// Small heart burst at a living pet, drawn at 0.55 of the normal heart scale.
        /// </summary>
        internal void PetHeart(LuckyMobEntity mob) { if (mob != null && !mob.dead) mobHearts.Emit(Root, mob.transform.position, world.Layer, Scale * 0.55f); }
        /// <summary>
        /// Returns the nearest living skeleton horse within 12 × Scale that the wolf can see, or
        /// null. Wolves that cannot defend never hunt.
        /// </summary>
        internal LuckyMobEntity FindWolfPrey(LuckyMobEntity wolf) {
            if (wolf == null || !wolf.CanDefend) return null; LuckyMobEntity nearest = null; float distance = 12f * Scale;
            foreach (MobGroup group in mobGroups) foreach (LuckyMobEntity member in group.Members) {
                if (member == null || member.dead || member.Kind != LuckyMobKind.SkeletonHorse) continue;
                float d = Vector3.Distance(wolf.transform.position, member.transform.position);
                if (d < distance && wolf.Visible(member)) { distance = d; nearest = member; }
            }
            return nearest;
        }
        /// <summary>
        /// Every defender within 100 units of the player attacks the target; the player itself and
        /// dead targets are ignored.
        /// </summary>
        internal void AlertWolfPack(GameEntity target, ENT_Player player) {
            if (target == null || target.dead || player == null || target == player) return;
            foreach (MobGroup group in mobGroups) foreach (LuckyMobEntity member in group.Members)
                if (member != null && member.CanDefend && Vector3.Distance(member.transform.position, player.transform.position) < 100f) member.Engage(target);
        }
        internal void MobFireball(LuckyMobEntity caster, ENT_Player player) {
            LaunchMobProjectile(caster, player, true); }
        internal void MobSpit(LuckyMobEntity caster, ENT_Player player) {
            LaunchMobProjectile(caster, player, false); }
        /// <summary>
        /// Shared launcher for fireballs and spit. A living caster and target and a living player
        /// are required, and at most 24 projectiles fly at once. Fireballs travel straight at
        /// FireballSpeed; spit takes an arc timed from the horizontal distance.
        /// </summary>
        void LaunchMobProjectile(LuckyMobEntity caster, ENT_Player player, bool fireball) {
            if (caster == null || caster.dead || caster.Target == null || caster.Target.dead || player == null || player.dead || mobProjectiles.Count >= 24) return;
            // The spawn point is pushed out past the caster's body radius, so the projectile does
            // not start inside its own collider.
            Vector3 origin = caster.AimPoint + caster.transform.forward * (caster.Body.radius + 0.2f * Scale);
            LuckyMobEntity mobTarget = caster.Target as LuckyMobEntity;
            ENT_Player playerTarget = caster.Target as ENT_Player;
            Vector3 targetPoint = mobTarget != null ? mobTarget.AimPoint :
                (playerTarget != null && playerTarget.cCon != null ? playerTarget.cCon.bounds.center :
                caster.Target.transform.position + Vector3.up * Scale);
            Vector3 direction = (targetPoint - origin).normalized;
            // A target at the muzzle gives no usable direction, so the caster's facing is used
            // instead.
            if (direction.sqrMagnitude < 0.01f) direction = caster.transform.forward;
            var o = ProjectileVisual(fireball);
            o.transform.position = origin;
            o.transform.localScale = Vector3.one * (fireball ? 0.85f : 1.6f) * Scale;
            Vector3 velocity = direction * LuckyMobProjectileRules.FireballSpeed * Scale;
            // Spit aims to arrive after the flight time the rules give for this horizontal
            // distance, with an upward term that offsets the gravity and fall step applied in
            // TickMobProjectiles.
            if (!fireball) {
                float flight = LuckyMobProjectileRules.SpitFlightTime(
                    new Vector2(targetPoint.x - origin.x, targetPoint.z - origin.z).magnitude, Scale);
                velocity = (targetPoint - origin) / flight + Vector3.up * (1.5f * Scale * flight);
            }
            mobProjectiles.Add(new MobProjectile { Object = o, Fireball = fireball, Caster = caster,
                Source = caster, Velocity = velocity });
            // Fireballs get a trigger sphere, a hitbox that points back to this runner and a
            // Damageable tag, so they can be struck and then matched by object in ReflectFireball.
            if (fireball) { o.AddComponent<SphereCollider>().isTrigger = true;
                o.AddComponent<LuckyFireballHitbox>().Owner = this;
                o.AddComponent<ObjectTagger>().tags = new List<string> { "Damageable" }; }
            Physics.SyncTransforms(); LuckyMobAudio.Special(caster.Kind, fireball ? "shoot" : "spit", origin);
        }
        /// <summary>
        /// Builds the visual for one projectile. Spit uses a model mesh and material from
        /// LuckyMobAssets; fireballs use the shared quad and a cached material created on first
        /// use.
        /// </summary>
        GameObject ProjectileVisual(bool fireball) {
            if (!fireball) {
                LuckyMobModel model = LuckySpitGeometryData.Get(); var o = new GameObject("Llama spit") { layer = world.Layer };
                o.transform.SetParent(Root, false); o.AddComponent<MeshFilter>().sharedMesh = LuckyMobAssets.Mesh("llama_spit", model.Root.Children[0], model.Width, model.Height, "mob_llama_spit"); var r = o.AddComponent<MeshRenderer>();
                r.sharedMaterial = LuckyMobAssets.Material("mob_llama_spit", -1, false, false, false); r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; return o;
            }
            // The quad is a unit square centred on the origin in the XY plane. Fireballs are
            // turned to the camera every step, so it always faces the viewer.
            if (mobProjectileMesh == null) {
                mobProjectileMesh = new Mesh { name = "Lucky mob projectile quad" };
                mobProjectileMesh.vertices = new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f), new Vector3(.5f, -.5f, 0f) };
                mobProjectileMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.one, new Vector2(1f, 0f) };
                mobProjectileMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; mobProjectileMesh.RecalculateNormals();
                mobProjectileMesh.RecalculateBounds(); }
            Material material;
            if (!mobProjectileMaterials.TryGetValue(fireball, out material)) {
                // Falls back to a second built-in shader and throws only when neither can be
                // found; the cached material is reused by later fireballs.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
                if (shader == null) throw new InvalidOperationException("Mob projectile sprite shader unavailable.");
                material = new Material(shader) { name = fireball ? "Minecraft fire charge" : "Minecraft llama spit",
                    mainTexture = MinecraftAssets.Texture(fireball ? "mob_fire_charge" : "mob_llama_spit") };
                mobProjectileMaterials.Add(fireball, material);
            }
            var owned = new GameObject(fireball ? "Ghast fireball" : "Llama spit") { layer = world.Layer };
            owned.transform.SetParent(Root, false);
            owned.AddComponent<MeshFilter>().sharedMesh = mobProjectileMesh;
            var renderer = owned.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false; return owned;
        }
        /// <summary>
        /// Moves each projectile with a sphere cast over its step, picks the nearest valid hit, and
        /// either applies the impact or moves on. Expired projectiles and those with a full hit
        /// buffer are removed without effect.
        /// </summary>
        void TickMobProjectiles(ENT_Player player, float delta) {
            for (int i = mobProjectiles.Count - 1; i >= 0; i--) {
                // Skips indices past the end in case the list shrank during an earlier iteration
                // of this loop.
                if (i >= mobProjectiles.Count) continue;
                MobProjectile shot = mobProjectiles[i];
                if (shot.Object == null) { mobProjectiles.RemoveAt(i); continue; }
                shot.Age += delta; Vector3 point = shot.Object.transform.position, step = shot.Velocity * delta;
                // Spit adds an extra per-step drop from the rules on top of its velocity, and its
                // velocity also gains gravity after each move.
                if (!shot.Fireball) step += Vector3.down *
                    LuckyMobProjectileRules.SpitFallStep(delta, Scale);
                float distance = step.magnitude; int best = -1; float nearest = distance;
                int count = distance > 0.0001f ? Physics.SphereCastNonAlloc(point, (shot.Fireball ? .2f : .18f) * Scale,
                    step / distance, mobProjectileHits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide) : 0;
                for (int h = 0; h < count; h++) { Collider c = mobProjectileHits[h].collider;
                    if (c == null || c.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(c) ||
                        c.gameObject == shot.Object) continue;
                    GameEntity hit = BlastCombat.Entity(c);
                    if (shot.Source != null && hit == shot.Source) continue;
                    // Triggers belonging to no entity are ignored, except those on a MineBlock,
                    // which stop projectiles.
                    if (c.isTrigger && hit == null && c.GetComponentInParent<MineBlock>() == null) continue;
                    if (mobProjectileHits[h].distance < nearest) { nearest = mobProjectileHits[h].distance; best = h; }
                }
                // A full hit buffer may hide the true nearest hit, so the projectile is removed
                // without an impact.
                bool fell = count == mobProjectileHits.Length;
                if (best >= 0 | fell || shot.Age >= LuckyMobProjectileRules.Lifetime) {
                    mobProjectiles.RemoveAt(i); shot.Object.SetActive(false); UnityEngine.Object.Destroy(shot.Object);
                    // Fireballs explode at the corrected contact point; spit damages only the
                    // entity it touched, at full exposure.
                    if (best >= 0 && !fell) {
                        RaycastHit contact = PearlCollision.Contact(mobProjectileHits[best], point, step, (shot.Fireball ? .2f : .18f) * Scale);
                        if (shot.Fireball) MobFireballImpact(shot, contact, player);
                        else MobProjectileDamage(shot, BlastCombat.Entity(contact.collider), contact.point, 1f, player);
                    }
                }
                else { shot.Object.transform.position = point + step; if (shot.Fireball && player.cam != null) shot.Object.transform.rotation = player.cam.transform.rotation; else if (!shot.Fireball && shot.Velocity.sqrMagnitude > .001f) shot.Object.transform.rotation = Quaternion.LookRotation(shot.Velocity); if (!shot.Fireball) shot.Velocity += Vector3.down * (LuckyMobProjectileRules.SpitGravity * Scale * delta); }
            }
            if (mobProjectiles.Count > 0) Physics.SyncTransforms();
        }
        /// <summary>
        /// Fireball blast. Every damageable entity within BlastRadius × Scale gets an exposure from
        /// the distance to its nearest collider point; the highest visible exposure across its
        /// colliders is kept. Then each gets damage, and the world applies the impact effect at the
        /// hit.
        /// </summary>
        void MobFireballImpact(MobProjectile shot, RaycastHit hit, ENT_Player player) {
            // The blast centre is lifted 0.03 × Scale off the surface, so line-of-sight tests do
            // not start inside the wall that was hit.
            Vector3 point = hit.point + hit.normal * .03f * Scale; float radius = LuckyMobProjectileRules.BlastRadius * Scale; var exposure = new Dictionary<GameEntity, float>();
            foreach (Collider collider in Physics.OverlapSphere(point, radius, -1, QueryTriggerInteraction.Collide)) {
                if (collider == null || collider.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(collider)) continue;
                GameEntity entity = BlastCombat.Entity(collider); if (entity == null || entity.dead || !entity.damageable) continue;
                Vector3 nearest = collider.ClosestPoint(point); float amount = LuckyMobProjectileRules.Exposure(Vector3.Distance(point, nearest), radius); if (amount <= 0f) continue;
                // The visibility test runs only when this collider would raise the entity's
                // exposure, which saves raycasts for entities with many colliders.
                float old; if (!exposure.TryGetValue(entity, out old) || amount > old) if (BlastCombat.Visible(point, nearest, collider, entity, false)) exposure[entity] = amount;
            }
            GameEntity impacted = BlastCombat.Entity(hit.collider);
            // The entity the fireball struck is flagged as a direct hit, which only matters for
            // reflected fireballs.
            foreach (var pair in exposure) MobProjectileDamage(shot, pair.Key, point, pair.Value, player, pair.Key == impacted);
            world.LuckyFireballImpact(point, hit.collider, hit.normal);
        }
        /// <summary>
        /// Deals projectile damage scaled by exposure. Missing, dead, non-damageable, god-mode or
        /// noclip targets take nothing.
        /// </summary>
        void MobProjectileDamage(MobProjectile shot, GameEntity target, Vector3 origin, float exposure, ENT_Player player, bool directHit = false) {
            if (target == null || target.dead || !target.damageable) return;
            var targetPlayer = target as ENT_Player;
            if (targetPlayer != null && (targetPlayer.GetGodmode() || targetPlayer.noclip)) return;
            // The base damage is computed from the player's max health, not the target's, so the
            // same projectile hits mobs and the player equally hard.
            float damage = LuckyMobProjectileRules.Damage(shot.Fireball, player.maxHealth, exposure);
            // A reflected fireball that hits its own ghast directly deals at least twice the
            // ghast's max health.
            if (directHit && shot.Reflected && target == shot.Caster &&
                shot.Caster.Kind == LuckyMobKind.Ghast)
                damage = Mathf.Max(damage, target.maxHealth * 2f);
            if (damage <= 0f) return;
            Vector3 direction = (target.transform.position - origin).normalized;
            var info = Damageable.DamageInfo.CreateDamageInfo(damage, shot.Fireball ? "explosion" : "Projectile",
                new List<string> { "mineknuckle_mob", shot.Reflected ? "player" : "enemy", "LightAttack" }, shot.Source);
            info.position = origin; info.direction = direction; info.force = Vector3.zero;
            LuckyMobDamage.Record(info, damage);
            target.Damage(info);
            if (target != null && !target.dead && shot.Fireball) target.AddForce((direction * 3f + Vector3.up) * exposure * Scale, "");
        }
        /// <summary>
        /// Sends a fireball back along the camera's forward direction. A shot can be reflected
        /// again only after 0.12 s, so one swing cannot reflect it several times.
        /// </summary>
        internal bool ReflectFireball(GameObject obj, ENT_Player player) {
            if (player == null || player.dead || player.cam == null || !MineKnucklePlugin.SimulationReady()) return false;
            // Making the player the Source changes who the shot ignores and whom damage is
            // credited to. Resetting Age gives the shot its full lifetime again, and the 0.12 ×
            // Scale nudge moves it out of the hitbox that was just struck.
            foreach (MobProjectile shot in mobProjectiles)
                if (shot.Fireball && shot.Object == obj && Time.time - shot.LastReflect >= 0.12f) {
                    shot.LastReflect=Time.time;shot.Reflected=true;
                    shot.Source = player;
                    shot.Age=0f;
                    shot.Velocity=player.cam.transform.forward*LuckyMobProjectileRules.FireballSpeed*Scale;shot.Object.transform.position+=player.cam.transform.forward*(0.12f*Scale);MinecraftAudio.Attack(shot.Object.transform.position,true);Physics.SyncTransforms();return true;
                }
            return false;
        }
        /// <summary>
        /// Hides and destroys every mob projectile, then empties the list.
        /// </summary>
        void ClearMobProjectiles() {
            foreach (MobProjectile shot in mobProjectiles) if (shot.Object != null) { shot.Object.SetActive(false); UnityEngine.Object.Destroy(shot.Object); }
            mobProjectiles.Clear();
        }
        /// <summary>
        /// Static cleanup of the cached fireball materials and quad mesh, shared by all runners.
        /// </summary>
        static void DisposeMobProjectileAssets() {
            foreach (Material material in mobProjectileMaterials.Values)
                if (material != null) UnityEngine.Object.Destroy(material);
            mobProjectileMaterials.Clear();
            if (mobProjectileMesh != null) UnityEngine.Object.Destroy(mobProjectileMesh);
            mobProjectileMesh = null;
        }

        /// <summary>
        /// The newer id set: the first four ids give block stacks, B081 to B085 drop one resource
        /// block, and B096 places bedrock with a sign.
        /// </summary>
        bool NextBatch(string id, Vector3 origin, ENT_Player player, out string reason) {
            switch (id) {
                case "B015": return Rewards(origin, new[] { new Reward(ItemCatalog.BlockId(BlockKind.Obsidian), LuckyNextBatchRules.ObsidianCount) }, player, out reason);
                case "B022": return Rewards(origin, new[] { new Reward(ItemCatalog.BlockId(BlockKind.HayBale), LuckyNextBatchRules.HayCount) }, player, out reason);
                case "B031": return Rewards(origin, new[] { new Reward(ItemCatalog.BlockId(BlockKind.Cake), LuckyNextBatchRules.CakeCount) }, player, out reason);
                case "B037": return Rewards(origin, new[] { new Reward(ItemCatalog.BlockId(BlockKind.Pumpkin), UnityEngine.Random.Range(8, 17)), new Reward(ItemCatalog.BlockId(BlockKind.JackOLantern), UnityEngine.Random.Range(8, 17)) }, player, out reason);
                case "B081": return FallingResource(id, BlockKind.IronBlock, origin, player, out reason);
                case "B082": return FallingResource(id, BlockKind.GoldBlock, origin, player, out reason);
                case "B083": return FallingResource(id, BlockKind.DiamondBlock, origin, player, out reason);
                case "B084": return FallingResource(id, BlockKind.EmeraldBlock, origin, player, out reason);
                case "B085": return FallingResource(id, BlockKind.LapisBlock, origin, player, out reason);
                case "B096": return BedrockProblem(origin, player, out reason);
                default:
                    reason = Text("Этот исход не входит в новую десятку.", "This outcome is not in the new batch.");
                    return false;
            }
        }
        /// <summary>
        /// Drops one resource block from FallingHeight × Scale above the origin. The event commits
        /// when the world accepts the block. B083 adds lightning; the others add particles and a
        /// sound chosen by id.
        /// </summary>
        bool FallingResource(string id, BlockKind kind, Vector3 origin, ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            MineBlock block;
            if (!world.LuckySpawnFallingBlock(kind, origin, LuckyNextBatchRules.FallingHeight * Scale, player, out block, out reason)) return false;
            operationCommitted = true;
            ownedBlocks.Add(block);
            structureCount++;
            if (id == "B083") Lightning(origin, player);
            else {
                EmitFallingParticles(origin, LuckyNextBatchRules.Visual(id));
                if (id == "B081") MinecraftAudio.Extinguish(origin);
                else if (id == "B082") LuckyNextBatchAssets.Sound("lucky_ghast_shoot", origin, 0.8f);
                else if (id == "B084") MinecraftAudio.Break(BlockKind.Grass, origin);
                else if (id == "B085") LuckyNextBatchAssets.Sound("lucky_swim", origin, 0.8f);
            }
            reason = id == "B083"
                ? Text("Алмазный блок падает с высоты 7 блоков; молния бьёт рядом с местом открытия.", "A diamond block falls from 7 blocks above; lightning strikes the opening point.")
                : Text("Ресурсный блок падает с высоты 7 блоков. После посадки его можно добыть.", "A resource block falls from 7 blocks above. Mine it after it lands.");
            return true;
        }
        /// <summary>
        /// Spawns a particle burst. BurstCount is given the current particle count, so the burst
        /// size can shrink as the list fills. Happy particles live 1.2 s, smoke 1.5 s and the rest
        /// 0.8 s; smoke is larger, and splash particles rise faster.
        /// </summary>
        void EmitFallingParticles(Vector3 origin, LuckyFallingVisual kind) {
            if (kind == LuckyFallingVisual.None) return;
            int count = LuckyNextBatchRules.BurstCount(fallingParticles.Count);
            for (int i = 0; i < count; i++) {
                var o = new GameObject("Lucky " + kind + " particle"); o.SetActive(false); o.layer = world.Layer; o.transform.SetParent(Root, false);
                MeshFilter filter = o.AddComponent<MeshFilter>(); MeshRenderer renderer = o.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                fallingParticles.Add(new FallingParticle { Object = o, Filter = filter, Renderer = renderer, Kind = kind,
                    Life = kind == LuckyFallingVisual.Happy ? 1.2f : kind == LuckyFallingVisual.Smoke ? 1.5f : 0.8f,
                    Size = (kind == LuckyFallingVisual.Smoke ? 0.30f : 0.16f) * Scale,
                    Velocity = (UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * (kind == LuckyFallingVisual.Splash ? 1.8f : 0.75f)) * Scale });
                // The entry just added is read back so its Frame and transform can be set after
                // the object was created.
                FallingParticle p = fallingParticles[fallingParticles.Count - 1];
                o.transform.position = origin + new Vector3(UnityEngine.Random.Range(-.5f,.5f), UnityEngine.Random.Range(0f,2f), UnityEngine.Random.Range(-.5f,.5f)) * Scale;
                o.transform.localScale = Vector3.one * p.Size; ENT_Player player = ENT_Player.GetPlayer(); if (player != null && player.cam != null) o.transform.rotation = player.cam.transform.rotation;
                LuckyNextBatchAssets.ParticleFrame(filter, renderer, kind, 0); p.Frame = 0; o.SetActive(true);
            }
        }
        /// <summary>
        /// Lightning strike. The gate can refuse the strike entirely. Otherwise players, denizens
        /// and lucky mobs in a box around the origin take lightning damage that bypasses shields
        /// and may catch fire, and then a visual bolt, a sound and a short-lived object are
        /// created.
        /// </summary>
        void Lightning(Vector3 origin, ENT_Player player) {
            var gate = new LuckyStrikeGate();
            if (!gate.TryCommit()) return;
            var victims = new HashSet<GameEntity>();
            // OverlapBox takes half sizes: the box centred 1.5 × Scale up reaches from 3 below to
            // 6 above the origin and 3 to each side (× Scale).
            foreach (Collider collider in Physics.OverlapBox(origin + Vector3.up * (1.5f * Scale),
                new Vector3(3f, 4.5f, 3f) * Scale, Quaternion.identity, -1, QueryTriggerInteraction.Collide)) {
                if (collider == null) continue;
                GameEntity entity = BlastCombat.Entity(collider);
                if (entity == null) continue;
                if (!(entity is ENT_Player) && !(entity is Denizen) && !(entity is LuckyMobEntity)) continue;
                if (!victims.Add(entity) || entity.dead || !entity.damageable) continue;
                var target = entity as ENT_Player;
                if (target != null && target.GetGodmode()) continue;
                // Damage depends on each entity's max health; god-mode players and entities for
                // which the rule returns zero or less are skipped.
                float damage = LuckyNextBatchRules.LightningDamage(entity.maxHealth); if (damage <= 0f) continue;
                var info = Damageable.DamageInfo.CreateDamageInfo(damage, "lightning",
                    new List<string> { "mineknuckle_lightning", "bypass_shield", "LightAttack" }, null);
                info.position = origin; info.direction = Vector3.down; info.force = Vector3.zero;
                // Each victim is damaged in its own try, so one failing entity does not stop the
                // rest of the strike.
                try {
                    entity.Damage(info);
                    if (entity != null && !entity.dead) {
                        float duration = LuckyNextBatchRules.FireDuration(entity.fireTimeMult);
                        if (duration > 0f) entity.AddEffect("fire", duration);
                    }
                } catch (Exception exception) { plugin.Error("Lucky lightning damage", exception); }
            }
            // The visual is tracked in lightningVisuals and destroyed after 0.35 s by
            // TickNextBatch.
            var owned = new GameObject("Lucky lightning strike") { layer = world.Layer }; owned.transform.SetParent(Root, false); owned.transform.position = origin;
            lightningVisuals.Add(new LightningVisual { Object = owned });
            LineRenderer line = owned.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.positionCount = 9;
            // Nine points rise 2.75 × Scale apart, with a sideways jitter of up to 0.8 and the
            // first point at the base, so the bolt reaches 22 × Scale.
            for (int i = 0; i < line.positionCount; i++) line.SetPosition(i, i == 0 ? Vector3.zero :
                new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), i * 2.75f, UnityEngine.Random.Range(-0.8f, 0.8f)) * Scale);
            line.startWidth = 0.25f * Scale; line.endWidth = 0.12f * Scale; line.sharedMaterial = LuckyNextBatchAssets.LightningMaterial();
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            for (int branchIndex = 0; branchIndex < 3; branchIndex++) {
                var branch = new GameObject("Lightning branch") { layer = world.Layer }; branch.transform.SetParent(owned.transform, false);
                LineRenderer branchLine = branch.AddComponent<LineRenderer>(); branchLine.useWorldSpace = false; branchLine.positionCount = 4;
                // Three side branches start at points 3, 4 and 5, alternate left and right, slant
                // forward or back, and run down 1.25 × Scale per segment.
                Vector3 anchor = line.GetPosition(3 + branchIndex); float side = branchIndex % 2 == 0 ? 1f : -1f;
                for (int j = 0; j < branchLine.positionCount; j++) branchLine.SetPosition(j, anchor + new Vector3(side * j * 0.9f, -j * 1.25f, (branchIndex - 1) * j * 0.55f) * Scale);
                branchLine.startWidth = 0.13f * Scale; branchLine.endWidth = 0.035f * Scale; branchLine.sharedMaterial = line.sharedMaterial;
                branchLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; branchLine.receiveShadows = false;
            }
            LuckyNextBatchAssets.Sound("lucky_thunder", origin, 0.9f);
        }
        /// <summary>
        /// Places one bedrock block in the source cell, with a plank sign on top facing away from
        /// the player and two label lines picked by a random variant.
        /// </summary>
        bool BedrockProblem(Vector3 position, ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            Cell cell = world.LuckyCell(position);
            BedrockSign sign = null;
            try {
                List<MineBlock> spawned;
                // The sign is built inside the placement callback, so it exists only for a block
                // that was actually created; a refused batch disposes any part already made.
                if (!world.LuckySpawnBatch(new[] { new LuckyBlockSpec(cell, BlockKind.Bedrock, 0) }, player, out spawned, out reason, blocks => {
                        MineBlock block = blocks[0];
                        sign = new BedrockSign { Block = block, Object = new GameObject("Bedrock problem sign"), Variant = UnityEngine.Random.Range(0, LuckyNextBatchRules.SignCount) };
                        sign.Object.layer = world.Layer; sign.Object.transform.SetParent(block.transform, false);
                        // The sign is parented to the block, so it moves and is destroyed with it;
                        // its rotation is relative to the block.
                        sign.Object.transform.localPosition = Vector3.up * 0.5f; sign.Object.transform.localRotation = Quaternion.LookRotation(Away(position, player));
                        LuckyEventGeometry.Box(sign.Object.transform, "Oak sign post", new Vector3(0f, 0.22f, 0f),
                            new Vector3(0.075f, 0.44f, 0.075f), BlockAssets.Material(BlockKind.Planks), world.Layer, false);
                        LuckyEventGeometry.Box(sign.Object.transform, "Oak sign board", new Vector3(0f, 0.57f, 0f),
                            new Vector3(0.95f, 0.42f, 0.08f), BlockAssets.Material(BlockKind.Planks), world.Layer, false);
                        sign.First = LuckyEventGeometry.Label(sign.Object.transform, new Vector3(0f, 0.65f, -0.045f), world.Layer, 0.42f);
                        sign.Second = LuckyEventGeometry.Label(sign.Object.transform, new Vector3(0f, 0.49f, -0.045f), world.Layer, 0.42f);
                        SetBedrockText(sign); })) {
                    if (sign != null) sign.Dispose();
                    return false;
                }
                // The block counts as a structure, and the sign joins bedrockSigns, where
                // TickNextBatch refreshes its text.
                operationCommitted = true;
                ownedBlocks.AddRange(spawned);
                structureCount++;
                bedrockSigns.Add(sign);
                reason = Text("Бедрок и табличка. Бедрок не добывается и не взрывается; убрать его можно кнопкой очистки событий.",
                    "Bedrock and a sign. Bedrock cannot be mined or exploded; remove it with Clear events.");
                return true;
            } catch { if (sign != null) sign.Dispose(); throw; }
        }
        /// <summary>
        /// The text is fetched anew from the variant on every call, so the sign follows the current
        /// language.
        /// </summary>
        static void SetBedrockText(BedrockSign sign) {
            sign.First.SetText(LuckyNextBatchRules.SignLine(sign.Variant, 0, ModText.Russian));
            sign.Second.SetText(LuckyNextBatchRules.SignLine(sign.Variant, 1, ModText.Russian));
        }
        /// <summary>
        /// Ages falling particles, lightning visuals and bedrock signs. This uses the raw delta, as
        /// Tick passes it.
        /// </summary>
        void TickNextBatch(ENT_Player player, float delta) {
            for (int i = fallingParticles.Count - 1; i >= 0; i--) {
                FallingParticle particle = fallingParticles[i]; particle.Age += delta;
                // Particles are removed when their object is gone or their life runs out.
                if (particle.Object == null || particle.Age >= particle.Life) { if (particle.Object != null) { particle.Object.SetActive(false); UnityEngine.Object.Destroy(particle.Object); } fallingParticles.RemoveAt(i); continue; }
                // The animation frame comes from the fraction of life used; the mesh and material
                // change only when the frame changes.
                float fraction = particle.Age / particle.Life; int frame = LuckyNextBatchRules.Frame(particle.Kind, fraction);
                if (frame != particle.Frame) { LuckyNextBatchAssets.ParticleFrame(particle.Filter, particle.Renderer, particle.Kind, frame); particle.Frame = frame; }
                if (particle.Kind == LuckyFallingVisual.Splash) particle.Velocity += Vector3.down * (Scale * 7f * delta);
                particle.Object.transform.localPosition += particle.Velocity * delta;
                // Particles shrink linearly to 35% of their starting size by the end of their
                // life.
                particle.Object.transform.localScale = Vector3.one * (particle.Size * (1f - 0.65f * fraction));
                if (player != null && player.cam != null) particle.Object.transform.rotation = player.cam.transform.rotation;
            }
            for (int i = lightningVisuals.Count - 1; i >= 0; i--) {
                LightningVisual visual = lightningVisuals[i]; visual.Age += delta;
                // Each bolt stays visible for 0.35 s.
                if (visual.Object == null || visual.Age >= 0.35f) { if (visual.Object != null) { visual.Object.SetActive(false); UnityEngine.Object.Destroy(visual.Object); } lightningVisuals.RemoveAt(i); }
            }
            for (int i = bedrockSigns.Count - 1; i >= 0; i--) {
                BedrockSign sign = bedrockSigns[i];
                // A sign whose block was mined, removed or destroyed is disposed along with it.
                if (sign.Block == null || sign.Object == null) { sign.Dispose(); bedrockSigns.RemoveAt(i); continue; }
                SetBedrockText(sign);
            }
        }
        /// <summary>
        /// Destroys every falling particle, lightning visual and bedrock sign.
        /// </summary>
        void ClearNextBatch() {
            foreach (FallingParticle particle in fallingParticles) if (particle.Object != null) { particle.Object.SetActive(false); UnityEngine.Object.Destroy(particle.Object); }
            fallingParticles.Clear();
            foreach (LightningVisual visual in lightningVisuals) if (visual.Object != null) { visual.Object.SetActive(false); UnityEngine.Object.Destroy(visual.Object); }
            lightningVisuals.Clear();
            foreach (BedrockSign sign in bedrockSigns) sign.Dispose();
            bedrockSigns.Clear();
        }

        /// <summary>
        /// Maps a schematic material to a block kind; a value without a case throws instead of
        /// placing the wrong block.
        /// </summary>
        static BlockKind BuildingKind(LuckyBuildingMaterial material) {
            switch (material) {
                case LuckyBuildingMaterial.Sandstone: return BlockKind.Sandstone;
                case LuckyBuildingMaterial.Gold: return BlockKind.GoldBlock;
                case LuckyBuildingMaterial.Stairs: return BlockKind.SandstoneStairs;
                case LuckyBuildingMaterial.Lucky: return BlockKind.LuckyBlock;
                case LuckyBuildingMaterial.Torch: return BlockKind.Torch;
            }
            throw new ArgumentException("Unknown building material.");
        }
        /// <summary>
        /// Owns the sign object and its two labels; Dispose frees the labels and then destroys the
        /// object.
        /// </summary>
        sealed class BedrockSign {
            internal MineBlock Block;
            internal GameObject Object;
            internal LuckyPixelLabel First;
            internal LuckyPixelLabel Second;
            internal int Variant;
            internal void Dispose() {
                if (First != null) First.Dispose();
                if (Second != null) Second.Dispose();
                if (Object != null) { Object.SetActive(false); UnityEngine.Object.Destroy(Object); }
            }
        }
        /// <summary>
        /// Places the temple (B095) or the fort schematic rotated to face away from the player. The
        /// spec count is checked against the 1024-block budget before placing, and stairs and
        /// torches are oriented in the placement callback.
        /// </summary>
        bool LuckyBuilding(string id, Vector3 position, ENT_Player player, out string reason) {
            if (!StructureBudget(out reason)) return false;
            bool temple = id == "B095";
            LuckyBuildingEntry[] entries = temple ? LuckyBuildingData.Temple : LuckyBuildingData.Fort;
            Cell origin = world.LuckyCell(position);
            Vector3 forward = Away(position, player);
            // Quarter turns of the whole building: 0 facing +Z, 1 for +X, 2 for −Z and 3 for −X.
            // Stair poses add this to their own turn.
            int buildingTurn = forward.x > 0.5f ? 1 : forward.x < -0.5f ? 3 : forward.z < -0.5f ? 2 : 0;
            var specs = new List<LuckyBlockSpec>();
            foreach (LuckyBuildingEntry entry in entries)
                specs.Add(new LuckyBlockSpec(Relative(origin, forward, entry.X, entry.Y, entry.Z),
                    BuildingKind(entry.Material), entry.Material == LuckyBuildingMaterial.Lucky ? 75 : 0));
            // StructureBudget only checks the current total, so a large schematic is checked again
            // with its own size added.
            if (ownedBlocks.Count + specs.Count > 1024) {
                reason = Text("Недостаточно места в лимите построек. Нажми «Убрать события».", "Structure budget is full. Click Clear events.");
                return false;
            }
            List<MineBlock> spawned;
            if (!world.LuckySpawnBatch(specs, player, out spawned, out reason, created => {
                    // Match absolute schematic grid cells to actual placed blocks.
                    var byCell = new Dictionary<Cell, MineBlock>();
                    foreach (MineBlock block in created) byCell.Add(block.Cell, block);
                    foreach (LuckyBuildingEntry entry in entries) {
                        Cell cell = Relative(origin, forward, entry.X, entry.Y, entry.Z);
                        // Both lookups index by the same cells the specs used, so a cell missing
                        // from the created blocks throws here. Each torch is mounted on the block
                        // directly below its cell.
                        if (entry.Material == LuckyBuildingMaterial.Stairs)
                            SandstoneStairsAssets.SetPose(byCell[cell].gameObject,
                                entry.QuarterTurns + buildingTurn, entry.OuterCorner);
                        else if (entry.Material == LuckyBuildingMaterial.Torch)
                            world.LuckyMountTorch(byCell[cell], byCell[cell.Next(new Cell(0, -1, 0))], 0.09f);
                    }
                })) return false;
            operationCommitted = true;
            ownedBlocks.AddRange(spawned);
            structureCount++;
            reason = temple
                ? Text("Храм 7×5×7: песчаник, золотые блоки, ступени, 8 собираемых факелов и 8 Lucky-блоков с удачей +75.",
                    "7×5×7 temple: sandstone, gold blocks, stairs, 8 collectible torches and 8 Lucky Blocks at luck +75.")
                : Text("Форт 5×4×5: песчаник, золотые блоки и 4 Lucky-блока с удачей +75. Блоки можно добывать.",
                    "5×4×5 fort: sandstone, gold blocks and 4 Lucky Blocks at luck +75. Its blocks can be mined.");
            return true;
        }
        /// <summary>
        /// Seeds a fresh Random from Unity's generator and gives one item per id in the tier plan.
        /// </summary>
        bool TierRewards(string id, Vector3 origin, ENT_Player player, out string reason) {
            System.Random random = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
            var rewards = new List<Reward>();
            foreach (string itemId in TierRewardRules.Plan(id, random)) rewards.Add(new Reward(itemId));
            return Rewards(origin, rewards, player, out reason);
        }
        /// <summary>
        /// Gives 7–10 enchanted books, since Next excludes its upper bound; each book's enchantment
        /// is rolled separately and captured by its own callback.
        /// </summary>
        bool EnchantedBookRewards(Vector3 origin, ENT_Player player, out string reason) {
            System.Random random = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
            int count = random.Next(7, 11); var rewards = new List<Reward>();
            for (int i = 0; i < count; i++) {
                EnchantBook book = EnchantRules.Roll(random);
                rewards.Add(new Reward("WK_MineKnuckleEnchantedBook", 1, item => EnchantBooks.Apply(item, book)));
            }
            return Rewards(origin, rewards, player, out reason);
        }

        /// <summary>
        /// A thrown bottle or egg; Age ends its flight after 12 s.
        /// </summary>
        sealed class Batch126Projectile {
            internal GameObject Object;
            internal Vector3 Velocity;
            internal bool Bottle;
            internal float Age;
        }
        /// <summary>
        /// An experience orb whose Value is paid out on pickup; Age drives both the lifetime and
        /// the eight-frame animation.
        /// </summary>
        sealed class Batch126Orb {
            internal GameObject Object;
            internal MeshRenderer Renderer;
            internal Vector3 Velocity;
            internal int Value;
            internal float Age;
            /// <summary>
            /// −1 does not match any frame, so the first tick always assigns a material.
            /// </summary>
            internal int Phase = -1;
        }
        sealed class Batch126Shard {
            internal GameObject Object;
            internal Vector3 Velocity;
            internal float Age;
            internal float Life;
        }
        /// <summary>
        /// A pending lightning strike stored in Root-local space, with Left counting down to zero.
        /// </summary>
        sealed class Batch126Strike {
            internal Vector3 Local;
            internal float Left;
        }
        sealed class Spark {
            internal GameObject Object;
            internal Vector3 Velocity;
            internal float Age;
            internal float Life;
        }
        /// <summary>
        /// One reward line. Count may exceed a stack and is split by Rewards, and Configure runs
        /// once for each created stack.
        /// </summary>
        struct Reward {
            internal string Id;
            internal int Count;
            internal Action<Item> Configure;
            /// <summary>
            /// Count defaults to a single item and Configure to none.
            /// </summary>
            internal Reward(string id, int count = 1, Action<Item> configure = null) {
                Id = id;
                Count = count;
                Configure = configure;
            }
        }
        /// <summary>
        /// A well or giant-block scene. Trigger is set only for wells and cleared on payout; Giant
        /// and Cracks are set only for giant blocks.
        /// </summary>
        sealed class Scenario {
            internal string Id;
            internal GameObject Object;
            internal GameObject Giant;
            internal MineBlock Trigger;
            internal LuckyPixelLabel Label;
            internal List<MineBlock> Blocks;
            internal bool Active;
            internal float Elapsed;
            internal MeshRenderer Cracks;
            /// <summary>
            /// −1 makes the first active tick apply crack stage 0.
            /// </summary>
            internal int Stage = -1;
        }
        /// <summary>
        /// Mobs spawned together. Labels and CustomNames are keyed by member, and Ambient is set
        /// only for groups that replaced a native denizen.
        /// </summary>
        sealed class MobGroup {
            internal bool NamedLlamas;
            internal AmbientLease Ambient;
            internal readonly List<LuckyMobEntity> Members = new List<LuckyMobEntity>();
            internal readonly Dictionary<LuckyMobEntity, LuckyPixelLabel> Labels = new Dictionary<LuckyMobEntity, LuckyPixelLabel>();
            internal readonly Dictionary<LuckyMobEntity, string> CustomNames = new Dictionary<LuckyMobEntity, string>();
        }
        /// <summary>
        /// A thrown witch potion with its own splash gate, so each bottle's splash is committed
        /// separately.
        /// </summary>
        sealed class WitchBottle {
            internal GameObject Object;
            internal Vector3 Velocity;
            internal float Age;
            internal LuckyMobEntity Caster;
            internal PotionDefinition Potion;
            /// <summary>
            /// The gate is created per bottle and passed to SplashAt when the bottle lands.
            /// </summary>
            internal readonly PotionSplashGate Gate = new PotionSplashGate();
        }
        /// <summary>
        /// A fireball or spit. Caster stays the original mob; Source changes to the player when
        /// reflected.
        /// </summary>
        sealed class MobProjectile {
            internal GameObject Object;
            internal Vector3 Velocity;
            internal float Age;
            internal bool Fireball;
            internal bool Reflected;
            internal LuckyMobEntity Caster;
            internal GameEntity Source;
            /// <summary>
            /// Starting at −10 lets the first reflect happen immediately, since Time.time minus −10
            /// is well past 0.12.
            /// </summary>
            internal float LastReflect = -10f;
        }
        /// <summary>
        /// One particle of a falling-resource burst, with its animation frame, size and life.
        /// </summary>
        sealed class FallingParticle {
            internal GameObject Object;
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            internal LuckyFallingVisual Kind;
            internal Vector3 Velocity;
            internal float Age;
            internal float Life;
            internal float Size;
            /// <summary>
            /// EmitFallingParticles sets it to 0 at creation; TickNextBatch updates it as the frame
            /// changes.
            /// </summary>
            internal int Frame = -1;
        }
        /// <summary>
        /// A lightning bolt object that TickNextBatch destroys after 0.35 s.
        /// </summary>
        sealed class LightningVisual {
            internal GameObject Object;
            internal float Age;
        }
    }
}
