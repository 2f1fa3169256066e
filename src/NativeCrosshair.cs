using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MineKnuckle
{
    /// <summary>
    /// Hides the game's own crosshair while the plug-in's InverseCrosshair shows, and gives it
    /// back. The game's crosshair is every enabled graphic under the UI manager that sits on an
    /// object named crosshair, reticle or aim circle, or under one.
    /// </summary>
    internal sealed class NativeCrosshair
    {
        private readonly List<Graphic> hidden = new List<Graphic>();
        private CL_UIManager owner;
        private float nextScan;

        internal void Tick(bool show)
        {
            if (!show) { Restore(); return; }
            CL_UIManager ui = CL_UIManager.instance;
            // A new UI manager means the graphics held so far belong to an old one.
            if (ui != owner) { Restore(); owner = ui; }
            if (ui == null) return;
            // The game may switch its crosshair back on, so the hidden ones are held off each
            // frame. Graphics destroyed meanwhile are dropped.
            for (int i = hidden.Count - 1; i >= 0; i--)
                if (hidden[i] == null) hidden.RemoveAt(i); else hidden[i].enabled = false;
            // Until something is found the search repeats at most once a second.
            if (hidden.Count > 0 || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 1f;
            foreach (Graphic graphic in ui.GetComponentsInChildren<Graphic>(true))
                if (graphic.enabled && Named(graphic.transform, ui.transform)) { graphic.enabled = false; hidden.Add(graphic); }
        }

        /// <summary>
        /// Only graphics this class switched off are switched back on.
        /// </summary>
        internal void Restore()
        {
            foreach (Graphic graphic in hidden) if (graphic != null) graphic.enabled = true;
            hidden.Clear();
            owner = null;
            nextScan = 0f;
        }

        private static bool Named(Transform node, Transform root)
        {
            for (; node != null && node != root; node = node.parent)
            {
                string name = node.name.ToLowerInvariant().Replace(" ", "").Replace("_", "");
                if (name.Contains("crosshair") || name.Contains("reticle") || name.Contains("aimcircle")) return true;
            }
            return false;
        }
    }
}
