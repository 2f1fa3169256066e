using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Lets a prepared, inactive native drop go into the world as if the player had dropped it:
    /// placed, woken, pushed along the direction at the item's own drop speed, then passed through
    /// the game's OnDrop so its drop events and pickup timing run.
    /// </summary>
    internal static class NativeItemRelease
    {
        internal static void Release(Item item, Item_Object drop, Vector3 position, Vector3 direction)
        {
            drop.transform.position = position;
            drop.gameObject.SetActive(true);
            Rigidbody body = drop.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = false;
                body.useGravity = true;
                body.linearVelocity = direction.normalized * item.dropVel;
            }
            // The drop is visible to physics queries within the same frame.
            Physics.SyncTransforms();
            drop.OnDrop();
        }
    }
}
