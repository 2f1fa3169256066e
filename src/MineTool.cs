/*
 * A held-item behaviour for the mod's blocks, pickaxes, flint and food or resource items.
 * Initialize resets all use state, detaches modelRoot so it can be placed in world space, and
 * builds a HeldToolView (and crumbs for food) from the item's meshes. Each LateUpdate feeds the
 * physical fire input and availability into Gate, then poses the model in one of three ways. Food
 * and resources use an eating or fishing pose. Pickaxes use a rate-scaled swing clock. Everything
 * else uses a sampled ToolSwing placed in front of a camera. Other code drives Swing and
 * TickEating. OnDisable, OnDrop and OnDestroy clear the clocks and hide or destroy the detached
 * model.
 */
using Rewired;
using UnityEngine;

namespace MineKnuckle
{
    [DefaultExecutionOrder(1000)]
    public sealed class MineTool : HandItem
    {
        public Transform modelRoot;
        public GameObject cubeModel;
        public GameObject pickModel;
        public GameObject flintModel;
        public GameObject foodModel;
        public bool isPickaxe;
        public bool isFlint;
        public bool isFood;
        public bool isResource;
        public string resourceId;
        /// <summary>
        /// The eating elapsed time at which the next chew sound fires. It starts at 0.4 and steps
        /// by 0.2.
        /// </summary>
        private float nextChew;
        public int blockType, toolType;
        /// <summary>
        /// A value equal to SwingDuration means no swing is in progress. A value of 0 means a swing
        /// has just started.
        /// </summary>
        private float swingTime = 0.3f;
        private float SwingDuration { get { return isPickaxe ? 0.3f : 0.3f; } }
        internal ToolKind Tool { get { return (ToolKind)toolType; } }
        internal BlockKind Kind { get { return (BlockKind)blockType; } }
        /// <summary>
        /// For a pickaxe, the clock's delay is divided by the attack rate, so a rate of 2 halves
        /// it. Every other item uses a fixed 0.125.
        /// </summary>
        internal float ImpactDelay { get { return isPickaxe ? toolSwing.ImpactDelay / swingRate : 0.125f; } }
        private readonly EatingClock eating = new EatingClock();
        internal readonly UseGate Gate = new UseGate();
        private readonly ToolSwingClock toolSwing = new ToolSwingClock();
        private float swingRate = 1f;
        private float toolPoseTime;
        private HeldToolView toolView;
        private FoodCrumbs crumbs;
        /// <summary>
        /// Turns false as soon as the hand's inventory slot holds a different item or this
        /// component is disabled.
        /// </summary>
        internal bool StillHolding
        {
            get
            {
                return isActiveAndEnabled && item != null &&
                    hand != null && hand.inventoryHand != null &&
                    hand.inventoryHand.currentItem == item;
            }
        }
        /// <summary>
        /// Adds world readiness, hand lock, active interaction and the "unpurchased" tag to
        /// StillHolding. Use and Gate both depend on this.
        /// </summary>
        internal bool Available
        {
            get
            {
                return StillHolding && MineKnucklePlugin.GameplayReady() &&
                    !hand.IsLocked() && !IsCurrentlyInteracting() &&
                    !item.HasTag("unpurchased");
            }
        }
        public override void Initialize(Item i, ENT_Player.Hand h)
        {
            base.Initialize(i, h);

            // Forces a positive x scale, so a mirrored hand never flips the item.
            Vector3 itemScale = transform.localScale;
            itemScale.x = Mathf.Abs(itemScale.x);
            transform.localScale = itemScale;

            // Initialize can run again on the same component, so every clock is returned to idle
            // before the views are rebuilt.
            Gate.Cancel();
            CancelEating();
            swingTime = SwingDuration;
            toolSwing.Reset();
            swingRate = 1f;
            toolPoseTime = Time.time;
            // worldPositionStays is false, so the root's local transform becomes its world
            // transform. Pose then places it from scratch each frame.
            modelRoot.SetParent(null, false);
            modelRoot.gameObject.SetActive(true);
            // Views from an earlier Initialize are disposed first, so re-initializing never keeps
            // two copies alive.
            if (toolView != null)
            {
                toolView.Dispose();
                toolView = null;
            }
            if (crumbs != null)
            {
                crumbs.Dispose();
                crumbs = null;
            }
            if (isPickaxe && pickModel != null)
            {
                // The tier texture for this prefab is used when one exists; otherwise the texture
                // for the tool kind is used.
                toolView = new HeldToolView(
                    pickModel.GetComponent<MeshFilter>(),
                    ToolAssets.Mesh(ToolTiers.Texture(item.prefabName) ?? ToolRules.Texture(Tool)));
            }
            if (cubeModel != null)
            {
                // Use one constant orientation for every face. The side-specific atlas
                // already supplies grass/log axes, and a yaw remaining stationary while
                // the first-person camera moves makes an object appear to spin.
                cubeModel.transform.localPosition = Vector3.zero;
                cubeModel.transform.localRotation =
                    Quaternion.Euler(0f, h.id == 0 ? 225f : -45f, 0f);
                // Redstone torches are drawn at 0.72. Every other block is drawn at 0.8.
                cubeModel.transform.localScale =
                    Vector3.one * (Kind == BlockKind.RedstoneTorch ? 0.72f : 0.8f);
            }
            if (isFood || isResource)
            {
                if (foodModel != null)
                {
                    MeshFilter food = foodModel.GetComponent<MeshFilter>();
                    // Food and resources reuse their own mesh for the view. Crumbs are created on
                    // modelRoot with the food's layer and material.
                    toolView = new HeldToolView(food, food.sharedMesh);
                    crumbs = new FoodCrumbs(modelRoot, foodModel.layer,
                        foodModel.GetComponent<MeshRenderer>().sharedMaterial);
                }
            }
            if (flintModel != null)
            {
                flintModel.transform.localPosition = Vector3.zero;
                flintModel.transform.localRotation = Quaternion.Euler(0f, 0f, h.id == 0 ? 20f : -20f);
                flintModel.transform.localScale = Vector3.one * 0.8f;
            }
        }

