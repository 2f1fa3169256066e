/*
 * Simulates one spawned mob. Configure sets up its health, a trigger capsule, a kinematic
 * rigidbody and a visual, and the owning runner then calls Step each tick with the player and a
 * time step. Step counts down clocks and takes one branch: dead, riding a mount, bat, the kinds
 * IsExtra accepts, ghast, or the general ground path. Each branch ends by pushing animation state
 * into Visual. Apart from the bat and the rider, motion is built from driveVelocity, Impulse and
 * Vertical and passed to Move, which sweeps the capsule, steps up ledges and pushes out of
 * overlaps. The Damage, Kill and force overrides feed the same Impulse, flee and target state that
 * Step reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle {
	public sealed class LuckyMobEntity : GameEntity {
		/// <summary>
		/// recoverRequested starts true, so the first Move runs a penetration check before any
		/// sweep.
		/// </summary>
		public LuckyMobEntity() { recoverRequested = true; }
		bool recoverRequested;
		/// <summary>
		/// wander is ticked only while not fleeing and supplies the walking flag and angle that
		/// Think turns into Desired. progress compares expected against actual travel and reports
		/// when the mob is stuck; its Attempts parity picks the side to turn. gait is ticked only
		/// for GiantZombie.
		/// </summary>
		LuckyMobWander wander = new LuckyMobWander();
		LuckyMobProgress progress = new LuckyMobProgress();
		LuckyMobGait gait = new LuckyMobGait();
		System.Random wanderRandom = new System.Random();
		/// <summary>
		/// Shared buffer for every ray, sphere and capsule cast. A query that fills all 64 slots
		/// counts as inconclusive and is handled as blocked: Visible fails, ClearMotion fails,
		/// Sweep reports a block without moving, the bat stays put and a teleport slot is skipped.
		/// </summary>
		RaycastHit[] hits = new RaycastHit[64];
		/// <summary>
		/// Overlap buffer for penetration recovery and teleport checks. The teleport check rejects
		/// a full buffer; recovery only handles the slots that were filled.
		/// </summary>
		Collider[] overlaps = new Collider[24];
		/// <summary>
		/// extraPhase is the walk-cycle phase for the extra kinds. extraHeal carries the Wither's
		/// leftover heal time. extraBeam is the Guardian's charge time and is set to -1 after a
		/// strike. extraHead counts shots so the Wither cycles head indices 0, 1, 2.
		/// </summary>
		float extraPhase, extraHeal, extraBeam;
		int extraHead;
		internal LuckyMobKind Kind;
		internal LuckyMobVisual Visual;
		internal LuckyEventRunner Owner;
		internal CapsuleCollider Body;
		internal LuckyMobEntity Mount;
		/// <summary>
		/// Distances, speeds and accelerations are multiplied by Unit, and damage and heal amounts
		/// by HealthUnit. The *Clock fields count down in seconds.
		/// </summary>
		internal float Unit, HealthUnit, ModelScale, Age, AttackClock, AttackPose, HopClock, Fuse, DeadAge, HitFlash, ThinkClock, FleeClock, DrinkClock, HealClock, AirClock, AirPulse;
		internal Vector3 Impulse, Desired, Home;
		internal float Vertical;
		internal bool Friendly, Grounded, Initialized, DeathHandled, Detonated, CommandSitting, BurningAtDeath, KilledByPlayer;
		internal GameEntity Target;
		internal int Variant, Collar;
		bool started;
		/// <summary>
		/// recoveryAt and teleportAt are Age thresholds that throttle penetration recovery and wolf
		/// teleports.
		/// </summary>
		float ambientClock, stepClock, avoidClock, batClock, recoveryAt, preyClock, teleportAt;
		Vector3 driveVelocity, panicDirection, avoidDirection, batStart, batEnd;
		/// <summary>
		/// Runs at the end of Configure, so the values set here override the general fire and
		/// attack-delay settings.
		/// </summary>
		void ConfigureExtra() {
			if (Kind == LuckyMobKind.Wither) {
				canCatchFire = false; Lucky127Status.Register(this);
				AttackClock = 2f; LuckyMobAudio.Special(Kind, "spawn", transform.position);
			}
			// A Bat with Variant -69 gets every child renderer hidden and cannot catch fire or be
			// damaged.
			if (Kind == LuckyMobKind.Bat && Variant == -69) {
				canCatchFire = false; damageable = false;
				foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
			}
		}
		/// <summary>
		/// Returns true only for a Skeleton rider, which then skips the general mounted branch. It
		/// still counts down its own attack clocks, because Step returns before its usual
		/// countdown, and it always aims at the player.
		/// </summary>
		bool StepMountedExtra(ENT_Player player, float dt) {
			if (Kind != LuckyMobKind.Skeleton) return false;
			// Seats the rider at three quarters of the mount's capsule height, lowered by 0.65
			// Unit.
			transform.position = Mount.transform.position + Vector3.up * (Mount.Body.height * 0.75f - 0.65f * Unit);
			transform.rotation = Mount.transform.rotation; Impulse = Vector3.zero; Vertical = 0f;
			AttackClock = Mathf.Max(0f, AttackClock - dt); AttackPose = Mathf.Max(0f, AttackPose - dt); Target = player;
			ExtraShoot(player, dt); Visual.SetSitting(true); Visual.SetFlash(HitFlash > 0f ? 1 : 0);
			Visual.Tick(Age, 0f, extraPhase, AttackPose > 0f, true);
			return true;
		}
		/// <summary>
		/// Returns false for kinds IsExtra rejects, so Step goes on to the general path. When no
		/// target exists even after falling back to the player, it returns true without moving or
		/// ticking the visual.
		/// </summary>
		bool StepExtra(ENT_Player player, float dt) {
			if (!Lucky127MobRules.IsExtra(Kind)) return false;
			Visual.SetSitting(false);
			if (Target == null || Target.dead) Target = player;
			if (Target == null) return true;
			Vector3 toTarget=Target.transform.position - transform.position; float distance=toTarget.magnitude;
			// Turns at most 180 degrees per second toward the target's horizontal direction. Under
			// 0.1 Unit of flat distance, the mob keeps its facing to avoid LookRotation on a
			// near-zero vector.
			Vector3 flat=toTarget; flat.y=0f; if (flat.sqrMagnitude>.01f) transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(flat),180f*dt);
			bool visible=Visible(Target); Vector3 before=transform.position;
			if (Kind==LuckyMobKind.Wither) {
				// The Wither hovers 5 Unit above its target while above half health and 2.5 Unit
				// above at or below half.
				Vector3 goal=Target.transform.position+Vector3.up*(health>maxHealth*.5f ? 5f : 2.5f)*Unit-transform.position;
				// Farther than 8 Unit from that hover point, it flies straight at 3.6 Unit/s.
				// Closer in, it drifts on a slow Lissajous velocity, at most 1.2 Unit/s
				// horizontally and 0.4 Unit/s vertically.
				Vector3 want=goal.magnitude>8f*Unit ? goal.normalized*3.6f*Unit : new Vector3(Mathf.Cos(Age*.45f)*1.2f,Mathf.Sin(Age*.7f)*.4f,Mathf.Sin(Age*.45f)*1.2f)*Unit;
				// Velocity eases toward the wanted value at 4 Unit/s², and knockback Impulse
				// decays at 8 Unit/s².
				driveVelocity=Vector3.MoveTowards(driveVelocity,want,4f*Unit*dt); Move((driveVelocity+Impulse)*dt); Impulse=Vector3.MoveTowards(Impulse,Vector3.zero,8f*Unit*dt);
				// Heals one HealthUnit for each whole second accumulated. Subtracting 1 keeps the
				// remainder, so 1.3 s leaves 0.3 s for the next heal.
				extraHeal+=dt; if(extraHeal>=1f){extraHeal-=1f;Heal(HealthUnit);}
				// Shoots when visible within 32 Unit, every 1.25 s, or every 0.8 s below half
				// health. extraHead++ % 3 rotates through heads 0, 1 and 2.
				if(visible&&distance<32f*Unit&&AttackClock<=0f){AttackClock=health<maxHealth*.5f?.8f:1.25f;AttackPose=.4f;Owner.Fire127(this,Target,extraHead++%3,false);LuckyMobAudio.Special(Kind,"shoot",transform.position);}
			} else {
				// Skeletons and Guardians stop closing in once within 8 Unit; the other extra
				// kinds walk straight at the target.
				bool held=Kind==LuckyMobKind.Skeleton||Kind==LuckyMobKind.Guardian;
				Vector3 want=flat.sqrMagnitude>.01f&&(!held||distance>8f*Unit) ? flat.normalized*Lucky127MobRules.Speed(Kind)*Unit : Vector3.zero;
				// An active avoidance direction, set by Sweep or stuck detection, overrides the
				// chase direction at the same speed.
				if(avoidClock>0f)want=avoidDirection*Lucky127MobRules.Speed(Kind)*Unit;
				driveVelocity=Vector3.MoveTowards(driveVelocity,want,9f*Unit*dt);
				// Hops need ground, an expired HopClock and a wish to move.
				if(Grounded&&HopClock<=0f&&want.sqrMagnitude>.01f){bool spider=Kind==LuckyMobKind.Spider||Kind==LuckyMobKind.CaveSpider;
					// Guardians hop every time these hold. Spiders hop when the target is more
					// than 0.7 Unit above. Any kind hops while avoiding. Spiders launch at 6
					// Unit/s, the others at 4, and each hop sets a 1 s cooldown.
					if(Kind==LuckyMobKind.Guardian||(spider&&toTarget.y>Unit*.7f)||avoidClock>0f){Vertical=(spider?6:4)*Unit;HopClock=1f;Grounded=false;if(Kind==LuckyMobKind.Guardian)LuckyMobAudio.Special(Kind,"flop",transform.position);}}
				// Gravity is 20 Unit/s², with falling capped at 35 Unit/s.
				Vertical=Mathf.Max(-35f*Unit,Vertical-20f*Unit*dt);Move((driveVelocity+Impulse+Vector3.up*Vertical)*dt);Impulse=Vector3.MoveTowards(Impulse,Vector3.zero,10f*Unit*dt);
				if(Kind==LuckyMobKind.Skeleton) ExtraShoot(player,dt);
				else if(Kind==LuckyMobKind.Guardian){
					// While the target is visible within 16 Unit, the beam charges over 2 s and
					// reports progress 0..1. At 2 s it strikes for 6, then sets extraBeam to -1
					// and a 2 s cooldown. The attack sound plays only as charging starts from zero
					// or below.
					if(visible&&distance<16f*Unit&&Age>2f&&AttackClock<=0f){if(extraBeam<=0f)LuckyMobAudio.Special(Kind,"attack",transform.position);extraBeam+=dt;Owner.Beam127(this,Target,Mathf.Clamp01(extraBeam/2f));AttackPose=.2f;if(extraBeam>=2f){Owner.Strike127(this,Target,6f,"guardian",false);extraBeam=-1f;AttackClock=2f;}}
					else{extraBeam=0f;Owner.Beam127(this,null,0f);}
					// During cooldown the beam is cleared each tick and the charge reset, so the
					// next charge starts from 0.
					if(AttackClock>0f){extraBeam=0f;Owner.Beam127(this,null,0f);}
				} else if(visible&&distance<Body.radius+Unit*1.1f&&AttackClock<=0f&&Age>1.25f){AttackClock=1.2f;AttackPose=.3f;Owner.Strike127(this,Target,Lucky127MobRules.DamageUnits(Kind),"Melee",Kind==LuckyMobKind.CaveSpider);}
			}
			// The phase advances 4 per body length of horizontal travel. For example, with Unit 1
			// and ModelScale 2, moving 0.5 adds 1. The 0.05 floor avoids dividing by zero.
			Vector3 travel=transform.position-before;travel.y=0f;extraPhase+=travel.magnitude/Mathf.Max(.05f,Unit*ModelScale)*4f;
			// Pitch is the negative elevation angle to the target. The horizontal leg is held to
			// at least Unit, so a target 1 Unit up and 0.2 Unit away with Unit 1 gives -45
			// degrees, not nearly -79.
			float pitch=-Mathf.Atan2(toTarget.y,Mathf.Max(Unit,flat.magnitude));
			Visual.SetExtraState(health/maxHealth,pitch);Visual.SetFlash(HitFlash>0f?1:0);
			// The animation speed is the ground speed in Unit/s, clamped to 0..1, so 1 Unit/s or
			// faster plays the full cycle.
			Visual.Tick(Age,Mathf.Clamp01(travel.magnitude/Mathf.Max(.0001f,dt*Unit)),extraPhase,AttackPose>0f,!Grounded);
			return true;
		}
		/// <summary>
		/// Fires every 2 s at a visible target within 24 Unit, compared squared, once the mob is
		/// over 1.25 s old. The target falls back to the player first.
		/// </summary>
		void ExtraShoot(ENT_Player player,float dt){
			if(Target==null||Target.dead)Target=player;
			if(Target!=null&&(Target.transform.position-transform.position).sqrMagnitude<24f*24f*Unit*Unit&&Visible(Target)&&AttackClock<=0f&&Age>1.25f){AttackClock=2f;AttackPose=.5f;Owner.Fire127(this,Target,0,true);LuckyMobAudio.Special(Kind,"shoot",transform.position);}
		}
		/// <summary>
		/// Must run before Start or Update do anything, since both are gated on Initialized. It
		/// reads player.maxHealth, so player has to be non-null.
		/// </summary>
		internal void Configure(LuckyEventRunner owner, LuckyMobSpawn spec, float unit, int layer, ENT_Player player) {
			Owner = owner; Kind = spec.Kind; Unit = unit; ModelScale = spec.Scale; Variant = spec.Variant; Collar = spec.Collar; Friendly = spec.Friendly;
			// HealthUnit is a twentieth of the player's max health with a 0.01 floor; a 100-health
			// player gives 5.
			HealthUnit = Mathf.Max(.01f, player.maxHealth / 20f);
			// Melee damage comes from the plugin registry when both exist, and 1 otherwise.
			MineKnucklePlugin plugin=MineKnucklePlugin.Instance;float melee=plugin!=null&&plugin.Registry!=null?plugin.Registry.MeleeDamage:1f;
			maxHealth = health = LuckyMobRules.InitialHealth(Kind, HealthUnit, melee);
			objectType = "mineknuckle_mob"; entityPrefabID = "MineKnuckleMob_" + Kind; canSave = false; spawnWithBounds = false; damageable = true; dead = false;
			// MagmaCube and Bat cannot catch fire; ConfigureExtra may disable it for more.
			allowMultiHit = false; skewerable = false; canCatchFire = Kind != LuckyMobKind.MagmaCube && Kind != LuckyMobKind.Bat;
			damageEffects = new List<Damageable.DamageEffect>(); hitParticle = ""; scoreBonusOnKill = 0f;
			curBuffs = new GameEntity.EntityBuff(); curBuffs.Initialize(); curBuffs.gameEntity = this;
			// The tags mark the mob as Enemy when LuckyMobRules.Hostile holds, and as Animal
			// otherwise.
			gameObject.AddComponent<ObjectTagger>().tags = new List<string> { "Damageable", "Entity", "Creature", LuckyMobRules.Hostile(Kind) ? "Enemy" : "Animal" };
			gameObject.layer = layer; Body = gameObject.AddComponent<CapsuleCollider>();
			// The radius is half of width × scale × Unit, and the height is at least the diameter
			// so the capsule stays valid. For example, a width of 0.6 at scale 1 and Unit 1 gives
			// radius 0.3.
			Body.radius = LuckyMobRules.Width(Kind) * ModelScale * Unit * .5f; Body.height = Mathf.Max(Body.radius * 2f, LuckyMobRules.Height(Kind) * ModelScale * Unit);
			// Y-axis capsule standing on the origin. As a trigger on a kinematic rigidbody it gets
			// no contact response; the mob's collision comes from the casts in Move.
			Body.center = Vector3.up * (Body.height*.5f); Body.direction=1; Body.isTrigger=true; entityRadius=Body.radius;
			Rigidbody body = gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
			Visual = LuckyMobVisual.Create(transform, Kind, ModelScale * Unit, Variant, Collar);
			// Pets spawned as friendly start sitting. Home records the local spawn point, which
			// StepBat orbits.
			CommandSitting = Friendly && LuckyMobRules.Pet(Kind); Visual.SetSitting(CommandSitting); Home=transform.localPosition;
			// A 1.25 s initial attack delay and a random first hop delay keep a fresh group from
			// acting in lockstep.
			AttackClock = 1.25f; HopClock = UnityEngine.Random.Range(.3f, 1f); ThinkClock = 0f;
			ambientClock=UnityEngine.Random.Range(3f,9f); Initialized = true;
			ConfigureExtra();
		}
		/// <summary>
		/// Overwrites both max and current health, so damage taken before is discarded. Uses
		/// HealthUnit, so it must follow Configure.
		/// </summary>
		internal void ConfigureSplitHealth(float scale) { maxHealth=health=LuckyMobRules.SplitHealth(scale,HealthUnit); }
		/// <summary>
		/// SyncTransforms makes physics queries see the current position right after activation.
		/// </summary>
		internal void Activate(ENT_Player player) { gameObject.SetActive(true); Physics.SyncTransforms(); }
		/// <summary>
		/// The started flag keeps base.Start from running a second time.
		/// </summary>
		public override void Start() { if (started) return; started = true; base.Start(); }
		/// <summary>
		/// The base Update is skipped for bats, dead or unready mobs, and until the plugin
		/// simulation is ready. Behaviour itself runs from Step.
		/// </summary>
		public override void Update() { if (!Initialized || !started || dead || Kind == LuckyMobKind.Bat || !MineKnucklePlugin.SimulationReady()) return; base.Update(); }
		public override void FixedUpdate() { if (Initialized && started) base.FixedUpdate(); }
		/// <summary>
		/// Rejects zero or negative amounts, null info, and dead, undamageable or unconfigured
		/// mobs.
		/// </summary>
		public override bool Damage(Damageable.DamageInfo info) {
			if (!Initialized || dead || !damageable || info == null || info.amount <= 0f) return false;
			// Bob scales damage typed Melee or Projectile, matched case-insensitively, and
			// explosion, matched exactly.
			if (Kind == LuckyMobKind.Bob && (string.Equals(info.type, "Melee", StringComparison.OrdinalIgnoreCase) || string.Equals(info.type, "Projectile", StringComparison.OrdinalIgnoreCase) || info.type == "explosion")) info.amount *= LuckyMobRules.ReceiveMultiplier(Kind);
			// When the base call left health unchanged or higher, the hurt reactions below are
			// skipped.
			float previous = health; bool killed = base.Damage(info); if (health >= previous) return killed;
			HitFlash = .22f; if (!dead) LuckyMobAudio.Hurt(Kind, transform.position);
			// A friendly mob never engages the player who hit it.
			GameEntity attacker = info.sourceEntity; if (attacker != null && attacker!=this) { if (!Friendly || !(attacker is ENT_Player)) Engage(attacker); }
			// Knockback points away from the attacker, or along info.direction without one,
			// flattened. It falls back to backwards when that is near zero.
			Vector3 away=attacker!=null ? transform.position-attacker.transform.position : info.direction; away.y=0f; if(away.sqrMagnitude<.001f)away=-transform.forward;
			// Hitting any mob in a stack whose base is a pig makes the base flee.
			if(Kind==LuckyMobKind.Pig)PanicTower(away);
			// Adds 3.2 Unit/s away and 1.8 Unit/s up to Impulse, capped at 60 Unit/s.
			if(!dead){panicDirection=away.normalized;Impulse=Vector3.ClampMagnitude(Impulse+(panicDirection*3.2f*Unit+Vector3.up*1.8f*Unit),60f*Unit);
				// Forces an immediate penetration check and clears the stuck and avoidance state,
				// since the knockback invalidates them.
				recoverRequested=true;recoveryAt=0f;avoidClock=0f;progress.Reset();
				// Panicking kinds flee along the knockback for PanicSeconds. Others re-think on
				// the next Step, but only when an attacker is known.
				if(LuckyMobRules.Panics(Kind)){FleeClock=LuckyMobRules.PanicSeconds;Desired=panicDirection;ThinkClock=0f;}else if(attacker!=null)ThinkClock=0f;}
			if(Owner!=null)Owner.MobAttacked(this,attacker); return killed;
		}
		/// <summary>
		/// Runs only once. The cause flags are read before base.Kill changes any state.
		/// </summary>
		public override void Kill(string type, Damageable.DamageInfo info) {
			if (dead) return;
			// Counts as burning when the mob has a fire effect, or when the kill type or the
			// damage type is fire, ignoring case.
			BurningAtDeath = HasEffect("fire") || string.Equals(type, "fire", StringComparison.OrdinalIgnoreCase) || info != null && string.Equals(info.type, "fire", StringComparison.OrdinalIgnoreCase);
			KilledByPlayer = info != null && info.sourceEntity is ENT_Player;
			// Zeroes all motion and disables the capsule, so casts and line-of-sight checks stop
			// hitting the corpse. Step then only plays the death animation.
			base.Kill(type, info); damageable = false; Impulse = Desired = driveVelocity = Vector3.zero; Vertical = 0f; DrinkClock = 0f;
			if (Body != null) Body.enabled = false;
			LuckyMobAudio.Death(Kind, transform.position);
		}
		/// <summary>
		/// Outside forces are scaled by 0.1 into Impulse and capped at 60 Unit/s; for example, (0,
		/// 50, 0) adds 5 upward. Vectors with NaN or infinite components are ignored.
		/// </summary>
		public override void AddForce(Vector3 force, string type) { if(!dead&&Finite(force)){Impulse=Vector3.ClampMagnitude(Impulse+force*.1f,60f*Unit);recoverRequested=true;recoveryAt=0f;} }
		/// <summary>
		/// Same as AddForce, but replaces the current Impulse instead of adding to it.
		/// </summary>
		public override void SetForce(Vector3 force) { if(!dead&&Finite(force)){Impulse=Vector3.ClampMagnitude(force*.1f,60f*Unit);recoverRequested=true;recoveryAt=0f;} }
		public override void AddForceAtPosition(Vector3 force, Vector3 point, string type) { AddForce(force,type); }
		/// <summary>
		/// Converts an acceleration into a one-frame force using the frame delta.
		/// </summary>
		public override void AddAcceleration(Vector3 acceleration) { AddForce(acceleration * Time.deltaTime, ""); }
		public override void OnDisable() { base.OnDisable(); }
		/// <summary>
		/// Clearing Initialized turns Step, Update, FixedUpdate and Damage into no-ops until the
		/// object is destroyed.
		/// </summary>
		internal void Remove() {
			if (Visual != null) { Visual.Dispose(); Visual = null; }
			Owner = null; Initialized = false; gameObject.SetActive(false); Destroy(gameObject);
		}
		/// <summary>
		/// Only friendly pet kinds that are alive can toggle. Toggling drops the target and motion
		/// and re-thinks on the next Step.
		/// </summary>
		internal bool ToggleSitting() {
			if (dead || !Friendly || !LuckyMobRules.Pet(Kind)) return false;
			CommandSitting=!CommandSitting;Target=null;Desired=driveVelocity=Vector3.zero;ThinkClock=0f;return true;
		}
		/// <summary>
		/// Only a living, friendly, standing Wolf defends, follows by teleport or hunts.
		/// </summary>
		internal bool CanDefend { get { return Initialized&&!dead&&Friendly&&Kind==LuckyMobKind.Wolf&&!CommandSitting; } }
		internal void Engage(GameEntity target) {
			// Ignores null, self and dead targets, the player for friendly mobs, and any target
			// for a wolf that cannot defend.
			if(target==null||target==this||target.dead||Friendly&&target is ENT_Player||Kind==LuckyMobKind.Wolf&&!CanDefend)return;
			// Re-engaging the current target is a no-op, so repeated hits don't keep resetting
			// stuck tracking.
			if(Target==target)return; Target=target;ThinkClock=0f;avoidClock=0f;progress.Reset();
		}
		/// <summary>
		/// Follows the Mount chain to the bottom of a stack. It stops at a dead mount or a
		/// self-reference and at 16 hops, which also ends longer cycles.
		/// </summary>
		LuckyMobEntity TowerBase(){LuckyMobEntity b=this;for(int i=0;i<16&&b.Mount!=null&&!b.Mount.dead&&b.Mount!=b;i++)b=b.Mount;return b;}
		/// <summary>
		/// Does nothing unless the bottom of the stack is a Pig.
		/// </summary>
		void PanicTower(Vector3 away){LuckyMobEntity b=TowerBase();if(b.Kind!=LuckyMobKind.Pig)return;
			b.FleeClock=LuckyMobRules.PanicSeconds;b.panicDirection=away.normalized;b.Desired=b.panicDirection;b.ThinkClock=0f;b.avoidClock=0f;b.progress.Reset();b.recoverRequested=true;}
		/// <summary>
		/// Summing the components propagates any NaN or infinity, so one test covers all three;
		/// opposite infinities sum to NaN and are caught too.
		/// </summary>
		static bool Finite(Vector3 v) { return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z); }
		/// <summary>
		/// The eye point is at 55% of the capsule height, or Unit above the feet before a capsule
		/// exists.
		/// </summary>
		internal Vector3 AimPoint { get { return transform.position + Vector3.up * (Body != null ? Body.height * .55f : Unit); } }
		internal bool Visible(GameEntity target) {
			if (target == null) return false;
			LuckyMobEntity mob = target as LuckyMobEntity;
			// Mobs are aimed at their AimPoint, the player 1.1 Unit above the feet and other
			// entities 0.5 Unit above.
			Vector3 goal = mob != null ? mob.AimPoint : target.transform.position + Vector3.up * (target is ENT_Player ? 1.1f * Unit : .5f * Unit);
			Vector3 origin = AimPoint, direction = goal - origin; float distance = direction.magnitude; if (distance < .01f) return true;
			// The mask ~4 excludes layer 2, and triggers are ignored.
			int count = Physics.RaycastNonAlloc(origin, direction / distance, hits, distance, ~4, QueryTriggerInteraction.Ignore);
			// A full buffer may have dropped nearer hits, so sight is treated as blocked.
			if (count == hits.Length) return false;
			for (int i = 0; i < count; i++) {
				// Hits on the mob's own children, on held hand items and on stored items never
				// block sight.
				Collider hit = hits[i].collider; if (hit == null || hit.transform.IsChildOf(transform) || hit.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(hit)) continue;
				// The target itself, other mobs and the player don't block either; any other hit
				// does.
				GameEntity entity = BlastCombat.Entity(hit); if (entity==this || entity == target || entity is LuckyMobEntity || entity is ENT_Player) continue;
				return false;
			}
			return true;
		}
		/// <summary>
		/// Order matters: clocks, mount handling, kind-specific branches, then think, attack, hop,
		/// move and animate.
		/// </summary>
		internal void Step(ENT_Player player, float dt) {
			if (!Initialized || Visual == null) return;
			Age += dt; HitFlash = Mathf.Max(0f, HitFlash - dt);
			// A dead mob only ages its death animation, flashing for the first 0.2 s.
			if (dead) { DeadAge += dt; Visual.SetFlash(DeadAge < .2f ? 1 : 0); Visual.SetDeath(DeadAge); return; }
			// Ambient sounds repeat every 8 to 16 s, with the first coming 3 to 9 s after
			// Configure.
			ambientClock-=dt;if(ambientClock<=0f){ambientClock=UnityEngine.Random.Range(8f,16f);LuckyMobAudio.Ambient(Kind,transform.position);}
			// When the mount has died, a panicking rider inherits its flight and is marked
			// airborne so it falls.
			if(Mount!=null&&Mount.dead){if(Mount.FleeClock>0f&&LuckyMobRules.Panics(Kind)){FleeClock=Mount.FleeClock;panicDirection=Mount.panicDirection;Desired=panicDirection;ThinkClock=0f;}Grounded=false;}
			// A living mount carries the rider: it copies the stack base's flee state, sits at
			// three quarters of the mount's height, and animates from the base's speed.
			if(Mount!=null&&!Mount.dead){if(StepMountedExtra(player,dt))return;LuckyMobEntity b=TowerBase();FleeClock=b.FleeClock;panicDirection=b.panicDirection;transform.position=Mount.transform.position+Vector3.up*(Mount.Body.height*.75f);transform.rotation=Mount.transform.rotation;Vertical=0;Impulse=Vector3.zero;Grounded=true;Visual.SetPanicking(FleeClock>0f);Visual.SetFlash(HitFlash>0f?1:0);Visual.Tick(Age,b.driveVelocity.magnitude/Mathf.Max(.01f,Unit),Age*6f,false,false);return;}
			// Any mount still set here is dead, so it is dropped.
			Mount=null;
			if (Kind == LuckyMobKind.Bat) { StepBat(dt); return; }
			// ThinkClock is not clamped; it goes negative until the next Think.
			AttackClock=Mathf.Max(0,AttackClock-dt);AttackPose=Mathf.Max(0,AttackPose-dt);HopClock=Mathf.Max(0,HopClock-dt);FleeClock=Mathf.Max(0,FleeClock-dt);HealClock=Mathf.Max(0f,HealClock-dt);avoidClock=Mathf.Max(0,avoidClock-dt);preyClock=Mathf.Max(0f,preyClock-dt);ThinkClock-=dt;
			if(StepExtra(player,dt))return;
			// A drinking witch neither moves nor attacks. Suffocation damage can kill a squid,
			// which ends the tick.
			bool drinking=TickWitchDrink(dt); TickSquidAir(dt); if(dead)return;
			// Wander keeps running while the mob is not fleeing.
			if(FleeClock<=0f)wander.Tick(dt,wanderRandom);
			// Targets and Desired are re-evaluated every 0.2 s.
			if(ThinkClock<=0f){ThinkClock=.2f;Think(player);}
			Vector3 toTarget=Target!=null?Target.transform.position-transform.position:Vector3.zero;
			float horizontalDistance = new Vector2(toTarget.x, toTarget.z).magnitude;
			// Line of sight is cast only when an attack could happen. The Creeper always checks it
			// because its fuse depends on it during cooldown.
			bool hasTarget=Target!=null&&!Target.dead;bool visible=hasTarget&&!drinking&&(Kind==LuckyMobKind.Creeper||AttackClock<=0f)&&Visible(Target);
			if(Kind==LuckyMobKind.Ghast){StepGhast(player,dt,toTarget,hasTarget,visible);return;}
			// The fuse runs while the target is within 3 Unit. The fuse sound plays as it rises
			// from zero, and reaching CreeperFuse detonates once; the Detonated flag prevents a
			// repeat.
			if(Kind==LuckyMobKind.Creeper){float old=Fuse;Fuse=LuckyMobRules.StepFuse(Fuse,dt,hasTarget&&toTarget.sqrMagnitude<3f*3f*Unit*Unit,visible);if(old<=0f&&Fuse>0f)MinecraftAudio.Fuse(transform.position);if(Fuse>=LuckyMobRules.CreeperFuse&&!Detonated){Detonated=true;Owner.DetonateMob(this,player);return;}}
			bool attack=false;if(hasTarget&&visible&&AttackClock<=0f&&Age>=LuckyMobRules.InitialGrace){
				// At most one attack fires per tick, in this priority: a witch potion within 12
				// Unit, a llama spit within 12 Unit, then contact melee.
				if(Kind==LuckyMobKind.Witch&&horizontalDistance<12f*Unit){AttackClock=LuckyMobRules.WitchPeriod;Owner.MobPotion(this,player);LuckyMobAudio.Special(Kind,"throw",transform.position);attack=true;AttackPose=.35f;}
				else if(Kind==LuckyMobKind.Llama&&horizontalDistance<12f*Unit){AttackClock=2f;Owner.MobSpit(this,player);attack=true;AttackPose=.3f;}
				else if(LuckyMobRules.CanContactAttack(Kind,ModelScale)&&LuckyMobRules.MeleeReady(Kind,Friendly,hasTarget,visible,Age,AttackClock,horizontalDistance,toTarget.y,Body.radius+Unit*.75f,Body.height+Unit*.75f)){AttackClock=LuckyMobRules.AttackPeriod;Owner.MobStrike(this,Target);LuckyMobAudio.Special(Kind,"attack",transform.position);attack=true;AttackPose=.3f;}
			}
			bool hop=LuckyMobRules.Hops(Kind);
			bool panicking=FleeClock>0f&&LuckyMobRules.Panics(Kind);bool pet=CommandSitting&&Friendly&&LuckyMobRules.Pet(Kind)&&!hasTarget&&!panicking;
			bool desired=Desired.sqrMagnitude>.01f;
			// Non-hopping mobs jump at 6 Unit/s toward a hostile target more than 0.65 Unit above
			// and within 8 Unit horizontally, at most every 1.2 s.
			if(!hop&&Grounded&&HopClock<=0f&&hasTarget&&LuckyMobRules.Hostile(Kind)&&toTarget.y>.65f*Unit&&horizontalDistance<8f*Unit&&!drinking){Vertical=6f*Unit;HopClock=1.2f;Grounded=false;}
			// Hopping kinds launch whenever they want to move. Slimes and MagmaCubes launch at 5.5
			// Unit/s and others at 4. Cooldowns are 0.5 s for KillerRabbit, 0.45 s or 0.9 s for
			// Rabbit depending on panic, and 1.3 s otherwise. Slimes up to scale 1.05 use the
			// small jump sound.
			if(Grounded&&HopClock<=0f&&hop&&desired&&!drinking&&!pet){Vertical=(Kind==LuckyMobKind.Slime||Kind==LuckyMobKind.MagmaCube?5.5f:4f)*Unit;HopClock=Kind==LuckyMobKind.KillerRabbit?.5f:Kind==LuckyMobKind.Rabbit?panicking?.45f:.9f:1.3f;Grounded=false;LuckyMobAudio.Special(Kind,(Kind==LuckyMobKind.Slime||Kind==LuckyMobKind.MagmaCube)&&ModelScale<=1.05f?"jump_small":"jump",transform.position);}
			// Hoppers only travel while airborne, since grounded they want zero. A lit creeper, a
			// drinking witch and a sitting pet stand still, and panic multiplies speed by 3.2.
			Vector3 want=(avoidClock>0f ? avoidDirection : Desired)*LuckyMobRules.Speed(Kind)*Unit*(panicking?3.2f:1f);if((hop&&Grounded)||(Kind==LuckyMobKind.Creeper&&Fuse>.01f)||drinking||pet)want=Vector3.zero;
			// A squid out of water cannot swim; it only flops sideways at random every 0.9 to 1.4
			// s.
			bool onLand = Kind == LuckyMobKind.Squid && !IsInWater();
			if (onLand) {
				want = Vector3.zero;
				if (Grounded && HopClock <= 0f) { Vertical = 2.6f * Unit; Impulse += transform.right * UnityEngine.Random.Range(-1.5f, 1.5f) * Unit; HopClock = UnityEngine.Random.Range(.9f, 1.4f); LuckyMobAudio.Special(Kind, "flop", transform.position); }
			}
			// Acceleration is 7 Unit/s², doubled while panicking. A squid in water replaces
			// gravity with a gentle bob of up to 0.4 Unit/s.
			driveVelocity =Vector3.MoveTowards(driveVelocity,want,(panicking?14:7)*Unit*dt);Vertical=Mathf.Max(Vertical-20f*Unit*dt,-35f*Unit);if(Kind==LuckyMobKind.Squid&&IsInWater())Vertical=Mathf.Sin(Age*1.3f)*Unit*.4f;
			// Chickens fall no faster than 2 Unit/s.
			if(Kind==LuckyMobKind.Chicken)Vertical=Mathf.Max(Vertical,-2f*Unit);
			Vector3 before=transform.position;Move((driveVelocity+Impulse+Vector3.up*Vertical)*dt);
			// When progress reports a stall, avoidance turns the heading by 1.92 rad, alternating
			// sides. For example, heading (0,0,1) becomes about (-0.94, 0, -0.34), sideways and
			// slightly back.
			Vector3 traveled=transform.position-before;traveled.y=0;if(progress.Observe(want.magnitude*dt,traveled.magnitude,dt)){
				recoverRequested=true;recoveryAt=0f;avoidClock=1.3f;Vector3 forward=Desired.sqrMagnitude>.001f?Desired:transform.forward;float turn=(progress.Attempts%2==0?-1:1)*1.92f;avoidDirection=new Vector3(forward.x*Mathf.Cos(turn)-forward.z*Mathf.Sin(turn),0,forward.x*Mathf.Sin(turn)+forward.z*Mathf.Cos(turn));}
			// Knockback decays at 8 Unit/s².
			Impulse =Vector3.MoveTowards(Impulse,Vector3.zero,8f*Unit*dt);
			// The body only turns toward motion faster than 0.2 per second, so tiny drifts don't
			// spin it.
			Vector3 facing=driveVelocity;facing.y=0;if(facing.sqrMagnitude>.04f)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(facing,Vector3.up),180f*dt);
			// Speed includes vertical motion, except for GiantZombie, whose gait uses horizontal
			// travel. A footstep plays at most every 0.42 s while grounded and moving faster than
			// 0.4 Unit/s.
			float speed=(transform.position-before).magnitude/Mathf.Max(.001f,dt);if(Kind==LuckyMobKind.GiantZombie){speed=traveled.magnitude/Mathf.Max(.001f,dt);gait.Tick(traveled.magnitude,dt,Unit,ModelScale,Grounded);}stepClock-=dt;if(Grounded&&speed>.4f*Unit&&stepClock<=0f){stepClock=.42f;LuckyMobAudio.Step(Kind,transform.position);}
			// A lit fuse blinks the flash at 0.8 whenever sin(Age × 30) exceeds 0.4.
			Visual.SetSitting(pet);Visual.SetDrinking(drinking);Visual.SetPanicking(panicking);Visual.SetOnLand(onLand);Visual.SetFuse(Fuse/LuckyMobRules.CreeperFuse);Visual.SetFlash(Mathf.Max(HitFlash>0f?1:0,Fuse>0f?(Mathf.Sin(Age*30f)>.4f?.8f:0f):0f));Visual.Tick(Age,Kind==LuckyMobKind.GiantZombie?gait.Speed:speed/Mathf.Max(.01f,Unit),Kind==LuckyMobKind.GiantZombie?gait.Phase:Age*6f,attack||AttackPose>0f,!Grounded);
		}
		/// <summary>
		/// Returns true for every tick the witch is drinking. When DrinkClock runs out it heals up
		/// to 8 HealthUnit, never more than is missing.
		/// </summary>
		bool TickWitchDrink(float dt) {
			if (Kind != LuckyMobKind.Witch) return false;
			if (DrinkClock > 0f) { DrinkClock=Mathf.Max(0f,DrinkClock-dt); if(DrinkClock<=0f){ Heal(Mathf.Min(maxHealth-health, 8f*HealthUnit)); } return true; }
			// Drinking starts when more than one HealthUnit is missing and the heal cooldown is
			// over, and it pushes the next attack 0.2 s past the drink.
			if(HealClock<=0f&&health<maxHealth-HealthUnit){ DrinkClock=LuckyMobRules.WitchDrinkSeconds; HealClock=LuckyMobRules.WitchHealCooldown; AttackClock=Mathf.Max(AttackClock,DrinkClock+.2f); LuckyMobAudio.Special(Kind,"drink",transform.position); return true; }
			return false;
		}
		/// <summary>
		/// In water both air timers reset. On land, after SquidAirGrace seconds, the squid takes 2
		/// HealthUnit of suffocation each time AirPulse reaches SquidAirPulse.
		/// </summary>
		void TickSquidAir(float dt) {
			if (Kind != LuckyMobKind.Squid) return;
			if (IsInWater()) { AirClock=AirPulse=0f; return; }
			AirClock+=dt; if(AirClock<LuckyMobRules.SquidAirGrace)return; AirPulse+=dt; if(AirPulse<LuckyMobRules.SquidAirPulse)return; AirPulse--;
			// Without a source entity, the knockback in Damage falls back to the damage direction,
			// which is left unset here.
			Damageable.DamageInfo damage=Damageable.DamageInfo.CreateDamageInfo(2f*HealthUnit,"suffocation",new List<string>{"LightAttack","bypass_shield"},null); damage.position=AimPoint;
			Damage(damage);
		}
		/// <summary>
		/// Sets Target and Desired for the next 0.2 s. A target out of PursuitRange or dead is
		/// dropped first.
		/// </summary>
		void Think(ENT_Player player) {
			if(Target==null||Target.dead||Vector3.Distance(Target.transform.position,transform.position)>LuckyMobRules.PursuitRange*Unit)Target=null;
			if(Friendly&&Kind==LuckyMobKind.Wolf&&CommandSitting)Target=null;
			// Fleeing kinds keep running along panicDirection, and otherwise never hold a target,
			// so they never chase.
			if(LuckyMobRules.Panics(Kind)){if(FleeClock>0f){Desired=panicDirection;return;}Target=null;}
			// Hostile kinds pick up the living player within 40 Unit unless noclip is on.
			if(LuckyMobRules.Hostile(Kind)&&Target==null&&player!=null&&!player.dead&&!player.noclip&&Vector3.Distance(player.transform.position,transform.position)<40f*Unit)Target=player;
			// A defending wolf may teleport to the player, and every 0.75 s without a target asks
			// the runner for prey to alert the pack to.
			if(CanDefend){TryFollowTeleport(player);if(Target==null&&Owner!=null&&preyClock<=0f){preyClock=.75f;LuckyMobEntity prey=Owner.FindWolfPrey(this);if(prey!=null)Owner.AlertWolfPack(prey,player);}}
			// Standing almost directly under or over the target, the mob walks forward or along
			// its avoidance path instead of jittering. Witches back away inside 5 Unit and llamas
			// stop there.
			if(Target!=null){Vector3 delta=Target.transform.position-transform.position;float height=delta.y;delta.y=0f;Desired=delta.sqrMagnitude>.01f?delta.normalized:Vector3.zero;if(delta.magnitude<Body.radius+Unit*.5f&&Mathf.Abs(height)>Body.height+Unit*.5f)Desired=avoidClock>0f?avoidDirection:transform.forward;if(Kind==LuckyMobKind.Witch&&delta.magnitude<5f*Unit)Desired=-Desired;if(Kind==LuckyMobKind.Llama&&delta.magnitude<5f*Unit)Desired=Vector3.zero;return;}
			// Standing pets follow the player until 2.4 Unit away. Wolves within 5 Unit wander
			// instead.
			if(Friendly&&LuckyMobRules.Pet(Kind)){if(CommandSitting||player==null)Desired=Vector3.zero;else{Vector3 delta=player.transform.position-transform.position;delta.y=0f;if(Kind==LuckyMobKind.Wolf&&delta.magnitude<5f*Unit)Desired=wander.Walking?new Vector3((float)Math.Sin(wander.Angle),0f,(float)Math.Cos(wander.Angle)):Vector3.zero;else Desired=delta.magnitude>2.4f*Unit?delta.normalized:Vector3.zero;}return;}
			Desired=wander.Walking?new Vector3((float)Math.Sin(wander.Angle),0f,(float)Math.Cos(wander.Angle)):Vector3.zero;
		}
		/// <summary>
		/// The ghast holds 5 Unit above its target. Farther than 8 Unit it heads there at 2 Unit/s;
		/// nearer it drifts slowly. It turns at 75 degrees per second and fires every 3 s within 32
		/// Unit.
		/// </summary>
		void StepGhast(ENT_Player player, float dt, Vector3 toTarget, bool hasTarget, bool visible) {
			Vector3 acceleration = Vector3.zero;
			if (hasTarget) {
				Vector3 goal = Target.transform.position + Vector3.up * (5f * Unit) - transform.position;
				if (goal.magnitude > 8f * Unit) acceleration = goal.normalized * 2f * Unit;
				else acceleration = new Vector3(Mathf.Sin(Age * .3f), Mathf.Sin(Age * .5f) * .2f, Mathf.Cos(Age * .3f)) * Unit * .5f;
				Vector3 flat = toTarget; flat.y = 0f;
				if (flat.sqrMagnitude > .01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat, Vector3.up), 75f * dt);
			}
			// Velocity eases at only 2 Unit/s², giving the slow floating feel; without a target
			// the ghast coasts to a stop.
			driveVelocity = Vector3.MoveTowards(driveVelocity, acceleration, 2f * Unit * dt);
			Move((driveVelocity + Impulse) * dt); Impulse = Vector3.MoveTowards(Impulse, Vector3.zero, 8f * Unit * dt);
			if (hasTarget && visible && AttackClock <= 0f && Age >= LuckyMobRules.InitialGrace && toTarget.sqrMagnitude < 32f*32f*Unit*Unit) { AttackClock = 3f; AttackPose = .7f; Owner.MobFireball(this, player); }
			Visual.SetFlash(HitFlash > 0f ? 1 : 0); Visual.Tick(Age, driveVelocity.magnitude / Unit, Age * 2f, AttackPose > 0f, true);
		}
		/// <summary>
		/// Every 0.12 s the bat picks a new local segment toward Home plus a wobbling offset phased
		/// by Variant, then slides along it over the next 0.12 s.
		/// </summary>
		void StepBat(float dt) {
			if(batClock<=0f){
				batClock=.12f;
				batStart=transform.localPosition;
				Vector3 offset=new Vector3(Mathf.Sin((Age+.12f)*1.7f+Variant)*1.6f,Mathf.Sin((Age+.12f)*2.1f+Variant*.43f)*.7f,Mathf.Cos((Age+.12f)*1.4f+Variant)*1.6f)*Unit;
				// Each segment is capped at 2.8 Unit/s × 0.12 s, which is 0.336 for Unit 1.
				Vector3 want=Home+offset-batStart;want=Vector3.ClampMagnitude(want,2.8f*Unit*.12f);batEnd=batStart+want;
				float distance=want.magnitude;
				if(distance>.0001f){
					// The sphere cast, padded by 0.015 Unit, shortens the segment to just before
					// the nearest obstacle.
					int count=Physics.SphereCastNonAlloc(AimPoint,Body.radius,want/distance,hits,distance+.015f*Unit,~4,QueryTriggerInteraction.Ignore);
					float limit=distance;
					// A full buffer means nearer hits may be missing, so the bat stays put for
					// this segment.
					if(count==hits.Length) limit=0f;
					else for(int i=0;i<count;i++){
						if(!Obstacle(hits[i].collider))continue;
						limit=Mathf.Min(limit,Mathf.Max(0f,hits[i].distance-.015f*Unit));
					}
					batEnd=batStart+want/distance*limit;
				}
			}
			batClock=Mathf.Max(0f,batClock-dt);
			Vector3 before=transform.localPosition;
			// Interpolates by the elapsed fraction of the 0.12 s segment, reaching batEnd as
			// batClock hits 0.
			transform.localPosition=Vector3.Lerp(batStart,batEnd,1f-batClock/.12f);
			Vector3 facing=transform.localPosition-before;
			if(facing.sqrMagnitude>.00001f)transform.localRotation=Quaternion.LookRotation(facing.normalized,Vector3.up);
			Visual.SetFlash(HitFlash>0f?1:0);Visual.Tick(Age,1f,Age*18f+Variant,false,true);
		}
		/// <summary>
		/// Solid colliders count as obstacles. Triggers, disabled colliders, the mob's own parts,
		/// held or stored items, the player, other mobs and Denizens do not.
		/// </summary>
		bool Obstacle(Collider c) { return c != null && c.enabled && !c.isTrigger && !c.transform.IsChildOf(transform) && c.GetComponentInParent<HandItem>()==null && !StoredItems.ColliderIsStored(c) && !(BlastCombat.Entity(c) is ENT_Player) && !(BlastCombat.Entity(c) is LuckyMobEntity) && !(BlastCombat.Entity(c) is Denizen); }
		void EndPoints(Vector3 position,out Vector3 a,out Vector3 b,out float radius) {
			// The cast capsule is slightly thinner than the body and sits 0.015 Unit inside each
			// end, so surfaces already touched aren't hit at distance zero. For radius 0.3, height
			// 1.8 and Unit 1, r is 0.295 with ends at 0.31 and 1.49.
			radius=Mathf.Max(.005f*Unit,Mathf.Min(Body.radius-.005f*Unit,Body.height*.5f-.015f*Unit));
			a=position+Vector3.up*(radius+.015f*Unit);b=position+Vector3.up*(Body.height-radius-.015f*Unit);
		}
		static float Dot(Vector3 a,Vector3 b) { return a.x*b.x+a.y*b.y+a.z*b.z; }
		/// <summary>
		/// Only surfaces facing against the motion block it, so the mob can slide off a surface it
		/// is leaving.
		/// </summary>
		bool Blocking(RaycastHit hit,Vector3 direction) { return Obstacle(hit.collider)&&Dot(hit.normal,direction)<-.0001f; }
		/// <summary>
		/// Succeeds when a capsule sweep of move finds no blocking obstacle within the skin-padded
		/// distance.
		/// </summary>
		bool ClearMotion(Vector3 position,Vector3 move) {
			float distance=move.magnitude;if(distance<.0001f)return true;Vector3 a,b;float r;EndPoints(position,out a,out b,out r);
			int count=Physics.CapsuleCastNonAlloc(a,b,r,move/distance,hits,distance+.015f*Unit,~4,QueryTriggerInteraction.Ignore);
			if(count==hits.Length)return false;
			for(int i=0;i<count;i++)if(Blocking(hits[i],move)&&hits[i].distance<distance+.015f*Unit)return false;
			return true;
		}
		/// <summary>
		/// Runs at most once per 0.12 s of Age. In up to three passes, each overlap pushes the
		/// position out by its depth plus 0.01 Unit, capped at 0.35 Unit. Depths of radius plus 2
		/// Unit or more are ignored. Any push re-requests recovery so a later call can continue.
		/// </summary>
		void RecoverPenetration(ref Vector3 position) {
			if(!recoverRequested||Age<recoveryAt)return;recoveryAt=Age+.12f;recoverRequested=false;
			for(int pass=0;pass<3;pass++){bool changed=false;int count=Physics.OverlapSphereNonAlloc(position+Vector3.up*Body.height*.5f,Mathf.Max(Body.radius,Body.height*.5f)+.1f*Unit,overlaps,~4,QueryTriggerInteraction.Ignore);
				for(int i=0;i<Mathf.Min(count,overlaps.Length);i++){Collider c=overlaps[i];Vector3 dir;float dist;if(!Obstacle(c)||!Physics.ComputePenetration(Body,position,transform.rotation,c,c.transform.position,c.transform.rotation,out dir,out dist)||dist<=.001f*Unit||dist>=Body.radius+2f*Unit)continue;position+=dir*Mathf.Min(dist+.01f*Unit,.35f*Unit);changed=true;recoverRequested=true;}
				if(!changed)break;}
		}
		/// <summary>
		/// Lifts by 0.5 Unit, moves horizontally, then drops up to 0.56 Unit onto a walkable
		/// surface with normal.y at least 0.65. Succeeds only when the mob ends more than 0.02 Unit
		/// higher than it started.
		/// </summary>
		bool TryStep(Vector3 start,Vector3 horizontal,out Vector3 result) {
			result=start;if(horizontal.sqrMagnitude<.000001f)return false;
			Vector3 up=Vector3.up*(Unit*.5f);if(!ClearMotion(start,up)||!ClearMotion(start+up,horizontal))return false;
			Vector3 raised=start+up+horizontal,a,b;float r;EndPoints(raised,out a,out b,out r);
			int count=Physics.CapsuleCastNonAlloc(a,b,r,-Vector3.up,hits,Unit*.56f,~4,QueryTriggerInteraction.Ignore);if(count==hits.Length)return false;
			float best=float.MaxValue;for(int i=0;i<count;i++)if(Obstacle(hits[i].collider)&&hits[i].normal.y>=.65f&&hits[i].distance<best)best=hits[i].distance;
			if(best==float.MaxValue)return false;
			result=raised-Vector3.up*Mathf.Max(0f,best-.015f*Unit);
			return result.y>start.y+.02f*Unit;
		}
		/// <summary>
		/// Moves a defending wolf next to the player when it is WolfTeleportDistance or more away,
		/// trying at most once every 2 s.
		/// </summary>
		void TryFollowTeleport(ENT_Player player) {
			if(!CanDefend||player==null||player.dead||Age<teleportAt||Vector3.Distance(transform.position,player.transform.position)<LuckyMobRules.WolfTeleportDistance)return;
			teleportAt=Age+2f;
			// Tries 8 spots 45 degrees apart on a 2.5 Unit ring, 1.8 Unit up, starting from an
			// angle set by Variant so pack members spread out.
			for(int i=0;i<8;i++){float angle=(Variant+i)*.7853982f;Vector3 start=player.transform.position+new Vector3(Mathf.Sin(angle)*2.5f,1.8f,Mathf.Cos(angle)*2.5f)*Unit;
				int count=Physics.RaycastNonAlloc(start,-Vector3.up,hits,Unit*5f,~4,QueryTriggerInteraction.Ignore);if(count==hits.Length)continue;
				// Picks the nearest walkable obstacle hit within 5 Unit below the spot.
				int surface=-1;float best=float.MaxValue;for(int h=0;h<count;h++){if(Obstacle(hits[h].collider)&&hits[h].normal.y>=.65f&&hits[h].distance<best){surface=h;best=hits[h].distance;}}
				if(surface<0)continue;Vector3 target=hits[surface].point+Vector3.up*(.04f*Unit);
				count=Physics.OverlapSphereNonAlloc(target+Vector3.up*Body.height*.5f,Mathf.Max(Body.radius,Body.height*.5f),overlaps,~4,QueryTriggerInteraction.Ignore);
				bool safe=count<overlaps.Length;
				// The spot is rejected when the overlap buffer is full or the capsule would sink
				// more than 0.02 Unit into an obstacle.
				for(int c=0;c<count&&safe;c++){Collider collider=overlaps[c];Vector3 dir;float dist;if(Obstacle(collider)&&Physics.ComputePenetration(Body,target,transform.rotation,collider,collider.transform.position,collider.transform.rotation,out dir,out dist)&&dist>.02f*Unit)safe=false;}
				// A successful teleport clears the target, motion and stuck state.
				if(!safe)continue;transform.position=target;Target=null;Impulse=driveVelocity=Desired=Vector3.zero;Vertical=0;
				avoidClock=0f;progress.Reset();recoverRequested=true;return;}
		}
		/// <summary>
		/// Slides along up to three blocking surfaces and returns whether anything blocked.
		/// </summary>
		bool Sweep(ref Vector3 pos, Vector3 move, bool horizontal) {
			bool blocked = false;
			for (int attempt = 0; attempt < 3 && move.sqrMagnitude > .0000001f; attempt++) {
				Vector3 a,b;float r;EndPoints(pos,out a,out b,out r);
				float length=move.magnitude;
				int count=Physics.CapsuleCastNonAlloc(a,b,r,move/length,hits,length+.015f*Unit,~4,QueryTriggerInteraction.Ignore);
				if(count==hits.Length)return true;
				int best=-1;float bestTime=length+.015f*Unit;for(int i=0;i<count;i++)if(Blocking(hits[i],move)&&hits[i].distance<bestTime){bestTime=hits[i].distance;best=i;}
				if(best<0){pos+=move;break;}
				RaycastHit hit=hits[best];float allowed=Mathf.Max(0,bestTime-.015f*Unit);pos+=move/length*Mathf.Min(length,allowed);blocked=true;
				if(bestTime<.02f*Unit)recoverRequested=true;
				// A vertical move that hits ground while not moving up lands: it sets Grounded and
				// clears falling speed. Hitting a ceiling cancels upward speed.
				if(!horizontal&&hit.normal.y>.5f&&move.y<=0){Grounded=true;Vertical=0;if(Impulse.y<0)Impulse.y=0;}
				if(!horizontal&&hit.normal.y<-.5f&&Vertical>0)Vertical=0;
				// The unspent part of the move is projected onto the hit surface for the next
				// slide.
				move=Vector3.ProjectOnPlane(move*(1f-Mathf.Min(1f,allowed/length)),hit.normal);
				// A steep surface hit horizontally keeps the slide flat. If not already avoiding,
				// the mob follows the wall tangent for 1.1 s on the side nearest Desired, or on a
				// side chosen by Variant parity when Desired is nearly perpendicular.
				if(horizontal&&hit.normal.y<.65f){
					move.y=0;if(avoidClock<=0f){avoidClock=1.1f;Vector3 tangent=new Vector3(-hit.normal.z,0,hit.normal.x).normalized;float dot=Dot(tangent,Desired);avoidDirection=tangent*(Mathf.Abs(dot)>.05f?(dot>0?1:-1):(Variant%2==0?1:-1));}
				}
			}
			return blocked;
		}
		/// <summary>
		/// Grounded is cleared here and set again only when the vertical sweep lands, so a mob that
		/// stops falling onto ground loses it.
		/// </summary>
		void Move(Vector3 displacement) {
			Vector3 pos = transform.position; bool wasGrounded = Grounded; Grounded = false;
			RecoverPenetration(ref pos);
			Vector3 original=pos;Vector3 horizontal=new Vector3(displacement.x,0,displacement.z);
			// Horizontal motion runs first. A blocked horizontal move on a grounded mob tries a
			// step-up and uses it when it succeeds.
			if(Sweep(ref pos,horizontal,true)&&wasGrounded&&TryStep(original,horizontal,out Vector3 stepped)){pos=stepped;avoidClock=0f;}
			Sweep(ref pos,Vector3.up*displacement.y,false);
			transform.position = pos;
		}
	}
}
