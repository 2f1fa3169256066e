// Stand-in for the host game's player: ENT_Player with its hands, movement, falling, healing and
// save data, and the camera controller. The hands fire from InputManager buttons.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// Scales the walking speed; the player carries one.
public class Footsteps
{
    public float moveSpeed = 1f;
}

public class ENT_Player : GameEntity
{
    public enum InteractType { None, Grab }

    public class Hand
    {
        public const int Left = 0;
        public int id;
        public string fireButton;
        public ENT_Player player;
        public Inventory.ItemHand inventoryHand;
        public SpriteRenderer handSprite, handForegroundSprite;
        public Transform handBase, accessoryBase;
        public Image uiInteract;
        public InteractType interactState;
        public bool lockHand;
        public HandItem handItem;
        public CL_Handhold holding;
        public float stamina = 1f;
        float interactionSpriteTime;

        public ENT_Player GetPlayer() { return player; }
        public HandItem GetHandItem() { return handItem; }
        public bool IsLocked() { return lockHand || player == null || player.dead || player.IsInputLocked(); }
        public bool IsHolding() { return holding != null; }
        public void DropHand(bool silent = false) { holding = null; interactState = InteractType.None; }
        public void HideInteractionSprite() { if (uiInteract != null) uiInteract.enabled = false; interactionSpriteTime = 0f; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowCustomInteractionSprite(Sprite sprite, float duration)
        {
            if (uiInteract == null) return;
            uiInteract.sprite = sprite; uiInteract.enabled = true; interactionSpriteTime = duration;
        }

        /// Fires the held item from the hand's button; an empty hand picks up an item or grips a
        /// handhold in reach. Gripping tires the hand, and a tired hand lets go.
        public void Tick(float dt)
        {
            if (interactionSpriteTime > 0f && (interactionSpriteTime -= dt) <= 0f) HideInteractionSprite();
            stamina = Mathf.Clamp01(stamina + (holding != null ? -0.1f : 0.5f) * dt);
            if (holding != null && (!holding.active || stamina <= 0f)) DropHand(true);
            foreach (Hand_SpriteController tint in handBase.GetComponentsInChildren<Hand_SpriteController>(true))
                tint.SetStaminaInfo(Color.white, Color.red, Color.white, stamina);
            InputManager.ButtonInput button = InputManager.GetButton(fireButton);
            if (button == null || IsLocked()) return;
            if (handItem != null)
            {
                if (button.Down) handItem.Use();
                else if (button.Up) handItem.StopUse();
                return;
            }
            if (button.Up) DropHand(false);
            RaycastHit hit;
            if (!button.Down || !player.Aim(out hit)) return;
            Item_Object item = hit.collider.GetComponentInParent<Item_Object>();
            CL_Handhold hold = hit.collider.GetComponentInParent<CL_Handhold>();
            if (item != null && item.CanPickup() && Inventory.instance != null) Inventory.instance.AddItemToHand(item.itemData, id);
            else if (hold != null && hold.active) { holding = hold; interactState = InteractType.Grab; }
        }
    }

    [Serializable]
    public class SaveData
    {
        public float health, maxHealth;
        public Vector3 position;
        public Quaternion rotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveDataIntoClass(ENT_Player player)
        {
            health = player.health; maxHealth = player.maxHealth;
            position = player.transform.position; rotation = player.transform.rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadDataIntoPlayer(ENT_Player player)
        {
            player.maxHealth = maxHealth; player.health = health;
            player.Teleport(position, rotation, false);
        }
    }

    public static ENT_Player playerObject;
    public Camera cam, inventoryCam, overlayCam;
    public CharacterController cCon;
    public CapsuleCollider capsuleCollider;
    public Hand[] hands;
    public bool noclip, fly, godmode;
    public float gravity = 20f, dragCoefficient = 0.1f, walkSpeed = 4f, sprintSpeed = 7f, crouchSpeed = 2f, jumpSpeed = 7f, noclipSpeed = 10f,
        maxFallDistance = 8f, fallDamagePerMetre = 10f, reach = 2.5f;
    public LayerMask interactMask, jumpMask, stepMask, parentMask;
    public Action _OnJump, _OnLand;
    public List<string> eaten = new List<string>();
    public Footsteps footsteps = new Footsteps();
    private bool cutsceneMode, hasGravity = true, falling, wasGrounded, isGrounded, crouching, canJumpThisFrame;
    private Vector3 vel, correctedVelocity;
    private float healingRate = 1f, frameSpeedMult = 1f, gravityMult = 1f, tempGravityMult = 1f, tempFrictionMult = 1f, forceAirbornTime,
        fallStartHeight, curFallDistance, fallHurtTime, ignoreFallDamageTime, inputFreezeTime, lastHurtTime = -100f;