        public override void Use()
        {
            if (Available) base.Use();
        }

        public override void StopUse()
        {
            base.StopUse();
        }

        public override void Update()
        {
            if (item == null || hand == null) return;
            base.Update();
        }

        internal bool PhysicalUseHeld()
        {
            // Never consume the native input. InputManager already suppresses
            // a non-attack press while this item owns the hand; attack remains
            // native so it is not starved for normal sustained-swing animations.
            if (hand == null || InputManager.instance == null) return false;
            // Rewired is read directly, without consuming the game's input. Both the positive and
            // negative sides of the action count, and the alt action is ORed in. When Rewired
            // isn't ready, the wrapper's Pressed state is used instead.
            InputManager.ButtonInput button = InputManager.GetButton(hand.fireButton);
            if (button == null) return false;
            if (!ReInput.isReady || button.action == null) return button.Pressed;
            Player player = ReInput.players.GetPlayer(0);
            bool down = player.GetButton(button.action.id) ||
                player.GetNegativeButton(button.action.id);
            if (button.altAction != null)
                down |= player.GetButton(button.altAction.id) ||
                    player.GetNegativeButton(button.altAction.id);
            return down;
        }

        public override void LateUpdate()
        {
            if (item == null || hand == null) return;
            base.LateUpdate();
            if (MineKnucklePlugin.Instance == null) return;
            // Gate is ticked before Pose, so the pose code sees this frame's held state.
            Gate.Tick(PhysicalUseHeld(), Available);
            if (modelRoot == null) return;
            // Hides the detached model once the item leaves the hand. Pose still runs either way.
            modelRoot.gameObject.SetActive(StillHolding);
            Pose();
        }

        internal void CancelEating()
        {
            eating.Reset(); nextChew = 0.4f;
        }

        /// <summary>
        /// Advance returns true on the frame eating completes; that frame eats the item and re-arms
        /// the chew threshold. The loop catches up on every threshold a long frame skipped. For
        /// example, with nextChew 0.4 and elapsed 0.65, it chews at 0.4 and 0.6 and leaves nextChew
        /// at 0.8. The 0.00001 margin lets an elapsed value that lands exactly on a step still
        /// fire.
        /// </summary>
        internal void TickEating(Survival survival)
        {
            bool canEat = Available && Lucky127Consumables.CanConsume(item, survival);
            ENT_Player player = hand.GetPlayer();
            bool drink = Lucky127Consumables.IsDrink(item);
            if (eating.Advance(Time.deltaTime, Gate.Held, canEat))
            {
                // Save Minecraft's deterministic burst at the original 1.6 s
                // completion point while the hand keeps its resource lifetime.
                if (!drink && crumbs != null) crumbs.Emit(player.cam, 16);
                survival.Eat(item, player); nextChew = 0.4f;
            }
            while (eating.Elapsed > 0f && eating.Elapsed + 0.00001f >= nextChew)
            {
                Lucky127Consumables.Chew(item, player.transform.position);
                if (!drink && crumbs != null) crumbs.Emit(player.cam, 5);
                nextChew += 0.2f;
            }
            // A zero elapsed time means eating was cancelled or reset, so the next bite starts
            // from the first threshold again.
            if (eating.Elapsed == 0f) nextChew = 0.4f;
        }

