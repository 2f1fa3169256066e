/*
 * Shows the resting trident on the hand and swaps to a camera-projected charging view while the
 * spear is primed. Follow runs each late update. It hides everything once released or used, masks
 * the holding hand while charging and restores it otherwise. Released latches until the component
 * is re-enabled. CaptureRest positions the resting model once, relative to the hand sprite.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    [DefaultExecutionOrder(1500)]
    public sealed class TridentHandVisual : MonoBehaviour
    {
        [SerializeField] internal SpriteRenderer anchor;
        [SerializeField] internal HandItem_Shoot spear;
        [SerializeField] internal Vector3 center;
        [SerializeField] internal Quaternion restRotation;
        [SerializeField] internal float restScale;
        // Captured on first use: every renderer under this visual. The resting
        // trident is shown or hidden by toggling them.
        private Renderer[] restingRenderers;
        private readonly ChargingHandMask handMask = new ChargingHandMask();
        private TridentHeldView chargedView;
        private bool released;
        /// <summary>
        /// Reads zero when no charged view has been created yet.
        /// </summary>
        internal float PortraitCharge01 { get { return chargedView == null ? 0f : chargedView.PortraitCharge01; } }
        internal Transform PortraitChargeRoot { get { return chargedView == null ? null : chargedView.PortraitRoot; } }

        private void LateUpdate() { Follow(); }

        internal void Released()
        {
            released = true;
            SetResting(false);
            if (chargedView != null) chargedView.Hide();
            handMask.Restore();
        }

        private void SetResting(bool visible)
        {
            // Captured once including inactive children, so later children are not toggled.
            if (restingRenderers == null) restingRenderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in restingRenderers) if (renderer != null) renderer.enabled = visible;
        }

        /// <summary>
        /// Hides the sprite anchor and places this model at the anchor's point. Dividing by the
        /// parent's lossy scale gives a world scale of restScale*|parent.y| on Y and 0.82 of that
        /// on X and Z. For restScale 2 and a parent scale of (1,0.5,1), the local scale is
        /// (0.82,2,0.82), which gives a world scale of (0.82,1,0.82).
        /// </summary>
        internal void CaptureRest()
        {
            if (anchor == null) return;
            anchor.forceRenderingOff = true;
            transform.position = anchor.transform.TransformPoint(center);
            transform.rotation = anchor.transform.rotation * restRotation;
            Vector3 parent = transform.parent == null ? Vector3.one : transform.parent.lossyScale;
            float size = restScale * Mathf.Abs(parent.y);
            transform.localScale = new Vector3(size * .82f / Mathf.Max(.0001f, Mathf.Abs(parent.x)),
                size / Mathf.Max(.0001f, Mathf.Abs(parent.y)), size * .82f / Mathf.Max(.0001f, Mathf.Abs(parent.z)));
        }

        internal void Follow()
        {
            if (released || spear != null && spear.used)
            { SetResting(false); if (chargedView != null) chargedView.Hide(); handMask.Restore(); return; }
            if (spear == null || spear.hand == null) { handMask.Restore(); return; }
            ENT_Player player = ENT_Player.GetPlayer();
            Camera camera = player == null ? null : HeldToolView.RenderingCamera(player, gameObject.layer);
            // Charging needs a positive prime length and a camera that renders this layer.
            float seconds = spear.GetPrimeLength(); bool active = seconds > 0f && camera != null;
            SetResting(!active);
            // While charging, the hand holding the trident is masked.
            if (active) handMask.Hide(spear.hand); else handMask.Restore();
            if (active)
            {
                if (chargedView == null) chargedView = new TridentHeldView(gameObject.layer);
                // Hand id 0 maps to side -1, and any other id maps to +1.
                chargedView.Draw(camera, seconds, spear.hand.id == 0 ? -1 : 1);
            }
            else if (chargedView != null) chargedView.Hide();
        }

        private void OnDisable() { handMask.Restore(); if (chargedView != null) chargedView.Hide(); }
        private void OnEnable() { released = false; }
        /// <summary>
        /// Unlike OnDisable, destruction also frees the charged view's object and mesh.
        /// </summary>
        private void OnDestroy() { handMask.Restore(); if (chargedView != null) chargedView.Dispose(); }
    }
}
