/*
 * Gives slime blocks a two-layer translucent look and a landing that bounces and cancels fall
 * damage. Around each player Movement call, the prefix opens a SlimeLanding pass, controller hit
 * callbacks report floor contacts into it, and the postfix closes it. On a qualifying landing the
 * postfix clears fall state and sets upward velocity. The landing is stamped with the physics
 * time, so the fall-damage and landing-audio patches can tell they run in that same step. While
 * falling fast toward slime, a capsule cast predicts the contact and keeps the game's fall-damage
 * handler from running.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class SlimeAssets
    {
        private static Mesh mesh;
        private static Material material;
        private static Texture2D texture;

        /// <summary>
        /// The mesh and material are built on first use and shared until Dispose.
        /// </summary>
        internal static Mesh Mesh()
        {
            if (mesh == null)
            {
                mesh = ToolAssets.MakeMesh(SlimeGeometry.Build(), "Minecraft slime shell and core");
            }
            return mesh;
        }

        internal static Material Material()
        {
            if (material == null)
            {
                if (texture == null)
                {
                    texture = MinecraftAssets.BlockAtlas(BlockKind.Slime);
                }
                material = SlimeMaterial.Create(texture);
            }
            return material;
        }

        /// <summary>
        /// Destroys the material and atlas texture and clears all three fields, so the next call
        /// rebuilds them.
        /// </summary>
        internal static void Dispose()
        {
            if (material != null) UnityEngine.Object.Destroy(material);
            if (texture != null) UnityEngine.Object.Destroy(texture);
            mesh = null;
            material = null;
            texture = null;
        }
    }

    internal static class SlimeGeometry
    {
        /// <summary>
        /// Two copies of the unit cube. Layer 0 is the inner core, shrunk to 10/16 with UVs pulled
        /// into the middle of its tile; layer 1 is the full-size shell. Indices are offset by the
        /// vertex count before each copy so both share one list.
        /// </summary>
        internal static PixelGeometry Build()
        {
            PixelGeometry result = new PixelGeometry();
            for (int layer = 0; layer < 2; layer++)
            {
                PixelGeometry cube = PixelGeometry.Cube();
                int first = result.Vertices.Count;
                foreach (PixelVertex source in cube.Vertices)
                {
                    PixelVertex vertex = source;
                    if (layer == 0)
                    {
                        vertex.X *= 0.625f;
                        vertex.Y *= 0.625f;
                        vertex.Z *= 0.625f;
                        // U spans four tiles side by side. The tile number is kept and the
                        // fraction inside it is squeezed into 3/16 to 13/16. Example: U 0.3 is
                        // tile 1, fraction 0.2, giving (1 + 0.1875 + 0.125) / 4 = 0.328125.
                        int tile = (int)(vertex.U * 4f);
                        float fraction = vertex.U * 4f - tile;
                        vertex.U = (tile + (3f / 16f + fraction * 10f / 16f)) / 4f;
                        vertex.V = 3f / 16f + vertex.V * 10f / 16f;
                    }
                    result.Vertices.Add(vertex);
                }
                foreach (int index in cube.Front)
                {
                    result.Front.Add(first + index);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Collects the floor hits of one move between Begin and Finish, and decides whether the move
    /// is a slime landing and how hard to bounce.
    /// </summary>
    internal sealed class SlimeImpact
    {
        internal const float WorldSpeedScale = 175f;
        private bool open;
        private bool grounded;
        private bool slime;
        private bool solid;
        private float incoming;

        internal void Begin(bool wasGrounded)
        {
            open = true;
            grounded = wasGrounded;
            slime = solid = false;
            incoming = 0f;
        }

        /// <summary>
        /// Only hits while open, on floor-like surfaces (normal.y at least 0.9) and during a
        /// downward move count. Any such hit on a non-slime surface vetoes the landing. Slime hits
        /// keep the most negative vertical velocity and return true.
        /// </summary>
        internal bool Hit(bool isSlime, float normalY, float moveY, float verticalVelocity)
        {
            if (!open || normalY < 0.9f || moveY >= 0f || float.IsNaN(verticalVelocity) || float.IsInfinity(verticalVelocity))
            {
                return false;
            }
            if (!isSlime)
            {
                solid = true;
                return false;
            }
            slime = true;
            incoming = Math.Min(incoming, verticalVelocity);
            return true;
        }

        internal bool Finish(bool cancelBounce, out float upward)
        {
            upward = 0f;
            if (!open)
            {
                return false;
            }
            open = false;
            if (!slime || solid)
            {
                return false;
            }
            // A landing that was already grounded before the move, or is cancelled, still counts
            // but does not bounce. Otherwise a bounce needs -incoming * 175 >= 1. Example:
            // incoming -0.02 gives 3.5, so upward is 0.02, the downward speed reflected in full.
            if (!grounded && !cancelBounce && -incoming * WorldSpeedScale >= 1f)
            {
                upward = -incoming;
            }
            // True means a slime landing happened, whether or not upward was set.
            return true;
        }

        internal void Clear()
        {
            open = slime = solid = false;
            incoming = 0f;
        }
    }

    internal sealed class SlimeLanding
    {
        private readonly SlimeImpact impact = new SlimeImpact();
        private ENT_Player moving, landedPlayer;
        private MineBlock contact;
        private Vector3 point;
        private readonly RaycastHit[] hits = new RaycastHit[128];
        private float landedTick = float.NegativeInfinity;
        private static readonly FieldInfo grappled = AccessTools.Field(typeof(GameEntity), "grappled");

        /// <summary>
        /// Returns the plugin's shared SlimeLanding only for the local player under ordinary
        /// controller movement. Noclip, locked, frozen, hanging, swimming, grappled or a disabled
        /// controller all give null, which turns every slime patch off for that call. The grappled
        /// test is skipped when the field is not found.
        /// </summary>
        internal static SlimeLanding For(ENT_Player player)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            if (plugin == null || !plugin.TintEnabled || plugin.World == null || !plugin.World.Ready || !MineKnucklePlugin.SimulationReady() || player != ENT_Player.GetPlayer()
                || player.noclip || player.IsMoveLocked() || player.isFrozen() || player.IsHanging() || player.IsSwimming() || grappled != null && (bool)grappled.GetValue(player)
                || player.cCon == null || !((Collider)player.cCon).enabled)
            {
                return null;
            }
            return plugin.Slime;
        }

        internal void Clear()
        {
            impact.Clear();
            moving = landedPlayer = null;
            contact = null;
            landedTick = float.NegativeInfinity;
        }

        /// <summary>
        /// Records the moving player and whether they were grounded before the move. Hits from
        /// other players, or hits outside a Begin/Finish pair, are dropped.
        /// </summary>
        internal void Begin(ENT_Player player)
        {
            moving = player;
            contact = null;
            impact.Begin(player.cCon.isGrounded);
        }

        internal void Hit(ENT_Player player, ControllerColliderHit hit)
        {
            if (moving != player || hit == null || hit.controller != player.cCon)
            {
                return;
            }
            // Hits without a MineBlock are still passed on, so a plain floor can veto the landing.
            MineBlock block = hit.collider == null ? null : hit.collider.GetComponent<MineBlock>();
            if (impact.Hit(block != null && block.Kind == BlockKind.Slime, hit.normal.y, hit.moveDirection.y, player.GetVelocity().y))
            {
                contact = block;
                point = hit.point;
            }
        }

        internal bool Finish(ENT_Player player, bool crouching, out float upward)
        {
            upward = 0f;
            if (moving != player)
            {
                return false;
            }
            moving = null;
            // moving is cleared first, so each Begin is finished at most once. The contact block
            // must still be active at the end of the move.
            if (!impact.Finish(crouching, out upward) || contact == null || !contact.isActiveAndEnabled)
            {
                return false;
            }
            landedPlayer = player;
            // Time.fixedTime identifies the physics step, so JustLanded is true only for patches
            // running in that same step.
            landedTick = Time.fixedTime;
            if (upward > 0f)
            {
                // A failing sound is logged and does not stop the landing from being applied.
                try
                {
                    MinecraftAudio.SlimeBounce(point);
                }
                catch (Exception exception)
                {
                    MineKnucklePlugin.Instance.Error("slime bounce sound", exception);
                }
            }
            return true;
        }

        internal bool JustLanded(ENT_Player player)
        {
            return landedPlayer == player && landedTick == Time.fixedTime;
        }

        internal bool FallingTowardSlime(ENT_Player player)
        {
            Vector3 velocity = player.GetVelocity();
            if (velocity.y >= 0f || player.cCon.isGrounded || velocity.sqrMagnitude < 0.0000001f)
            {
                return false;
            }

            Bounds bounds = ((Collider)player.cCon).bounds;
            // A capsule matching the controller bounds is cast 1000 units along the velocity. Its
            // radius is narrowed by half the skin width, with a minimum of 0.01. Layer mask -5
            // selects every layer except layer 2.
            float radius = Mathf.Max(0.01f, Mathf.Min(bounds.extents.x, bounds.extents.z) - player.cCon.skinWidth * 0.5f);
            Vector3 offset = Vector3.up * Mathf.Max(0f, bounds.extents.y - radius);
            int count = Physics.CapsuleCastNonAlloc(bounds.center + offset, bounds.center - offset, radius, velocity.normalized, hits, 1000f, -5, QueryTriggerInteraction.Ignore);
            // A full buffer may have left out the nearest hit, so the prediction gives up.
            if (count == hits.Length)
            {
                return false;
            }

            int selected = -1;
            float selectedDistance = float.MaxValue;
            for (int index = 0; index < count; index++)
            {
                Collider other = hits[index].collider;
                // Skips the player's own colliders, held items and any collider that layer or pair
                // settings make the player ignore.
                if (other == null || other == player.cCon || other == player.capsuleCollider || other.transform.IsChildOf(player.transform) || other.GetComponentInParent<HandItem>() != null
                    || Physics.GetIgnoreLayerCollision(player.cCon.gameObject.layer, other.gameObject.layer) || Physics.GetIgnoreCollision(player.cCon, other))
                {
                    continue;
                }
                if (hits[index].distance < selectedDistance)
                {
                    selectedDistance = hits[index].distance;
                    selected = index;
                }
            }
            // The nearest remaining hit must be floor-like and belong to an active slime block.
            if (selected < 0 || hits[selected].normal.y < 0.9f)
            {
                return false;
            }

            MineBlock block = hits[selected].collider.GetComponent<MineBlock>();
            return block != null && block.isActiveAndEnabled && block.Kind == BlockKind.Slime;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Movement")]
    internal static class SlimeMovementPatch
    {
        private static void Prefix(ENT_Player __instance, out SlimeLanding __state)
        {
            __state = SlimeLanding.For(__instance);
            if (__state != null) __state.Begin(__instance);
        }

        /// <summary>
        /// Runs after Movement, with private fields injected by name. Any slime landing resets fall
        /// tracking so no fall damage builds up; only a bounce also sets vertical velocity.
        /// </summary>
        private static void Postfix(ENT_Player __instance, SlimeLanding __state, bool ___crouching,
            ref Vector3 ___vel, ref bool ___isGrounded, ref float ___forceAirbornTime, ref bool ___canJumpThisFrame,
            ref bool ___falling, ref float ___curFallDistance, ref float ___fallHurtTime)
        {
            float upward;
            if (__state == null || !__state.Finish(__instance, ___crouching, out upward))
            {
                return;
            }

            ___falling = false;
            ___curFallDistance = 0f;
            ___fallHurtTime = 0f;
            if (upward <= 0f)
            {
                return;
            }

            ___vel.y = upward;
            ___isGrounded = false;
            ___canJumpThisFrame = false;
            // Forced airborne time is at least two physics steps and never under 0.05 s, and a
            // longer existing value is kept. Example: 0.02 s steps give 0.04, so 0.05 is used.
            ___forceAirbornTime = Mathf.Max(___forceAirbornTime, Mathf.Max(0.05f, Time.fixedDeltaTime * 2f));
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "OnControllerColliderHit")]
    internal static class SlimeCollisionPatch
    {
        private static void Prefix(ENT_Player __instance, ControllerColliderHit __0)
        {
            SlimeLanding state = SlimeLanding.For(__instance);
            if (state != null)
            {
                state.Hit(__instance, __0);
            }
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "FallingDamage")]
    internal static class SlimeFallPatch
    {
        /// <summary>
        /// Returning false skips the game's FallingDamage. In the landing step it is skipped
        /// outright. While corrected vertical velocity is below -3 and slime lies ahead, it is also
        /// skipped, but the falling flag, start height and fall distance are still kept current.
        /// </summary>
        private static bool Prefix(ENT_Player __instance, Vector3 ___correctedVelocity, ref bool ___falling,
            ref float ___fallStartHeight, ref float ___curFallDistance)
        {
            SlimeLanding state = SlimeLanding.For(__instance);
            if (state == null) return true;
            if (state.JustLanded(__instance)) return false;
            if (___correctedVelocity.y >= -3f || !state.FallingTowardSlime(__instance)) return true;

            float height = CL_GameManager.gMan.GetPlayerCorrectedHeight();
            if (!___falling)
            {
                ___falling = true;
                ___fallStartHeight = height;
            }
            ___curFallDistance = Mathf.Max(0f, ___fallStartHeight - height);
            return false;
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "LandingAudio")]
    internal static class SlimeLandingAudioPatch
    {
        /// <summary>
        /// In the landing step this replaces the landing-audio handler. _OnLand still fires on the
        /// change from airborne to grounded and wasGrounded is updated, but the original method is
        /// skipped.
        /// </summary>
        private static bool Prefix(ENT_Player __instance, ref bool ___wasGrounded)
        {
            SlimeLanding state = SlimeLanding.For(__instance);
            if (state == null || !state.JustLanded(__instance)) return true;
            if (!___wasGrounded && __instance.cCon.isGrounded && __instance._OnLand != null)
            {
                __instance._OnLand();
            }
            ___wasGrounded = __instance.cCon.isGrounded;
            return false;
        }
    }

    internal static class SlimeMaterial
    {
        /// <summary>
        /// Tries Unlit/Transparent, then Standard, then the specular Standard variant, and throws
        /// when none is found or supported.
        /// </summary>
        internal static Material Create(Texture2D texture)
        {
            Shader shader = Shader.Find("Unlit/Transparent");
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("Standard");
                if (shader == null || !shader.isSupported)
                {
                    shader = Shader.Find("Standard (Specular setup)");
                }
            }
            if (shader == null || !shader.isSupported)
            {
                throw new InvalidOperationException("No transparent slime shader available.");
            }

            Material result = BlockMaterialFactory.Create(shader, texture, Vector2.one, "MineKnuckle translucent slime");
            result.SetOverrideTag("RenderType", "Transparent");
            // Queue 3000 is Unity's transparent queue, so slime draws after opaque geometry.
            result.renderQueue = 3000;
            if (BlockMaterialFactory.IsStandard(shader))
            {
                // For the Standard shaders, mode 2 with SrcAlpha/OneMinusSrcAlpha blending and
                // depth writes off gives fade-style translucency, so the core stays visible
                // through the shell.
                result.SetFloat("_Mode", 2f);
                result.EnableKeyword("_ALPHABLEND_ON");
                result.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                result.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                result.SetInt("_ZWrite", 0);
            }
            return result;
        }
    }
}
