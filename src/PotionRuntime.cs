/*
 * Simulates thrown splash potions and the effects they leave. Throw turns a held potion item into
 * a Flight, and Tick moves it in short substeps with drag and gravity, sphere-casting each step.
 * On a hit, Splash gathers nearby players, Denizens and lucky mobs and scales each effect by
 * distance; instant effects heal or damage at once and timed effects go into one shared
 * PotionEffectState. That state belongs to affectedPlayer and is cleared whenever another player
 * takes it over. Two Harmony postfixes add the potion melee bonus to the "addStrike" buff and cap
 * potion damage through a weak table keyed by DamageInfo. The same file builds inventory preview
 * materials and pumpkin atlases and drives lantern lights.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CL_Leaderboard;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace MineKnuckle {
/// <summary>
/// Only the "addStrike" buff is changed; Melee returns 0 for a player without active potion
/// effects, so the result stays the same for them.
/// </summary>
[HarmonyPatch(typeof(GameEntity.EntityBuff), "GetBuff", new Type[] { typeof(string) })]
internal static class PotionMeleePatch {
	private static void Postfix(GameEntity.EntityBuff __instance, string __0, ref float __result) {
		if (__0 == "addStrike")
			__result += PotionRuntime.Melee(__instance.gameEntity as ENT_Player);
	}
}

[HarmonyPatch(typeof(GameEntity), "ProcessDamageInfo")]
internal static class PotionDamagePatch {
	/// <summary>
	/// LimitDamage ignores every DamageInfo that Damage did not register in damageCaps, so other
	/// damage passes through unchanged.
	/// </summary>
	private static void Postfix(GameEntity __instance, Damageable.DamageInfo __result) {
		PotionRuntime.LimitDamage(__instance, __result);
	}
}
internal static class PotionRuntime {
	/// <summary>
	/// Either a thrown potion in the air or a one-shot splash built by SplashAt; Age is flight
	/// time, Seconds is the effect duration handed to Apply.
	/// </summary>
	private sealed class Flight {
		internal readonly PotionSplashGate Splash;
		internal GameObject Object;
		internal ENT_Player Owner;
		internal GameEntity DamageSource;
		internal string Id;
		internal Vector3 Position;
		internal Vector3 Velocity;
		internal float Age;
		internal float Seconds;
		internal int Layer;
		internal LuckyEquipmentProfile Lucky;
		/// <summary>
		/// SplashAt passes the caller's gate, so the caller can read Committed after the splash;
		/// thrown flights get a fresh gate each.
		/// </summary>
		internal Flight(PotionSplashGate gate = null) { Splash = gate ?? new PotionSplashGate(); }
	}
	private static GameObject root;
	/// <summary>
	/// Keyed by the DamageInfo instance itself, so an entry lives only as long as that info object.
	/// </summary>
	private static readonly ConditionalWeakTable<Damageable.DamageInfo, DamageCap> damageCaps = new();
	private static readonly List<Flight> flights = new();
	private static readonly PotionEffectState effects = new();
	private static readonly PotionParticles particles = new();
	/// <summary>
	/// Owner of the shared effects state; every path that targets a different player clears effects
	/// first so effects never carry over between players.
	/// </summary>
	private static ENT_Player affectedPlayer;
	private sealed class DamageCap { internal float Amount; internal bool Poison; }
	/// <summary>
	/// Created on demand, because Clear destroys the root and sets it back to null.
	/// </summary>
	private static GameObject Root {
		get {
			if (root == null) { root = new GameObject("MineKnuckle splash potions"); }
			return root;
		}
	}

	/// <summary>
	/// Receives (potion id, success, reason) from Notify after each splash attempt.
	/// </summary>
	internal static Action<string,bool,string> OnTestResult { get; set; }

	/// <summary>
	/// Returns false with no side effects when any check fails, including when 32 flights are
	/// already in the air.
	/// </summary>
	internal static bool Throw(ENT_Player owner, Item item) {
		if (owner == null || owner != ENT_Player.GetPlayer() || owner.dead || owner.cam == null || item == null ||
			item.hasBeenDestroyed || !PotionRules.IsPotion(item.prefabName) || !MineKnucklePlugin.GameplayReady()) { return false; }
		var plugin = MineKnucklePlugin.Instance;
		if (plugin == null || !plugin.World.Ready || flights.Count >= 32) { return false; }
		GameObject visual = null; Flight flight = null;
		// If anything here throws, the flight is unregistered and the visual destroyed before the
		// exception is rethrown; the item is destroyed only after the flight is registered.
		try {
		visual = PotionAssets.Visual(Root.transform, plugin.World.Layer, item.prefabName);
		visual.SetActive(false);
		visual.transform.localScale = Vector3.one * .25f;
		Vector3 origin = owner.cam.transform.position - owner.cam.transform.up * .10f;
		// Rotating forward by -20 degrees around the camera's right axis pitches the throw upward;
		// launch speed is 10 units per second.
		Vector3 heading = Quaternion.AngleAxis(-20f, owner.cam.transform.right) * owner.cam.transform.forward;
		flight = new Flight { Object = visual, Owner = owner, Id = item.prefabName, Seconds = Duration(item),
			Layer = plugin.World.Layer, Position = origin, Velocity = heading * 10, Lucky = LuckyEquipmentItems.Read(item)
		};
		visual.transform.SetPositionAndRotation(origin, owner.cam.transform.rotation);
		flights.Add(flight);
		item.Destroy(true);
		visual.SetActive(true);
		}
		catch { if (flight != null) { flights.Remove(flight); } if (visual != null) { UnityEngine.Object.Destroy(visual); } throw; }
		// Any successful throw turns leaderboards off.
		WK_Leaderboard_Core.disableLeaderboards = true;
		MinecraftAudio.Pearl(owner.cam.transform.position, false);
		return true;
	}

	internal static void Tick(ENT_Player player, float delta) {
		if (player == null || player.dead) { Clear(); return; }
		// A new local player starts with no leftover effects from the previous one.
		if (affectedPlayer != null && affectedPlayer != player) { effects.Clear(); affectedPlayer = null; }
		PotionGameplayAttacks.Tick();
		// PotionGameplayAttacks still ticks on frames with an invalid delta; flights, effects and
		// particles do not.
		if (!MineKnucklePlugin.SimulationReady() || delta <= 0 || float.IsNaN(delta) || float.IsInfinity(delta)) { return; }
		if (affectedPlayer == player) { effects.Tick(delta, Pulse); }
		// Checked again because the effect pulses just run can deal poison damage.
		if (player.dead) { Clear(); return; }
		// Iterates a copy because Remove changes the list during the loop.
		foreach (var flight in flights.ToArray()) {
			if (flight.Object == null || flight.Owner == null || flight.Owner.dead) { Remove(flight); continue; }
			// Each frame advances at most 0.25 s in steps of up to 0.025 s; a delta of 0.06 runs
			// steps of 0.025, 0.025 and 0.01.
			float remaining = Mathf.Min(delta, .25f);
			while (remaining > 0 && flights.Contains(flight)) {
				float step = Mathf.Min(remaining, .025f);
				remaining -= step;
				flight.Age += step;
				Vector3 movement = flight.Velocity * step;
				// The finally removes the flight even if Splash throws; the exception still leaves
				// Tick.
				if (Trace(flight, movement, out RaycastHit hit)) { try { Splash(flight, hit.point, BlastCombat.Entity(hit.collider)); } finally { Remove(flight); }
					break; }
				flight.Position += movement;
				flight.Object.transform.position = flight.Position;
				// Drag works out to 0.99 per twentieth of a second and gravity to 20 units per
				// second squared; a 0.025 s step scales speed by about 0.995 and adds 0.5
				// downward.
				flight.Velocity = flight.Velocity * Mathf.Pow(.99f, step * 20) + Vector3.down * (20 * step);
				if (player.cam != null) { flight.Object.transform.rotation = player.cam.transform.rotation; }
				if (flight.Age >= PotionRules.FlightLifetime) { Remove(flight); break; }
			}
		}
		particles.Tick(player.cam, delta);
	}

	/// <summary>
	/// Finds the nearest qualifying hit along this step with a 0.06-radius sphere cast. It skips
	/// the owner's own colliders, held items and stored items, lets triggers count only for
	/// Denizens and lucky mobs, and lets solid colliders count only when PearlCollision.Blocks
	/// agrees. The returned hit is the contact that PearlCollision.Contact computes, not the raw
	/// cast hit.
	/// </summary>
	private static bool Trace(Flight f, Vector3 movement, out RaycastHit nearest) {
		nearest = default;
		bool found = false;
		float distance = float.MaxValue;
		// A near-zero step has no usable direction, so it never hits.
		if (movement.sqrMagnitude < .000001f) { return false; }
		var hits = Physics.SphereCastAll(f.Position, .06f, movement.normalized, movement.magnitude, -1, QueryTriggerInteraction.Ignore);
		foreach (var hit in hits) {
			Collider collider = hit.collider;
			if (collider == null || collider == f.Owner.cCon || collider == f.Owner.capsuleCollider ||
				collider.transform.IsChildOf(f.Owner.transform) || collider.GetComponentInParent<HandItem>() != null ||
				StoredItems.ColliderIsStored(collider)) { continue; }
			GameEntity entity = BlastCombat.Entity(collider);
			if (entity == f.Owner || (collider.isTrigger && !(entity is Denizen) && !(entity is LuckyMobEntity)) ||
				(!collider.isTrigger && !PearlCollision.Blocks(f.Owner, collider))) { continue; }
			if (hit.distance >= distance) { continue; }
			nearest = PearlCollision.Contact(hit, f.Position, movement, .06f);
			distance = hit.distance;
			found = true;
		}
		return found;
	}

	private static void Splash(Flight f, Vector3 point, GameEntity direct) {
		// A gate that does not commit stops the splash; SplashAt reads the same gate afterwards to
		// report success.
		if (!f.Splash.TryCommit()) { return; }
		// Lucky potions hand the whole impact to LuckyEquipmentRuntime and skip the definition's
		// own effects.
		if (f.Lucky != null) {
			LuckyEquipmentRuntime.PotionImpact(f.Lucky, point, f.Owner, direct);
			PotionAssets.BreakSound(point);
			Notify(f.Id, true, "lucky splash");
			return;
		}
		PotionDefinition definition = PotionRules.Find(f.Id);
		if (definition == null) { return; }
		try {
		// The set keeps targets unique, e.g. the local player found by distance and again by
		// overlap.
		var targets = new HashSet<GameEntity>();
		ENT_Player player = ENT_Player.GetPlayer();
		// The local player is tested by transform distance, so it counts even without an
		// overlapping collider.
		if (player != null && !player.dead && Vector3.Distance(point, player.transform.position) < PotionRules.Radius) { targets.Add(player); }
		if (direct != null) { if (direct is ENT_Player || direct is Denizen || direct is LuckyMobEntity) { targets.Add(direct); } }
		var colliders = Physics.OverlapSphere(point, PotionRules.Radius, -1, QueryTriggerInteraction.Ignore);
		foreach (var collider in colliders) {
			if (collider == null || collider.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(collider)) { continue; }
			var entity = BlastCombat.Entity(collider);
			if (entity is ENT_Player || entity is Denizen || entity is LuckyMobEntity) { targets.Add(entity); }
		}
		foreach (var target in targets) {
			if (target == null || target.dead) { continue; }
			// Strength depends on distance and on whether this target was hit directly; targets at
			// zero strength get nothing.
			float strength = PotionRules.SplashStrength(Vector3.Distance(point, target.transform.position), target == direct);
			if (strength <= 0) { continue; }
			// The SplashAt damage source wins over the thrower when one was given.
			foreach (var effect in definition.Effects) { Apply(target, effect, strength, f.DamageSource ?? f.Owner, f.Seconds); }
		}
		particles.Emit(Root.transform, point, f.Layer, definition);
		PotionAssets.BreakSound(point);
		Notify(f.Id, true, "splash");
		}
		catch (Exception error) { Notify(f.Id, false, error.GetType().Name); throw; }
	}
	/// <summary>
	/// Splashes instantly at a point without a flight. It rejects committed gates, non-finite input
	/// and a definition that is not the registered instance for its id. It also rejects lucky
	/// profiles that do not match this potion.
	/// </summary>
	internal static bool SplashAt(Vector3 point, PotionDefinition definition, ENT_Player owner, PotionSplashGate gate,
		float seconds = 0, GameEntity direct = null, GameEntity damageSource = null, LuckyEquipmentProfile lucky = null) {
		var plugin = MineKnucklePlugin.Instance;
		if (gate == null || gate.Committed || definition == null || PotionRules.Find(definition.Id) != definition ||
			owner == null || owner != ENT_Player.GetPlayer() || owner.dead || plugin == null || plugin.World == null || !plugin.World.Ready ||
			!MineKnucklePlugin.SimulationReady() || !Finite(point.x) || !Finite(point.y) || !Finite(point.z) || !Finite(seconds) ||
			(lucky != null && (!LuckyEquipmentRules.Valid(lucky) || lucky.Kind != LuckyEquipmentKind.Potion ||
			definition.Id != LuckyEquipmentRules.BaseId(lucky)))) { return false; }
		// Definitions without duration get 0; a positive request is clamped; otherwise a random
		// whole number from 60 to 300 seconds.
		int duration = PotionRules.HasDuration(definition) ? seconds > 0 ? PotionRules.ClampDuration(seconds) : UnityEngine.Random.Range(60, 301) : 0;
		var flight = new Flight(gate) { Owner = owner, DamageSource = damageSource ?? owner, Id = definition.Id,
			Seconds = duration, Layer = plugin.World.Layer, Lucky = lucky
		};
		// Errors are logged and swallowed, and a failure in logging is swallowed too, so callers
		// only see the returned flag.
		try { Splash(flight, point, direct); } catch (Exception error) { try { plugin.Error("instant lucky potion splash", error); } catch {} }
		// Success means the gate committed, not merely that Splash returned.
		if (gate.Committed) { WK_Leaderboard_Core.disableLeaderboards = true; }
		return gate.Committed;
	}
	private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

	internal static int Duration(Item item) {
		return PotionGameplayDuration.Ensure(item);
	}

	/// <summary>
	/// Lucky profiles name themselves first. A non-potion falls back to itemName, or "" for null. A
	/// potion adds its duration in parentheses when it is positive.
	/// </summary>
	internal static string ItemName(Item item, bool russian) {
		LuckyEquipmentProfile lucky = LuckyEquipmentItems.Read(item);
		if (lucky != null) { return LuckyEquipmentRules.Name(lucky, russian); }
		PotionDefinition definition = item == null ? null : PotionRules.Find(item.prefabName);
		if (definition == null) { return item == null ? "" : item.itemName; }
		int seconds = Duration(item);
		return definition.Name(russian) + (seconds > 0 ? " (" + PotionRules.DurationText(seconds) + ")" : "");
	}

	/// <summary>
	/// An exception in the test callback is logged instead of breaking the splash.
	/// </summary>
	private static void Notify(string id, bool success, string reason) {
		try { var callback = OnTestResult; if (callback != null) { callback(id, success, reason); } }
		catch (Exception error) { if (MineKnucklePlugin.Instance != null) { MineKnucklePlugin.Instance.Error("potion test callback", error); } }
	}

	/// <summary>
	/// Sets an exact poison duration instead of a strength-scaled one; godmode players are left
	/// unaffected.
	/// </summary>
	internal static void ConsumablePoison(ENT_Player player, float seconds) {
		if (player == null || player != ENT_Player.GetPlayer() || player.dead || player.GetGodmode()) { return; }
		if (affectedPlayer != player) { effects.Clear(); affectedPlayer = player; }
		effects.ApplyExact(PotionEffect.Poison, seconds);
	}

	/// <summary>
	/// Instant health is counted in twentieths of max health; a value of 4 on a 100-health entity
	/// heals 20, and -4 deals 20. Timed effects reach only the local player, and godmode blocks
	/// poison, slowness and weakness.
	/// </summary>
	private static void Apply(GameEntity entity, PotionEffect effect, float strength, GameEntity source, float seconds) {
		var player = entity as ENT_Player;
		float instant = PotionRules.InstantHealth(effect, strength);
		if (instant > 0) { entity.Heal(instant * entity.maxHealth / 20); return; }
		if (instant < 0) { Damage(entity, -instant * entity.maxHealth / 20, false, source); return; }
		if (player == null || player != ENT_Player.GetPlayer()) { return; }
		if (player.GetGodmode() && (effect == PotionEffect.Poison || effect == PotionEffect.Slowness || effect == PotionEffect.Weakness)) { return; }
		if (affectedPlayer != player) { effects.Clear(); affectedPlayer = player; }
		effects.Apply(effect, strength, seconds);
	}

	/// <summary>
	/// Rejects non-finite or non-positive strength and durations outside 0 to 300, and clamps
	/// strength to 1. Instant effects go through Apply; timed ones take the exact given seconds.
	/// </summary>
	internal static void EquipmentEffect(GameEntity entity, PotionEffect effect, float strength, GameEntity source, float seconds) {
		if (entity == null || entity.dead || !Finite(strength) || strength <= 0 || !Finite(seconds) || seconds < 0 || seconds > 300) { return; }
		strength = Mathf.Clamp01(strength);
		if (!PotionRules.IsTimed(effect)) { Apply(entity, effect, strength, source, 0); return; }
		var player = entity as ENT_Player;
		if (player == null || player != ENT_Player.GetPlayer()) { return; }
		if (player.GetGodmode() && (effect == PotionEffect.Poison || effect == PotionEffect.Slowness || effect == PotionEffect.Weakness)) { return; }
		if (affectedPlayer != player) { effects.Clear(); affectedPlayer = player; }
		effects.ApplyExact(effect, seconds);
	}

	internal static void EquipmentParticles(Vector3 point, PotionDefinition definition) {
		var plugin = MineKnucklePlugin.Instance;
		// Skips silently until the world is ready.
		if (plugin == null || plugin.World == null || !plugin.World.Ready || definition == null) { return; }
		particles.Emit(Root.transform, point, plugin.World.Layer, definition);
	}

	/// <summary>
	/// Called by effects.Tick for each effect pulse. Regeneration heals a twentieth of max health
	/// unless the apple buff already regenerates. Poison damages by PotionRules.PoisonAmount.
	/// </summary>
	private static void Pulse(PotionEffect effect) {
		var player = affectedPlayer;
		if (player == null || player.dead || player != ENT_Player.GetPlayer()) { return; }
		if (effect == PotionEffect.Regeneration && !Lucky127AppleBuffRuntime.HasRegeneration(player)) { player.Heal(player.maxHealth / 20); return; }
		if (effect == PotionEffect.Poison) { Damage(player, PotionRules.PoisonAmount(player.health, player.maxHealth), true, null); }
	}

	private static void Damage(GameEntity entity, float amount, bool poison, GameEntity source) {
		var player = entity as ENT_Player;
		// Godmode players, dead or undamageable entities and non-positive amounts take nothing.
		if (entity.dead || !entity.damageable || amount <= 0 || (player != null && player.GetGodmode())) { return; }
		var tags = new List<string> { "mineknuckle_potion", "bypass_shield", "LightAttack" };
		// Poison is tagged "dontkill" and typed "poison"; all other potion damage is "magic" and
		// bypasses shields.
		if (poison) { tags.Add("dontkill"); }
		var info = Damageable.DamageInfo.CreateDamageInfo(amount, poison ? "poison" : "magic", tags, source);
		// Records the intended amount so LimitDamage can clamp whatever the game's damage
		// processing produced.
		damageCaps.Add(info, new DamageCap { Amount = amount, Poison = poison });
		entity.Damage(info);
	}

	internal static void LimitDamage(GameEntity entity, Damageable.DamageInfo info) {
		DamageCap cap;
		if (info == null || !damageCaps.TryGetValue(info, out cap)) { return; }
		// Non-poison damage is capped at its original amount. Poison is also capped by
		// PoisonAmount recomputed from current health, and the smaller cap wins. The result is
		// never negative.
		float maximum = cap.Poison ? Mathf.Min(cap.Amount, PotionRules.PoisonAmount(entity.health, entity.maxHealth)) : cap.Amount;
		info.amount = Mathf.Clamp(info.amount, 0, maximum);
	}

	/// <summary>
	/// Every query below returns its neutral value (1, or 0 for melee and remaining time) unless
	/// this is the alive local player who owns the effects.
	/// </summary>
	private static bool Affecting(ENT_Player player) { return player != null && player == affectedPlayer && player == ENT_Player.GetPlayer() && !player.dead; }
	internal static float Speed(ENT_Player player) { return Affecting(player) ? effects.Speed(player.GetGodmode()) : 1; }
	internal static float AttackRate(ENT_Player player) { return Affecting(player) && !player.GetGodmode() ? effects.AttackRate : 1; }
	/// <summary>
	/// The jump bonus applies only while hanging and not in noclip or fly.
	/// </summary>
	internal static float LatchJump(ENT_Player player) { return Affecting(player) && player.IsHanging() && !player.noclip && !player.fly ? effects.JumpMultiplier : 1; }
	internal static float Melee(ENT_Player player) {
		var plugin = MineKnucklePlugin.Instance;
		// Scales the effect by a fifth of the registry melee damage; an effect value of 1 with
		// MeleeDamage 10 adds 2.
		return Affecting(player) && plugin != null ? effects.Melee(player.GetGodmode()) * plugin.Registry.MeleeDamage / 5 : 0;
	}
	/// <summary>
	/// Unlike the overload below, this one does not check which player owns the effects.
	/// </summary>
	internal static float Remaining(PotionEffect effect) { return effects.Remaining(effect); }
	internal static float Remaining(ENT_Player player, PotionEffect effect) { return Affecting(player) ? effects.Remaining(effect) : 0; }
	internal static bool HasEffects(ENT_Player player) {
		if (!Affecting(player)) { return false; }
		foreach (var effect in PotionRules.TimedEffects) { if (effects.Active(effect)) { return true; } }
		return false;
	}

	private static void Remove(Flight flight) {
		flights.Remove(flight);
		// Deactivated first because Object.Destroy takes effect only at the end of the frame.
		if (flight.Object != null) { flight.Object.SetActive(false); UnityEngine.Object.Destroy(flight.Object); }
	}

	/// <summary>
	/// Shifts the root and every stored flight position vertically, so the next step continues from
	/// the shifted place.
	/// </summary>
	internal static void Offset(float amount) {
		Vector3 offset = Vector3.up * amount;
		if (root != null) { root.transform.position += offset; }
		foreach (var flight in flights) { flight.Position += offset; }
	}
	/// <summary>
	/// Tears down all flights, particles, effects and the root; the next Root access builds a new
	/// one.
	/// </summary>
	internal static void Clear() {
		PotionGameplayAttacks.Clear();
		foreach (var flight in flights) { if (flight.Object != null) { flight.Object.SetActive(false); UnityEngine.Object.Destroy(flight.Object); } }
		flights.Clear(); particles.Clear(); effects.Clear(); affectedPlayer = null;
		if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
		root = null;
	}
	/// <summary>
	/// Does nothing unless this player currently owns the effects.
	/// </summary>
	internal static void ClearPlayerEffects(ENT_Player player) {
		if (affectedPlayer != player) { return; }
		effects.Clear(); affectedPlayer = null; PotionGameplayAttacks.Clear();
	}
	internal static void Dispose() { Clear(); PotionAssets.Dispose(); }
}
/// <summary>
/// Builds an inventory preview material from a source material and property block. The texture is
/// the first found among the listed names, checking the block before the material, then
/// mainTexture, then white. The tint comes from _BaseColor or _Color; near-black tints (brightest
/// channel under 0.05) become white, with alpha forced to 1.
/// </summary>
internal static class PreviewMaterial {
	internal static Material Create(Material source, MaterialPropertyBlock properties) {
		Shader shader = Shader.Find("Standard");
		if (shader == null || !shader.isSupported) { shader = BlockMaterialFactory.Resolve(); }
		Texture texture = null;
		string property = null;
		string[] names = { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo", "_DiffuseTex" };
		foreach (string name in names) {
			Texture candidate = properties == null ? null : properties.GetTexture(name);
			if (candidate == null && source != null && source.HasProperty(name)) { candidate = source.GetTexture(name); }
			if (candidate != null) { texture = candidate; property = name; break; }
		}
		if (texture == null && source != null) { texture = source.mainTexture; }
		if (texture == null) { texture = Texture2D.whiteTexture; }
		// Created with a white texture; _MainTex is replaced with the chosen texture just below.
		Material result = BlockMaterialFactory.Create(shader, Texture2D.whiteTexture, Vector2.one, "MineKnuckle inventory surface");
		Color tint = Color.white;
		if (source != null) {
			if (source.HasProperty("_BaseColor")) { tint = source.GetColor("_BaseColor"); }
			else if (source.HasProperty("_Color")) { tint = source.GetColor("_Color"); }
			if (Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b)) < .05f) { tint = Color.white; }
			tint.a = 1;
		}
		result.SetTexture("_MainTex", texture);
		// On Standard the texture and tint also drive emission, and blend One/Zero with ZWrite
		// keeps the result opaque; cutout sources copy alpha testing and their cutoff, default
		// 0.5.
		if (BlockMaterialFactory.IsStandard(shader)) {
			result.SetTexture("_EmissionMap", texture);
			result.SetColor("_EmissionColor", tint);
			if ((source != null && (source.GetTag("RenderType", false, "") == "TransparentCutout" ||
				source.IsKeywordEnabled("_ALPHATEST_ON")))) {
				result.SetFloat("_Mode", 1);
				result.EnableKeyword("_ALPHATEST_ON");
				result.SetFloat("_Cutoff", source.HasProperty("_Cutoff") ? source.GetFloat("_Cutoff") : .5f);
			}
			result.SetInt("_SrcBlend", (int)BlendMode.One);
			result.SetInt("_DstBlend", (int)BlendMode.Zero);
			result.SetInt("_ZWrite", 1);
		} else if (result.HasProperty("_Color")) {
			result.SetColor("_Color", tint);
		}
		// Tiling and offset are copied only from the property where the texture was found, not
		// from the fallbacks.
		if (source != null && property != null && source.HasProperty(property)) {
			Vector2 scale = source.GetTextureScale(property), offset = source.GetTextureOffset(property);
			result.SetTextureScale("_MainTex", scale);
			result.SetTextureOffset("_MainTex", offset);
			if (BlockMaterialFactory.IsStandard(shader)) {
				result.SetTextureScale("_EmissionMap", scale);
				result.SetTextureOffset("_EmissionMap", offset);
			}
		}
		return result;
	}
}
internal static class PumpkinAssets {
	/// <summary>
	/// Index 0 holds the plain pumpkin and 1 the jack o'lantern; each is built once and cached.
	/// </summary>
	private static readonly Material[] materials = new Material[2];
	private static readonly Texture2D[] atlases = new Texture2D[2];
	private static Mesh mesh;
	internal static Mesh Mesh() {
		if (mesh == null) { mesh = ToolAssets.MakeMesh(UtilityBlockGeometry.Cube(), "Minecraft pumpkin six faces", false); }
		return mesh;
	}
	internal static Material Material(BlockKind kind) {
		int index = kind == BlockKind.JackOLantern ? 1 : 0;
		if (materials[index] != null) { return materials[index]; }
		// A 96x16 strip holding six 16-pixel faces side by side, point-filtered and clamped.
		var atlas = new Texture2D(96, 16, TextureFormat.RGBA32, false) { name = "Minecraft " + kind + " original faces",
			filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
		// Faces 0 and 1 use the top texture; face 3 gets the carved face for jack o'lanterns.
		string[] names = { "pumpkin_top", "pumpkin_top", "pumpkin_side",
			kind == BlockKind.JackOLantern ? "jack_o_lantern" : "pumpkin_side", "pumpkin_side", "pumpkin_side" };
		for (int face = 0; face < 6; face++) {
			var pixels = MinecraftAssets.Texture(names[face]).GetPixels();
			// Face 0 keeps full brightness, face 1 half, faces 2 and 3 0.8, and faces 4 and 5 0.6;
			// alpha is forced opaque.
			float shade = face == 0 ? 1 : face == 1 ? .5f : face >= 4 ? .6f : .8f;
			for (int i = 0; i < pixels.Length; i++) { pixels[i] *= shade; pixels[i].a = 1; }
			atlas.SetPixels(face * 16, 0, 16, 16, pixels);
		}
		// No mipmaps, and the pixel copy is released after upload.
		atlas.Apply(false, true);
		atlases[index] = atlas;
		materials[index] = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), atlas, Vector2.one, "Minecraft " + kind);
		return materials[index];
	}
	/// <summary>
	/// Destroys both cached materials and atlases, so the next Material call rebuilds them.
	/// </summary>
	internal static void Dispose() {
		for (int i = 0; i < materials.Length; i++) {
			if (materials[i] != null) { UnityEngine.Object.Destroy(materials[i]); }
			if (atlases[i] != null) { UnityEngine.Object.Destroy(atlases[i]); }
			materials[i] = null; atlases[i] = null;
		}
		mesh = null;
	}
}
internal static class PumpkinLight {
	/// <summary>
	/// Light settings for the lantern component; sea lanterns are dimmer and shorter-ranged.
	/// </summary>
	internal const float Intensity = .30f, Range = 4.5f, SeaIntensity = .16f, SeaRange = 3.8f;
	internal static void Attach(MineBlock block) {
		if (block == null || (block.Kind != BlockKind.JackOLantern && block.Kind != BlockKind.SeaLantern)) { return; }
		// Reuses an existing light component on the block so repeated calls do not stack lights.
		var marker = block.GetComponent<PlacedPumpkinLight>() ?? block.gameObject.AddComponent<PlacedPumpkinLight>();
		marker.Bind(block);
	}
}
/// <summary>
/// Adds a soft light to a placed jack o'lantern or sea lantern. The lamp child is created lazily on
/// the first frame it should show. It is hidden whenever the block is inactive or has another kind,
/// or torch lighting is off.
/// </summary>
public sealed class PlacedPumpkinLight : MonoBehaviour {
	private MineBlock block;
	private GameObject source;
	private CL_Lamp lamp;
	internal void Bind(MineBlock owner) { block = owner; }
	private void LateUpdate() {
		if (block == null || (block.Kind != BlockKind.JackOLantern && block.Kind != BlockKind.SeaLantern) ||
			!block.isActiveAndEnabled || !TorchLight.Enabled) { SetVisible(false); return; }
		if (source == null) {
			source = new GameObject("MineKnuckle soft jack o lantern light");
			// Kept inactive until the lamp is configured; SetVisible then turns it on.
			source.SetActive(false);
			source.transform.SetParent(transform, false);
			lamp = source.AddComponent<CL_Lamp>();
			// Range, colour and intensity are chosen once from the kind at creation and are not
			// changed later.
			bool sea = block.Kind == BlockKind.SeaLantern;
			lamp.SetRange(sea ? PumpkinLight.SeaRange : PumpkinLight.Range);
			lamp.SetColor(sea ? new Color(.86f,1,.96f,1) : new Color(1,.80f,.50f,1));
			lamp.angle = 0f; lamp.attentuation = 1; lamp.bypassLightmap = 1f;
			lamp.prioritizeOnEnable = false; lamp.isEffector = false; lamp.intensity = sea ? PumpkinLight.SeaIntensity : PumpkinLight.Intensity;
		}
		SetVisible(true);
	}
	private void SetVisible(bool visible) {
		if (lamp != null) { lamp.lampActive = visible; }
		if (source != null && source.activeSelf != visible) { source.SetActive(visible); }
	}
	private void OnDisable() { SetVisible(false); }
	/// <summary>
	/// Destroys the child light and drops references so nothing outlives the block.
	/// </summary>
	private void OnDestroy() { SetVisible(false); if (source != null) { UnityEngine.Object.Destroy(source); } source = null; lamp = null; block = null; }
}
}
