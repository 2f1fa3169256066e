// Stand-in for the host game's held items: Hand_Base, HandItem and its kinds (melee, shoot, spear,
// food, flashlight, hand scanner), the hand sprite tint, and the projectiles they fire.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

[Serializable] public class Cosmetic_Item { }
[Serializable] public class SimpleModule { }

/// Sways the held object with the view (nothing is drawn here, so it only marks the object).
public class ViewSway : MonoBehaviour { }

public class Hand_Base : MonoBehaviour
{
    public ENT_Player.Hand hand;
}

/// Tints the hand sprite by stamina.
public class Hand_SpriteController : MonoBehaviour
{
    public bool allowCustomStaminaColor;
    private SpriteRenderer sprite;

    void Awake() { sprite = GetComponent<SpriteRenderer>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStaminaInfo(Color full, Color empty, Color custom, float stamina)
    {
        if (sprite != null) sprite.color = allowCustomStaminaColor ? custom : Color.Lerp(empty, full, Mathf.Clamp01(stamina));
    }
}

/// An item held in a hand. Use and StopUse come from the hand's fire button.
public class HandItem : Hand_Base
{
    public Item item;
    public Animator anim;
    public bool used, isUsing, canUseWhileHanging, canUseInCutscene, useSprintViewSway, useAimCircle = true, allowSprintAnimations = true;
    public List<string> useStats = new List<string>();
    public List<Item_InteractionModule> interactionModules = new List<Item_InteractionModule>();
    public List<Cosmetic_Item> itemCosmetics = new List<Cosmetic_Item>();
    public List<SimpleModule> simpleUseModules = new List<SimpleModule>();
    public UnityEvent itemUseEvent = new UnityEvent(), firstGrabEvent = new UnityEvent();
    public string firstGrabFlag = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Initialize(Item i, ENT_Player.Hand h) { item = i; hand = h; used = false; }
    public virtual void Use()
    {
        ENT_Player player = hand != null ? hand.GetPlayer() : null;
        if (player == null || player.IsHanging() && !canUseWhileHanging) return;
        isUsing = true;
        itemUseEvent?.Invoke();
    }
    public virtual void StopUse() { isUsing = false; }
    public virtual void Update() { }
    public virtual void LateUpdate() { }
    public virtual void OnDrop() { isUsing = false; Destroy(gameObject); }
    public virtual bool CanDrop(bool pocket = false) { return !IsCurrentlyInteracting(); }
    /// The hand is busy with a world interaction (gripping, grabbing), not just using the item.
    public bool IsCurrentlyInteracting() { return hand != null && hand.interactState != ENT_Player.InteractType.None; }
    protected Transform View() { return hand != null && hand.GetPlayer() != null ? hand.GetPlayer().cam.transform : transform; }
}

/// Swings on release: the hold time decides a charged attack, then HitCast and Hit.
public class HandItem_Melee : HandItem
{
    public float damage = 5f, chargeAttackDamage = 12f, range = 2.5f, sphereCastSize = 0.2f, chargeTime = 0.8f, cooldown = 0.4f;
    public int hammerAmount;
    public LayerMask hitMask = ~(1 << UI_GamemodeScreen.PlayerLayer);
    public List<string> damageTags = new List<string> { "Melee" };
    public UT_AudioClipHandler aud;
    private RaycastHit hit;
    private bool hasHit, isChargedAttack, swinging;
    private ObjectTagger hitTagger;
    private float useStart, readyAt;

