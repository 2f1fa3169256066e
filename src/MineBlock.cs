/*
 * Component linking a scene object to its grid cell, block kind and handhold.
 */
using UnityEngine;

namespace MineKnuckle {
    public sealed class MineBlock : MonoBehaviour {
        internal Cell Cell; internal BlockKind Kind; internal CL_Handhold Hold;
    }
}
