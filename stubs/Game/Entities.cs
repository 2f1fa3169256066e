// Stand-in for the host game's entities and damage: Damageable, GameEntity, hitboxes, tags and
// the creatures (Denizen and its DEN_* kinds). Damage lowers health and kills at zero.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Damageable
{
    GameObject GetGameObject();
    bool Damage(float amount);
    bool Damage(DamageInfo info);

    public class DamageInfo
    {
        public float amount;
        public string type = "";
        public List<string> tags = new List<string>();
        public GameEntity sourceEntity;
        public GameObject sourceObject;
        public Vector3 position, direction, force;
        public bool hasKilled;

        public static DamageInfo CreateDamageInfo(float amount, string type, List<string> tags, GameEntity source = null)
        {
            return new DamageInfo { amount = amount, type = type ?? "", tags = tags ?? new List<string>(), sourceEntity = source,
                sourceObject = source != null ? source.gameObject : null };
        }

        public bool HasTag(string tag) { return tags != null && tags.Contains(tag); }
    }

    public class DamageEffect
    {
        public string effect;
        public float duration;
    }
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();
    public bool HasTag(string tag) { return tags != null && tags.Contains(tag); }
}

public class GameEntity : MonoBehaviour, Damageable
{
    public class EntityBuff
    {
        public GameEntity gameEntity;
        public Dictionary<string, float> buffs;
        public void Initialize() { buffs = new Dictionary<string, float>(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBuff(string name) { float value; return buffs != null && buffs.TryGetValue(name, out value) ? value : 0f; }
    }

    public float health = 100f, maxHealth = 100f, entityRadius = 0.5f, fireTimeMult = 1f, scoreBonusOnKill;
    public bool dead, damageable = true, canSave = true, canCatchFire = true, spawnWithBounds = true, skewerable = true, allowMultiHit;
    public string entityPrefabID = "", objectType = "", hitParticle = "";
    public List<Damageable.DamageEffect> damageEffects = new List<Damageable.DamageEffect>();
    public EntityBuff curBuffs;
    public Action<Damageable.DamageInfo> _OnDamage;
    public Action<GameEntity> _OnDeath;
    public Vector3 velocity;
    public string savedData;
    protected Dictionary<string, float> effects = new Dictionary<string, float>();
    private bool grappled;

    public GameObject GetGameObject() { return gameObject; }
    public ObjectTagger GetTagger() { return GetComponent<ObjectTagger>(); }

    public virtual void Start()
    {
        if (curBuffs == null) { curBuffs = new EntityBuff(); curBuffs.Initialize(); curBuffs.gameEntity = this; }
    }

    public virtual void Update()
    {
        float dt = Time.deltaTime;
        foreach (string name in new List<string>(effects.Keys))
        {
            effects[name] -= dt;
            if (effects[name] <= 0f) effects.Remove(name);
        }
        if (HasEffect("fire") && canCatchFire && !dead) Damage(Damageable.DamageInfo.CreateDamageInfo(dt, "fire", null));
    }

    public virtual void FixedUpdate()
    {
        if (dead || velocity == Vector3.zero) return;
        transform.position = transform.position + velocity * Time.fixedDeltaTime;
        velocity = Vector3.MoveTowards(velocity, Vector3.zero, 10f * Time.fixedDeltaTime);
    }

    public virtual void OnDisable() { }

    public virtual bool Damage(float amount) { return Damage(Damageable.DamageInfo.CreateDamageInfo(amount, "", null)); }

    public virtual bool Damage(Damageable.DamageInfo info)
    {
        if (dead || !damageable || info == null) return false;
        info = ProcessDamageInfo(info);
        if (info.amount <= 0f) return false;
        health -= info.amount;
        if (info.force != Vector3.zero) AddForce(info.force, info.type);
        _OnDamage?.Invoke(info);
        if (health <= 0f) { health = 0f; info.hasKilled = true; Kill(info.type, info); }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Damageable.DamageInfo ProcessDamageInfo(Damageable.DamageInfo info)
    {
        Damageable.DamageInfo result = Damageable.DamageInfo.CreateDamageInfo(info.amount, info.type, new List<string>(info.tags ?? new List<string>()), info.sourceEntity);
        result.sourceObject = info.sourceObject; result.position = info.position; result.direction = info.direction; result.force = info.force;
        return result;
    }

    public virtual void Kill(string type, Damageable.DamageInfo info = null)
    {
        if (dead) return;
        dead = true;
        _OnDeath?.Invoke(this);
    }

    public void Heal(float amount) { if (!dead) health = Mathf.Min(maxHealth, health + amount); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEffect(string effect, float duration) { float old; effects[effect] = effects.TryGetValue(effect, out old) ? Mathf.Max(old, duration) : duration; }
    public bool HasEffect(string effect) { return effects.ContainsKey(effect); }
    /// Inside a trigger volume tagged "Water".
    public bool IsInWater()
    {
        foreach (Collider found in Physics.OverlapSphere(transform.position, 0.1f, ~0, QueryTriggerInteraction.Collide))
        {
            ObjectTagger tagger = found.GetComponentInParent<ObjectTagger>();
            if (found.isTrigger && tagger != null && tagger.HasTag("Water")) return true;
        }
        return false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void AddForce(Vector3 force, string type = "") { velocity += force * 0.1f; }
    public virtual void SetForce(Vector3 force) { velocity = force; }
    public virtual void AddForceAtPosition(Vector3 force, Vector3 point, string type = "") { AddForce(force, type); }
    public virtual void AddAcceleration(Vector3 acceleration) { velocity += acceleration * Time.deltaTime; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadEntitySaveData(string data) { savedData = data; }
}

public class Hitbox : MonoBehaviour
{
    public GameEntity entity;
    public GameEntity GetGameEntity() { return entity != null ? entity : GetComponentInParent<GameEntity>(); }
}

/// A body part: it passes hits to its entity, or keeps its own health when independentHealth is set.
public class ENT_Hitbox : Hitbox, Damageable
{
    public bool independentHealth;
    public float health = 10f;
    public GameObject GetGameObject() { return gameObject; }
    public bool Damage(float amount) { return Damage(Damageable.DamageInfo.CreateDamageInfo(amount, "", null)); }
    public bool Damage(Damageable.DamageInfo info)
    {
        if (!independentHealth) return GetGameEntity() != null && GetGameEntity().Damage(info);
        if (health <= 0f) return false;
        health -= info.amount;
        if (health <= 0f) gameObject.SetActive(false);
        return true;
    }
    public void OnDeath(GameEntity dying) { if (dying == entity) enabled = false; }
    void Start() { if (entity != null) entity._OnDeath += OnDeath; }
}

public class Denizen : GameEntity
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { base.Start(); }
    public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); if (dead) Destroy(gameObject); }
}

public class DEN_Crawler : Denizen { public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); } }
public class DEN_Hopper : Denizen { public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); } }
public class DEN_Phage : Denizen { public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); } }
public class DEN_SlugGrub : Denizen { public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); } }
public class DEN_Roach : Denizen { public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); } }
public class DEN_Bloodbug : Denizen
{
    public bool alwaysTargetPlayer;
    public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); }
}

/// The rising floor that kills what it reaches; GetHeight is the top of the lowest live one.
public class DEN_DeathFloor : Denizen
{
    static readonly List<DEN_DeathFloor> floors = new List<DEN_DeathFloor>();
    public float riseSpeed;
    public static float GetHeight()
    {
        float height = float.NegativeInfinity;
        foreach (DEN_DeathFloor floor in floors) if (floor != null && floor.isActiveAndEnabled) height = Mathf.Max(height, floor.transform.position.y);
        return height;
    }
    void OnEnable() { floors.Add(this); }
    public override void OnDisable() { floors.Remove(this); }
    public override void Update()
    {
        transform.position = transform.position + Vector3.up * (riseSpeed * Time.deltaTime);
        ENT_Player player = ENT_Player.GetPlayer();
        if (player != null && !player.dead && player.transform.position.y < transform.position.y) player.Kill("deathfloor");
    }
    public override void Kill(string type, Damageable.DamageInfo info) { base.Kill(type, info); }
}
