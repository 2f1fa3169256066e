/*
 * Runs the starting-kit selector, opened either before a run starts (BeforeStart intercepts the
 * game-mode screen and holds the load) or in game through a developer hotkey. Draw renders it with
 * IMGUI under an integer scale matrix, and its buttons only queue an action code. Tick checks
 * close conditions each frame and runs the queued action on a later frame. Confirm applies the
 * chosen StarterKit to Selection and saves it to config, then either hands items out in place or
 * resumes the held run start. LoadoutPause pauses the game and disables input modules while the
 * menu is open, and three Harmony prefixes block native UI updates and unpausing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace MineKnuckle
{
    internal sealed class LoadoutMenu : IDisposable
    {
        private readonly LoadoutPause pause = new LoadoutPause();
        private readonly RunStartGate start = new RunStartGate();
        private readonly KitPreview preview = new KitPreview();
        private readonly NativePlayButton playAnchor = new NativePlayButton();
        private readonly MineKnucklePlugin plugin;
        private readonly ConfigEntry<string> saved;
        private readonly ConfigEntry<string> amounts;
        private readonly ConfigEntry<string> lastKit;
        internal readonly LoadoutSelection Selection;
        private UI_GamemodeScreen screen;
        private GameObject companion;
        /// <summary>
        /// True when the menu was opened by BeforeStart for a run that is being held. Close cancels
        /// the held start while this is set.
        /// </summary>
        private bool preRun;
        /// <summary>
        /// Set in Confirm when an object named "OneHand.HandChoice" exists after the run resumes.
        /// Tick cancels the approved start once that object is gone.
        /// </summary>
        private bool sawCompanion;
        /// <summary>
        /// Input and button actions are ignored in the frame the menu opened, so the click or key
        /// that opened it is not acted on again.
        /// </summary>
        private int openedFrame;
        private int queuedFrame;
        /// <summary>
        /// Pending action code, where 0 means none. 1 confirms, 3 refills, 4 clears, 5 opens
        /// controls, 6 opens the lucky menu, and 2 or any other code closes.
        /// </summary>
        private int queued;
        private string notice = "";
        /// <summary>
        /// Kit id highlighted in the menu. It reaches lastKit only through Confirm.
        /// </summary>
        private string draftKit = "";
        /// <summary>
        /// Item added by ApplyLive that Tick equips after the menu has closed and gameplay is
        /// ready.
        /// </summary>
        private Item pendingEquip;

        internal bool Open { get; private set; }

        internal LoadoutMenu(MineKnucklePlugin plugin, ConfigEntry<string> config, ConfigEntry<string> quantities, ConfigEntry<string> kit)
        {
            this.plugin = plugin;
            saved = config;
            amounts = quantities;
            lastKit = kit;
            Selection = new LoadoutSelection(config.Value, quantities.Value);
            // An unknown saved kit id falls back to "builder". When both config strings are empty,
            // that kit is applied to the fresh selection.
            if (StarterKits.Find(lastKit.Value) == null)
                lastKit.Value = "builder";
            if (config.Value.Length == 0 && quantities.Value.Length == 0)
                StarterKits.Apply(Selection, StarterKits.Find(lastKit.Value));
            // The lucky block entry is kept off unless the chosen kit is "good_luck".
            if (lastKit.Value != "good_luck")
                Selection.Set(ItemCatalog.BlockId(BlockKind.LuckyBlock), false);
            SceneManager.sceneLoaded += SceneLoaded;
        }

        private static bool Loading { get { return CL_GameManager.gMan != null && CL_GameManager.IsLoading(); } }
        private bool Live { get { return CL_GameManager.IsInGame() && !Loading && Inventory.instance != null && plugin.Registry != null && plugin.Registry.Ready; } }
        /// <summary>
        /// Returning true lets the caller's game-mode load go ahead; false blocks it. start.Hold
        /// receives a callback that calls target.LoadGamemode. When Hold returns false, the load
        /// proceeds untouched.
        /// </summary>
        internal bool BeforeStart(UI_GamemodeScreen target) {
            if (Open && preRun && screen != target) Close(false);
            // Read before Hold runs, so it reflects whether this same screen was already being
            // held. A repeat call then blocks again without reopening the menu.
            bool waiting = start.Waiting && screen == target;
            if (!start.Hold(target, CL_SaveManager.loadSessionSaveOnLoad, () => target.LoadGamemode())) return true;
            if (waiting) return false;
            try {
                if (Open) Close(false);
                screen = target;
                preRun = true;
                playAnchor.Capture(target);
                // A refused Show is turned into an exception so it goes through the same cleanup
                // as any other failure. That cleanup cancels the hold and lets the load proceed.
                if (!Show(false)) throw new InvalidOperationException("Could not open the starting kit selector.");
                return false;
            } catch (Exception failure) {
                start.Cancel(); preRun = false; Close(false);
                plugin.Error("starting kit selector", failure); return true;
            }
        }
        internal void Tick(bool inMenu, KeyCode key)
        {
            if (!Open && MinecraftUi.ModalActive) return;
            if (!Open && MineKnucklePlugin.ExternalMenuOpen) return;
            // The menu closes itself when loading starts, when the game manager differs from the
            // one captured at pause, when the mod is disabled, or when a pre-run menu has lost its
            // screen. A live in-game menu without developer access also closes.
            if (Open && (Loading || !pause.Valid || !plugin.ModEnabled || preRun && screen == null || Live && !preRun && !DeveloperAccess.Enabled)) Close(false);
            if (start.Approved && sawCompanion && companion == null && !Loading) { start.Cancel(); screen = null; sawCompanion = false; }
            // An approved start is also dropped if the held screen has been deactivated.
            if (start.Approved && screen != null && !screen.gameObject.activeInHierarchy && !Loading) start.Cancel();
            // A queued action runs only on a frame after the one it was queued in, and Tick stops
            // there for this frame.
            if (queued != 0 && Time.frameCount > queuedFrame)
            {
                int action = queued; queued = 0;
                if (action == 1 && Open) Confirm();
                else if (action == 3 && Open) Refill();
                else if (action == 4 && Open) ClearAll();
                else if (action == 5 && Open) plugin.OpenControlsMenu();
                else if (action == 6 && Open) plugin.OpenLuckyMenu(false);
                else if (Open) Close(true);
                return;
            }
            // The developer hotkey toggles the menu, opening it in live mode when in game. It is
            // ignored during a pre-run or an approved start.
            if (DeveloperAccess.Enabled && key != KeyCode.None && Input.GetKeyDown(key) && !preRun && !start.Approved && (inMenu || Live))
            { if (Open) Queue(2); else Show(Live); }
            else if (Open && Time.frameCount > openedFrame && Input.GetKeyDown(KeyCode.Escape)) Queue(2);
            if (Open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            if (!DeveloperAccess.Enabled) pendingEquip = null;
            // Equipping waits until the menu is closed and gameplay is ready, and skips an item
            // destroyed in the meantime. HotbarAudio.End runs even if equipping throws.
            if (!Open && pendingEquip != null && MineKnucklePlugin.GameplayReady())
            {
                Item item = pendingEquip; pendingEquip = null;
                HotbarAudio.Begin();
                try { if (!item.hasBeenDestroyed) HotbarControls.EquipFromLoadout(Inventory.instance, item); }
                finally { HotbarAudio.End(); }
                plugin.RefreshLoadout();
            }
        }

        /// <summary>
        /// Returns false, leaving the menu closed, for live use without developer access or when
        /// the pause cannot begin. On success it clears any queued action and notice and starts the
        /// draft from the saved kit.
        /// </summary>
        private bool Show(bool live)
        {
            if (live && !DeveloperAccess.Enabled) return false;
            if (!pause.Begin(live)) return false;
            Open = true; openedFrame = Time.frameCount; queued = 0; notice = "";
            draftKit = lastKit.Value;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true; plugin.RefreshLoadout(); return true;
        }
        /// <summary>
        /// Only one action can wait at a time, and none during the opening frame; further requests
        /// are dropped until it runs.
        /// </summary>
        private void Queue(int action) { if (queued == 0 && Time.frameCount > openedFrame) { queued = action; queuedFrame = Time.frameCount; } }

        private void Confirm()
        {
            StarterKit kit = StarterKits.Find(draftKit);
            if (kit == null) return;
            // Without developer access, a live in-game confirm just closes without changing
            // anything.
            if (!preRun && Live && !DeveloperAccess.Enabled) { Close(true); return; }
            // A pre-run confirm with no held start or no screen closes and lets Close cancel the
            // hold.
            if (preRun && (!start.Waiting || screen == null)) { Close(false); return; }
            StarterKits.Apply(Selection, kit); lastKit.Value = draftKit; Persist();
            // Outside a pre-run the kit is saved. In game with developer access, all mod items are
            // removed, every enabled entry is given and the inventory weight is repaired. On
            // failure the menu stays open with a notice.
            if (!preRun) { if (Live) { HotbarAudio.Begin(); try { pendingEquip = null; LoadoutInventory.Clear(Inventory.instance.GetItems(true, true, true), false); foreach (LoadoutEntry entry in LoadoutCatalog.Entries) if (Selection.Enabled(entry.Id)) ApplyLive(entry, true); InventoryWeight.Repair(Inventory.instance, true); } catch (Exception failure) { notice = "Не удалось выдать набор. Нажми «Пополнить»."; plugin.Error("kit apply", failure); return; } finally { HotbarAudio.End(); } } Close(true); return; }
            // preRun is cleared before Close so Close does not cancel the held start that Resume
            // then continues.
            preRun = false; Close(false);
            try { start.Resume(); if (start.Approved) { companion = GameObject.Find("OneHand.HandChoice"); sawCompanion = companion != null; } }
            catch (Exception failure) { plugin.Error("starting selected run", failure); plugin.Status("Could not start the run. See LogOutput.log."); }
        }
        private void Close(bool resume)
        {
            // Pre-run cleanup runs even when the menu is not open, so a hold is always released
            // here.
            if (preRun) { start.Cancel(); preRun = false; screen = null; }
            playAnchor.Clear();
            if (!Open) return;
            Open = false; queued = 0; pause.Dispose();
            // When resuming into play, player input is frozen for 0.15 s.
            ENT_Player player = ENT_Player.GetPlayer(); if (player != null && resume) player.FreezeInputForTime(0.15f);
            plugin.RefreshLoadout();
        }
        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only single-mode scene loads reset state; additive loads keep the menu as it is.
            if (mode != LoadSceneMode.Single) return;
            start.Cancel(); screen = null; companion = null; sawCompanion = false; Close(false);
        }
        /// <summary>
        /// Writes the disabled-id list and the per-id counts back to their config entries.
        /// </summary>
        private void Persist() { saved.Value = Selection.Save(); amounts.Value = Selection.SaveCounts(); }
        /// <summary>
        /// Does nothing unless developer access is on, play is live and this is not a pre-run. The
        /// first added item becomes pendingEquip, and a later non-stack item replaces a stack item.
        /// So a tool wins over blocks, and turning an entry off clears it if it was pending.
        /// </summary>
        private void ApplyLive(LoadoutEntry entry, bool enabled)
        { if (!DeveloperAccess.Enabled || !Live || preRun) return; Item added = plugin.Registry.SetLoadout(Inventory.instance, entry.Id, enabled, plugin.StartingSupply); if (enabled && added != null && (pendingEquip == null || ItemCatalog.IsStack(pendingEquip.prefabName) && !ItemCatalog.IsStack(added.prefabName))) pendingEquip = added; else if (pendingEquip != null && pendingEquip.prefabName == entry.Id) pendingEquip = null; plugin.RefreshLoadout(); }
        /// <summary>
        /// Live and pre-run checks happen inside ApplyLive for each entry. A failure leaves items
        /// given so far in place and shows a notice.
        /// </summary>
        private void Refill() { if (!DeveloperAccess.Enabled) return; HotbarAudio.Begin(); try { foreach (LoadoutEntry entry in LoadoutCatalog.Entries) if (Selection.Enabled(entry.Id)) ApplyLive(entry, true); } catch (Exception failure) { notice = "Не удалось выдать часть предметов."; plugin.Error("kit refill", failure); } finally { HotbarAudio.End(); } }
        private void ClearAll() { if (!DeveloperAccess.Enabled || !Live || preRun) return; HotbarAudio.Begin(); try { pendingEquip = null; LoadoutInventory.Clear(Inventory.instance.GetItems(true, true, true), false); InventoryWeight.Repair(Inventory.instance, true); plugin.RefreshLoadout(); notice = "Предметы мода убраны. Можно выдать новый набор."; } catch (Exception failure) { notice = "Очистка завершилась с ошибкой. Подробности — в журнале мода."; plugin.Error("loadout clear", failure); } finally { HotbarAudio.End(); } }

        /// <summary>
        /// The base scale fits a 552-unit-wide layout that grows 42 units per kit beyond five, then
        /// is floored to an integer. At 1920×1080 with 5 kits the base is min(3.48, 3.18) and
        /// floors to 3. With a play anchor at y 600 the cap is 600/253, about 2.37, so the scale
        /// becomes 2. A result below 1 floors to 0 and is raised to 0.5.
        /// </summary>
        internal static float MenuScale(float w, float h, int rows, float playTopPixels)
        { float base0 = Mathf.Min(w / 552f, h / (340f + Mathf.Max(0, rows - 5) * 42f)); float v = playTopPixels <= 0f ? base0 : Mathf.Min(base0, playTopPixels / (76f + Mathf.Max(0, rows - 1) * 34f + 33f + 8f)); return Mathf.Max(0.5f, Mathf.Floor(v)); }
        /// <summary>
        /// Without an anchor, rows start so the whole block is vertically centred, 42 apart. With
        /// an anchor, the pitch shrinks (34 to 42) so rows end above the play button, and y is kept
        /// at least 32. For height 360, 5 rows and anchor 300, y starts at 20. bottom is 215, pitch
        /// (215-32)/4 = 45.75 clamps to 42, and y clamps to 32.
        /// </summary>
        internal static void RowLayout(float height, int rows, float playTop, out float y, out float pitch)
        {
            y = (height - 320f - Mathf.Max(0, rows - 5) * 42f) / 2f;
            pitch = 42f;
            if (playTop <= 0f)
                return;
            float bottom = playTop - 8f - 44f - 33f;
            float spacing = Mathf.Max(1, rows - 1);
            pitch = Mathf.Clamp((bottom - 32f) / spacing, 34f, 42f);
            y = Mathf.Clamp(y, 32f, Mathf.Max(32f, bottom - (rows - 1) * pitch));
        }
        internal void Draw(bool inMenu)
        {
            // Called before any early return, so the preview starts a frame even when nothing is
            // drawn.
            preview.BeginFrame();
            if (!plugin.ModEnabled || Loading || MinecraftUi.ModalActive || MineKnucklePlugin.ExternalMenuOpen) return;
            // GUI state is saved here and restored in the finally block, so the scaling and depth
            // do not leak into other IMGUI drawing.
            Matrix4x4 matrix = GUI.matrix; int depth = GUI.depth; Color color = GUI.color; bool enabled = GUI.enabled;
            try
            {
                // Each kit beyond five pushes the description and bottom buttons down by one
                // 42-unit row.
                float extra = Mathf.Max(0, StarterKits.All.Length - 5) * 42;
                // The native play button rect is used only in pre-run. Otherwise an empty rect
                // gives y 0, which MenuScale and RowLayout treat as no anchor.
                Rect anchor = Open && preRun ? playAnchor.Area(1f) : new Rect();
                float scale = MenuScale(Screen.width, Screen.height, StarterKits.All.Length, anchor.y);
                float width = Screen.width / scale, height = Screen.height / scale;
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f)); GUI.depth = -1000; GUI.color = Color.white;
                if (!Open)
                {
                    if (inMenu && !start.Approved)
                    {
                        MinecraftUi.LanguageButton(new Rect(width - 58f, 10f, 46f, 20f));
                        if (MinecraftUi.Button(new Rect(width - 210f, height - 32f, 200f, 20f), "MineKnuckle: Tools & Luck", false)) Show(false);
                    }
                    return;
                }
                // Buttons are greyed out while an action is queued and during the opening frame.
                GUI.enabled = enabled && queued == 0 && Time.frameCount > openedFrame;
                MinecraftUi.Fill(new Rect(0f, 0f, width, height), new Color(0f, 0f, 0f, 0.87f));
                if (MinecraftUi.Button(new Rect(12f, 10f, 84f, 20f), preRun ? "Назад" : "Закрыть", false)) Queue(2);
                MinecraftUi.LanguageButton(new Rect(width - 58f, 10f, 46f, 20f));
                float left = (width - 520f) / 2f; float top, pitch; RowLayout(height, StarterKits.All.Length, anchor.y / scale, out top, out pitch);
                MinecraftUi.Text(new Rect(left, top + 3f, 520f, 12f), "ВЫБЕРИ СТАРТОВЫЙ НАБОР", 1.5f, true);
                MinecraftUi.Text(new Rect(left, top + 21f, 520f, 10f), "Готовый набор целиком. Меняющиеся блоки — случайный материал.", 1f, true, new Color(0.7f, 0.7f, 0.7f));
                for (int i = 0; i < StarterKits.All.Length; i++)
                {
                    StarterKit kit = StarterKits.All[i]; float y = top + 44f + i * pitch;
                    // Clicking a kit only changes the draft; nothing is applied until Confirm.
                    if (MinecraftUi.Button(new Rect(left + 4f, y + 3f, 168f, 26f), kit.Name, draftKit == kit.Id, false)) draftKit = kit.Id;
                    preview.Draw(new Rect(left + 186f, y, 273f, 33f), kit, Time.unscaledTime);
                    if (draftKit == kit.Id) MinecraftUi.Text(new Rect(left + 472f, y + 8f, 35f, 16f), "<", 1.5f);
                }
                StarterKit draft = StarterKits.Find(draftKit);
                if (preRun)
                {
                    // The native play button's screen rect is divided by the scale so the start
                    // button lands over it in GUI coordinates.
                    Rect playArea = new Rect(anchor.x / scale, anchor.y / scale, anchor.width / scale, anchor.height / scale);
                    if (MinecraftUi.Button(playArea, "Начать забег", false, true)) Queue(1);
                    float textLeft = playArea.x + playArea.width + 12f;
                    MinecraftUi.Text(new Rect(textLeft, playArea.y, Mathf.Max(1f, width - textLeft - 24f), playArea.height), notice.Length > 0 ? notice : draft.Description, 1f, true, new Color(0.8f, 0.8f, 0.8f));
                }
                else MinecraftUi.Text(new Rect(left, top + 254f + extra, 520f, 12f), notice.Length > 0 ? notice : draft.Description, 1f, true, new Color(0.8f, 0.8f, 0.8f));
                if (DeveloperAccess.Enabled && Live && !preRun && MinecraftUi.Button(new Rect(left + 126f, top + 273f + extra, 116f, 20f), "Пополнить", false)) Queue(3);
                if (DeveloperAccess.Enabled && Live && !preRun && MinecraftUi.Button(new Rect(left + 248f, top + 273f + extra, 116f, 20f), "Убрать предметы", false)) Queue(4);
                if (!preRun && MinecraftUi.Button(new Rect(left + 370f, top + 273f + extra, 146f, 20f), Live ? "Выдать набор" : "Сохранить набор", false)) Queue(1);
                if (!preRun && MinecraftUi.Button(new Rect(left + 4f, top + 273f + extra, 116f, 20f), "Настроить клавиши", false)) Queue(5);
                if (DeveloperAccess.Enabled && !preRun && MinecraftUi.Button(new Rect(left + 126f, top + 299f + extra, 238f, 20f), "Лаки-блоки: тест", false)) Queue(6);
                float footerTop = height - 32f;
                MinecraftUi.Text(new Rect(left + 4f, footerTop + 2f, 300f, 16f), "MineKnuckle: Tools & Luck 1.4.5 / Melrador", 1f);
                if (!MinecraftUi.FilmingMode && MinecraftUi.Button(new Rect(left + 370f, footerTop, 146f, 20f), "YouTube автора", false)) Application.OpenURL("https://www.youtube.com/@ExampleAuthor");
                preview.DrawTooltip(width, height);
            }
            finally { GUI.matrix = matrix; GUI.depth = depth; GUI.color = color; GUI.enabled = enabled; }
        }

        /// <summary>
        /// Closes with input freeze, drops any run hold and pending equip, and forgets the tracked
        /// screen and companion object.
        /// </summary>
        internal void Suspend() { Close(true); start.Cancel(); pendingEquip = null; screen = null; companion = null; sawCompanion = false; }
        /// <summary>
        /// Unsubscribes the scene hook before suspending so no reset runs after disposal.
        /// </summary>
        public void Dispose() { SceneManager.sceneLoaded -= SceneLoaded; Suspend(); preview.Dispose(); }
    }

    /// <summary>
    /// Each prefix returns false while the plugin reports the loadout open, which makes Harmony
    /// skip the original method. EventSystem updates, native button hotkeys and unpausing are
    /// suppressed for as long as the menu is up.
    /// </summary>
    [HarmonyPatch(typeof(EventSystem), "Update")]
    internal static class LoadoutEventPumpPatch
    { private static bool Prefix() { MineKnucklePlugin plugin = MineKnucklePlugin.Instance; return plugin == null || !plugin.LoadoutOpen; } }
    [HarmonyPatch(typeof(UI_PressButtonOnInput), "Update")]
    internal static class LoadoutNativeButtonPatch
    { private static bool Prefix() { MineKnucklePlugin plugin = MineKnucklePlugin.Instance; return plugin == null || !plugin.LoadoutOpen; } }
    [HarmonyPatch(typeof(CL_GameManager), "UnPause")]
    internal static class LoadoutPausePatch
    { private static bool Prefix() { MineKnucklePlugin plugin = MineKnucklePlugin.Instance; return plugin == null || !plugin.LoadoutOpen; } }
}
