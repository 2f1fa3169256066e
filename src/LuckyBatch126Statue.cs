/*
 * Makes a damageable prop that stands still until hit, then runs from the player for eight seconds
 * with swinging limbs, and removes itself after 120 seconds of active updates. Configure must run
 * first, because Update and Damage do nothing until it sets configured. Damage only sets the flee
 * timer, the heading and an upward hop. Update then steers around obstacles with Trace and, every
 * frame, drops the body onto walkable ground.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle;

public sealed class LuckyBatch126Statue : GameEntity {
    bool configured, started;
    float unit = 1f, age, flee, vertical, phase;
    Vector3 away;
    readonly RaycastHit[] hits = new RaycastHit[48];
    readonly Dictionary<Transform, Quaternion> rest = new Dictionary<Transform, Quaternion>();
    internal LuckyPixelLabel Label;
    internal void Configure(int layer, float melee) {
        gameObject.layer = layer;
        // Health is 1.2 times the melee value, with a floor of 0.01, so melee 10 gives 12.
        maxHealth = health = Mathf.Max(0.01f, melee * 1.2f);
        objectType = "mineknuckle_statue"; entityPrefabID = "MineKnuckleBabySteve";
        canSave = spawnWithBounds = false; damageable = true; dead = false; allowMultiHit = false;
        skewerable = canCatchFire = false; scoreBonusOnKill = 0f;
        damageEffects = new List<Damageable.DamageEffect>(); hitParticle = "";
        curBuffs = new EntityBuff(); curBuffs.Initialize(); curBuffs.gameEntity = this;
        gameObject.AddComponent<ObjectTagger>().tags = new List<string> { "Damageable", "Entity", "Prop" };
        var collider = gameObject.AddComponent<BoxCollider>();
        collider.center = Vector3.up * 0.5f; collider.size = new Vector3(0.6f, 1f, 0.4f);
        // Every speed, radius and distance below is multiplied by this X scale, so a statue scaled
        // 0.5 has radius 0.15 and flees at 1.75 per second.
        unit = transform.lossyScale.x; entityRadius = 0.3f * unit;
        var body = gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
        // Rest rotations of the four named limbs; Update rebuilds each pose from these every
        // frame, so swings never build up over time.
        foreach (var part in GetComponentsInChildren<Transform>()) if (part.name == "left_leg" || part.name == "right_leg" || part.name == "left_arm" || part.name == "right_arm") rest[part] = part.localRotation;
        configured = true;
    }
    public override void Start() { if (started) return; started = true; base.Start(); }
    public override void Update() {
        if (!configured || !started || dead || !MineKnucklePlugin.SimulationReady()) return;
        base.Update();
        float delta = Mathf.Min(Time.deltaTime, 0.06f); age += delta;
        if (age > 120f) { Remove(); return; }
        flee = Mathf.Max(0f, flee - delta);
        Vector3 position = transform.position;
        RaycastHit nearest;
        if (flee > 0f) {
            var player = ENT_Player.GetPlayer();
            if (player != null) {
                var desired = position - player.transform.position; desired.y = 0f;
                if (desired.sqrMagnitude > 0.01f) away = Vector3.Slerp(away, desired.normalized, delta * 2f);
            }
            var move = away * (3.5f * unit * delta);
            // Slides along a blocking surface; if almost nothing of the step is left, the heading
            // turns 80 degrees about Y instead.
            if (Trace(position + Vector3.up * (0.5f * unit), move, 0.23f * unit, out nearest)) {
                move = Vector3.ProjectOnPlane(move, nearest.normal); move.y = 0f;
                away = move.sqrMagnitude > 0.0001f ? move.normalized : Quaternion.Euler(0f, 80f, 0f) * away;
            }
            // A second, slightly thinner cast runs along the adjusted step, and the statue only
            // moves if that cast is clear, so otherwise it stays put this frame.
            if (!Trace(position + Vector3.up * (0.5f * unit), move, 0.22f * unit, out nearest)) position += move;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(away), 360f * delta);
            phase += move.magnitude / Mathf.Max(unit, 0.01f) * 8f;
        }
        vertical = Mathf.Max(-20f * unit, vertical - 18f * unit * delta);
        // The cast starts 0.3 up and reaches 0.31 down plus this frame's fall, so ground just
        // under the feet is found; only surfaces with normal.y above 0.45 count as floor.
        var start = position + Vector3.up * (0.3f * unit);
        var fall = Vector3.down * (0.31f * unit - vertical * delta);
        if (Trace(start, fall, 0.03f * unit, out nearest) && nearest.normal.y > 0.45f) { position.y = nearest.point.y + 0.015f * unit; vertical = 0f; }
        else position.y += vertical * delta;
        transform.position = position;
        foreach (var part in rest) {
            if (part.Key == null) continue;
            var pose = part.Value;
            if (flee > 0f) {
                var name = part.Key.name;
                // Legs swing in opposite phase by up to 55 degrees, the left arm is held at a
                // fixed raised angle, and the right arm swings 18 degrees.
                if (name.EndsWith("leg")) pose *= Quaternion.Euler(Mathf.Sin(phase) * (name == "left_leg" ? 55 : -55), 0f, 0f);
                else if (name == "left_arm") pose *= Quaternion.Euler(85f, 0f, -25f);
                else pose *= Quaternion.Euler(Mathf.Sin(phase) * 18f, 0f, 0f);
            }
            part.Key.localRotation = pose;
        }
    }
    bool Trace(Vector3 start, Vector3 move, float radius, out RaycastHit nearest) {
        nearest = default(RaycastHit); float length = move.magnitude; if (length < 0.00001f) return false;
        int count = Physics.SphereCastNonAlloc(start, radius, move / length, hits, length, -5, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue; bool found = false;
        for (int i = 0; i < count; i++) {
            var collider = hits[i].collider;
            // Own colliders, the player, held items and stored items are ignored, and the closest
            // remaining hit wins; hits past the 48-slot buffer are never seen.
            if (collider == null || collider.transform.IsChildOf(transform) || collider.GetComponentInParent<ENT_Player>() != null || collider.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(collider)) continue;
            if (hits[i].distance < best) { best = hits[i].distance; nearest = hits[i]; found = true; }
        }
        return found;
    }
    public override bool Damage(Damageable.DamageInfo info) {
        if (!configured || dead || info == null || info.amount <= 0f) return false;
        Vector3 source = info.sourceEntity != null ? info.sourceEntity.transform.position : transform.position - info.direction;
        // Without a source entity the source is placed at position minus direction, so the heading
        // equals the horizontal damage direction; a near-zero heading falls back to backwards.
        away = transform.position - source; away.y = 0f; if (away.sqrMagnitude < 0.01f) away = -transform.forward; away.Normalize();
        // Each hit restarts the eight-second flee and gives an upward hop of at least 2.5 units
        // per second; this override does not change health.
        flee = 8f; vertical = Mathf.Max(vertical, 2.5f * unit);
        MinecraftAudio.MineHit(BlockKind.Planks, transform.position);
        return true;
    }
    public override void FixedUpdate() { if (configured && started) base.FixedUpdate(); }
    /// <summary>
    /// Force calls are ignored, so only Update moves the statue.
    /// </summary>
    public override void AddForce(Vector3 force, string type) { }
    public override void SetForce(Vector3 force) { }
    public override void AddForceAtPosition(Vector3 force, Vector3 position, string type) { }
    public override void AddAcceleration(Vector3 acceleration) { }
    internal void Remove() {
        configured = false;
        if (Label != null) { Label.Dispose(); Label = null; }
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}
