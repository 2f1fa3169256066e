/*
 * Gives an arrow a small flame child that plays a 32-frame loop at 20 frames per second. Attach
 * adds the component at most once per arrow.
 */
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class HeroArrowFlame : MonoBehaviour
    {
        GameObject flame;
        int frame = -1;

        internal static void Attach(GameObject arrow)
        {
            if (arrow != null && arrow.GetComponent<HeroArrowFlame>() == null)
                arrow.AddComponent<HeroArrowFlame>();
        }

        void Start()
        {
            flame = FireAssets.Flame(transform, gameObject.layer);
            flame.transform.localPosition = new Vector3(0, 0, -0.12f);
            flame.transform.localScale = Vector3.one * 0.16f;
        }

        void LateUpdate()
        {
            // The frame comes from global time, so all arrows flicker in step, and Animate runs
            // only when the index changes.
            var value = (int)(Time.time * 20f) % 32;
            if (flame != null && value != frame)
            {
                FireAssets.Animate(flame, value);
                frame = value;
            }
        }
    }
}
