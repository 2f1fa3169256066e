/*
 * Runs the modal chest screen: opening the chest the player aims at, moving items between chest
 * slots and the player's hands, and drawing the panel. TryUse opens it for every store the world
 * returns for the aimed block, begins the pause and marks each store Opened so its lid animates.
 * Draw, in the GUI pass, only records a numbered action through Queue. Tick, once per frame,
 * applies that action on a later frame and closes the screen when the player, the stores or the
 * pause stop being valid. Cancel undoes what TryUse set, and Dispose also clears ender storage,
 * pending drops and models.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal static class LootChestMenu
    {
        private static readonly LoadoutPause pause = new LoadoutPause();
        private static readonly List<LootChestContents> stores = new List<LootChestContents>();
        private static InventoryModels models = new InventoryModels();
        private static MineBlock hint;
        internal static bool Open { get; private set; }
        private static ENT_Player owner;
        /// <summary>
        /// Frame on which the screen opened; key input on that frame is ignored, so the key that
        /// opened the screen cannot also close it.
        /// </summary>
        private static int openedFrame;
        /// <summary>
        /// One pending action code and the frame it was queued on: 1 closes, 2 takes all, 3 and 4
        /// store the left or right hand, and 100 and above take one slot.
        /// </summary>
        private static int queued, queuedFrame;
        private static string notice = "";
        private static Vector3 soundPosition;
        private static string T(string ru, string en) { return ModText.Russian ? ru : en; }

        internal static bool TryUse(ENT_Player player, float reach)
        {
            // While the screen is open, the use counts as handled without any further checks.
            if (Open) return true;
            if (player == null || player.dead || !MineKnucklePlugin.GameplayReady() ||
                !ModKeybinds.DownOrDefault("chest", KeyCode.E)) return false;
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            // Reach is capped at 4 units, whatever the caller passes.
            Aim aim = plugin.World.GetAim(player, Mathf.Min(reach, 4f), true, 0);
            if (aim.Target == null || !BlockPalette.IsChest(aim.Target.Kind)) return false;
            // This may hold more than one store; Draw titles a screen with several stores as a
            // large chest.
            List<LootChestContents> contents = plugin.World.ChestStores(aim.Target);
            // Opening fails if another modal or an external menu is up, or if the pause cannot
            // begin.
            if (contents.Count == 0 || MinecraftUi.ModalActive || MineKnucklePlugin.ExternalMenuOpen ||
                !pause.Begin(true)) return false;
            stores.Clear(); stores.AddRange(contents);
            owner = player; Open = true; MinecraftUi.ModalActive = true;
            openedFrame = Time.frameCount; queued = 0; notice = "";
            soundPosition = aim.Target.transform.position;
            foreach (LootChestContents store in stores) store.Opened = true;
            MinecraftAudio.Creature("lucky126_chest_open", soundPosition, .5f, 1);
            return true;
        }

        internal static void Tick()
        {
            // The ender storage owner and pending drops are updated every frame, whether the
            // screen is open or not.
            EnderChestStorage.KeepOwner(ENT_Player.GetPlayer());
            LootChestDrops.Tick();
            hint = null;
            // While closed, Tick only works out which chest or dragon egg the player aims at, for
            // the hint Draw shows.
            if (!Open)
            {
                MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
                ENT_Player playerHint = ENT_Player.GetPlayer();
                if (plugin != null && plugin.World.Ready && MineKnucklePlugin.GameplayReady())
                {
                    Aim aim = plugin.World.GetAim(playerHint, Mathf.Min(plugin.BuildReach, 4f), true, 0);
                    if (aim.Target != null && (BlockPalette.IsChest(aim.Target.Kind) ||
                        aim.Target.Kind == BlockKind.DragonEgg)) hint = aim.Target;
                }
                return;
            }
            // The screen stays valid only for the player who opened it, still alive, with the
            // pause held, an inventory present and every store active and enabled; otherwise it is
            // cancelled.
            bool valid = owner != null && !owner.dead && owner == ENT_Player.GetPlayer() &&
                pause.Valid && Inventory.instance != null;
            foreach (LootChestContents store in stores)
                if (store == null || !store.isActiveAndEnabled) valid = false;
            if (!valid || !MineKnucklePlugin.Instance.ModEnabled) { Cancel(); return; }
            // An action is applied only on a frame after the one it was queued on, so clicks from
            // Draw run in the next Tick; Apply may close the screen, which ends this Tick.
            if (queued != 0 && Time.frameCount > queuedFrame) { int action = queued; queued = 0; Apply(action); if (!Open) return; }
            if (Time.frameCount > openedFrame && (Input.GetKeyDown(KeyCode.Escape) ||
                ModKeybinds.DownOrDefault("chest", KeyCode.E))) Queue(1);
            // The cursor is unlocked and shown again on every frame while the screen is open.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        private static void Queue(int action)
        {
            // The first action queued wins; later ones are dropped until it is applied, and
            // nothing is accepted on the opening frame.
            if (queued == 0 && Time.frameCount > openedFrame) { queued = action; queuedFrame = Time.frameCount; }
        }

        private static void Give(Item item)
        {
            ItemTransfer.TryGive(item);
        }

        private static void Remove(Item item)
        {
            ItemTransfer.TryRemove(item);
        }

        private static void Apply(int action)
        {
            if (action == 1) { Cancel(); return; }
            bool success = false, rejected = false;
            // Take all tries each occupied slot; success and rejected can both end up true, and
            // then the rejection notice is the one shown.
            if (action == 2)
            {
                foreach (LootChestContents store in stores)
                    for (int slot = 0; slot < 27; slot++)
                        if (store.Slots.Items[slot] != null && !store.Slots.Items[slot].hasBeenDestroyed)
                        {
                            bool moved = store.Slots.Take(slot, Give, ItemTransfer.Contains);
                            success |= moved; rejected |= !moved;
                        }
            }
            else if (action == 3 || action == 4)
            {
                // Action 3 reads hand 0 and action 4 reads hand 1, matching the left and right
                // buttons in Draw.
                Item held = ItemTransfer.Held(action - 3);
                if (!ItemTransfer.Eligible(held))
                {
                    notice = T("В выбранной руке нужен предмет мода.", "The selected hand must hold a mod item.");
                    return;
                }
                // The held item goes into the first store that has an empty slot; with no free
                // slot anywhere, the action counts as rejected.
                foreach (LootChestContents store in stores)
                    if (store.Slots.Empty() >= 0)
                    {
                        success = store.Slots.Put(held, Remove, ItemTransfer.Contains);
                        break;
                    }
                rejected = !success;
            }
            else if (action >= 100)
            {
                int index = action - 100;
                // Example: action 130 gives index 30, which is slot 3 of the second store.
                int chestIndex = index / 27, slot = index % 27;
                if (chestIndex < stores.Count)
                {
                    success = stores[chestIndex].Slots.Take(slot, Give, ItemTransfer.Contains);
                    rejected = !success;
                }
            }
            // The Done notice appears only when something moved and nothing was rejected; when
            // neither happened, the notice is emptied.
            notice = rejected ? T("Нет места или передача отклонена. Предмет сохранён.",
                "No room or transfer rejected. Item retained.") : success ? T("Готово.", "Done.") : "";
            if (success)
            {
                MineKnucklePlugin.Instance.RefreshLoadout();
                MinecraftAudio.Pickup(soundPosition);
            }
        }

        internal static void CloseIfContains(LootChestContents chest)
        {
            if (Open && stores.Contains(chest)) Cancel();
        }

        internal static void Cancel()
        {
            hint = null;
            if (!Open) return;
            Open = false; queued = 0;
            foreach (LootChestContents store in stores) if (store != null) store.Opened = false;
            stores.Clear();
            MinecraftUi.ModalActive = false; pause.Dispose();
            if (owner != null && !owner.dead) owner.FreezeInputForTime(.15f);
            owner = null;
            MinecraftAudio.Creature("lucky126_chest_close", soundPosition, .5f, 1);
        }

        internal static void Dispose()
        {
            Cancel();
            EnderChestStorage.Clear();
            LootChestDrops.Clear();
            // The models object is disposed and replaced, leaving a fresh one for the next open.
            models.Dispose(); models = new InventoryModels();
        }

        internal static void Draw()
        {
            // While closed, Draw shows only the key hint for the aimed chest or egg, and only when
            // the key is bound.
            if (!Open)
            {
                KeyCode key = ModKeybinds.GetOrDefault("chest", KeyCode.E);
                if (hint != null && key != KeyCode.None && MineKnucklePlugin.GameplayReady())
                    MinecraftUi.Text(new Rect(Screen.width * .3f, Screen.height * .58f,
                        Screen.width * .4f, 24), key + (hint.Kind == BlockKind.DragonEgg ?
                        T(" — Телепортировать яйцо", " — Teleport egg") :
                        T(" — Открыть сундук", " — Open chest")), 2, true);
                return;
            }
            Matrix4x4 oldMatrix = GUI.matrix;
            bool oldEnabled = GUI.enabled;
            try
            {
                int rows = stores.Count * 3;
                const float panelWidth = 348;
                float panelHeight = rows * 30 + 166;
                // Whole-number UI scale that fits the panel plus a 12-unit margin. Example: one
                // chest gives a panel height of 256, and 1920 by 1080 gives min(5.33, 4.03),
                // floored to 4. The half scale is used only when even scale 1 does not fit.
                float scale = Mathf.Max(.5f, Mathf.Floor(Mathf.Min(
                    Screen.width / (panelWidth + 12), Screen.height / (panelHeight + 12))));
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
                float viewWidth = Screen.width / scale, viewHeight = Screen.height / scale;
                float left = (viewWidth - panelWidth) / 2, top = (viewHeight - panelHeight) / 2;
                MinecraftUi.Fill(new Rect(0, 0, viewWidth, viewHeight),
                    new Color(0, 0, 0, .66f));
                MinecraftUi.Fill(new Rect(left, top, panelWidth, panelHeight),
                    new Color(.76f, .76f, .76f));
                MinecraftUi.Fill(new Rect(left + 2, top + 2, panelWidth - 4, panelHeight - 4),
                    new Color(.15f, .15f, .15f));
                MinecraftUi.Text(new Rect(left + 12, top + 8, panelWidth - 24, 18),
                    stores.Count > 0 && stores[0].Shared ? T("Эндер-сундук", "Ender chest") :
                    stores.Count > 1 ? T("Большой сундук", "Large chest") : T("Сундук", "Chest"),
                    1.5f, true);

                // Builds a display entry for every occupied slot; empty or destroyed slots stay
                // null and are drawn as bare slots.
                HotbarSlot[] visual = new HotbarSlot[stores.Count * 27];
                for (int i = 0; i < visual.Length; i++)
                {
                    Item item = stores[i / 27].Slots.Items[i % 27];
                    if (item == null || item.hasBeenDestroyed) continue;
                    BlockKind kind;
                    bool block = ItemCatalog.TryKind(item.prefabName, out kind);
                    visual[i] = new HotbarSlot {
                        Item = item, Name = item.itemName, Blocks = block, Kind = kind,
                        Pickaxe = item.prefabName == "WK_MineKnuckleDiamondPickaxe",
                        Count = ItemCatalog.IsStack(item.prefabName) ? StackData.Count(item) : 1,
                        Icon = item.normalSprite };
                }
                models.Refresh(visual);
                string hover = null;
                for (int slot = 0; slot < visual.Length; slot++)
                {
                    // Slots from every store run on in one grid of nine per row, 30 units apart,
                    // so the second store starts on the fourth row.
                    Rect area = new Rect(left + 39 + slot % 9 * 30, top + 32 + slot / 9 * 30, 28, 28);
                    bool hovered = area.Contains(Event.current.mousePosition);
                    MinecraftUi.Fill(area, hovered ? new Color(.52f, .52f, .52f) : new Color(.32f, .32f, .32f));
                    MinecraftUi.Fill(new Rect(area.x + 1, area.y + 1, 26, 1), new Color(.12f, .12f, .12f));
                    HotbarSlot entry = visual[slot];
                    if (entry == null) continue;
                    // Buttons only queue actions; Tick applies them later.
                    if (GUI.Button(area, "", GUIStyle.none)) Queue(100 + slot);
                    if (entry.Preview != null)
                        GUI.DrawTexture(new Rect(area.x + 3, area.y + 2, 22, 22), entry.Preview,
                            ScaleMode.ScaleToFit, true);
                    if (entry.Count > 1)
                        MinecraftUi.Text(new Rect(area.x + 1, area.y + 19, 25, 8), entry.Count.ToString(), 1);
                    if (hovered) hover = ModText.Get(entry.Name) + " ×" + entry.Count;
                }
                float rowTop = top + 32 + rows * 30;
                MinecraftUi.Text(new Rect(left + 12, rowTop + 1, panelWidth - 24, 14),
                    hover ?? T("Нажми на предмет, чтобы забрать стак.", "Click an item to take its stack."), 1);
                if (MinecraftUi.Button(new Rect(left + 84, rowTop + 19, 180, 22),
                    T("Забрать всё", "Take all"), false, false)) Queue(2);
                for (int hand = 0; hand < 2; hand++)
                {
                    Item held = ItemTransfer.Held(hand);
                    float x = left + 12 + hand * 168;
                    MinecraftUi.Text(new Rect(x, rowTop + 47, 156, 12), held == null ?
                        T("Пусто", "Empty") : ModText.Get(held.itemName), 1);
                    // A store button is usable only when its hand holds an eligible item.
                    GUI.enabled = oldEnabled && ItemTransfer.Eligible(held);
                    if (MinecraftUi.Button(new Rect(x, rowTop + 62, 156, 22),
                        hand == 0 ? T("Из левой руки", "Store left hand") :
                        T("Из правой руки", "Store right hand"), false, false)) Queue(3 + hand);
                }
                GUI.enabled = oldEnabled;
                MinecraftUi.Text(new Rect(left + 10, rowTop + 89, panelWidth - 20, 13), notice, 1);
                if (MinecraftUi.Button(new Rect(left + 84, rowTop + 107, 180, 22),
                    T("Вернуться в игру", "Return to game"), false, false)) Queue(1);
            }
            finally { GUI.matrix = oldMatrix; GUI.enabled = oldEnabled; }
        }
    }
}