    public static ENT_Player GetPlayer() { return playerObject; }

    void Awake() { playerObject = this; }

    public override void Update()
    {
        base.Update();
        if (dead) return;
        float dt = Time.deltaTime;
        inputFreezeTime = Mathf.Max(0f, inputFreezeTime - dt);
        frameSpeedMult = Mathf.Max(0f, 1f + (curBuffs != null ? curBuffs.GetBuff("addSpeed") : 0f));
        RaycastHit hover;
        Item_Object looked = Aim(out hover) ? hover.collider.GetComponentInParent<Item_Object>() : null;
        if (looked != null) looked.OnHover();
        Item_Object_Flashlight lamp = looked as Item_Object_Flashlight;
        if (lamp != null && !IsInputLocked() && InputManager.GetButton("Interact").Down) lamp.Execute();
        if (hands != null) foreach (Hand hand in hands) if (hand != null) hand.Tick(dt);
        Movement();
        FallingDamage();
        LandingAudio();
    }

    public override void FixedUpdate() { }

    /// Moves by vel through the controller; noclip moves the transform directly.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Movement()
    {
        float dt = Time.deltaTime;
        Vector3 input = IsMoveLocked() || IsInputLocked() ? Vector3.zero : MoveInput();
        if (noclip)
        {
            transform.position = transform.position + input * (noclipSpeed * dt);
            vel = Vector3.zero;
            return;
        }
        isGrounded = cCon.isGrounded;
        crouching = InputManager.GetButton("Crouch").Pressed;
        float speed = (crouching ? crouchSpeed : IsSprintHeld() ? sprintSpeed : walkSpeed) * frameSpeedMult * footsteps.moveSpeed;
        float control = cCon.isGrounded ? 1f : 0.3f;
        float blend = Mathf.Clamp01(10f * control * dt);
        vel.x = Mathf.Lerp(vel.x, input.x * speed, blend);
        vel.z = Mathf.Lerp(vel.z, input.z * speed, blend);
        canJumpThisFrame = (cCon.isGrounded || IsHanging()) && forceAirbornTime <= 0f;
        if (canJumpThisFrame && !IsMoveLocked() && !IsInputLocked() && InputManager.GetButton("Jump").Down) Jump(false, jumpSpeed);
        if (IsHanging()) vel = Vector3.zero;
        else if (hasGravity && !fly)
        {
            vel += GetPlayerGravityVector() * (gravity * gravityMult * tempGravityMult * dt);
            vel *= 1f / (1f + dragCoefficient * tempFrictionMult * dt);
        }
        if (isGrounded && vel.y < 0f && forceAirbornTime <= 0f) vel.y = -1f;
        forceAirbornTime = Mathf.Max(0f, forceAirbornTime - dt);
        Vector3 before = transform.position;
        cCon.Move(vel * dt);
        correctedVelocity = dt > 0f ? (transform.position - before) / dt : Vector3.zero;
        isGrounded = cCon.isGrounded;
    }

    /// What the view points at within reach.
    public bool Aim(out RaycastHit hit)
    {
        return Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, reach, interactMask.value, QueryTriggerInteraction.Collide);
    }

