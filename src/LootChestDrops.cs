/*
 * Holds items waiting to be dropped into the world and spawns them as pickups once the game can
 * simulate. Queue records an item with its position and scene handle, and Offset shifts every
 * waiting position vertically. Tick, run each frame from the chest menu, turns entries into native
 * drop objects and retries a failure after one second. Clear destroys everything still waiting.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle
{
    internal static class LootChestDrops
    {
        private static readonly List<Pending> pending = new List<Pending>();

        private sealed class Pending
        {
            internal Item Item;
            internal Vector3 Position;
            internal int Scene;
            internal float Retry;
            internal bool Reported;
        }

        internal static void Queue(Item item, Vector3 position, int scene)
        {
            pending.Add(new Pending { Item = item, Position = position, Scene = scene });
        }

        internal static void Offset(float amount)
        {
            foreach (Pending reward in pending) reward.Position += Vector3.up * amount;
        }

        internal static void Tick()
        {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null || !MineKnucklePlugin.SimulationReady()) return;
            // Walks backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending reward = pending[i];
                if (reward.Item == null || reward.Item.hasBeenDestroyed) { pending.RemoveAt(i); continue; }
                // A reward queued in a scene the player is no longer in is destroyed, not carried
                // over.
                if (reward.Scene != player.gameObject.scene.handle)
                {
                    reward.Item.Destroy(true);
                    pending.RemoveAt(i);
                    continue;
                }
                if (Time.unscaledTime < reward.Retry) continue;
                Item_Object drop = null;
                bool spawned = false;
                try
                {
                    drop = reward.Item.GetDropObject(true);
                    if (drop == null) throw new System.InvalidOperationException(
                        "Chest reward has no native drop object.");
                    // The drop is kept inactive while it is detached, moved into the player's
                    // scene, placed and bound to the item.
                    drop.gameObject.SetActive(false);
                    drop.transform.SetParent(null, true);
                    SceneManager.MoveGameObjectToScene(drop.gameObject, player.gameObject.scene);
                    drop.transform.SetPositionAndRotation(reward.Position, Quaternion.identity);
                    drop.itemData = reward.Item;
                    reward.Item.InitializeItemData(drop);
                    drop.canPickup = true;
                    GameEntity entity = drop.GetComponent<GameEntity>();
                    if (entity != null)
                    {
                        entity.entityPrefabID = reward.Item.prefabName;
                        entity.canSave = true;
                    }
                    // The entry is removed before Release, so an exception from Release is only
                    // logged and never spawns the item a second time.
                    pending.RemoveAt(i);
                    spawned = true;
                    NativeItemRelease.Release(reward.Item, drop, reward.Position, Vector3.up);
                }
                catch (System.Exception error)
                {
                    if (!spawned)
                    {
                        // A failed spawn waits one second before its next attempt and is logged
                        // only on its first failure.
                        reward.Retry = Time.unscaledTime + 1f;
                        if (drop != null) drop.gameObject.SetActive(false);
                        if (!reward.Reported)
                        {
                            reward.Reported = true;
                            MineKnucklePlugin.Instance.Error("chest contents drop", error);
                        }
                    }
                    else MineKnucklePlugin.Instance.Error("chest pickup activation", error);
                }
            }
        }

        /// <summary>
        /// Destroys the items of all entries not yet spawned, then empties the queue.
        /// </summary>
        internal static void Clear()
        {
            foreach (Pending reward in pending)
                if (reward.Item != null && !reward.Item.hasBeenDestroyed)
                    reward.Item.Destroy(true);
            pending.Clear();
        }
    }
}