    public override void Use() { base.Use(); if (isUsing && Time.time >= readyAt && !swinging) StartUse(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUse() { swinging = true; useStart = Time.time; }

    public override void StopUse()
    {
        base.StopUse();
        if (!swinging) return;
        swinging = false;
        isChargedAttack = Time.time - useStart >= chargeTime;
        HitCast();
        Hit();
        readyAt = Time.time + cooldown;
    }

    public override void Update() { if (!swinging && readyAt > 0f && Time.time >= readyAt) { readyAt = 0f; Ready(); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Ready() { used = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitCast()
    {
        Transform view = View();
        hasHit = Physics.SphereCast(view.position, sphereCastSize, view.forward, out hit, range, hitMask.value, QueryTriggerInteraction.Ignore);
        hitTagger = hasHit ? hit.collider.GetComponent<ObjectTagger>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit()
    {
        if (!hasHit || hit.collider == null) return;
        ENT_Player player = hand.GetPlayer();
        Damageable target = hit.collider.GetComponentInParent<Damageable>();
        if (target != null)
        {
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(isChargedAttack ? chargeAttackDamage : damage, "Melee", new List<string>(damageTags), player);
            info.position = hit.point; info.direction = View().forward;
            target.Damage(info);
        }
        CL_Handhold hold = hit.collider.GetComponentInParent<CL_Handhold>();
        if (hold != null && hammerAmount > 0 && hold.canHammer) hold.HammerIn(hammerAmount);
        if (isChargedAttack) OnChargeAttackHit(hit);
        if (aud != null) aud.PlaySound(isChargedAttack ? "hit:charged" : "hit");
        used = true;
        isChargedAttack = false;
    }

    public void OnChargeAttackHit(RaycastHit struck) { CL_CameraControl.Shake?.Invoke(0.05f); }
}

/// Fires its projectile prefab from the view when used.
public class HandItem_Shoot : HandItem
{
    [Serializable] public class ChargeShot { public GameObject chargeProjectile; }
    public GameObject projectile, tracerParticle;
    public List<ChargeShot> chargeShots = new List<ChargeShot>();
    public float primeLength = 0.2f, projectileSpeed = 40f;
    protected Projectile lastShot;

    public override void Use() { base.Use(); if (isUsing) StartShoot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartShoot()
    {
        if (used || projectile == null) return;
        lastShot = CreateProjectile();
        used = lastShot != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Projectile CreateProjectile()
    {
        Transform view = View();
        GameObject shot = Instantiate(projectile, view.position + view.forward * 0.5f, view.rotation);
        shot.SetActive(true);
        Projectile made = shot.GetComponent<Projectile>();
        if (made != null) made.Launch(hand != null ? hand.GetPlayer() : null, view.forward * projectileSpeed);
        return made;
    }

    public float GetPrimeLength() { return primeLength; }
    public override void StopUse() { base.StopUse(); used = false; }
}

/// Throws the spear itself: the item leaves the hand and its projectile carries it back.
public class HandItem_Shoot_Spear : HandItem_Shoot
{
    public SpriteRenderer spearSprite;

    public override void StartShoot()
    {
        base.StartShoot();
        Projectile_ReturnRebar rebar = lastShot as Projectile_ReturnRebar;
        if (!used || rebar == null || item == null || item.inventory == null) return;
        Item thrown = item;
        rebar.carried = thrown; rebar.catchHand = hand;
        thrown.inventory.ClearItemFromHand(thrown);
        thrown.inventory = null;
    }
}

public class HandItem_Food : HandItem
{
    public float healAmount = 10f;
    public override void Use()
    {
        base.Use();
        if (!isUsing || item == null) return;
        ENT_Player player = hand.GetPlayer();
        player.Heal(healAmount); player.OnEat(item.prefabName);
        item.Destroy(true);
    }
}

public class HandItem_Flashlight : HandItem
{
    public override void Use()
    {
        base.Use();
        Light light = GetComponentInChildren<Light>(true);
        if (isUsing && light != null) light.enabled = !light.enabled;
    }
}

/// Scans what the view points at and shows its name.
public class HandItem_HandScanner : HandItem
{
    public float range = 10f;
    public override void Use()
    {
        base.Use();
        RaycastHit hit;
        Transform view = View();
        if (isUsing && Physics.Raycast(view.position, view.forward, out hit, range, ~(1 << UI_GamemodeScreen.PlayerLayer)) && CL_UIManager.instance != null)
            CL_UIManager.instance.SetDescription(hit.collider.name);
    }
}

/// A flying shot: it moves by its velocity, falls with gravity and hits what it crosses.
public class Projectile : MonoBehaviour
{
    public float damage = 10f, lifetime = 10f, gravity = 5f;
    public string damageType = "Projectile";
    public Vector3 lastPos, velocity;
    public GameEntity owner;
    public Action<Projectile, RaycastHit, ObjectTagger> _OnProjectileHit;
    protected bool stuck;

    public void Launch(GameEntity from, Vector3 startVelocity) { owner = from; velocity = startVelocity; lastPos = transform.position; }

    public virtual void Update()
    {
        float dt = Time.deltaTime;
        lifetime -= dt;
        if (lifetime <= 0f) { Destroy(gameObject); return; }
        if (stuck) return;
        lastPos = transform.position;
        velocity += Vector3.down * (gravity * dt);
        transform.position = lastPos + velocity * dt;
        CollisionCheck();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollisionCheck()
    {
        Vector3 path = transform.position - lastPos;
        RaycastHit hit;
        if (path.sqrMagnitude <= 0f || !Physics.Raycast(lastPos, path.normalized, out hit, path.magnitude, ~0, QueryTriggerInteraction.Ignore)) return;
        if (owner != null && hit.collider.transform.IsChildOf(owner.transform)) return;
        Damageable target = hit.collider.GetComponentInParent<Damageable>();
        if (target != null)
        {
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(damage, damageType, new List<string> { "Projectile" }, owner);
            info.position = hit.point; info.direction = path.normalized;
            target.Damage(info);
        }
        _OnProjectileHit?.Invoke(this, hit, hit.collider.GetComponent<ObjectTagger>());
        OnHit(hit);
    }

    protected virtual void OnHit(RaycastHit hit) { Destroy(gameObject); }
}

/// A spear that sticks where it hits and then flies back into its thrower's hand.
public class Projectile_ReturnRebar : Projectile
{
    public Item_Object returnItem;
    public bool useTracer = true, returning;
    public float returnDelay = 1f, returnSpeed = 30f, catchPush = 2f;
    public Sprite catchSprite;
    public Item carried;
    public ENT_Player.Hand catchHand;
    float stuckTime;

    public override void Update()
    {
        if (returning) { ReturnUpdate(); return; }
        base.Update();
        if (stuck && Time.time - stuckTime >= returnDelay) returning = true;
    }

    protected override void OnHit(RaycastHit hit) { stuck = true; stuckTime = Time.time; transform.position = hit.point; }

    /// Flies to the thrower; on reaching them the spear goes back into the hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnUpdate()
    {
        ENT_Player player = owner as ENT_Player;
        if (player == null) { Destroy(gameObject); return; }
        Vector3 toPlayer = player.cam.transform.position - transform.position;
        if (toPlayer.magnitude > 1f)
        {
            transform.position = Vector3.MoveTowards(transform.position, player.cam.transform.position, returnSpeed * Time.deltaTime);
            return;
        }
        ENT_Player.Hand hand = catchHand ?? player.hands[1];
        Item item = carried ?? (returnItem != null && returnItem.itemData != null ? returnItem.itemData.GetClone(null, false) : null);
        if (item != null && Inventory.instance != null) Inventory.instance.AddItemToHand(item, hand.id);
        hand.ShowCustomInteractionSprite(catchSprite, 0.5f);
        player.AddEffect("rebar-catch", 0.5f);
        player.AddForce(-toPlayer.normalized * catchPush, "rebar-catch");
        player.AddForce(Vector3.up * (catchPush * 0.5f), "rebar-catch");
        Destroy(gameObject);
    }
}
