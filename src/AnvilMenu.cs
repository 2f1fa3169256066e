/*
 * Runs an anvil screen where the player picks an enchantable item and an enchanted book from the
 * inventory, then spends one experience level to apply the book. TryUse opens the screen when the
 * player aims at an anvil block and presses the chest key. Draw queues button clicks, and Tick
 * applies them on a later frame, so only one action runs per frame. The enchant action goes
 * through AnvilTransaction, which removes the book, spends the level and writes the new item data,
 * rolling these steps back on failure and keeping a book it could not return so Tick can retry
 * every second. Small rule classes for a falling anvil (fall speed, hit damage, player release)
 * and a static face table sit alongside.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// All state is static, so only one anvil screen can be open at a time, tied to one owner
    /// player and one anvil block.
    /// </summary>
    internal static class AnvilMenu
    {
        internal static bool Open { get; private set; }
        /// <summary>
        /// Returns true while the screen is already open, so the caller counts the key as handled.
        /// Reach is capped at 4: a reach of 6 aims only 4 units. pause.Begin runs last, so the
        /// pause is only taken once every other check has passed.
        /// </summary>
        internal static bool TryUse(ENT_Player player, float reach)
        {
            if (Open) return true;
            if (player == null || player.dead || !MineKnucklePlugin.GameplayReady() || !ModKeybinds.DownOrDefault("chest", KeyCode.E)) return false;
            var aim = MineKnucklePlugin.Instance.World.GetAim(player, Mathf.Min(reach, 4f), true, 0);
            if (aim.Target == null || aim.Target.Kind != BlockKind.Anvil || MinecraftUi.ModalActive || MineKnucklePlugin.ExternalMenuOpen || !pause.Begin(true)) return false;
            // openedFrame stops the key press that opened the screen from queuing a close on the
            // same frame, because Queue and the close check in Tick both require a later frame.
            anvil = aim.Target; owner = player; Open = true; MinecraftUi.ModalActive = true; openedFrame = Time.frameCount;
            action = 0; queuedItem = null; selectedTool = selectedBook = null; toolPage = bookPage = 0; notice = "";
            return true;
        }
        internal static void Tick()
        {
            // Runs whether or not the screen is open. A book a failed transaction could not return
            // is retried once per second of unscaled time, so the retry still works while game
            // time is paused.
            if (recovery != null && Time.unscaledTime >= nextRecovery) { nextRecovery = Time.unscaledTime + 1f; if (recovery.Recover(ItemTransfer.TryGive)) recovery = null; }
            // hint is rebuilt every frame and is set only while the screen is closed and the
            // player aims at an anvil within at most 4 units. Draw uses it to show the key prompt.
            hint = null;
            var main = MineKnucklePlugin.Instance;
            if (!Open)
            {
                var player = ENT_Player.GetPlayer();
                if (main != null && main.World.Ready && MineKnucklePlugin.GameplayReady())
                {
                    var aim = main.World.GetAim(player, Mathf.Min(main.BuildReach, 4f), true, 0);
                    if (aim.Target != null && aim.Target.Kind == BlockKind.Anvil) hint = aim.Target;
                }
                return;
            }
            // Closes the screen if the mod is off, the owner died or is no longer the current
            // player, the anvil was deactivated, there is no inventory, or the pause became
            // invalid.
            if (main == null || !main.ModEnabled || owner == null || owner.dead || owner != ENT_Player.GetPlayer() || anvil == null
                || !anvil.gameObject.activeInHierarchy || Inventory.instance == null || !pause.Valid) { Cancel(); return; }
            // Actions queued by Draw are applied only on a later frame. The pending action is
            // cleared before Apply, so Apply starts from an empty queue. If Apply closed the
            // screen, the rest of the tick is skipped.
            if (action != 0 && Time.frameCount > queuedFrame)
            {
                var item = queuedItem; int command = action; action = 0; queuedItem = null;
                Apply(command, item); if (!Open) return;
            }
            // A selection is dropped once its item leaves the inventory, so Preview and TryApply
            // never see a stale item.
            if (selectedTool != null && !ItemTransfer.Contains(selectedTool)) selectedTool = null;
            if (selectedBook != null && !ItemTransfer.Contains(selectedBook)) selectedBook = null;
            // Escape or the chest key queue command 1, which closes the screen. The check is
            // skipped on the frame the screen opened.
            if (Time.frameCount > openedFrame && (Input.GetKeyDown(KeyCode.Escape) || ModKeybinds.DownOrDefault("chest", KeyCode.E))) Queue(1);
            // The cursor is unlocked and shown on every frame while the screen is open.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        /// <summary>
        /// Holds at most one pending action. The first click in a frame wins, and any later ones
        /// are ignored until Tick consumes it.
        /// </summary>
        private static void Queue(int value, Item item = null)
        {
            if (action == 0 && Time.frameCount > openedFrame) { action = value; queuedItem = item; queuedFrame = Time.frameCount; }
        }
        /// <summary>
        /// Command codes: 1 close, 2 select item, 3 select book, 4 enchant, 5 and 6 move the item
        /// page back or forward, 7 and 8 do the same for the book page. Forward paging has no upper
        /// bound here; DrawList clamps it on the next draw.
        /// </summary>
        private static void Apply(int value, Item item)
        {
            if (value == 1) { Cancel(); return; }
            if (value == 2) { selectedTool = item; notice = ""; return; }
            if (value == 3) { selectedBook = item; notice = ""; return; }
            if (value == 5) { toolPage = Math.Max(0, toolPage - 1); return; }
            if (value == 6) { toolPage++; return; }
            if (value == 7) { bookPage = Math.Max(0, bookPage - 1); return; }
            if (value == 8) { bookPage++; return; }
            // Enchanting is refused while a retained book still awaits recovery. This matches the
            // disabled button in Draw.
            if (value != 4 || recovery != null) return;
            var transaction = new AnvilTransaction();
            var result = transaction.TryApply(selectedTool, selectedBook, ItemTransfer.Contains, ItemTransfer.TryRemove, ItemTransfer.TryGive);
            // The transaction is kept only when it holds a book it failed to return, so Tick can
            // keep calling Recover on it.
            if (transaction.RecoveryBook != null) recovery = transaction;
            notice = Message(result);
            // On success the item's name, held visuals and loadout are refreshed, and the book
            // selection is cleared because the transaction destroyed that book.
            if (result == AnvilResult.Success)
            {
                GameLanguage.Refresh(selectedTool); HeroSurface.RefreshHeld(selectedTool); selectedBook = null;
                MineKnucklePlugin.Instance.RefreshLoadout();
                MinecraftAudio.Creature("anvil_land", anvil.transform.position, 0.45f);
            }
        }
        /// <summary>
        /// Turns a result into the notice text. The default branch covers every other result, such
        /// as TransferRejected, Changed and Failed.
        /// </summary>
        private static string Message(AnvilResult result)
        {
            switch (result)
            {
                case AnvilResult.Success: return T("Готово. Книга использована, потрачен 1 уровень.", "Done. One book and one level spent.");
                case AnvilResult.MissingItem: return T("Выбери предмет и книгу из своего инвентаря.", "Choose an item and book from your inventory.");
                case AnvilResult.NotBook: return T("Нужна книга с поддерживаемыми чарами.", "Choose a book with supported enchantments.");
                case AnvilResult.Incompatible: return T("Эти чары не подходят выбранному предмету.", "This enchantment does not fit the selected item.");
                case AnvilResult.NoUpgrade: return T("У предмета уже такие же или более сильные чары.", "The item already has equal or stronger enchantments.");
                case AnvilResult.NoLevel: return T("Нужен хотя бы 1 уровень опыта.", "At least one experience level is required.");
                case AnvilResult.AlreadyCommitted: return T("Эта операция уже обработана.", "This operation was already processed.");
                default: return T("Не удалось применить. Опыт и чары не изменены.", "Could not apply. Experience and enchantments unchanged.");
            }
        }
        /// <summary>
        /// Rebuilt on every Draw call. The HashSet skips an item that GetItems returns more than
        /// once. Destroyed or unpurchased items are left out. Books must parse as enchantment
        /// books, and other items must map to an enchantable kind.
        /// </summary>
        private static List<Item> Choices(bool books)
        {
            var result = new List<Item>();
            if (Inventory.instance == null) return result;
            var seen = new HashSet<Item>();
            foreach (var item in Inventory.instance.GetItems(true, true, true))
            {
                if (item == null || item.hasBeenDestroyed || item.HasTag("unpurchased") || !seen.Add(item)) continue;
                if (books ? EnchantBooks.Read(item) != null : EnchantRules.Kind(item.prefabName, out _)) { GameLanguage.Refresh(item); result.Add(item); }
            }
            return result;
        }
        /// <summary>
        /// Can be called while closed and then only clears the hint. A pending recovery is kept, so
        /// a retained book is still returned after the screen closes. A living owner's input is
        /// frozen for 0.15 seconds.
        /// </summary>
        internal static void Cancel()
        {
            hint = null;
            if (!Open) return;
            Open = false; action = 0; queuedItem = null; selectedTool = selectedBook = null; anvil = null; MinecraftUi.ModalActive = false; pause.Dispose();
            if (owner != null && !owner.dead) owner.FreezeInputForTime(0.15f);
            owner = null;
        }
        /// <summary>
        /// Makes one last attempt to return a retained book, then disposes and recreates both icon
        /// model caches.
        /// </summary>
        internal static void Dispose()
        {
            Cancel();
            if (recovery != null && recovery.Recover(ItemTransfer.TryGive)) recovery = null;
            models.Dispose(); bookModels.Dispose(); models = new InventoryModels(); bookModels = new InventoryModels();
        }
        /// <summary>
        /// Called for GUI drawing. While closed it shows only the key prompt for the hinted anvil.
        /// While open it lays out the screen in a fixed-size space and scales that space to fit the
        /// display.
        /// </summary>
        internal static void Draw()
        {
            if (!Open)
            {
                var key = ModKeybinds.GetOrDefault("chest", KeyCode.E);
                if (hint != null && key != KeyCode.None && MineKnucklePlugin.GameplayReady()) MinecraftUi.Text(new Rect(Screen.width * 0.30f, Screen.height * 0.58f, Screen.width * 0.40f, 24f), key + T(" — Наковальня", " — Anvil"), 2f, true);
                return;
            }
            var oldMatrix = GUI.matrix; bool oldEnabled = GUI.enabled;
            try
            {
                var portrait = Screen.width < Screen.height;
                float width = portrait ? 348 : 654;
                float height = portrait ? 590 : 466;
                // Scale is the smaller fit ratio, clamped to 0.5–3. At 1920x1080 landscape:
                // 1920/670 ≈ 2.87 and 1080/482 ≈ 2.24, so the scale is 2.24.
                float gui = Mathf.Clamp(Mathf.Min(Screen.width / (width + 16), Screen.height / (height + 16)), .5f, 3f);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * gui);
                // Screen size in scaled units, used to centre the panel and cover the whole screen
                // with the dim fill.
                float guiWidth = Screen.width / gui, guiHeight = Screen.height / gui;
                float x = (guiWidth - width) / 2, y = (guiHeight - height) / 2;
                MinecraftUi.Fill(new Rect(0, 0, guiWidth, guiHeight), new Color(0, 0, 0, .70f));
                MinecraftUi.Fill(new Rect(x, y, width, height), new Color(.75f, .75f, .75f));
                MinecraftUi.Fill(new Rect(x + 3, y + 3, width - 6, height - 6), new Color(.16f, .16f, .16f));
                MinecraftUi.Text(new Rect(x + 12, y + 10, width - 24, 22), T("Наковальня", "Anvil"), 2f, true);
                MinecraftUi.Text(new Rect(x + 12, y + 36, width - 24, 18), T("Цена: 1 уровень. Сейчас: ", "Cost: 1 level. Available: ") + MinecraftExperience.Level, 1.3f, true);
                float sectionWidth = portrait ? 320 : 304;
                float secondX = portrait ? x + 14 : x + 336;
                float secondY = portrait ? y + 255 : y + 83;
                int rows = portrait ? 4 : 8;
                MinecraftUi.Text(new Rect(x + 14, y + 62, sectionWidth, 16), T("1. Выбери предмет", "1. Select an item"), 1.3f, true);
                MinecraftUi.Text(new Rect(secondX, secondY - 21, sectionWidth, 16), T("2. Выбери книгу", "2. Select a book"), 1.3f, true);
                string hover = null;
                DrawList(Choices(false), false, new Rect(x + 14, y + 83, sectionWidth, rows * 28), rows, ref hover);
                DrawList(Choices(true), true, new Rect(secondX, secondY, sectionWidth, rows * 28), rows, ref hover);
                HeroProfile next;
                // Preview changes nothing, so running it every frame is harmless. Its result feeds
                // both the outcome text and whether the enchant button is enabled.
                var result = AnvilTransaction.Preview(selectedTool, selectedBook, out next);
                string outcome = result == AnvilResult.Success ? T("Результат: ", "Result: ") + HeroRules.Stats(next, ModText.Russian) : Message(result);
                TextLines(new Rect(x + 14, y + (portrait ? 410 : 346), width - 28, portrait ? 34 : 20), outcome, portrait);
                TextLines(new Rect(x + 14, y + (portrait ? 445 : 371), width - 28, 28), hover ?? T("Одинаковые уровни чар объединяются до максимума.", "Equal enchantment levels combine up to their maximum."), portrait);
                TextLines(new Rect(x + 14, y + (portrait ? 478 : 400), width - 28, portrait ? 28 : 16), recovery == null ? notice : T("Возвращаем сохранённую книгу в инвентарь…", "Returning the retained book to your inventory…"), portrait);
                // The enchant button is enabled only when the preview succeeds, at least one level
                // is available and no book is waiting for recovery. The earlier GUI.enabled value
                // is restored right after and again in finally.
                GUI.enabled = oldEnabled && result == AnvilResult.Success && MinecraftExperience.Level >= 1 && recovery == null;
                if (MinecraftUi.Button(new Rect(x + 14, y + (portrait ? 522 : 429), sectionWidth, 24), T("Зачаровать — 1 уровень", "Enchant — 1 level"), false)) Queue(4);
                GUI.enabled = oldEnabled;
                if (MinecraftUi.Button(new Rect(portrait ? x + 14 : x + 336, y + (portrait ? 552 : 429), sectionWidth, 24), T("Вернуться в игру", "Return to game"), false)) Queue(1);
            }
            finally { GUI.matrix = oldMatrix; GUI.enabled = oldEnabled; }
        }
        /// <summary>
        /// Without wrap, the text is drawn as one line. With wrap, words are packed greedily into
        /// lines, and a single word wider than the rect still gets its own line. Line height is
        /// min(12, height / lines) and scale is min(1, lineHeight / 10). For a 34-high rect: 3
        /// lines give 11.3 and scale 1, while 4 lines give 8.5 and scale 0.85. The block is centred
        /// vertically.
        /// </summary>
        private static void TextLines(Rect rect, string text, bool wrap)
        {
            if (!wrap) { MinecraftUi.Text(rect, text, 1f, true); return; }
            if (string.IsNullOrEmpty(text)) return;
            var lines = new List<string>();
            string current = "";
            foreach (var word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string test = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && MinecraftUi.TextWidth(test, 1f) > rect.width) { lines.Add(current); current = word; }
                else current = test;
            }
            lines.Add(current);
            float height = Mathf.Min(12f, rect.height / lines.Count);
            float scale = Mathf.Min(1f, height / 10f);
            float y = rect.y + (rect.height - lines.Count * height) * 0.5f;
            for (int i = 0; i < lines.Count; i++) MinecraftUi.Text(new Rect(rect.x, y + i * height, rect.width, height), lines[i], scale, true);
        }
        /// <summary>
        /// The last page index is (count - 1) / rows. With 9 items and 8 rows that is 1, shown as
        /// "2 / 2". With 0 items, integer division gives 0, shown as "1 / 1". The clamped page is
        /// written back, which undoes any extra forward clicks.
        /// </summary>
        private static void DrawList(List<Item> items, bool books, Rect rect, int rows, ref string hover)
        {
            int page = books ? bookPage : toolPage;
            int pages = Math.Max(0, (items.Count - 1) / rows);
            page = Math.Min(page, pages);
            if (books) bookPage = page; else toolPage = page;
            // Slot count is min(rows, remaining items). The last page of 9 items with 8 rows holds
            // one slot.
            var source = new HotbarSlot[Math.Min(rows, Math.Max(0, items.Count - page * rows))];
            for (int i = 0; i < source.Length; i++) { var item = items[page * rows + i]; source[i] = new HotbarSlot { Item = item, Name = item.itemName, Count = 1, Icon = item.normalSprite }; }
            (books ? bookModels : models).Refresh(source);
            for (int i = 0; i < rows; i++)
            {
                var slot = new Rect(rect.x, rect.y + i * 28, rect.width, 26);
                bool hovered = slot.Contains(Event.current.mousePosition);
                var item = i < source.Length ? source[i].Item : null;
                bool selected = item != null && item == (books ? selectedBook : selectedTool);
                MinecraftUi.Fill(slot, selected ? new Color(.29f, .42f, .24f) : hovered ? new Color(.36f, .36f, .36f) : new Color(.23f, .23f, .23f));
                if (item != null)
                {
                    // An invisible button covering the slot queues the selection command with the
                    // clicked item.
                    if (GUI.Button(slot, "", GUIStyle.none)) Queue(books ? 3 : 2, item);
                    if (source[i].Preview != null) GUI.DrawTexture(new Rect(slot.x + 2, slot.y + 2, 22, 22), source[i].Preview, ScaleMode.ScaleToFit, true);
                    string name = HeroItems.Name(item, ModText.Russian);
                    if (hovered) hover = name;
                    // Names longer than 38 characters are cut to 35 characters plus "...". The
                    // hover text keeps the full name.
                    string shown = name.Length > 38 ? name.Substring(0, 35) + "..." : name;
                    MinecraftUi.Text(new Rect(slot.x + 28, slot.y + 7, slot.width - 31, 14), shown, 1f, false);
                }
            }
            if (items.Count == 0) MinecraftUi.Text(new Rect(rect.x + 8, rect.y + (rect.height - 40) * 0.5f, rect.width - 16, 40), books ? T("Нет зачарованных книг.", "No enchanted books.") : T("Нет подходящих предметов.", "No compatible items."), 1.3f, true);
            if (MinecraftUi.Button(new Rect(rect.x, rect.y + rect.height + 6, 54, 22), "<", false)) Queue(books ? 7 : 5);
            MinecraftUi.Text(new Rect(rect.x + 60, rect.y + rect.height + 11, rect.width - 120, 14), (page + 1) + " / " + (pages + 1), 1f, true);
            if (MinecraftUi.Button(new Rect(rect.x + rect.width - 54, rect.y + rect.height + 6, 54, 22), ">", false)) Queue(books ? 8 : 6);
        }
        /// <summary>
        /// Holds a transaction whose book could not be returned. While it is set, enchanting is
        /// blocked and Tick retries the return.
        /// </summary>
        private static AnvilTransaction recovery;
        private static readonly LoadoutPause pause = new LoadoutPause();
        private static MineBlock anvil, hint; private static ENT_Player owner; private static Item selectedTool, selectedBook, queuedItem;
        /// <summary>
        /// action is 0 when nothing is queued. Otherwise it holds one of the Apply command codes.
        /// </summary>
        private static int openedFrame, queuedFrame, action, toolPage, bookPage; private static string notice = "";
        private static float nextRecovery;
        private static InventoryModels models = new InventoryModels(), bookModels = new InventoryModels();
        /// <summary>
        /// Picks the Russian or English text according to the mod's language setting.
        /// </summary>
        private static string T(string ru, string en) { return ModText.Russian ? ru : en; }
    }
    internal static class AnvilModelData
    {
        internal static readonly float[][] Faces =
        {
            new[] { -.375f,-.5f,.375f,.125f,.125f,-.375f,-.5f,-.375f,.125f,.875f, .375f,-.5f,-.375f,.017857144f,.875f, .375f,-.5f,.375f,.017857144f,.125f },
            new[] { -.375f,-.25f,-.375f,.26785713f,.125f, -.375f,-.25f,.375f,.26785713f,.875f, .375f,-.25f,.375f,.16071428f,.875f, .375f,-.25f,-.375f,.16071428f,.125f },
            new[] { .375f,-.25f,-.375f,.30357143f,.25f, .375f,-.5f,-.375f,.30357143f,0f, -.375f,-.5f,-.375f,.4107143f,0f, -.375f,-.25f,-.375f,.4107143f,.25f },
            new[] { -.375f,-.25f,.375f,.44642857f,.25f, -.375f,-.5f,.375f,.44642857f,0f, .375f,-.5f,.375f,.5535714f,0f, .375f,-.25f,.375f,.5535714f,.25f },
            new[] { -.375f,-.25f,-.375f,.5714286f,.125f, -.375f,-.5f,-.375f,.60714287f,.125f, -.375f,-.5f,.375f,.60714287f,.875f, -.375f,-.25f,.375f,.5714286f,.875f },
            new[] { .375f,-.25f,.375f,.71428573f,.875f, .375f,-.5f,.375f,.75f,.875f, .375f,-.5f,-.375f,.75f,.125f, .375f,-.25f,-.375f,.71428573f,.125f },
            new[] { -.25f,-.1875f,-.3125f,.25f,.1875f, -.25f,-.1875f,.3125f,.25f,.8125f, .25f,-.1875f,.3125f,.17857143f,.8125f, .25f,-.1875f,-.3125f,.17857143f,.1875f },
            new[] { .25f,-.1875f,-.3125f,.32142857f,.3125f, .25f,-.25f,-.3125f,.32142857f,.25f, -.25f,-.25f,-.3125f,.39285713f,.25f, -.25f,-.1875f,-.3125f,.39285713f,.3125f },
            new[] { -.25f,-.1875f,.3125f,.4642857f,.3125f, -.25f,-.25f,.3125f,.4642857f,.25f, .25f,-.25f,.3125f,.53571427f,.25f, .25f,-.1875f,.3125f,.53571427f,.3125f },
            new[] { -.25f,-.1875f,-.3125f,.60714287f,.1875f, -.25f,-.25f,-.3125f,.6160714f,.1875f, -.25f,-.25f,.3125f,.6160714f,.8125f, -.25f,-.1875f,.3125f,.60714287f,.8125f },
            new[] { .25f,-.1875f,.3125f,.75f,.8125f, .25f,-.25f,.3125f,.7589286f,.8125f, .25f,-.25f,-.3125f,.7589286f,.1875f, .25f,-.1875f,-.3125f,.75f,.1875f },
            new[] { .125f,.125f,-.25f,.3392857f,.625f, .125f,-.1875f,-.25f,.3392857f,.3125f, -.125f,-.1875f,-.25f,.375f,.3125f, -.125f,.125f,-.25f,.375f,.625f },
            new[] { -.125f,.125f,.25f,.48214287f,.625f, -.125f,-.1875f,.25f,.48214287f,.3125f, .125f,-.1875f,.25f,.51785713f,.3125f, .125f,.125f,.25f,.51785713f,.625f },
            new[] { -.125f,.125f,-.25f,.6160714f,.25f, -.125f,-.1875f,-.25f,.66071427f,.25f, -.125f,-.1875f,.25f,.66071427f,.75f, -.125f,.125f,.25f,.6160714f,.75f },
            new[] { .125f,.125f,.25f,.7589286f,.75f, .125f,-.1875f,.25f,.8035714f,.75f, .125f,-.1875f,-.25f,.8035714f,.25f, .125f,.125f,-.25f,.7589286f,.25f },
            new[] { -.3125f,.125f,.5f,.116071425f,0f, -.3125f,.125f,-.5f,.116071425f,1f, .3125f,.125f,-.5f,.026785715f,1f, .3125f,.125f,.5f,.026785715f,0f },
            new[] { -.3125f,.5f,-.5f,.97321427f,0f, -.3125f,.5f,.5f,.97321427f,1f, .3125f,.5f,.5f,.8839286f,1f, .3125f,.5f,-.5f,.8839286f,0f },
            new[] { .3125f,.5f,-.5f,.3125f,1f, .3125f,.125f,-.5f,.3125f,.625f, -.3125f,.125f,-.5f,.4017857f,.625f, -.3125f,.5f,-.5f,.4017857f,1f },
            new[] { -.3125f,.5f,.5f,.45535713f,1f, -.3125f,.125f,.5f,.45535713f,.625f, .3125f,.125f,.5f,.54464287f,.625f, .3125f,.5f,.5f,.54464287f,1f },
            new[] { -.3125f,.5f,-.5f,.66071427f,0f, -.3125f,.125f,-.5f,.71428573f,0f, -.3125f,.125f,.5f,.71428573f,1f, -.3125f,.5f,.5f,.66071427f,1f },
            new[] { .3125f,.5f,.5f,.8035714f,1f, .3125f,.125f,.5f,.85714287f,1f, .3125f,.125f,-.5f,.85714287f,0f, .3125f,.5f,-.5f,.8035714f,0f }
        };
    }
    internal static class AnvilCageRules
    {
        internal const float FallRate = 2.7f, FirstAboveRoof = 32f, SecondAboveRoof = 36f, GravityScale = .40f;
        /// <summary>
        /// Returns true for every column except x = 0, z = 0.
        /// </summary>
        internal static bool RoofAt(int x, int z) { return x != 0 || z != 0; }
        /// <summary>
        /// Returns true when the contact point is above the floor. It also returns true when the
        /// contact distance is within 0.003 while the lowest point is more than 0.003 above the
        /// floor.
        /// </summary>
        internal static bool IgnoreNativeContact(float pointY, float distance, float lowestY, float floorY)
        {
            return pointY > floorY || (distance <= .003f && lowestY > floorY + .003f);
        }
    }
    internal static class AnvilDamageRules
    {
        internal const float HealthFraction = .45f;
        /// <summary>
        /// Returns 45% of a positive, finite maximum: a maximum of 20 gives 9. Zero, negative, NaN
        /// or infinite input gives 0.
        /// </summary>
        internal static float Amount(float maximum)
        {
            return maximum > 0 && !float.IsInfinity(maximum) && !float.IsNaN(maximum) ? maximum * HealthFraction : 0;
        }
    }
    internal sealed class AnvilFallCycle
    {
        internal bool Falling { get; private set; }
        internal bool HitConsumed { get; private set; }
        internal float Speed { get; private set; }
        /// <summary>
        /// Calling Begin again during a fall does nothing, so speed and the hit flag are not reset
        /// halfway through.
        /// </summary>
        internal void Begin() { if (Falling) return; Falling = true; HitConsumed = false; Speed = 0; }
        /// <summary>
        /// Speed grows by 18 × scale per second, up to 40 × scale, and the return value is the
        /// distance for this step. From rest with scale 1 and delta 0.1, speed becomes 1.8 and the
        /// step is 0.18. Invalid input returns 0 and leaves speed unchanged.
        /// </summary>
        internal float Step(float delta, float scale)
        {
            if (!Falling || delta <= 0 || scale <= 0 || float.IsNaN(delta) || float.IsInfinity(delta)) return 0;
            Speed = Math.Min(40 * scale, Speed + 18f * scale * delta);
            return Speed * delta;
        }
        /// <summary>
        /// Allows at most one hit per fall. HitConsumed stays set after Land until the next Begin.
        /// </summary>
        internal bool TryHit(bool sweptOverlap) { if (!Falling || HitConsumed || !sweptOverlap) return false; HitConsumed = true; return true; }
        internal void Land() { Falling = false; Speed = 0; }
    }
    internal sealed class AnvilPlayerRelease
    {
        internal bool Ignoring { get; private set; }
        /// <summary>
        /// Records whether the player was overlapping the anvil when it landed.
        /// </summary>
        internal void Land(bool playerOverlaps) { Ignoring = playerOverlaps; }
        /// <summary>
        /// Returns true exactly once: on the first check after landing in which the player no
        /// longer overlaps.
        /// </summary>
        internal bool Check(bool playerOverlaps)
        {
            if (!Ignoring || playerOverlaps) return false;
            Ignoring = false; return true;
        }
        internal void Clear() { Ignoring = false; }
    }
    /// <summary>
    /// Single use: busy blocks re-entry during TryApply, committed blocks a second apply, and a
    /// retained RecoveryBook also blocks further attempts.
    /// </summary>
    internal sealed class AnvilTransaction
    {
        private bool busy, committed;
        internal Item RecoveryBook { get; private set; }
        internal bool Committed { get { return committed; } }
        internal static AnvilResult Preview(Item tool, Item book, out HeroProfile next)
        {
            next = null;
            // Checks run in a fixed order, so the first failing check decides the result. Choosing
            // the same item as both tool and book counts as MissingItem.
            if (tool == null || book == null || tool.hasBeenDestroyed || book.hasBeenDestroyed || tool == book) return AnvilResult.MissingItem;
            var enchantment = EnchantBooks.Read(book);
            // The book must be a stack of exactly one.
            if (enchantment == null || StackData.Count(book) != 1) return AnvilResult.NotBook;
            HeroKind kind;
            if (!EnchantRules.Kind(tool.prefabName, out kind) || !EnchantRules.Compatible(kind, enchantment.Kind)) return AnvilResult.Incompatible;
            // EnchantRules.Upgrade returns null when the enchantment would not improve the item,
            // which maps to NoUpgrade.
            next = EnchantRules.Upgrade(tool.prefabName, HeroItems.Read(tool), enchantment);
            return next != null ? AnvilResult.Success : AnvilResult.NoUpgrade;
        }
        /// <summary>
        /// The steps are: preview, inventory and level checks, remove the book, check for changes,
        /// spend the level, write the data, commit, then destroy the book. The original data, name
        /// and XP total are captured first so finally can roll back.
        /// </summary>
        internal AnvilResult TryApply(Item tool, Item book, Func<Item, bool> contains, Func<Item, bool> remove, Func<Item, bool> give)
        {
            if (busy || committed || RecoveryBook != null) return AnvilResult.AlreadyCommitted;
            busy = true;
            var originalData = tool == null ? null : tool.data;
            string oldName = tool == null ? null : tool.itemName;
            int transactionXpTotal = MinecraftExperience.Total;
            bool bookRemoved = false, levelSpent = false;
            try
            {
                HeroProfile next;
                var preview = Preview(tool, book, out next);
                if (preview != AnvilResult.Success) return preview;
                if (!contains.Invoke(tool) || !contains.Invoke(book) || tool.HasTag("unpurchased") || book.HasTag("unpurchased")) return AnvilResult.MissingItem;
                if (MinecraftExperience.Level < 1) return AnvilResult.NoLevel;
                var enchanted = HeroItems.EnchantedData(tool, next);
                // Set before remove is called, so finally still checks whether the book must be
                // returned even if remove throws.
                bookRemoved = true;
                if (!remove.Invoke(book) || contains.Invoke(book)) return AnvilResult.TransferRejected;
                // After the book is removed, the tool must still be in the inventory with the same
                // data reference, and total XP must be unchanged. Otherwise the result is Changed
                // and the book is given back.
                if (!contains.Invoke(tool) || tool.hasBeenDestroyed || book.hasBeenDestroyed || tool.data != originalData || MinecraftExperience.Total != transactionXpTotal) return AnvilResult.Changed;
                if (!MinecraftExperience.TrySpendLevel()) return AnvilResult.NoLevel;
                levelSpent = true;
                // If setting the data or name throws here, levelSpent is already true, so finally
                // restores the data, the name and the XP total.
                tool.data = enchanted;
                tool.itemName = HeroItems.Name(tool, ModText.Russian);
                committed = true;
                // After commit the book is emptied and destroyed. An exception from Destroy is
                // ignored and the result stays Success.
                StackData.Set(book, 0);
                try { book.Destroy(false); } catch (Exception) { }
                return AnvilResult.Success;
            }
            catch (Exception) { return AnvilResult.Failed; }
            finally
            {
                if (!committed)
                {
                    if (tool != null && levelSpent) { tool.data = originalData; tool.itemName = oldName; MinecraftExperience.Load(transactionXpTotal); }
                    // Only a removed, undestroyed book that is missing from the inventory is given
                    // back. If giving fails or throws and the book is still missing, it is kept in
                    // RecoveryBook.
                    if (bookRemoved && !book.hasBeenDestroyed && !SafeContains(contains, book))
                    {
                        try { if (!give.Invoke(book) && !SafeContains(contains, book)) RecoveryBook = book; }
                        catch (Exception) { if (!SafeContains(contains, book)) RecoveryBook = book; }
                    }
                }
                busy = false;
            }
        }
        /// <summary>
        /// A contains call that throws counts as "not contained", which sends the book down the
        /// give-back and recovery path.
        /// </summary>
        private static bool SafeContains(Func<Item, bool> contains, Item item)
        {
            try { return contains.Invoke(item); } catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns true when no book is retained or the give succeeds. Otherwise it keeps the book
        /// and returns false so the caller retries later.
        /// </summary>
        internal bool Recover(Func<Item, bool> give)
        {
            if (RecoveryBook == null) return true;
            try { if (!give.Invoke(RecoveryBook)) return false; RecoveryBook = null; return true; }
            catch (Exception) { return false; }
        }
    }
}
