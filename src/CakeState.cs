/*
 * Component holding a cake's bite count and its box collider.
 */
using UnityEngine;

namespace MineKnuckle {
    public sealed class CakeState : MonoBehaviour { internal int Bites; internal BoxCollider Shape; }
}