    Vector3 MoveInput()
    {
        float x = (InputManager.GetButton("Right").Pressed ? 1f : 0f) - (InputManager.GetButton("Left").Pressed ? 1f : 0f);
        float z = (InputManager.GetButton("Forward").Pressed ? 1f : 0f) - (InputManager.GetButton("Back").Pressed ? 1f : 0f);
        Vector3 forward = noclip ? cam.transform.forward : Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        Vector3 move = forward * z + transform.right * x;
        return move.sqrMagnitude > 1f ? move.normalized : move;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool forced, float strength)
    {
        if (!forced && !canJumpThisFrame) return;
        if (IsHanging()) foreach (Hand hand in hands) hand.DropHand(true);
        vel.y = strength; forceAirbornTime = 0.1f; canJumpThisFrame = false;
        _OnJump?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FallingDamage()
    {
        float dt = Time.deltaTime;
        float height = CL_GameManager.gMan != null ? CL_GameManager.gMan.GetPlayerCorrectedHeight() : transform.position.y;
        ignoreFallDamageTime = Mathf.Max(0f, ignoreFallDamageTime - dt);
        fallHurtTime = Mathf.Max(0f, fallHurtTime - dt);
        if (!isGrounded && !IsHanging() && correctedVelocity.y < 0f)
        {
            if (!falling) { falling = true; fallStartHeight = height; }
            curFallDistance = Mathf.Max(0f, fallStartHeight - height);
            return;
        }
        if (!falling) return;
        float distance = fallStartHeight - height;
        falling = false; curFallDistance = 0f;
        if (!isGrounded || ignoreFallDamageTime > 0f || fallHurtTime > 0f || distance <= GetCurrentMaxFallDistance()) return;
        Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo((distance - GetCurrentMaxFallDistance()) * fallDamagePerMetre, "falling", new List<string> { "fall-land" });
        info.position = transform.position;
        Damage(info);
        fallHurtTime = 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LandingAudio()
    {
        if (!wasGrounded && cCon.isGrounded && _OnLand != null) _OnLand();
        wasGrounded = cCon.isGrounded;
    }

    /// Heals slowly a while after the last hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!dead && health < maxHealth && Time.time - lastHurtTime > 3f) Heal(healingRate * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (hit.normal.y < -0.5f && vel.y > 0f) vel.y = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Damage(Damageable.DamageInfo info)
    {
        if (GetGodmode() || info == null) return false;
        bool taken = base.Damage(info);
        if (taken) lastHurtTime = Time.time;
        return taken;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity)
    {
        transform.position = position; transform.rotation = rotation;
        if (!keepVelocity) vel = Vector3.zero;
        falling = false; curFallDistance = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSprintHeld() { return InputManager.GetButton("Sprint").Pressed; }
    public bool IsSprinting() { return IsSprintHeld() && isGrounded && new Vector2(vel.x, vel.z).sqrMagnitude > 1f; }
    public bool IsGrounded(bool now) { return now ? cCon.isGrounded : isGrounded; }
    public bool IsHanging() { if (hands != null) foreach (Hand hand in hands) if (hand != null && hand.IsHolding()) return true; return false; }
    public bool IsSwimming() { return !isGrounded && IsInWater(); }
    public bool IsFlying() { return fly || noclip; }
    public bool IsMoveLocked() { return cutsceneMode || CL_GameManager.gMan != null && CL_GameManager.gMan.lockPlayer; }
    public bool IsInputLocked() { return cutsceneMode || inputFreezeTime > 0f || CL_GameManager.gMan != null && CL_GameManager.gMan.lockPlayerInput; }
    public bool IsInventoryLocked() { return cutsceneMode || dead; }
    public bool isFrozen() { return cutsceneMode; }
    public bool GetGodmode() { return godmode; }
    public Vector3 GetVelocity() { return vel; }
    public Vector3 GetPlayerGravityVector() { return Vector3.down; }
    public float GetCurrentMaxFallDistance() { return maxFallDistance * (1f + (curBuffs != null ? curBuffs.GetBuff("addFallDistance") : 0f)); }
    public void FreezeInputForTime(float time) { inputFreezeTime = Mathf.Max(inputFreezeTime, time); }
    public void OnEat(string food) { eaten.Add(food); }
    public override void AddForce(Vector3 force, string type = "") { vel += force * 0.1f; forceAirbornTime = Mathf.Max(forceAirbornTime, force.y > 0f ? 0.05f : 0f); }
}

/// Shakes the view; the plug-in invokes the static hooks.
public class CL_CameraControl : MonoBehaviour
{
    public static Action<float> Shake;
    public static Action<Vector3, float, float> ShakeAtPosition;
    public float shakeAmount;
    float pitch;

    void Awake()
    {
        Shake = amount => shakeAmount = Mathf.Max(shakeAmount, amount);
        ShakeAtPosition = (point, amount, range) =>
        {
            float distance = Vector3.Distance(point, transform.position);
            if (distance < range) shakeAmount = Mathf.Max(shakeAmount, amount * (1f - distance / range));
        };
    }

    /// Turns the player by the host's look input (yaw) and the camera (pitch).
    void Update()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        Vector2 look = InputManager.TakeLook();
        shakeAmount = Mathf.MoveTowards(shakeAmount, 0f, Time.deltaTime);
        if (player == null || player.dead || player.IsInputLocked()) return;
        player.transform.rotation = player.transform.rotation * Quaternion.Euler(0f, look.x, 0f);
        pitch = Mathf.Clamp(pitch - look.y, -89f, 89f);
        transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }
}