        internal bool Swing()
        {
            if (isPickaxe)
            {
                // Advancing first lets Start judge against the current phase. The attack rate is
                // captured once per accepted swing.
                AdvanceToolClock();
                if (!toolSwing.Start()) return false;
                swingRate = PotionRuntime.AttackRate(hand.GetPlayer());
                return true;
            }

            // A new swing is accepted once the current one is halfway through. Returning false
            // rejects the swing without touching any state.
            const float strikeWindow = 0.15f; // half the original 0.3s duration
            if (swingTime < strikeWindow) return false;
            swingTime = 0f;
            return true;
        }

        private void Pose()
        {
            ENT_Player player = hand.GetPlayer();
            if (player == null) return;
            if (isFood || isResource)
            {
                Camera camera = HeldToolView.RenderingCamera(player, modelRoot.gameObject.layer);
                if (camera == null) return;
                if (toolView != null)
                    toolView.Pose(camera, modelRoot, item.prefabName == "WK_MineKnuckleFishingRod"
                        ? Lucky127Fishing.Pose(item, hand.id == 0 ? -1 : 1)
                        : ItemUseMotion.Food(eating.Elapsed, hand.id == 0 ? -1 : 1));
                if (crumbs != null) crumbs.Draw(player.cam, camera, Time.deltaTime);
                return;
            }
            if (isPickaxe)
            {
                AdvanceToolClock();
                Camera camera = HeldToolView.RenderingCamera(player, modelRoot.gameObject.layer);
                if (camera != null && toolView != null)
                    toolView.Pose(camera, modelRoot, toolSwing.Phase,
                        hand.id == 0 ? -1 : 1);
                return;
            }

            // Selection still changes layer during the first LateUpdate. Wait,
            // or the model can be culled by its source hand layer that frame.
            Camera render = player.overlayCam;
            if (render == null || !render.isActiveAndEnabled ||
                (render.cullingMask & (1 << modelRoot.gameObject.layer)) == 0)
                render = player.cam;
            if (render == null) return;

            // Locking a continuous-use item cancels interaction. Once that swing
            // returns, continue from its pressed phase instead of snapping home.
            swingTime = Mathf.Min(SwingDuration, swingTime + Time.deltaTime);
            int side = hand.id == 0 ? -1 : 1;
            SwingPose pose = ToolSwing.Sample(swingTime, side, SwingDuration);

            // The orientation is unchanged by scale; only the camera distance
            // grows when the near clip plane is large.
            float loadScale = Mathf.Max(1f, (render.nearClipPlane + 0.04f) / 0.14f);
            // Applied in this order: yaw, then roll, then pitch, then a second yaw, all relative
            // to the camera's rotation.
            Quaternion rotation =
                Quaternion.Euler(0f, pose.YawBefore, 0f) * Quaternion.Euler(0f, 0f, pose.Roll) *
                Quaternion.Euler(pose.Pitch, 0f, 0f) * Quaternion.Euler(0f, pose.YawAfter, 0f);
            modelRoot.SetPositionAndRotation(
                render.transform.TransformPoint(new Vector3(pose.X, pose.Y, pose.Z) * loadScale),
                render.transform.rotation * rotation);
            modelRoot.localScale = Vector3.one * loadScale;
        }

        private void ResetTool()
        {
            Gate.Cancel();
            CancelEating();
            swingTime = SwingDuration;
            toolSwing.Reset();
            swingRate = 1f;
            toolPoseTime = Time.time;
        }

        /// <summary>
        /// The real time since the last advance is scaled by swingRate, and a negative gap is
        /// clamped to zero. Both Swing and Pose call this; updating toolPoseTime each time keeps
        /// the same interval from being counted twice.
        /// </summary>
        private void AdvanceToolClock()
        {
            float now = Time.time;
            toolSwing.Advance(Mathf.Max(0f, now - toolPoseTime) * swingRate);
            toolPoseTime = now;
        }

        /// <summary>
        /// The root is detached, so disabling this component doesn't hide it. It must be hidden
        /// here.
        /// </summary>
        private void OnDisable()
        {
            ResetTool();
            if (modelRoot != null) modelRoot.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            ResetTool();
            if (toolView != null) { toolView.Dispose(); toolView = null; }
            if (crumbs != null) { crumbs.Dispose(); crumbs = null; }
            // modelRoot is detached, so explicitly remove its copied meshes.
            if (modelRoot != null) Object.Destroy(modelRoot.gameObject);
        }

        public override void OnDrop()
        {
            ResetTool();
            if (modelRoot != null) modelRoot.gameObject.SetActive(false);
            base.OnDrop();
        }

        /// <summary>
        /// Always allows dropping, including pocketing.
        /// </summary>
        public override bool CanDrop(bool pocket = false)
        {
            return true;
        }
    }
}
