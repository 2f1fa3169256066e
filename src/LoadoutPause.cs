/*
 * Pauses the game and disables UI input modules for the menu's lifetime, recording what it changed
 * so Dispose can undo only that. Begin is a no-op while already active, and each successful Begin
 * is undone by one Dispose. The captured game manager lets Valid detect that the game has been
 * replaced underneath the menu.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MineKnuckle
{
    public sealed class LoadoutPause : System.IDisposable
    {
        private CL_GameManager manager;
        private readonly List<BaseInputModule> modules = new List<BaseInputModule>();
        /// <summary>
        /// ownPause is true only if this Begin caused the pause, and pausePanel records whether the
        /// pause menu was showing. capturedPanel records whether that panel state was taken at all.
        /// </summary>
        private bool ownPause, pausePanel, active, capturedPanel;
        private CursorLockMode previousLock;
        private bool previousCursor;

        public bool Valid { get { return manager == CL_GameManager.gMan; } }

        public bool Begin(bool inGame)
        {
            if (active) return true;
            manager = CL_GameManager.gMan;
            // In game, Begin refuses when the manager cannot pause and is not already paused.
            if (inGame && manager != null && !manager.canPause && !manager.isPaused) return false;
            previousLock = Cursor.lockState;
            previousCursor = Cursor.visible;
            ownPause = false;
            pausePanel = false;
            capturedPanel = false;
            active = true;
            if (inGame && manager != null)
            {
                capturedPanel = true;
                // ownPause is read back from isPaused, so it is set only if Pause actually took
                // effect.
                if (!manager.isPaused) { manager.Pause(); ownPause = manager.isPaused; }
                pausePanel = manager.pauseMenu != null && manager.pauseMenu.activeSelf;
                if (manager.pauseMenu != null) manager.pauseMenu.SetActive(false);
            }
            EventSystem events = EventSystem.current;
            modules.Clear();
            if (events != null)
            {
                // Every enabled input module on the current EventSystem is disabled and remembered
                // so Dispose re-enables exactly those.
                foreach (BaseInputModule module in events.GetComponents<BaseInputModule>())
                    if (module != null && module.enabled)
                    {
                        modules.Add(module);
                        module.enabled = false;
                    }
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return true;
        }

        public void Dispose()
        {
            if (!active) return;
            active = false;
            foreach (BaseInputModule module in modules)
                if (module != null)
                    module.enabled = true;
            modules.Clear();
            bool current = manager != null && manager == CL_GameManager.gMan;
            // Changes are reverted only on the same manager. The pause panel is shown again only
            // if it was visible before and the pause was not ours.
            if (current && capturedPanel && manager.pauseMenu != null)
                manager.pauseMenu.SetActive(pausePanel && !ownPause);
            // A pause this object made is undone unless loading. The cursor is restored when the
            // pause was not ours or no manager was captured.
            if (current && ownPause && manager.isPaused && !CL_GameManager.IsLoading())
                manager.UnPause();
            else if (current && !ownPause || manager == null)
            {
                Cursor.lockState = previousLock;
                Cursor.visible = previousCursor;
            }
            manager = null;
            ownPause = false;
        }
    }
}
