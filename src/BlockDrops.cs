/*
 * Simulates dropped block items. Each drop is a small spinning copy of the block that falls under
 * gravity, slides along surfaces using sphere casts, and flies to a nearby player to be collected.
 * Spawn creates a drop. Tick advances every drop each frame and removes those that are collected,
 * fell or expired. Burn and Blast remove drops hit by fire or explosions. All removal goes through
 * Remove, which disposes the shimmer binding and destroys the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class BlockDrops : IDisposable
    {
        private sealed class Drop
        {
            internal GameObject Root;
            internal Transform Model;
            internal BlockKind Kind;
            internal DroppedMaterialBinding Shimmer;
            internal Vector3 Velocity;
            internal float Age, Radius, Phase, Health = 5f;
            internal readonly PickupToken Token = new PickupToken();
            internal readonly PickupFlight Flight = new PickupFlight();
            internal readonly FireItemHealth FireHealth = new FireItemHealth();
        }
        private readonly List<Drop> drops = new List<Drop>();
        /// <summary>
        /// Reused buffer for Move's sphere casts, holding at most 64 hits.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[64];

        internal void Burn(Bounds volume)
        {
            // Iterates backwards so Remove can take entries out during the loop.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                Drop drop = drops[i];
                if (drop.Root == null || drop.Token.Collected) continue;
                // A drop whose bounds touch the volume is removed only when its fire health
                // reports true for this touch.
                if (!volume.Intersects(new Bounds(drop.Root.transform.position,
                    Vector3.one * (drop.Radius * 2f))) || !drop.FireHealth.Touch(Time.time)) continue;
                MinecraftAudio.Extinguish(drop.Root.transform.position);
                drop.Flight.Cancel();
                Remove(i);
            }
        }

        internal void Blast(Vector3 origin, float blockSize)
        {
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                Drop drop = drops[i];
                if (drop.Root == null || drop.Token.Collected) continue;
                Vector3 point = drop.Root.transform.position;
                // Distance is measured in blocks: with blockSize 0.5, a drop 2 units away is 4
                // blocks out. Drops beyond 8 blocks or behind cover are unaffected.
                float blockDistance = Vector3.Distance(point, origin) / blockSize;
                if (blockDistance > 8f || !BlastCombat.Visible(origin, point, null, null, false)) continue;
                drop.Health -= ExplosiveRules.DroppedItemDamage(blockDistance, 1f);
                if (drop.Health <= 0f) { drop.Flight.Cancel(); Remove(i); }
            }
        }

        internal void Spawn(Transform parent, Vector3 position, BlockKind kind, int layer, float blockSize)
        {
            GameObject root = new GameObject("MineKnuckle dropped " + kind);
            root.layer = layer;
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            DroppedMaterialBinding shimmer = null;
            // If building the visual or the binding fails, the partial object is destroyed and the
            // exception rethrown, so no half-built drop is tracked.
            try
            {
                GameObject model = BlockAssets.Visual(root.transform, "Rotating block", kind, layer);
                model.transform.localScale = Vector3.one * (0.25f * blockSize);
                shimmer = DroppedItemVisuals.Bind(model.transform);
                shimmer.SetWorld(true);
                // The drop is launched upward at 1.8, with random horizontal drift of up to 0.5
                // each way.
                drops.Add(new Drop { Root = root, Model = model.transform, Kind = kind, Shimmer = shimmer,
                    Radius = 0.12f * blockSize, Phase = UnityEngine.Random.value * 6.28f,
                    Velocity = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 1.8f,
                    UnityEngine.Random.Range(-0.5f, 0.5f)) });
            }
            catch { if (shimmer != null) shimmer.Dispose(); UnityEngine.Object.Destroy(root); throw; }
        }

        internal void Tick(ENT_Player player, ToolRegistry registry)
        {
            // Frame time is clamped to 0.1 s.
            float delta = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            float floor = DEN_DeathFloor.GetHeight();
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                Drop drop = drops[i];
                if (drop.Root == null || drop.Token.Collected) { Remove(i); continue; }
                drop.Age += delta;
                // Drops below the death floor or older than 300 s are discarded.
                if (drop.Root.transform.position.y + drop.Radius < floor || drop.Age > 300f)
                { Remove(i); continue; }
                // A drop can be picked up only after 0.7 s.
                if (player != null && player.cCon != null && drop.Age >= 0.7f)
                {
                    Vector3 point = drop.Root.transform.position;
                    Vector3 pickupTarget = PickupPath.Target(player);
                    bool clear = PickupPath.Clear(point, pickupTarget, player, null);
                    // Flight starts within 1.65 but stops only beyond 3.3 or when the path is
                    // blocked. Stopping zeroes velocity, so the drop falls from rest.
                    if (drop.Flight.Active && (!clear || !PickupPath.Close(point, player, 3.3f)))
                    { drop.Flight.Cancel(); drop.Velocity = Vector3.zero; }
                    if (!drop.Flight.Active && clear && PickupPath.Close(point, player, 1.65f))
                        drop.Flight.Begin(drop.Root.transform.localPosition);
                    if (drop.Flight.Active)
                    {
                        drop.Root.transform.localPosition = drop.Flight.Step(drop.Root.transform.parent.InverseTransformPoint(pickupTarget), delta);
                        // Collection runs through the token, which calls registry.Collect for this
                        // kind. Only on success is the pickup sound played and the drop removed.
                        if (drop.Flight.Arrived && drop.Token.TryCollect(delegate { return registry.Collect(drop.Kind); }))
                        { MinecraftAudio.Pickup(pickupTarget); Remove(i); continue; }
                    }
                }
                if (!drop.Flight.Active)
                {
                    float remaining = delta;
                    // Physics runs in steps of at most 1/60 s. For example, a 0.05 s frame becomes
                    // two steps of 1/60 s and a final step of about 0.0167 s.
                    while (remaining > 0f) { float step = Mathf.Min(remaining, 1f/60f); Move(drop, player, step); remaining -= step; }
                }
                // The model bobs between 0.22 and 0.58 radius above the root and spins at 90
                // degrees per second.
                drop.Model.localPosition = Vector3.up * (drop.Radius * 0.4f + drop.Radius * 0.18f * Mathf.Sin(drop.Age * 2.5f + drop.Phase));
                drop.Model.localRotation = Quaternion.Euler(0f, drop.Age * 90f + drop.Phase * 40f, 0f);
            }
        }

        private void Move(Drop drop, ENT_Player player, float delta)
        {
            drop.Velocity += Vector3.down * (18f * delta);
            Vector3 movement = drop.Velocity * delta;
            float distance = movement.magnitude;
            if (distance < 0.00001f) return;
            Vector3 origin = drop.Root.transform.position, direction = movement / distance;
            int count = Physics.SphereCastNonAlloc(origin, drop.Radius, direction, hits,
                distance + 0.003f, ~4, QueryTriggerInteraction.Ignore);
            // A full buffer may have missed the nearest hit, so the drop stops rather than risk
            // passing through.
            if (count == hits.Length) { drop.Velocity = Vector3.zero; return; }
            int selected = Closest(count, player);
            if (selected < 0) { drop.Root.transform.position = origin + movement; return; }
            RaycastHit hit = hits[selected];
            drop.Root.transform.position = origin + direction * Mathf.Max(0f, hit.distance - 0.003f);
            float projection = Vector3.Dot(drop.Velocity, hit.normal);
            if (projection < 0f) drop.Velocity -= hit.normal * projection;
            if (hit.normal.y > 0.4f) drop.Velocity *= Mathf.Max(0f, 1f - delta * 9f);
        }

        private int Closest(int count, ENT_Player player)
        {
            int selected = -1;
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || collider.GetComponentInParent<HandItem>() != null ||
                    player != null && (collider == player.cCon || collider == player.capsuleCollider ||
                    collider.transform == player.transform ||
                    collider.transform.IsChildOf(player.transform))) continue;
                if (hits[i].distance < nearest) { selected = i; nearest = hits[i].distance; }
            }
            return selected;
        }

        private void Remove(int index)
        {
            Drop drop = drops[index];
            if (drop.Shimmer != null) drop.Shimmer.Dispose();
            // Deactivated first because Destroy only takes effect at the end of the frame.
            if (drop.Root != null) { drop.Root.SetActive(false); UnityEngine.Object.Destroy(drop.Root); }
            drops.RemoveAt(index);
        }

        public void Dispose() { for (int i = drops.Count - 1; i >= 0; i--) Remove(i); }
    }

}
