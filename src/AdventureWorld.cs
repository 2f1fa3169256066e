/*
 * Runs player-fired arrows, ender pearls and wind charges, and the mace fall-strike, for the local
 * player. Launch and ThrowWind build a hidden object, spend one item, then publish it; Tick moves
 * the objects each frame with sphere casts, and hits lead to damage, a pearl teleport, a wind
 * push, or an arrow stuck as a climbable handhold. BeginMaceMove, MaceSurface and FinishMaceMove
 * must bracket each controller move so the falling foot sphere can strike creatures. TryMace
 * handles aimed swings. BeforeTrialFall then rewrites the native fall counters from the shared
 * trialFall state and the mace "debt" fields. trialOwner ties all trial state to one player, and a
 * new player clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CL_Leaderboard;
using UnityEngine;
using UnityEngine.Events;

namespace MineKnuckle
{
    /// <summary>
    /// Owns every projectile object under one root and every stuck-arrow anchor, so Dispose can
    /// tear them all down together.
    /// </summary>
    internal sealed class AdventureWorld : IDisposable
    {
        /// <summary>
        /// Created on first use by Root; Dispose destroys it and nulls it so the next launch makes
        /// a fresh one.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Arrows and pearls still in the air; Remove takes them out of this list and destroys
        /// their objects.
        /// </summary>
        private readonly List<Flight> flights = new List<Flight>();
        /// <summary>
        /// Arrows stuck in surfaces as handholds. Impact caps the list near 128 by dropping the
        /// oldest anchor that is not held.
        /// </summary>
        private readonly List<MineArrowAnchor> anchors = new List<MineArrowAnchor>();
        private readonly PortalParticles portal = new PortalParticles();
        /// <summary>
        /// Time.time before which ThrowPearl refuses; zero after Dispose, so the first throw is
        /// never blocked.
        /// </summary>
        private float pearlReady;
        private readonly PearlDamage pearlDamage = new PearlDamage();
        /// <summary>
        /// Position is kept apart from the transform so Offset can shift it and Tick can trace from
        /// it. Critical is set only for full-power arrows, and Hero and Lucky carry the bow's
        /// snapshot into Impact.
        /// </summary>
        private sealed class Flight { internal GameObject Object; internal Vector3 Position, Velocity; internal ENT_Player Owner; internal bool Pearl, Critical; internal float Age, Size; internal HeroProfile Hero; internal LuckyEquipmentShot Lucky; }
        /// <summary>
        /// Reflection handles to private player tuning fields, read by Factor; if the player type
        /// has no such field the handle is null and Factor treats it as 1.
        /// </summary>
        private static readonly FieldInfo gravityScale = typeof(ENT_Player).GetField("gravityMult", PlayerField);
        private static readonly FieldInfo extraGravity = typeof(ENT_Player).GetField("tempGravityMult", PlayerField);
        private static readonly FieldInfo extraDrag = typeof(ENT_Player).GetField("tempFrictionMult", PlayerField);
        private static readonly FieldInfo hasGravity = typeof(ENT_Player).GetField("hasGravity", PlayerField);
        private const BindingFlags PlayerField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Player whose controller move sits between BeginMaceMove and FinishMaceMove; null outside
        /// that window, so stray surface callbacks are ignored.
        /// </summary>
        private ENT_Player maceMoving;
        /// <summary>
        /// Foot sphere centre and height at the start of the bracketed move, used to sweep the path
        /// the feet took.
        /// </summary>
        private Vector3 maceStartFoot;
        private float maceStartHeight, maceRadius;
        /// <summary>
        /// maceHitSafeTop and maceHitOtherTop record what the feet landed on during one move;
        /// maceResetNative is a one-shot request for BeforeTrialFall to zero the native fall
        /// counters after a smash.
        /// </summary>
        private bool maceDescending, maceStriking, maceOwesFall, maceOwesLanding, maceHitSafeTop, maceHitOtherTop, maceResetNative;
        /// <summary>
        /// While maceOwesFall is set, the fall that led into a mace dive is held back from the
        /// native tracker; maceDebtPeak is its highest start and maceDebtLanding is where the
        /// player touched down.
        /// </summary>
        private float maceDebtPeak, maceDebtLanding;
        private struct MaceContact { internal Collider Body; internal GameEntity Entity; internal Vector3 Point; internal float Travel; }
        private struct MaceSplash { internal Collider Body; internal Vector3 Point; internal float Distance; }
        /// <summary>
        /// Reused query buffers. When a non-allocating query fills one completely, the code repeats
        /// the query with the allocating form so no hits are lost.
        /// </summary>
        private readonly RaycastHit[] maceSweep = new RaycastHit[64];
        private readonly RaycastHit[] maceSight = new RaycastHit[48];
        private readonly Collider[] maceOverlaps = new Collider[64];
        /// <summary>
        /// Nearest collider per entity during one SmashWave, so an entity with several colliders is
        /// splashed only once.
        /// </summary>
        private readonly Dictionary<GameEntity, MaceSplash> maceSplash = new Dictionary<GameEntity, MaceSplash>();
        /// <summary>
        /// Wind charge state: Core and Wind are counter-rotating child visuals, and NextTrail is
        /// the Age at which the next trail puff is due.
        /// </summary>
        private sealed class WindFlight { internal GameObject Obj; internal Transform Core, Wind; internal Renderer CoreRenderer, WindRenderer; internal Vector3 Position, Velocity; internal ENT_Player Owner; internal float Size, Age, NextTrail; }
        private readonly List<WindFlight> winds = new List<WindFlight>();
        private readonly TrialFallState trialFall = new TrialFallState();
        private readonly RaycastHit[] windHits = new RaycastHit[64];
        private readonly Collider[] gustHits = new Collider[96];
        /// <summary>
        /// Scratch list for MaceTargetGrounded, cleared after each use so no colliders stay
        /// referenced.
        /// </summary>
        private readonly List<Collider> maceBody = new List<Collider>(8);
        /// <summary>
        /// Entities already pushed by the current PushAround call; cleared before and after.
        /// </summary>
        private readonly HashSet<GameEntity> pushed = new HashSet<GameEntity>();
        /// <summary>
        /// One property block shared by every wind charge. TickTrials creates it lazily together
        /// with the two shader property ids.
        /// </summary>
        private MaterialPropertyBlock windUv;
        private int mainTexST, emissionST;
        /// <summary>
        /// Cooldown end times in Time.time; ClearTrials resets both to zero.
        /// </summary>
        private float windReady, maceReady;
        /// <summary>
        /// The player all trial state belongs to. SamePlayer swaps it, and clears everything, when
        /// another player shows up.
        /// </summary>
        private ENT_Player trialOwner;

        /// <summary>
        /// Lazily created parent for every projectile, stuck arrow and wind charge, so moving or
        /// destroying it affects all of them.
        /// </summary>
        private GameObject Root
        {
            get
            {
                if (root == null)
                    root = new GameObject("MineKnuckle arrows and pearls");
                return root;
            }
        }

        /// <summary>
        /// A bow draw below 0.1 power, a missing or empty ammo stack, or gameplay not ready all
        /// return false without spending anything. The optional bow supplies the hero profile and
        /// lucky snapshot that travel with the arrow.
        /// </summary>
        internal bool FireArrow(ENT_Player owner, float power, Item ammo, Item bow = null)
        {
            // Empty draws fail before consuming an already depleted arrow item.
            if (power < 0.1f || ammo == null || StackData.Count(ammo) <= 0 || !MineKnucklePlugin.GameplayReady())
                return false;
            // Launch spends the ammo; the bow sound plays only once the arrow is really in flight.
            if (!Launch(owner, false, power, ammo, HeroItems.Read(bow),
                LuckyEquipmentRuntime.SnapshotArrow(bow)))
                return false;
            MinecraftAudio.Bow(owner.cam.transform.position, power);
            return true;
        }

        /// <summary>
        /// Refuses while the pearl cooldown runs, and for a missing or empty stack.
        /// </summary>
        internal bool ThrowPearl(ENT_Player owner, Item item)
        {
            if (Time.time < pearlReady || item == null || StackData.Count(item) <= 0 || !MineKnucklePlugin.GameplayReady())
                return false;
            if (!Launch(owner, true, 1f, item)) return false;
            // The cooldown starts only after a successful launch, so a failed throw can be retried
            // at once.
            pearlReady = Time.time + AdventureRules.PearlCooldown;
            MinecraftAudio.Pearl(owner.cam.transform.position);
            return true;
        }

        /// <summary>
        /// Builds the projectile while inactive, spends exactly one item, and only then adds it to
        /// flights and activates it. If anything throws, the object is destroyed and the item count
        /// is restored.
        /// </summary>
        private bool Launch(ENT_Player owner, bool pearl, float power, Item item,
            HeroProfile hero = null, LuckyEquipmentShot lucky = null)
        {
            var plugin = MineKnucklePlugin.Instance;
            if (plugin == null || !plugin.World.Ready) return false;
            float size = plugin.World.Size;
            int layer = plugin.World.Layer;
            GameObject obj = null;
            bool spent = false;
            try
            {
                obj = pearl ? AdventureAssets.Visual(Root.transform, layer, AdventureKind.Pearl) : AdventureAssets.Arrow(Root.transform, layer);
                obj.SetActive(false);
                // Pearls are drawn at a quarter of the world scale and arrows at full scale.
                obj.transform.localScale = Vector3.one * (pearl ? 0.25f * size : size);
                // Spawns just under the camera and faces it along the view, so the first trace
                // starts from the player's eye line.
                Vector3 pos = owner.cam.transform.position - owner.cam.transform.up * 0.1f;
                obj.transform.position = pos;
                obj.transform.rotation = Quaternion.LookRotation(owner.cam.transform.forward);
                // Launch speed is 30 × size for pearls and 60 × power × size for arrows; for
                // example power 0.5 at size 1 gives 30 units per second. Only a full draw (power ≥
                // 1) is critical.
                Flight f = new Flight { Object = obj, Owner = owner, Position = pos, Velocity = owner.cam.transform.forward * (pearl ? 30f : 60f * power) * size, Pearl = pearl, Critical = !pearl && power >= 1f, Size = size, Hero = hero, Lucky = lucky };
                if (!pearl && hero != null && hero.Fire > 0) HeroArrowFlame.Attach(obj);
                // Spend can still fail here, for example if the stack emptied meanwhile; the
                // object is discarded and nothing is published.
                if (!StackData.Spend(item)) { UnityEngine.Object.Destroy(obj); return false; }
                // Set right after the spend so the catch block gives one item back only if one was
                // really taken.
                spent = true;
                flights.Add(f);
                obj.SetActive(true);
            }
            catch
            {
                if (obj != null) UnityEngine.Object.Destroy(obj);
                if (spent) StackData.Set(item, StackData.Count(item) + 1);
                throw;
            }
            // Runs after publishing, outside the try, so an emptied stack is removed only once the
            // launch has succeeded.
            StackData.DestroyIfEmpty(item);
            // Any successful launch turns leaderboards off.
            WK_Leaderboard_Core.disableLeaderboards = true;
            return true;
        }

        /// <summary>
        /// Wind charges tick first, then arrows and pearls, then stuck arrows, then portal
        /// particles around the local camera. Nothing moves until the simulation is ready.
        /// </summary>
        internal void Tick(float dt)
        {
            if (!MineKnucklePlugin.SimulationReady()) return;
            TickTrials(dt);
            // Iterates a copy because Remove and impacts change the list mid-loop.
            foreach (Flight f in flights.ToArray())
            {
                if (f.Object == null || f.Owner == null || f.Owner.dead) { Remove(f); continue; }
                // At most 0.25 s of motion per frame, split into 0.025 s slices; a 0.1 s frame
                // gives four traced slices, so fast arrows cannot skip thin colliders.
                float remaining = Mathf.Min(dt, 0.25f);
                // Stops slicing as soon as the flight has been removed by an impact or expiry.
                while (remaining > 0f && flights.Contains(f))
                {
                    float slice = Mathf.Min(remaining, 0.025f);
                    remaining -= slice;
                    f.Age += slice;
                    Vector3 move = f.Velocity * slice;
                    RaycastHit hit;
                    // The flight leaves the list before Impact runs, and the finally block
                    // destroys its object even if the impact code throws.
                    if (Trace(f, move, out hit)) { flights.Remove(f); try { Impact(f, hit); } finally { Remove(f); } break; }
                    f.Position += move;
                    f.Object.transform.position = f.Position;
                    // Drag first, then gravity of 12 × size (pearls) or 20 × size (arrows) per
                    // second squared, scaled by the slice length.
                    f.Velocity = f.Velocity * AdventureRules.Drag(slice) + Vector3.down * ((f.Pearl ? 12 : 20) * f.Size * slice);
                    // Pearls keep facing the owner's view; arrows turn along their velocity,
                    // except when it is almost zero, where LookRotation would have no direction.
                    if (f.Pearl) f.Object.transform.rotation = Quaternion.LookRotation(f.Owner.cam.transform.forward);
                    else if (f.Velocity.sqrMagnitude > 0.001f) f.Object.transform.rotation = Quaternion.LookRotation(f.Velocity);
                    // Flights end after 20 s of age or once they drop more than one size below the
                    // death floor.
                    if (f.Age > 20f || f.Position.y < DEN_DeathFloor.GetHeight() - f.Size) { Remove(f); break; }
                }
            }
            // Walks backwards so RemoveAt does not skip entries; destroyed anchors are dropped,
            // and anchors whose Tick returns false are removed.
            for (int i = anchors.Count - 1; i >= 0; i--)
            {
                MineArrowAnchor anchor = anchors[i];
                if (anchor == null) anchors.RemoveAt(i);
                else if (!anchor.Tick(dt)) { anchor.Remove(); anchors.RemoveAt(i); }
            }
            // Particles are updated against the local player's camera, or with null when there is
            // none.
            var p = ENT_Player.GetPlayer();
            portal.Tick(p == null ? null : p.cam, dt);
        }

        /// <summary>
        /// Sweeps a sphere along this slice's move (radius 0.07 × size for pearls, 0.025 × size for
        /// arrows) and keeps the closest hit that passes the filters. Pearls test every layer;
        /// arrows use mask -5, which clears only bit 2 and so skips layer 2.
        /// </summary>
        private static bool Trace(Flight f, Vector3 move, out RaycastHit nearest)
        {
            nearest = new RaycastHit();
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit h in Physics.SphereCastAll(f.Position, (f.Pearl ? 0.07f : 0.025f) * f.Size, move.normalized, move.magnitude, f.Pearl ? ~0 : -5, QueryTriggerInteraction.Collide))
            {
                var c = h.collider;
                // Skips the owner's own colliders, anything held in a hand, and stored items.
                if (c == null || c == f.Owner.cCon || c == f.Owner.capsuleCollider || c.transform.IsChildOf(f.Owner.transform) || c.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(c)) continue;
                var e = BlastCombat.Entity(c);
                // A trigger counts only if it belongs to an entity or has a Damageable above it;
                // other triggers are passed through.
                if (e == f.Owner || (c.isTrigger && e == null && c.GetComponentInParent<Damageable>() == null)) continue;
                // A pearl passes through solid colliders unless PearlCollision.Blocks says they
                // stop it.
                if (f.Pearl && !c.isTrigger && !PearlCollision.Blocks(f.Owner, c)) continue;
                // For pearls the hit is replaced by PearlCollision.Contact, built from the slice
                // start, the move and the pearl radius, while the distance comparison still uses
                // the raw cast distance.
                if (h.distance < best) { nearest = f.Pearl ? PearlCollision.Contact(h, f.Position, move, 0.07f * f.Size) : h; best = h.distance; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Pearls only teleport. Arrows either damage a living Damageable or, on solid non-entity
        /// surfaces and props, stick in as a handhold anchor.
        /// </summary>
        private void Impact(Flight f, RaycastHit hit)
        {
            // The portal burst is emitted at the hit before teleporting; pearls never deal damage
            // themselves.
            if (f.Pearl) { portal.Emit(Root.transform, hit.point, f.Object.layer, f.Size); Teleport(f.Owner, hit, f); return; }
            MinecraftAudio.ArrowHit(hit.point);
            Damageable d = hit.collider.GetComponent<Damageable>() ?? hit.collider.GetComponentInParent<Damageable>();
            GameEntity e = BlastCombat.Entity(hit.collider);
            // Damage needs a Damageable, a target other than the owner, and either no entity at
            // all or an entity that is damageable and alive.
            if (d != null && e != f.Owner && (e == null || (e.damageable && !e.dead)))
            {
                // Force is ceil(speed / (20 × size) × 2); a full draw at 60 units per second and
                // size 1 gives 6. A critical adds Random.Range(0, 6/2 + 2), meaning 0 to 4 because
                // the integer upper bound is exclusive. The amount is force / 5 × the registry
                // melee damage × the bow multiplier.
                float force = Mathf.Ceil(f.Velocity.magnitude / (20f * f.Size) * 2f);
                if (f.Critical) force += UnityEngine.Random.Range(0, Mathf.FloorToInt(force / 2f) + 2);
                float amount = force / 5f * MineKnucklePlugin.Instance.Registry.MeleeDamage *
                    HeroRules.BowMultiplier(f.Hero);
                var first = Damageable.DamageInfo.CreateDamageInfo(amount, "Projectile",
                    new List<string> { "player", "projectile", "arrow" }, f.Owner);
                first.position = hit.point;
                first.direction = f.Velocity.normalized;
                first.sourceObject = f.Owner.gameObject;
                HeroItems.EnchantProfile(f.Hero, first);
                // Health is read before the hit so Punch knockback, 35 per Punch level along the
                // flight direction, is applied only when the hit really lowered health and the
                // target survived.
                float beforeHealth = e == null ? 0f : e.health;
                d.Damage(first);
                if (e != null && !e.dead && e.health < beforeHealth && f.Hero != null &&
                    f.Hero.Punch > 0)
                    e.AddForce(first.direction * (35f * f.Hero.Punch));
                // A landed arrow costs a little hunger and then triggers the bow's lucky effect at
                // the hit point.
                Survival.ExhaustAction(0.1f);
                LuckyEquipmentRuntime.ArrowImpact(f.Lucky, hit.point, f.Owner, e);
            }
            else
            {
                // Triggers, and entities other than props that could not be damaged, just swallow
                // the arrow: no lucky effect and no stuck arrow.
                if (hit.collider.isTrigger || (e != null && e != f.Owner && !(e is CL_Prop))) return;
                LuckyEquipmentRuntime.ArrowImpact(f.Lucky, hit.point, f.Owner, e);
                // Checked after the lucky effect runs, so a collider that is gone, disabled or
                // inactive by then gets no stuck arrow.
                if (hit.collider == null || !hit.collider.enabled || !hit.collider.gameObject.activeInHierarchy) return;
                // When the arrow meets the surface within about 75° of its normal (dot above 0.25)
                // it keeps its flight direction; glancing hits are turned to point straight into
                // the surface so the stuck arrow does not lie flat.
                Vector3 direction = Vector3.Dot(f.Velocity.normalized, -hit.normal) > 0.25f ? f.Velocity.normalized : -hit.normal;
                // The stuck arrow sits 0.015 units back from the hit point along its direction.
                float offset = 0.015f;
                GameObject arrow = AdventureAssets.Arrow(Root.transform, f.Object.layer);
                // Kept inactive while handhold components are added and configured, then activated
                // once everything is set.
                arrow.SetActive(false);
                arrow.transform.SetPositionAndRotation(hit.point - direction * offset, Quaternion.LookRotation(direction));
                arrow.transform.localScale = Vector3.one * f.Size;
                // The grab box lies behind the arrow's pivot along local -z, covering the shaft
                // that sticks out of the surface.
                var col = arrow.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0f, -0.42f);
                col.size = new Vector3(0.12f, 0.12f, 0.78f);
                var tagger = arrow.AddComponent<ObjectTagger>();
                tagger.tags = new List<string> { "Handhold" };
                var hold = arrow.AddComponent<CL_Handhold>();
                // A secure handhold that cannot be hammered, with its own renderer, no modules and
                // fresh empty events, since nothing else sets these on a component added at
                // runtime.
                hold.active = hold.secure = true;
                hold.canHammer = false;
                hold.useSharedHandholdMaterial = false;
                hold.modules = new List<HandholdModule>();
                hold.handholdRenderer = arrow.GetComponent<Renderer>();
                hold.activeEvent = new UnityEvent();
                hold.stopEvent = new UnityEvent();
                hold.hammerEvent = new UnityEvent();
                var anchor = arrow.AddComponent<MineArrowAnchor>();
                // Ties the anchor to the struck collider; from then on anchor.Tick in Tick decides
                // when it goes away.
                anchor.Bind(hit.collider, hold);
                arrow.SetActive(true);
                // Initialize runs only after SetActive(true), on the fully built and active
                // handhold.
                hold.Initialize();
                anchors.Add(anchor);
                // Pushes the new transforms into physics at once so the handhold collider can be
                // hit by queries before the next simulation step.
                Physics.SyncTransforms();
                // Above 128 anchors the first one in the list that is not held is removed, which
                // is the oldest such. If every anchor is held, the list stays over the limit.
                if (anchors.Count > 128)
                {
                    for (int i = 0; i < anchors.Count; i++)
                    {
                        if (anchors[i] != null && !anchors[i].Held)
                        {
                            anchors[i].Remove();
                            anchors.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If PearlLanding.Find cannot place the player, a status message and log line are written
        /// and the pearl is simply used up: no teleport and no pearl damage.
        /// </summary>
        private void Teleport(ENT_Player player, RaycastHit hit, Flight flight)
        {
            if (!PearlLanding.Find(player, hit, flight.Position, flight.Velocity, out Vector3 target))
            {
                MineKnucklePlugin.Instance.Status("ENDER PEARL: DESTINATION BLOCKED");
                MineKnucklePlugin.Instance.Log("Pearl landing blocked at " + hit.point + " normal " + hit.normal + " collider " + hit.collider.name);
                return;
            }
            Vector3 previous = player.transform.position;
            player.Teleport(target, player.transform.rotation, false);
            // Trial fall, slime, hay and crouch-edge state are all cleared so a fall or landing
            // from before the jump is not carried to the new spot.
            trialFall.Reset();
            MineKnucklePlugin.Instance.Slime.Clear();
            HayLanding.Clear();
            CrouchEdgeGuard.Clear();
            Physics.SyncTransforms();
            // The pearl sound plays at both the departure and the arrival point.
            MinecraftAudio.Pearl(previous, true);
            MinecraftAudio.Pearl(player.transform.position, true);
            pearlDamage.Apply(player, Time.time);
        }

        /// <summary>
        /// Deactivates first so the projectile vanishes right away, since Unity's Destroy takes
        /// effect only at the end of the frame.
        /// </summary>
        private void Remove(Flight f) { if (f.Object != null) { f.Object.SetActive(false); UnityEngine.Object.Destroy(f.Object); } flights.Remove(f); }

        /// <summary>
        /// Moves every live projectile vertically by amount. Objects under root follow through the
        /// root transform, while the traced Position values are shifted by hand so the next tick
        /// does not pull them back.
        /// </summary>
        internal void Offset(float amount)
        {
            OffsetTrials(amount);
            Vector3 d = Vector3.up * amount;
            if (root != null) root.transform.position += d;
            foreach (Flight f in flights) f.Position += d;
        }

        /// <summary>
        /// Anchors are removed one by one before the root is destroyed, and the pearl cooldown and
        /// pearl damage state are reset so a new session starts fresh.
        /// </summary>
        public void Dispose()
        {
            ClearTrials();
            foreach (MineArrowAnchor a in anchors) if (a != null) a.Remove();
            anchors.Clear();
            flights.Clear();
            portal.Clear();
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null; pearlReady = 0f; pearlDamage.Reset();
        }

        /// <summary>
        /// Drops any held-back fall, so the native tracker does not charge it later.
        /// </summary>
        private void ClearMaceDebt()
        {
            maceOwesFall = maceOwesLanding = false;
            maceDebtPeak = maceDebtLanding = 0f;
        }

        /// <summary>
        /// While a debt is already owed the peak only rises, for example an owed 40 against a
        /// current peak of 35 stays 40; otherwise it starts from the current trial peak.
        /// </summary>
        private void KeepMaceDebt()
        {
            maceDebtPeak = maceOwesFall ? Mathf.Max(maceDebtPeak, trialFall.Peak) : trialFall.Peak;
            maceOwesFall = true;
        }

        /// <summary>
        /// True when any hand holds an AdventureHand of the mace kind that reports itself
        /// Available.
        /// </summary>
        private static bool MaceEquipped(ENT_Player p)
        {
            if (p == null || p.hands == null) return false;
            foreach (ENT_Player.Hand h in p.hands)
            {
                AdventureHand held = (object)h == null ? null : h.GetHandItem() as AdventureHand;
                if (held != null && held.Kind == AdventureKind.Mace && held.Available) return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves the entity behind a collider, falling back from BlastCombat to a parent
        /// Hitbox's entity and then to any parent GameEntity.
        /// </summary>
        private static GameEntity MaceEntity(Collider c)
        {
            GameEntity e = BlastCombat.Entity(c);
            if (e != null) return e;
            Hitbox box = c.GetComponentInParent<Hitbox>();
            return box == null ? c.GetComponentInParent<GameEntity>() : box.GetGameEntity();
        }

        /// <summary>
        /// Players and props are never creatures; lucky mobs and Denizens always are; anything else
        /// counts only with an Enemy, Animal or Creature tag.
        /// </summary>
        private static bool Creature(GameEntity e)
        {
            if (e == null || e is ENT_Player || e is CL_Prop) return false;
            if (e is LuckyMobEntity || e is Denizen) return true;
            ObjectTagger tag = e.GetTagger();
            return tag != null && (tag.HasTag("Enemy") || tag.HasTag("Animal") || tag.HasTag("Creature"));
        }

        /// <summary>
        /// Friendly lucky mobs of a pet kind are kept out of mace targets and the smash splash.
        /// </summary>
        private static bool Pet(GameEntity e)
        {
            LuckyMobEntity mob = e as LuckyMobEntity;
            return mob != null && mob.Friendly && LuckyMobRules.Pet(mob.Kind);
        }

        /// <summary>
        /// Like the arrow filter, but disabled colliders are also skipped.
        /// </summary>
        private static bool SkipMace(ENT_Player p, Collider c)
        {
            return c == null || !c.enabled || c == p.cCon || c == p.capsuleCollider || c.transform.IsChildOf(p.transform) ||
                c.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(c);
        }

        /// <summary>
        /// Centre of a sphere of the given radius resting on the bottom of the controller bounds,
        /// below the bounds centre.
        /// </summary>
        private static Vector3 Feet(ENT_Player p, float radius)
        {
            Bounds b = p.cCon.bounds;
            return new Vector3(b.center.x, b.min.y + radius, b.center.z);
        }

        /// <summary>
        /// 92% of the smaller horizontal extent, never under 0.03 × size; extents of 0.4 give about
        /// 0.368.
        /// </summary>
        private static float FootRadius(ENT_Player p, float size)
        {
            Bounds b = p.cCon.bounds;
            return Mathf.Max(0.03f * size, Mathf.Min(b.extents.x, b.extents.z) * 0.92f);
        }

        /// <summary>
        /// Collider.ClosestPoint works only on box, sphere, capsule and convex mesh colliders, so
        /// other colliders fall back to their bounds box.
        /// </summary>
        private static Vector3 MaceNearest(Collider c, Vector3 p)
        {
            MeshCollider mesh = c as MeshCollider;
            if (c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (mesh != null && mesh.convex))
                return c.ClosestPoint(p);
            return c.bounds.ClosestPoint(p);
        }

        private static float Factor(FieldInfo f, ENT_Player p)
        { return f == null ? 1f : (float)f.GetValue(p); }

        /// <summary>
        /// Rebuilds the player's effective gravity and drag from the reflected factors and buffs,
        /// asks TrialRules for the wind-burst launch speed, and adds enough upward force to reach
        /// it. Nothing happens when the player cannot be tracked, is flying or has gravity off.
        /// </summary>
        private static void MaceRebound(ENT_Player p, float size)
        {
            if (!CanTrack(p) || p.IsFlying() || (hasGravity != null && !(bool)hasGravity.GetValue(p))) return;
            float gravity = -p.gravity * p.GetPlayerGravityVector().y * Factor(gravityScale, p) * Factor(extraGravity, p) *
                Mathf.Max(0.2f, 1f + p.curBuffs.GetBuff("addGravity"));
            float drag = p.dragCoefficient * Factor(extraDrag, p) * (1f + p.curBuffs.GetBuff("addDrag"));
            Vector3 velocity = p.GetVelocity();
            float burst = TrialRules.BurstVelocity(TrialRules.MaceWindBurstLevel, size, gravity, drag,
                Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z), Time.fixedDeltaTime);
            // Only raises vertical speed: a player already rising faster than the burst gets
            // nothing. The difference goes through AddForce times 10, the same scale the other
            // pushes in this class use.
            if (burst > 0f && burst > velocity.y) p.AddForce(Vector3.up * (10f * (burst - velocity.y)));
        }

        /// <summary>
        /// Sweeps the hammer-radius sphere from the camera out to the mace reach, and adds
        /// colliders the sphere already overlaps at the start. The nearest valid receiver wins, but
        /// only if no blocking wall lies before it and a clear sight line reaches its contact
        /// point.
        /// </summary>
        private bool MaceAim(ENT_Player p, ToolRegistry registry, float unit, out MaceContact best)
        {
            best = new MaceContact();
            Vector3 origin = p.cam.transform.position, direction = p.cam.transform.forward;
            float reach = TrialRules.MaceReach(unit, registry.HammerRange), radius = registry.HammerRadius, wallTravel = float.PositiveInfinity;
            RaycastHit[] sweep = maceSweep;
            int swept = Physics.SphereCastNonAlloc(origin, radius, direction, sweep, reach, ~0, QueryTriggerInteraction.Collide);
            // If the buffer came back full there may be more hits, so the query is repeated with
            // the allocating form.
            if (swept == sweep.Length) { sweep = Physics.SphereCastAll(origin, radius, direction, reach, ~0, QueryTriggerInteraction.Collide); swept = sweep.Length; }
            for (int i = 0; i < swept; i++)
            {
                RaycastHit hit = sweep[i];
                if (SkipMace(p, hit.collider)) continue;
                // Hits at zero distance began inside the sphere and carry no usable point, so the
                // nearest surface point to the camera is used instead.
                Vector3 contact = hit.distance < 0.0001f ? MaceNearest(hit.collider, origin) : hit.point;
                ConsiderMaceAim(p, hit.collider, origin, direction, contact, hit.distance, reach, ref best, ref wallTravel);
            }
            Collider[] overlaps = maceOverlaps;
            int count = Physics.OverlapSphereNonAlloc(origin, radius, overlaps, ~0, QueryTriggerInteraction.Collide);
            if (count == overlaps.Length) { overlaps = Physics.OverlapSphere(origin, radius, ~0, QueryTriggerInteraction.Collide); count = overlaps.Length; }
            for (int i = 0; i < count; i++)
            {
                Collider c = overlaps[i]; if (SkipMace(p, c)) continue;
                Vector3 nearest = MaceNearest(c, origin), offset = nearest - origin;
                // Overlaps count only if their nearest point lies within the radius (plus a tiny
                // tolerance) and not behind the camera plane; they enter the contest with zero
                // travel.
                if (offset.sqrMagnitude <= radius * radius + 0.000001f && Vector3.Dot(offset, direction) >= -0.0001f)
                    ConsiderMaceAim(p, c, origin, direction, nearest, 0f, reach, ref best, ref wallTravel);
            }
            // The wall must be strictly farther than the target, by 0.0001, for the swing to land.
            return best.Body != null && wallTravel > best.Travel + 0.0001f && MaceClear(p, origin, best.Point, best.Body, null, best.Entity);
        }

        /// <summary>
        /// Things that cannot take damage, the player itself, and dead or undamageable entities
        /// never become targets; if they are solid and block the player they shorten the wall
        /// distance. Receivers within reach and in front compete on travel, with ties going to the
        /// lower collider instance id so the choice does not depend on query order.
        /// </summary>
        private static void ConsiderMaceAim(ENT_Player p, Collider c, Vector3 from, Vector3 dir,
            Vector3 point, float travel, float reach, ref MaceContact best, ref float wall)
        {
            GameEntity entity = MaceEntity(c);
            if (ImpactReceiver(c, entity) == null || entity == p || (entity != null && (!entity.damageable || entity.dead)))
            { if (!c.isTrigger && PearlCollision.Blocks(p, c)) wall = Mathf.Min(wall, travel); return; }
            if ((point - from).sqrMagnitude > reach * reach || Vector3.Dot(point - from, dir) < -0.0001f)
                return;
            if (best.Body == null || travel < best.Travel || (travel == best.Travel && c.GetInstanceID() < best.Body.GetInstanceID()))
            { best.Body = c; best.Entity = entity; best.Point = point; best.Travel = travel; }
        }

        /// <summary>
        /// Must run before the controller moves. It records the start height and foot sphere that
        /// FinishMaceMove sweeps from; an untracked or foreign player resets all trial fall state
        /// instead.
        /// </summary>
        internal void BeginMaceMove(ENT_Player p)
        {
            if (!SamePlayer(p) || !CanTrack(p)) { ResetTrialFall(); return; }
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            maceStartHeight = Elevation;
            maceRadius = FootRadius(p, plugin.World.Size);
            maceStartFoot = Feet(p, maceRadius);
            // The collider's bottom already embodies the current World offset.
            // When World moves during a controller update, keep the endpoint in
            // the same frame as the sphere.
            maceStartFoot.y += maceStartHeight - p.transform.position.y;
            maceMoving = p;
            maceHitSafeTop = maceHitOtherTop = false;
            // Feeds the pre-move height and grounded flag to trialFall so its peak and descent
            // stay current.
            trialFall.Observe(maceStartHeight, p.cCon.isGrounded);
        }

        /// <summary>
        /// Only downward moves onto nearly flat tops (normal.y ≥ 0.9) count. Hay bale and slime
        /// blocks mark the landing as cushioned; anything else marks it as a hard top.
        /// </summary>
        internal void MaceSurface(ENT_Player p, ControllerColliderHit hit)
        {
            if (maceMoving != p || hit == null || hit.controller != p.cCon || hit.normal.y < 0.9f ||
                hit.moveDirection.y >= 0f || hit.collider == null) return;
            MineBlock block = hit.collider.GetComponent<MineBlock>();
            if (block != null && (block.Kind == BlockKind.HayBale || block.Kind == BlockKind.Slime))
                maceHitSafeTop = true; else maceHitOtherTop = true;
        }

        /// <summary>
        /// Settles one bracketed move. A descent over 1.5 blocks with a mace in hand holds back the
        /// fall as debt and sweeps the foot sphere along the move to find a creature to strike, and
        /// then the debt is cleared or given a landing height.
        /// </summary>
        internal void FinishMaceMove(ENT_Player p)
        {
            // maceMoving is cleared at once, so a second Finish without a new Begin does nothing.
            if (maceMoving != p || p == null) return; maceMoving = null;
            if (!CanTrack(p)) { ResetTrialFall(); return; }
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            float height = Elevation, unit = plugin.World.Size; bool grounded = p.cCon.isGrounded;
            // Descending means the height fell by more than 0.0001 × unit during this move.
            maceDescending = height < maceStartHeight - 0.0001f * unit;
            if (maceDescending && trialFall.Descent(height, unit, true) > 1.5f && MaceEquipped(p))
            {
                // No debt is taken while the trial fall is protected or god mode is on.
                if (!trialFall.Protected && !p.GetGodmode()) KeepMaceDebt();
                // Re-expresses the start foot in the current frame using the current gap between
                // transform height and corrected height, so a world offset during the move does
                // not bend the sweep.
                Vector3 lifted = maceStartFoot; lifted.y += p.transform.position.y - height;
                Vector3 target = Feet(p, maceRadius);
                float distance = (target - lifted).magnitude;
                MaceContact contact;
                if (distance > 0.0001f && FindMaceContact(p, lifted, target, maceRadius, unit, maceStartHeight, height, out contact))
                {
                    // Contact height is interpolated along the move: from 20 to 18 with contact a
                    // quarter of the way gives 19.5. The descent at that height must still earn a
                    // smash bonus for the strike to happen.
                    float contactHeight = Mathf.Lerp(maceStartHeight, height, Mathf.Clamp01(contact.Travel / distance));
                    float descent = trialFall.Descent(contactHeight, unit, true);
                    if (TrialRules.SmashBonus(descent) > 0f)
                        StrikeMace(p, contact.Body, contact.Entity, contact.Point, (target - lifted).normalized,
                            contactHeight, descent, unit, true);
                }
            }
            // A landing that touched only hay or slime tops clears the debt; any other grounded
            // landing records its height so BeforeTrialFall can charge the fall.
            if (maceOwesFall && !maceOwesLanding)
            {
                if (maceHitSafeTop && !maceHitOtherTop) ClearMaceDebt();
                else if (grounded) { maceDebtLanding = height; maceOwesLanding = true; }
            }
            trialFall.Observe(height, grounded);
            if (grounded) maceDescending = false;
        }

        /// <summary>
        /// Returns 0 unless the tracked owner is airborne, descending and holding a mace; otherwise
        /// TrialRules maps the current descent to a charge.
        /// </summary>
        internal float MaceCharge01(ENT_Player p)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            if (plugin == null || plugin.World == null || !plugin.World.Ready || p != trialOwner || !CanTrack(p) ||
                p.cCon.isGrounded || !maceDescending) return 0f;
            return MaceEquipped(p) ? TrialRules.Charge(trialFall.Descent(Elevation, plugin.World.Size, true)) : 0f;
        }

        /// <summary>
        /// Only living, damageable creatures that are not pets can be hit by the falling strike and
        /// the splash.
        /// </summary>
        private static bool ValidMaceTarget(GameEntity e)
        { return e != null && e.damageable && !e.dead && Creature(e) && !Pet(e); }

        /// <summary>
        /// Rejects contacts at or before minTravel, the point where the fall crossed 1.5 blocks
        /// below the peak, and contacts where the foot centre is more than 0.05 × unit or the
        /// contact point more than 0.15 × unit under the body's centre, so the feet must come down
        /// on top of the target. Among close travels the lower entity id, then the lower collider
        /// id, wins.
        /// </summary>
        private void Candidate(ref MaceContact best, Collider c, GameEntity e, Vector3 point, Vector3 centre, float travel, float minTravel, float unit)
        {
            if (travel <= minTravel || centre.y < c.bounds.center.y - 0.05f * unit ||
                point.y < c.bounds.center.y - 0.15f * unit) return;
            if (best.Body != null)
            {
                if (travel > best.Travel + 0.0001f * unit) return;
                if (Mathf.Abs(travel - best.Travel) <= 0.0001f * unit)
                {
                    int id = e.GetInstanceID(), bestId = best.Entity.GetInstanceID();
                    if (id > bestId || (id == bestId && c.GetInstanceID() >= best.Body.GetInstanceID())) return;
                }
            }
            best.Body = c; best.Entity = e; best.Point = point; best.Travel = travel;
        }

        /// <summary>
        /// Sweeps the foot sphere along the downward move (slightly extended) and adds bodies it
        /// already overlaps at the start, keeping the earliest valid creature contact. The result
        /// is refused if a facing wall comes first or the sight line to the contact is blocked.
        /// </summary>
        private bool FindMaceContact(ENT_Player p, Vector3 from, Vector3 to, float radius, float unit,
            float startHeight, float endHeight, out MaceContact best)
        {
            best = new MaceContact();
            Vector3 travelVector = to - from; float length = travelVector.magnitude;
            // Upward or level moves never strike.
            if (length < 0.0001f || travelVector.y >= -0.00001f) return false;
            Vector3 direction = travelVector / length;
            // Keep endpoint contacts in range after CharacterController leaves
            // its skin gap against a wide surface.
            float sweep = length + 0.055f * unit, wall = float.PositiveInfinity;
            float floor = trialFall.Peak - 1.5f * unit; // canonical (>1.5-block) height at the strike floor
            // Share of the path still above the 1.5-block floor: start 20, floor 19, end 18 and
            // length 2 give minTravel 1, so the first unit of travel cannot strike. A start
            // already below the floor gives -1, which lets every contact through.
            float minTravel = startHeight < floor ? -1f : length * (startHeight - floor) / Mathf.Max(0.000001f, startHeight - endHeight);
            RaycastHit[] sweeps = maceSweep;
            int hits = Physics.SphereCastNonAlloc(from, radius, direction, sweeps, sweep, ~0, QueryTriggerInteraction.Collide);
            if (hits == sweeps.Length) { sweeps = Physics.SphereCastAll(from, radius, direction, sweep, ~0, QueryTriggerInteraction.Collide); hits = sweeps.Length; }
            for (int i = 0; i < hits; i++)
            {
                RaycastHit h = sweeps[i]; Collider c = h.collider; if (SkipMace(p, c)) continue;
                GameEntity entity = MaceEntity(c);
                if (ValidMaceTarget(entity))
                {
                    Vector3 centre = from + direction * h.distance;
                    Vector3 point = h.distance < 0.0001f ? MaceNearest(c, centre) : h.point;
                    Candidate(ref best, c, entity, point, centre, h.distance, minTravel, unit);
                }
                else if (!c.isTrigger && PearlCollision.Blocks(p, c) && Vector3.Dot(direction, h.normal) < -0.001f)
                    wall = Mathf.Min(wall, h.distance);
            }
            Collider[] overlaps = maceOverlaps;
            int count = Physics.OverlapSphereNonAlloc(from, radius, overlaps, ~0, QueryTriggerInteraction.Collide);
            if (count == overlaps.Length) { overlaps = Physics.OverlapSphere(from, radius, ~0, QueryTriggerInteraction.Collide); count = overlaps.Length; }
            for (int i = 0; i < count; i++)
            {
                Collider c = overlaps[i]; if (SkipMace(p, c)) continue;
                GameEntity entity = MaceEntity(c); if (!ValidMaceTarget(entity)) continue;
                Vector3 point = MaceNearest(c, from);
                // Overlaps further than the radius plus a small tolerance are ignored. The rest
                // enter at travel 0, so they pass only when minTravel is negative.
                if ((point - from).sqrMagnitude > (radius + 0.002f * unit) * (radius + 0.002f * unit)) continue;
                Candidate(ref best, c, entity, point, from, 0f, minTravel, unit);
            }
            // A wall no more than 0.001 × unit beyond the target still cancels the strike.
            if (best.Body == null || wall <= best.Travel + 0.001f * unit) return false;
            return MaceClear(p, from, best.Point, best.Body, null, best.Entity);
        }

        /// <summary>
        /// Raycasts the segment while ignoring triggers and skipping layer 2. The target collider,
        /// colliders of the source or end entities, and other creatures do not block; any other
        /// collider PearlCollision.Blocks accepts does. Segments of 0.002 or less always pass.
        /// </summary>
        private bool MaceClear(ENT_Player p, Vector3 from, Vector3 to, Collider target, GameEntity source, GameEntity end)
        {
            Vector3 d = to - from; float length = d.magnitude; if (length <= 0.002f) return true;
            Vector3 direction = d / length;
            RaycastHit[] hits = maceSight;
            int count = Physics.RaycastNonAlloc(from, direction, hits, length, -5, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) { hits = Physics.RaycastAll(from, direction, length, -5, QueryTriggerInteraction.Ignore); count = hits.Length; }
            for (int i = 0; i < count; i++)
            {
                Collider c = hits[i].collider; if (c == target || SkipMace(p, c)) continue;
                GameEntity e = MaceEntity(c);
                if (e != null && (e == source || e == end || Creature(e))) continue;
                if (PearlCollision.Blocks(p, c)) return false;
            }
            return true;
        }

        /// <summary>
        /// Prefers a Damageable on the collider, then on its parents, and finally the entity
        /// itself.
        /// </summary>
        private static Damageable ImpactReceiver(Collider c, GameEntity e)
        { return c.GetComponent<Damageable>() ?? c.GetComponentInParent<Damageable>() ?? e; }

        /// <summary>
        /// The registry tags are copied into a new list, so adding "player" here never changes the
        /// shared registry list. The amount has a floor of 0.01.
        /// </summary>
        private static Damageable.DamageInfo MeleeInfo(ENT_Player p, float amount, Vector3 pos, Vector3 dir)
        {
            var i = Damageable.DamageInfo.CreateDamageInfo(Mathf.Max(0.01f, amount), "Melee",
                new List<string>(MineKnucklePlugin.Instance.Registry.MeleeTags), p);
            i.position = pos; i.direction = dir; i.sourceObject = p.gameObject;
            if (!i.tags.Contains("player")) i.tags.Add("player");
            return i;
        }

        /// <summary>
        /// maceStriking blocks a nested strike while one is running and is reset in the finally
        /// block. Contact strikes also require a valid mace target.
        /// </summary>
        private bool StrikeMace(ENT_Player p, Collider c, GameEntity e, Vector3 point, Vector3 dir,
            float height, float descent, float size, bool contact)
        {
            if (maceStriking || c == null || e == p || (e != null && (!e.damageable || e.dead)) || (contact && !ValidMaceTarget(e))) return false;
            Damageable d = ImpactReceiver(c, e); if (d == null) return false;
            if (e != null)
            {
                ObjectTagger tag = e.GetTagger();
                // A Hammerable object that is not a creature is left to the native hammer
                // handling.
                if (tag != null && tag.HasTag("Hammerable") && !Creature(e)) return false; // never downgrade a native handhold smash
            }
            bool livingTarget = Creature(e);
            bool unspent = !trialFall.Spent;
            // The smash bonus applies only to creatures and only while the trial fall is unspent;
            // otherwise the swing is an ordinary hit.
            float bonus = livingTarget && unspent ? TrialRules.SmashBonus(descent) : 0f;
            string sound = bonus > 0f ? TrialRules.SmashSound(descent, MaceTargetGrounded(e, c, size)) : null;
            // With bonus 4, registry melee damage 5 and no addStrike buff, force is (6 + 4) × 5 /
            // 5 = 10.
            float force = (6f + bonus) * MineKnucklePlugin.Instance.Registry.MeleeDamage / 5f + p.curBuffs.GetBuff("addStrike");
            bool hasEntity = e != null;
            maceStriking = true;
            try
            {
                float beforeHealth = hasEntity ? e.health : 0f;
                ENT_Hitbox hitbox = d as ENT_Hitbox;
                bool independent = hitbox != null && hitbox.independentHealth;
                float beforeParts = independent ? hitbox.health : 0f;
                Damageable.DamageInfo impact = MeleeInfo(p, force, point, dir);
                bool requested = d.Damage(impact);
                Survival.ExhaustAction(0.1f);
                // A hit counts if Damage reported it, it killed, the entity is gone, dead or lost
                // health, or an independent hitbox lost its own health. A hit that changed nothing
                // is treated as a miss.
                bool applied = requested || impact.hasKilled || (hasEntity && (e == null || e.dead || e.health < beforeHealth) ||
                    (independent && (hitbox == null || hitbox.health < beforeParts)));
                if (!applied) return false;
                // Without a bonus the swing ends here with a plain hit sound, and none of the
                // smash effects run.
                if (bonus <= 0f)
                {
                    MinecraftAudio.Attack(point, true);
                    return true;
                }
                // A smash spends the trial fall, clears the debt, ends the descent and asks
                // BeforeTrialFall to reset the native fall counters. Contact strikes record the
                // current height, aimed swings the height given.
                trialFall.Smashed(contact ? Elevation : height, Time.time); ClearMaceDebt();
                maceDescending = false; maceResetNative = true;
                // The cooldown is divided by the attack rate, floored at 0.1; a rate of 2 halves
                // it.
                maceReady = Time.time + TrialRules.MaceCooldown / Mathf.Max(0.1f, PotionRuntime.AttackRate(p));
                MaceRebound(p, size);
                SmashWave(p, e, point, size, force, descent);
                TrialFx.Sound(sound, point); TrialFx.MaceStrike(point, size, descent);
                return true;
            }
            finally { maceStriking = false; }
        }

        /// <summary>
        /// Collects every valid creature within SmashRadius × unit except the one struck directly,
        /// keeping per entity the nearest collider it has a clear line to. Each gets splash damage
        /// by distance in blocks and an outward, slightly upward knockback.
        /// </summary>
        private void SmashWave(ENT_Player p, GameEntity centre, Vector3 point, float unit, float direct, float descent)
        {
            float radius = TrialRules.SmashRadius * unit;
            Collider[] overlaps = maceOverlaps;
            int count = Physics.OverlapSphereNonAlloc(point, radius, overlaps, ~0, QueryTriggerInteraction.Collide);
            if (count == overlaps.Length) { overlaps = Physics.OverlapSphere(point, radius, ~0, QueryTriggerInteraction.Collide); count = overlaps.Length; }
            maceSplash.Clear();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Collider c = overlaps[i]; if (SkipMace(p, c)) continue;
                    GameEntity e = MaceEntity(c); if (e == centre || !ValidMaceTarget(e)) continue;
                    Vector3 contact = MaceNearest(c, point), delta = contact - point; float distance = delta.magnitude;
                    if (distance >= radius) continue;
                    MaceSplash old;
                    // A collider that is farther, or equally far with a higher instance id, than
                    // the one already kept for its entity is skipped.
                    if (maceSplash.TryGetValue(e, out old) && (distance > old.Distance || (distance == old.Distance && c.GetInstanceID() >= old.Body.GetInstanceID()))) continue;
                    // The sight line starts 0.025 × unit above the impact point so the surface
                    // right at the impact does not block every check.
                    if (MaceClear(p, point + Vector3.up * (0.025f * unit), contact, c, centre, e))
                        maceSplash[e] = new MaceSplash { Body = c, Point = contact, Distance = distance };
                }
                foreach (var entry in maceSplash)
                {
                    GameEntity e = entry.Key; MaceSplash s = entry.Value;
                    if (e == null || e.dead || s.Body == null) continue;
                    float secondary = TrialRules.SplashDamage(direct, s.Distance / unit);
                    if (secondary <= 0f) continue;
                    // Knockback points horizontally away from the impact plus 0.35 upward, and
                    // falls back to straight up when that direction comes out degenerate.
                    Vector3 outward = s.Body.bounds.center - point; outward.y = 0f;
                    Vector3 dir = (outward.normalized + Vector3.up * 0.35f).normalized;
                    if (dir.sqrMagnitude < 0.001f) dir = Vector3.up;
                    ImpactReceiver(s.Body, e).Damage(MeleeInfo(p, secondary, s.Point, dir));
                    if (e != null && !e.dead)
                        e.AddForce(dir * (descent > 5f ? 11f : 6f) * 10f * Mathf.Sqrt(unit * TrialRules.Strength(s.Distance, radius)));
                }
            }
            finally { maceSplash.Clear(); }
        }

        /// <summary>
        /// Corrected player height from the game manager, used for all trial heights so world
        /// offsets do not look like falls.
        /// </summary>
        private static float Elevation { get { return CL_GameManager.gMan.GetPlayerCorrectedHeight(); } }

        /// <summary>
        /// Only the local player, alive and with a camera, is accepted. Switching to another player
        /// clears every trial projectile, cooldown and fall state first.
        /// </summary>
        private bool SamePlayer(ENT_Player p)
        {
            if (p == null || p.dead || p.cam == null || p != ENT_Player.GetPlayer()) return false;
            if (trialOwner != p) { ClearTrials(); trialOwner = p; }
            return true;
        }

        /// <summary>
        /// Fall tracking needs an enabled controller and a player that is alive, not noclipping,
        /// hanging, swimming, move-locked or frozen.
        /// </summary>
        private static bool CanTrack(ENT_Player p)
        { return p != null && !p.dead && !p.noclip && p.cCon != null && p.cCon.enabled && !p.IsHanging() && !p.IsSwimming() && !p.IsMoveLocked() && !p.isFrozen(); }

        /// <summary>
        /// Picks the smash sound variant. Lucky mobs use their own grounded flag but never count
        /// when riding a live mount or for the Ghast, Wither and Bat kinds; controller-driven
        /// entities use isGrounded; others cast down from their lowest body.
        /// </summary>
        private bool MaceTargetGrounded(GameEntity entity, Collider struck, float size)
        {
            LuckyMobEntity mob = entity as LuckyMobEntity;
            if (mob != null) return mob.Grounded && (mob.Mount == null || mob.Mount.dead) &&
                mob.Kind != LuckyMobKind.Ghast && mob.Kind != LuckyMobKind.Wither && mob.Kind != LuckyMobKind.Bat;
            CharacterController controller = entity.GetComponent<CharacterController>();
            if (controller != null && controller.enabled) return controller.isGrounded;
            Collider body = entity.GetComponent<Collider>();
            if (body == null || !body.enabled || body.isTrigger)
            {
                body = struck;
                // The lowest enabled child collider belonging to the entity replaces the struck
                // collider as the body to test from.
                entity.GetComponentsInChildren<Collider>(false, maceBody);
                // A damageable child may not be the authoritative actor. Locate
                // the lowest enabled body belonging to the entity without a LINQ
                // pass that allocates every physics frame near landed targets.
                for (int i = 0; i < maceBody.Count; i++)
                {
                    Collider c = maceBody[i];
                    if (c.enabled && c != struck && c.bounds.min.y < body.bounds.min.y && BlastCombat.Entity(c) == entity) body = c;
                }
                maceBody.Clear();
            }
            Bounds hit = body.bounds;
            RaycastHit[] hits = windHits;
            // Casts 0.22 × size down from 0.1 × size above the body bottom. Only ground facing
            // upward (normal.y ≥ 0.5) that is not part of the entity counts.
            int count = Physics.RaycastNonAlloc(new Vector3(hit.center.x, hit.min.y + 0.1f * size, hit.center.z), Vector3.down, hits, 0.22f * size, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = hits[i]; Collider c = h.collider;
                if (c != null && h.normal.y >= 0.5f && !c.transform.IsChildOf(entity.transform) && BlastCombat.Entity(c) != entity)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false only when a gate refuses the swing. Any attempted swing, even a miss,
        /// returns true and starts the cooldown.
        /// </summary>
        internal bool TryMace(ENT_Player p)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            // Acquire the per-player trial state before every gate; a new
            // player clears whatever the previous one left behind.
            if (!SamePlayer(p) || plugin == null || !plugin.ModEnabled || !MineKnucklePlugin.GameplayReady() || !plugin.World.Ready) return false;
            float height = Elevation, unit = plugin.World.Size;
            // Descent is measured only while airborne, and counts as descending if the player is
            // moving down or a tracked mace descent is still under way.
            float descent = CanTrack(p) && !p.cCon.isGrounded
                ? trialFall.Descent(height, unit, p.GetVelocity().y < 0f || maceDescending) : 0f;
            // During the cooldown, one combo swing is still allowed while falling more than 1.5
            // blocks; UseComboSwing spends it.
            if (Time.time < maceReady && !(trialFall.ComboSwing && descent > 1.5f)) return false;
            if (descent > 1.5f) trialFall.UseComboSwing();
            // The cooldown is set before aiming, so a missed swing also waits it out.
            maceReady = Time.time + TrialRules.MaceCooldown / Mathf.Max(0.1f, PotionRuntime.AttackRate(p));
            MaceContact hit;
            if (!MaceAim(p, plugin.Registry, unit, out hit)) { MinecraftAudio.Attack(p.cam.transform.position, false); return true; }
            // A swing that found a target but did no damage plays the miss sound at the target.
            if (!StrikeMace(p, hit.Body, hit.Entity, hit.Point, p.cam.transform.forward, height, descent, unit, false))
                MinecraftAudio.Attack(hit.Point, false);
            return true;
        }

        /// <summary>
        /// At most 16 wind charges fly at once, and a separate cooldown limits how often they can
        /// be thrown.
        /// </summary>
        internal bool ThrowWind(ENT_Player p, Item item)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            if (!SamePlayer(p) || plugin == null || !plugin.ModEnabled || !MineKnucklePlugin.GameplayReady() || !plugin.World.Ready || Time.time < windReady || winds.Count >= 16 || item == null || StackData.Count(item) <= 0) return false;
            WindFlight f = new WindFlight { Owner = p, Size = plugin.World.Size };
            try
            {
                f.Obj = new GameObject("MineKnuckle wind charge");
                f.Obj.SetActive(false);
                f.Obj.layer = plugin.World.Layer;
                Transform transform = f.Obj.transform;
                transform.SetParent(Root.transform, true);
                transform.localScale = Vector3.one * f.Size;
                f.CoreRenderer = AdventureAssets.WindPart(transform, f.Obj.layer, false);
                f.Core = f.CoreRenderer.transform;
                f.WindRenderer = AdventureAssets.WindPart(transform, f.Obj.layer, true);
                f.Wind = f.WindRenderer.transform;
                // The spawn offset below the camera scales with world size, and the charge flies
                // straight at 30 × size with no gravity.
                f.Position = p.cam.transform.position - p.cam.transform.up * 0.1f * f.Size;
                f.Velocity = p.cam.transform.forward * (30f * f.Size);
                transform.position = f.Position;
                // If the stack emptied meanwhile, abandon before publishing the projectile.
                if (!StackData.Spend(item)) { UnityEngine.Object.Destroy(f.Obj); return false; }
                try { winds.Add(f); f.Obj.SetActive(true); }
                catch
                {
                    // A failed publish must restore the consumed charge.
                    winds.Remove(f);
                    StackData.Set(item, StackData.Count(item) + 1);
                    throw;
                }
            }
            catch
            {
                if (f.Obj != null) UnityEngine.Object.Destroy(f.Obj);
                throw;
            }
            // The cooldown, stack cleanup and leaderboard flag are set only after the charge is
            // published.
            windReady = Time.time + TrialRules.WindCooldown;
            StackData.DestroyIfEmpty(item);
            WK_Leaderboard_Core.disableLeaderboards = true;
            TrialFx.Sound("wind_throw", f.Position);
            return true;
        }

        /// <summary>
        /// Each charge moves one step of up to 0.25 s per frame without slicing; iterating
        /// backwards lets hits and expiries RemoveAt in place.
        /// </summary>
        private void TickTrials(float dt)
        {
            if (winds.Count == 0) return;
            for (int i = winds.Count - 1; i >= 0; i--)
            {
                WindFlight f = winds[i];
                bool invalid = f.Owner == null || f.Owner.dead || f.Obj == null;
                // A negative or zero dt gives a zero step, which skips both the trace and the
                // movement.
                float step = Mathf.Min(0.25f, Mathf.Max(0f, dt));
                RaycastHit hit;
                if (!invalid && step > 0f && WindTrace(f, step, out hit))
                {
                    // Taken out of the list before the impact runs; the finally block destroys the
                    // visual even if the impact code throws.
                    winds.RemoveAt(i);
                    try { WindImpact(f, hit); }
                    finally
                    {
                        if (f.Obj != null) { f.Obj.SetActive(false); UnityEngine.Object.Destroy(f.Obj); }
                    }
                    continue;
                }
                if (!invalid)
                {
                    f.Age += step;
                    f.Position += f.Velocity * step;
                    f.Obj.transform.position = f.Position;
                    // Core and wind shell spin in opposite directions at 320 degrees per second of
                    // age.
                    f.Core.localRotation = Quaternion.Euler(0f, -320f * f.Age, 0f);
                    f.Wind.localRotation = Quaternion.Euler(0f, 320f * f.Age, 0f);
                    // The texture offset cycles from 0 to 1 every 1 / 0.6 ≈ 1.67 s and is written
                    // to both the main and emission maps.
                    Vector4 scroll = new Vector4(1f, 1f, Mathf.Repeat(f.Age * 0.6f, 1f), 0f);
                    if (windUv == null)
                    {
                        windUv = new MaterialPropertyBlock();
                        mainTexST = Shader.PropertyToID("_MainTex_ST");
                        emissionST = Shader.PropertyToID("_EmissionMap_ST");
                    }
                    windUv.Clear(); windUv.SetVector(mainTexST, scroll); windUv.SetVector(emissionST, scroll);
                    f.CoreRenderer.SetPropertyBlock(windUv);
                    f.WindRenderer.SetPropertyBlock(windUv);
                    // A trail puff is emitted every 0.075 s of age.
                    if (f.Age >= f.NextTrail)
                    {
                        TrialFx.WindTrail(f.Position, f.Size);
                        f.NextTrail = f.Age + 0.075f;
                    }
                    // Charges expire after 7 s or once they drop more than one size below the
                    // death floor.
                    invalid = f.Age >= 7f || f.Position.y < DEN_DeathFloor.GetHeight() - f.Size;
                }
                if (invalid)
                {
                    winds.RemoveAt(i);
                    if (f.Obj != null) { f.Obj.SetActive(false); UnityEngine.Object.Destroy(f.Obj); }
                }
            }
        }

        /// <summary>
        /// Triggers count only when they belong to a live, damageable entity; solid colliders count
        /// for any entity, or when PearlCollision.Blocks accepts them. The owner's colliders, held
        /// items and stored items never count.
        /// </summary>
        private static bool WindCanHit(Collider c, ENT_Player owner)
        {
            if (c == null || c == owner.cCon || c == owner.capsuleCollider || c.transform.IsChildOf(owner.transform) || c.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(c)) return false;
            GameEntity e = BlastCombat.Entity(c); if (e == owner) return false;
            return c.isTrigger ? e != null && !e.dead && e.damageable : e != null || PearlCollision.Blocks(owner, c);
        }

        /// <summary>
        /// Sweeps the 0.13 × size sphere across this step and keeps the nearest acceptable hit,
        /// shaped by PearlCollision.Contact. On the first step only, a charge launched from inside
        /// a collider reports an immediate hit.
        /// </summary>
        private bool WindTrace(WindFlight f, float dt, out RaycastHit nearest)
        {
            Vector3 direction = f.Velocity.normalized; float distance = f.Velocity.magnitude * dt;
            float centreRadius = 0.13f * f.Size;
            RaycastHit[] hits = windHits;
            int count = Physics.SphereCastNonAlloc(f.Position, centreRadius, direction, hits, distance, ~0, QueryTriggerInteraction.Collide);
            if (count == hits.Length) { hits = Physics.SphereCastAll(f.Position, centreRadius, direction, distance, ~0, QueryTriggerInteraction.Collide); count = hits.Length; }
            nearest = new RaycastHit();
            float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = hits[i]; if (!WindCanHit(h.collider, f.Owner) || h.distance >= best) continue;
                best = h.distance; nearest = PearlCollision.Contact(h, f.Position, direction * distance, centreRadius);
            }
            if (f.Age == 0f)
            {
                Collider[] overlaps = gustHits;
                int cut = Physics.OverlapSphereNonAlloc(f.Position, centreRadius, overlaps, ~0, QueryTriggerInteraction.Collide);
                if (cut == overlaps.Length) { overlaps = Physics.OverlapSphere(f.Position, centreRadius, ~0, QueryTriggerInteraction.Collide); cut = overlaps.Length; }
                for (int i = 0; i < cut; i++)
                {
                    Collider c = overlaps[i]; if (!WindCanHit(c, f.Owner)) continue;
                    // Only a collider whose bounds contain the launch point is tested; the ray
                    // starts beyond its bounds and must really reach the collider to confirm it.
                    if (!c.bounds.Contains(f.Position)) continue;
                    float backOff = c.bounds.extents.magnitude + centreRadius + 0.2f; RaycastHit retreat;
                    if (!c.Raycast(new Ray(f.Position - direction * backOff, direction), out retreat, backOff * 2f)) continue;
                    // The reported hit is placed at the charge's own position with a normal facing
                    // back along the flight, so the burst happens where it was thrown.
                    retreat.distance = 0f; retreat.point = f.Position; retreat.normal = -direction;
                    nearest = retreat; return true;
                }
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Deals a small direct hit (registry melee damage / 5) to a live entity struck head-on,
        /// pushes every entity around the burst, and launches the owner if they are close enough
        /// and in sight.
        /// </summary>
        private void WindImpact(WindFlight f, RaycastHit hit)
        {
            ENT_Player p = f.Owner;
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            GameEntity e = BlastCombat.Entity(hit.collider);
            // The burst centre sits 0.04 × size off the surface so visibility checks do not start
            // inside it.
            Vector3 centre = hit.point + hit.normal * (0.04f * f.Size);
            if (e != null && e != p && !e.dead && e.damageable)
            {
                Damageable target = hit.collider.GetComponent<Damageable>() ?? e;
                if (target != null)
                {
                    var info = Damageable.DamageInfo.CreateDamageInfo(plugin.Registry.MeleeDamage / 5f,
                        "Projectile", new List<string> { "player", "projectile", "wind_charge" }, p);
                    info.position = hit.point; info.direction = f.Velocity.normalized; info.sourceObject = p.gameObject;
                    target.Damage(info);
                }
            }
            // The owner is passed as excluded so PushAround never pushes them; the owner gets the
            // separate capsule-aware push below.
            PushAround(centre, p, null, f.Size, TrialRules.WindRadius, 13f, false);
            if (!p.dead && !p.noclip && !p.isFrozen() && !p.IsMoveLocked() && p.cCon != null && p.cCon.enabled)
            {
                CharacterController controller = p.cCon;
                Bounds b = controller.bounds;
                Vector3 away = b.center - centre;
                // Treats the controller as a capsule: the burst centre is clamped onto the inner
                // segment, and the radius is subtracted to get the gap to the surface. A burst
                // touching the body gives gap 0 and full strength.
                float cylinderRadius = Mathf.Min(b.extents.x, b.extents.z);
                float cylinderHalf = Mathf.Max(0f, b.extents.y - cylinderRadius);
                Vector3 nearestCap = b.center;
                nearestCap.y = Mathf.Clamp(centre.y, nearestCap.y - cylinderHalf, nearestCap.y + cylinderHalf);
                float gap = Mathf.Max(0f, (nearestCap - centre).magnitude - cylinderRadius);
                float strength = TrialRules.Strength(gap, TrialRules.WindRadius * f.Size);
                // Measure the gap to the controller's capsule rather than its centre.
                if (strength > 0f && BlastCombat.Visible(centre, controller.bounds.center, controller, p, false))
                {
                    // Impulse is 13 × sqrt(size) × sqrt(strength) away from the burst, straight up
                    // when the burst sits at the capsule centre.
                    Vector3 impulse = (away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up) * (13f * Mathf.Sqrt(f.Size) * Mathf.Sqrt(strength));
                    // Bursts stronger than 0.25 release any held hand that is not locked.
                    if (strength > 0.25f && p.hands != null)
                    {
                        foreach (ENT_Player.Hand hand in p.hands)
                        {
                            if (hand != null && hand.IsHolding() && !hand.IsLocked()) hand.DropHand(false);
                        }
                    }
                    p.AddForce(impulse * 10f);
                    // An upward launch while rising clears the held fall and records a boost in
                    // trialFall at the current height.
                    if (impulse.y > 0.1f && p.GetVelocity().y > 0f)
                    {
                        ClearMaceDebt();
                        trialFall.Boost(Elevation, Elevation, !controller.isGrounded, Time.time);
                    }
                }
            }
            TrialFx.Gust(centre, f.Size);
            TrialFx.Sound("wind_burst", centre);
        }

        /// <summary>
        /// Each entity in range that is not dead, the owner or the struck one is pushed once, with
        /// falloff by centre distance and only when the origin can see it. groundShock flattens the
        /// push and adds lift.
        /// </summary>
        private void PushAround(Vector3 origin, ENT_Player owner, GameEntity struck, float size, float radiusBlocks, float speed, bool groundShock)
        {
            float radius = radiusBlocks * size;
            pushed.Clear();
            Collider[] cut = gustHits;
            int count = Physics.OverlapSphereNonAlloc(origin, radius, cut, ~0, QueryTriggerInteraction.Collide);
            if (count == cut.Length) { cut = Physics.OverlapSphere(origin, radius, ~0, QueryTriggerInteraction.Collide); count = cut.Length; }
            for (int i = 0; i < count; i++)
            {
                Collider c = cut[i]; if (c == null || c.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(c)) continue;
                GameEntity e = BlastCombat.Entity(c);
                if (e == null || e.dead || e == owner || e == struck || pushed.Contains(e)) continue;
                Vector3 centre = c.bounds.center;
                float strength = TrialRules.Strength((centre - origin).magnitude, radius); if (strength <= 0f) continue;
                if (!BlastCombat.Visible(origin, centre, c, e, false)) continue;
                Vector3 away = centre - origin; if (groundShock) away.y = 0f;
                if (away.sqrMagnitude < 0.0001f) away = Vector3.up;
                Vector3 impulse = (away.normalized + (groundShock ? Vector3.up * 0.35f : Vector3.zero)) * speed * Mathf.Sqrt(size) * Mathf.Sqrt(strength);
                e.AddForce(impulse * 10f);
                pushed.Add(e);
            }
            pushed.Clear();
        }

        /// <summary>
        /// Runs before the native fall step and rewrites its falling flag, origin, distance and
        /// hurt clock. It returns false after zeroing the counters above a trial floor, while
        /// deferring to a mace strike, or after a fatal landing, and true otherwise.
        /// </summary>
        internal bool BeforeTrialFall(ENT_Player player, Vector3 corrected,
            ref bool falling, ref float origin, ref float distance, ref float hurtClock,
            float nativeIgnore = 0f)
        {
            // Untracked or foreign players reset all trial state and leave the native step
            // unchanged.
            if (!CanTrack(player) || !SamePlayer(player)) { ResetTrialFall(); return true; }
            float feet = Elevation;
            bool grounded = player.cCon.isGrounded;
            // One-shot after a smash: the native counters are zeroed; if the player is still
            // dropping faster than 3 units per second, the fall restarts from the trial peak.
            if (maceResetNative)
            {
                maceResetNative = false;
                falling = false; origin = feet; distance = hurtClock = 0f;
                if (!grounded && corrected.y < -3f && trialFall.Peak > feet)
                { falling = true; origin = trialFall.Peak; distance = origin - feet; }
            }

            float floor;
            // When trialFall provides a floor for this step, the held fall is dropped. Feet within
            // 0.04 of the floor or above mean no fall; lower feet measure the fall from at most
            // the floor height.
            if (trialFall.FloorForStep(feet, grounded, Time.time, out floor))
            {
                ClearMaceDebt();
                if (feet >= floor - 0.04f)
                {
                    falling = false; origin = feet; distance = hurtClock = 0f;
                    return false;
                }
                if (falling) origin = Mathf.Min(origin, floor);
                else if (corrected.y < -3f || grounded) { falling = true; origin = floor; }
                distance = Mathf.Max(0f, origin - feet);
                return true;
            }

            // Without held-back fall the native tracker runs as usual.
            if (!maceOwesFall) return true;
            float peak = maceDebtPeak;
            // While still diving with a mace, the fall is reported from the peak, but the native
            // step is skipped so the strike on contact can settle it.
            if (!maceOwesLanding && !grounded && MaceEquipped(player) && maceDescending)
            {
                falling = true; origin = peak; distance = Mathf.Max(0f, peak - feet);
                return false; // defer to the strike on contact
            }

            // The held fall lands: its length is the peak minus the landing height, or the feet if
            // no landing was recorded. More than 4 × the player's max fall distance kills, unless
            // an ignore is active, god mode is on or hay or slime just caught the player; with max
            // fall 10, peak 60 and landing 15, 45 > 40 kills.
            if (maceOwesLanding || grounded)
            {
                float landed = peak - (maceOwesLanding ? maceDebtLanding : feet);
                ClearMaceDebt();
                falling = true; origin = Mathf.Max(peak, feet);
                distance = Mathf.Max(0f, landed);
                if (landed > player.GetCurrentMaxFallDistance() * 4f && nativeIgnore <= 0f &&
                    !player.GetGodmode())
                {
                    HayLanding hay = HayLanding.For(player);
                    SlimeLanding slime = SlimeLanding.For(player);
                    if ((hay != null && hay.JustLanded(player)) || (slime != null && slime.JustLanded(player)))
                        return true;
                    falling = false; origin = feet; distance = hurtClock = 0f;
                    player.Kill("falling");
                    return false;
                }
                return true;
            }

            // Mace no longer active while airborne: hand the accumulated fall
            // back to the native tracker.
            ClearMaceDebt();
            // The mace is no longer active while airborne, so the held fall is returned to the
            // native tracker from the original peak.
            falling = true; origin = peak;
            distance = Mathf.Max(0f, peak - feet);
            return true;
        }

        /// <summary>
        /// Also cancels any bracketed move and the pending native reset.
        /// </summary>
        internal void ResetTrialFall()
        { trialFall.Reset(); ClearMaceDebt(); maceMoving = null; maceDescending = maceResetNative = false; }

        /// <summary>
        /// Keeps wind charge positions in step with a vertical world offset, as Offset does for
        /// arrows and pearls.
        /// </summary>
        private void OffsetTrials(float amount)
        { foreach (WindFlight w in winds) w.Position += Vector3.up * amount; }

        /// <summary>
        /// Destroys every wind charge, resets fall state and both cooldowns, and forgets the owner,
        /// so the next SamePlayer call adopts a player afresh.
        /// </summary>
        internal void ClearTrials()
        {
            foreach (WindFlight w in winds) if (w.Obj != null) { w.Obj.SetActive(false); UnityEngine.Object.Destroy(w.Obj); }
            winds.Clear(); pushed.Clear(); ResetTrialFall(); trialOwner = null;
            windReady = maceReady = 0f;
        }
    }
}
