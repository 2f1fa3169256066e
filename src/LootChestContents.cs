/*
 * Stores the slots of one chest block and animates its lid. Attach adds the component to a chest
 * block and, for an ender chest, points Slots at the player's shared storage instead of the
 * per-block slots. Seed fills a fresh chest. Spill empties a local chest into queued world drops
 * when the block goes, and LateUpdate swings the lid whenever the chest menu sets Opened.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle
{
    public sealed class LootChestContents : MonoBehaviour
    {
        private readonly ChestSlots localSlots = new ChestSlots();
        private ChestSlots sharedSlots;
        internal bool Shared;
        internal MineBlock Block;
        internal string Source;
        internal bool Opened;
        private Mesh original, animated;
        private Vector3[] closed, posed;
        private float lid;

        /// <summary>
        /// Callers reach the slots through this property, so ender chests read and write the shared
        /// storage.
        /// </summary>
        internal ChestSlots Slots { get { return Shared ? sharedSlots : localSlots; } }

        internal static LootChestContents Attach(MineBlock block)
        {
            if (block == null || !BlockPalette.IsChest(block.Kind)) return null;
            LootChestContents store = block.GetComponent<LootChestContents>() ??
                block.gameObject.AddComponent<LootChestContents>();
            store.Block = block;
            store.Shared = block.Kind == BlockKind.EnderChest;
            if (store.Shared) store.sharedSlots = EnderChestStorage.For(ENT_Player.GetPlayer());
            return store;
        }

        internal void Seed(IList<Item> items)
        {
            // Items go into slots 0 onward; seeding a slot that already holds something throws
            // rather than overwriting it.
            if (items == null || items.Count > 27) throw new ArgumentException("Invalid chest contents.");
            for (int i = 0; i < items.Count; i++)
            {
                if (Slots.Items[i] != null) throw new InvalidOperationException("Chest was already filled.");
                Slots.Items[i] = items[i];
            }
        }

        internal static void Spill(MineBlock block)
        {
            LootChestContents store = block == null ? null : block.GetComponent<LootChestContents>();
            if (store == null) return;
            LootChestMenu.CloseIfContains(store);
            if (store.Shared) return; // the player's storage is intentionally independent
            for (int i = 0; i < store.Slots.Items.Length; i++)
            {
                Item item = store.Slots.Items[i];
                if (item == null) continue;
                store.Slots.Items[i] = null;
                if (item.hasBeenDestroyed) continue;
                // Drops are laid out in a 3 by 3 grid for each layer of nine slots: slot 13 gives
                // x and z offsets of 0 and a height of .45 + .3 = .75, the middle of the second
                // layer.
                LootChestDrops.Queue(item, block.transform.position +
                    new Vector3((i % 3 - 1) * .42f, .45f + i / 9 * .3f, (i / 3 % 3 - 1) * .42f),
                    block.gameObject.scene.handle);
            }
        }

        private void LateUpdate()
        {
            if (Block == null) return;
            float target = Opened ? 1 : 0;
            // At 3.5 per second of unscaled time the lid takes about 0.29 seconds to open or close
            // fully.
            float next = Mathf.MoveTowards(lid, target, Time.unscaledDeltaTime * 3.5f);
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return;
            // When the filter holds a mesh that is neither the clone nor the cached original, that
            // mesh is recached and the old clone is destroyed.
            if (filter.sharedMesh != animated && filter.sharedMesh != original)
            {
                if (animated != null) Destroy(animated);
                animated = null;
                original = filter.sharedMesh;
                closed = original.vertices;
                posed = new Vector3[closed.Length];
            }
            // A clone is made only once the lid starts moving, so a chest that stays closed keeps
            // the shared mesh.
            if (animated == null && (next > 0 || lid > 0))
            {
                animated = Instantiate(original);
                animated.name = "Minecraft chest moving lid";
                animated.MarkDynamic();
                filter.sharedMesh = animated;
            }
            if (animated == null) { lid = next; return; }
            if (next == lid && filter.sharedMesh == animated) return;
            lid = next;
            const float height = .4375f;
            // Ease-out curve: lid .5 gives 1 - .5³ = .875 of the full 90 degrees, about 78.75
            // degrees.
            Quaternion rotation = Quaternion.Euler(-90 * (1 - Mathf.Pow(1 - lid, 3)), 0, 0);
            Vector3 hinge = new Vector3(0, .0625f, -height);
            int lidLength = closed.Length == 72 ? 24 : 20;
            // The first 24 vertices of a 72-vertex mesh, or the first 20 otherwise, stay fixed;
            // every later vertex is rotated about the hinge.
            for (int i = 0; i < closed.Length; i++)
                posed[i] = i < lidLength ? closed[i] : hinge + rotation * (closed[i] - hinge);
            animated.vertices = posed;
            animated.RecalculateNormals();
            animated.RecalculateBounds();
            filter.sharedMesh = animated;
        }

        private void OnDisable()
        {
            Opened = false;
            LootChestMenu.CloseIfContains(this);
        }

        private void OnDestroy()
        {
            if (animated != null) Destroy(animated);
            // Shared storage is not discarded with the block; only local slots are.
            if (!Shared) localSlots.Discard();
        }
    }
}
