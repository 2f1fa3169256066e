using UnityEngine;
using UnityEngine.UI;

namespace MineKnuckle
{
    /// <summary>
    /// Finds the game's Play button on a mode screen, so the kit picker can put its own start
    /// button where the player expects it.
    /// </summary>
    internal sealed class NativePlayButton
    {
        private RectTransform button;

        /// <summary>
        /// The first active button named play or start, or labelled so. A screen without one
        /// leaves nothing captured.
        /// </summary>
        internal void Capture(UI_GamemodeScreen screen)
        {
            button = null;
            if (screen == null) return;
            foreach (Button candidate in screen.GetComponentsInChildren<Button>(false))
                if (IsPlay(candidate)) { button = candidate.transform as RectTransform; return; }
        }

        internal void Clear() { button = null; }

        /// <summary>
        /// The button's screen rect in GUI space (y down from the top), divided by scale. An empty
        /// rect means no anchor: nothing captured, or the button is gone or hidden.
        /// </summary>
        internal Rect Area(float scale)
        {
            if (button == null || !button.gameObject.activeInHierarchy || scale <= 0f) return new Rect();
            Rect local = button.rect;
            Canvas canvas = button.GetComponentInParent<Canvas>();
            // Overlay canvases lie in screen pixels already; others go through their camera.
            Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            float left = float.MaxValue, right = float.MinValue, bottom = float.MaxValue, top = float.MinValue;
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 world = button.TransformPoint(new Vector3(corner < 2 ? local.xMin : local.xMax, corner % 2 == 0 ? local.yMin : local.yMax, 0f));
                Vector3 screen = camera == null ? world : camera.WorldToScreenPoint(world);
                left = Mathf.Min(left, screen.x); right = Mathf.Max(right, screen.x);
                bottom = Mathf.Min(bottom, screen.y); top = Mathf.Max(top, screen.y);
            }
            if (right <= left || top <= bottom) return new Rect();
            return new Rect(left / scale, (Screen.height - top) / scale, (right - left) / scale, (top - bottom) / scale);
        }

        private static bool IsPlay(Button candidate)
        {
            if (Word(candidate.name)) return true;
            foreach (Text label in candidate.GetComponentsInChildren<Text>(false)) if (Word(label.text)) return true;
            return false;
        }

        private static bool Word(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            text = text.ToLowerInvariant();
            return text.Contains("play") || text.Contains("start");
        }
    }
}
