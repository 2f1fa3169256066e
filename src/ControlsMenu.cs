/*
 * Runs a full-screen IMGUI panel for editing the mod's key bindings. It opens either from a button
 * drawn over the game's pause menu or when other code calls Show. Show takes a LoadoutPause and
 * records the frame it opened on. Tick, called each frame, closes the panel when its preconditions
 * fail, or one frame after a close request. Draw renders either the entry button or the panel, and
 * every close goes through Dispose, which releases the pause and cancels any key capture.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class ControlsMenu : IDisposable
    {
        private readonly MineKnucklePlugin plugin;
        private readonly ModKeybinds keys;
        /// <summary>
        /// Begin decides whether the menu may open; Valid is checked on every Tick and read once
        /// more in Dispose.
        /// </summary>
        private readonly LoadoutPause pause = new LoadoutPause();
        private int openedFrame;
        /// <summary>
        /// Frame on which Back or Escape asked to close, or -1; the actual Dispose waits for a
        /// later frame in Tick, and Draw disables input in the meantime.
        /// </summary>
        private int closeFrame = -1;
        internal bool Open { get; private set; }

        internal ControlsMenu(MineKnucklePlugin plugin, ModKeybinds keys)
        {
            this.plugin = plugin;
            this.keys = keys;
        }

        private static string T(string ru, string en)
        {
            return ModText.Russian ? ru : en;
        }

        internal void Show()
        {
            if (Open || !plugin.ModEnabled || MinecraftUi.ModalActive || MineKnucklePlugin.ExternalMenuOpen) return;
            // If Begin refuses, Open stays false and nothing else changes; the flag passed says
            // whether a game session is running.
            if (!pause.Begin(CL_GameManager.gMan != null && CL_GameManager.IsInGame())) return;
            Open = true;
            // Recorded so the Escape press or click that opened the menu on this frame is not also
            // read as a close request.
            openedFrame = Time.frameCount;
            closeFrame = -1;
            keys.CancelCapture();
            plugin.RefreshLoadout();
        }

        internal void Tick()
        {
            if (!Open) return;
            if (!plugin.ModEnabled || !pause.Valid || (CL_GameManager.gMan != null && CL_GameManager.IsLoading()))
            {
                Dispose();
                return;
            }
            if (closeFrame >= 0 && Time.frameCount > closeFrame)
            {
                Dispose();
                return;
            }
            if (Time.frameCount > openedFrame && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape first cancels an active key capture; only a press with no capture running
                // requests closing.
                if (keys.CaptureActive) keys.CancelCapture();
                else closeFrame = Time.frameCount;
            }
            // Applied on every open frame rather than once in Show, so the cursor stays free for
            // the whole time the panel is up.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal bool PauseEntryVisible
        {
            get
            {
                CL_GameManager manager = CL_GameManager.gMan;
                // True only while the game's own pause menu is showing in a loaded game with no
                // loadout, external menu or console over it; Draw then shows the entry button.
                return plugin.ModEnabled && !plugin.LoadoutOpen && !MineKnucklePlugin.ExternalMenuOpen
                    && manager != null && manager.isPaused && manager.pauseMenu != null && manager.pauseMenu.activeInHierarchy
                    && CL_GameManager.IsInGame() && !CL_GameManager.IsLoading() && !CommandConsole.IsConsoleVisible();
            }
        }

        internal void Draw()
        {
            if (!Open && !PauseEntryVisible) return;
            if (MinecraftUi.ModalActive || MineKnucklePlugin.ExternalMenuOpen) return;
            Matrix4x4 previousMatrix = GUI.matrix;
            int previousDepth = GUI.depth;
            Color previousColor = GUI.color;
            bool previousEnabled = GUI.enabled;
            try
            {
                // Fits a 728 by 508 virtual area, the 704 by 480 panel plus margin, and floors
                // scales of 1 or more to whole numbers. At 1920x1080 the minimum of 2.64 and 2.13
                // gives 2, so the virtual screen is 960x540 and the panel sits at left 128, top
                // 30. At 640x480 the 0.88 scale stays fractional.
                float scale = Mathf.Max(0.35f, Mathf.Min(Screen.width / 728f, Screen.height / 508f));
                if (scale >= 1f) scale = Mathf.Floor(scale);
                float virtualWidth = Screen.width / scale, virtualHeight = Screen.height / scale;
                float left = (virtualWidth - 704f) / 2f, top = (virtualHeight - 480f) / 2f;
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                GUI.depth = -1100; GUI.color = Color.white;
                if (!Open)
                {
                    if (MinecraftUi.Button(new Rect(10f, virtualHeight - 32f, 216f, 22f), T("Управление MineKnuckle", "MineKnuckle controls"), false, false)) plugin.OpenControlsMenu();
                    return;
                }
                MinecraftUi.Fill(new Rect(0f, 0f, virtualWidth, virtualHeight), new Color(0f, 0f, 0f, .92f));
                // Keeps the Back button and key rows inert on the opening frame and after a close
                // request, so one click is not handled twice.
                GUI.enabled = previousEnabled && closeFrame < 0 && Time.frameCount > openedFrame;
                if (MinecraftUi.Button(new Rect(left, top, 104f, 22f), T("Назад", "Back"), false, false)) closeFrame = Time.frameCount;
                MinecraftUi.LanguageButton(new Rect(left + 658f, top, 46f, 22f));
                MinecraftUi.Text(new Rect(left, top + 32f, 704f, 18f), T("УПРАВЛЕНИЕ MINEKNUCKLE", "MINEKNUCKLE CONTROLS"), 1.5f, true);
                keys.Draw(new Rect(left, top + 65f, 704f, 402f), false);
            }
            finally { GUI.matrix = previousMatrix; GUI.depth = previousDepth; GUI.color = previousColor; GUI.enabled = previousEnabled; }
        }

        public void Dispose()
        {
            if (!Open) return;
            // Read before pause.Dispose, so the freeze below depends on whether the pause was
            // still valid while the menu was open.
            bool inputOwned = pause.Valid;
            Open = false; closeFrame = -1; keys.CancelCapture(); pause.Dispose();
            ENT_Player player = ENT_Player.GetPlayer();
            // The player's input is frozen for 0.15 s after closing only when the pause was valid
            // and gameplay is ready.
            if (inputOwned && player != null && MineKnucklePlugin.GameplayReady()) player.FreezeInputForTime(.15f);
            plugin.RefreshLoadout();
        }
    }
}
