/*
 * Runs a developer-only journal for testing lucky-block events and potions. It is an IMGUI menu
 * that pauses play and lets the tester cycle or pick an event, receive test items, and mark each
 * entry with a status and a note. Tick runs every frame: it reads hotkeys, carries out button
 * actions one frame after they were queued, and equips a given item once the menu has closed and
 * gameplay is ready. Draw renders the menu while Open, and DrawHud shows a small banner while it
 * is closed. Each successful change to progress is written straight back through Save, and Choose
 * applies the selection and the [OK] filter to event picks.
 */
namespace MineKnuckle {
/// <summary>
/// Read-only snapshot of one journal entry as returned by progress.Get. The menu reads its status,
/// note, opening count and last outcome.
/// </summary>
internal sealed class LuckyTestRecord {
internal readonly string Id;
internal readonly LuckyTestStatus Status;
internal readonly string Note;
internal readonly int CountOpened;
internal readonly bool AutoSeen;
internal readonly bool HasResult;
internal readonly bool LastSuccess;
internal readonly string LastResult;

internal LuckyTestRecord(string id, LuckyTestStatus status, string note, int countOpened,
    bool autoSeen, bool hasResult, bool lastSuccess, string lastResult) {
    Id = id; Status = status; Note = note; CountOpened = countOpened; AutoSeen = autoSeen;
    HasResult = hasResult; LastSuccess = lastSuccess; LastResult = lastResult;
}
}

/// <summary>
/// Owns a LoadoutPause for as long as it is open. Dispose goes through Suspend and Close, which
/// release that pause and drop any item still waiting to be equipped.
/// </summary>
internal sealed class LuckyTestMenu : System.IDisposable {
readonly MineKnucklePlugin plugin;
readonly BepInEx.Configuration.ConfigEntry<string> selected;
readonly BepInEx.Configuration.ConfigEntry<string> progressConfig;
readonly LuckyTestProgress progress;
readonly ModKeybinds keys;
/// <summary>
/// Begin is called when the menu opens, Valid is checked every tick, and Dispose is called in
/// Close.
/// </summary>
readonly LoadoutPause pause = new LoadoutPause();
readonly MinecraftNoteInput note = new MinecraftNoteInput();
/// <summary>
/// queued holds a deferred action: 0 none, 1 give lucky blocks or the chosen potion, 2 give the
/// pickaxe, 4 clear scenes, and any other value closes with resume. openedFrame and queuedFrame
/// hold the frame numbers that gate when input is accepted and when the action runs.
/// </summary>
int openedFrame, queuedFrame, queued, page, potionIndex;
bool showAll, bindings, potions;
string notice = "", lastEvent = "";
/// <summary>
/// Item given by Give and kept until Tick finds the menu closed and gameplay ready, then equipped.
/// </summary>
Item pendingEquip;
/// <summary>
/// Set by the constructor when the stored selection failed validation. The next Show reports it
/// once and clears it.
/// </summary>
bool invalidSavedSelection;
internal bool Open { get; private set; }
/// <summary>
/// Without developer access this is always "Random". Otherwise the stored value is validated again
/// on every read.
/// </summary>
internal string Selection {
    get { return !DeveloperAccess.Enabled ? "Random" : LuckyRules.ValidateSelection(selected.Value); }
}

static string T(string ru, string en) { return ModText.Russian ? ru : en; }

/// <summary>
/// Loads the journal from the saved string, or from an empty string when no config entry is given.
/// It seeds initial feedback once, writes back a validated selection, and may move off an already
/// passed event.
/// </summary>
internal LuckyTestMenu(MineKnucklePlugin plugin, BepInEx.Configuration.ConfigEntry<string> selected,
    ModKeybinds keys, BepInEx.Configuration.ConfigEntry<string> savedProgress = null) {
    this.plugin = plugin;
    this.selected = selected;
    this.keys = keys;
    progressConfig = savedProgress;
    progress = new LuckyTestProgress(savedProgress == null ? "" : savedProgress.Value);
    // Saved straight away so the seeded feedback persists even if nothing else changes this
    // session.
    bool seeded = progress.SeedInitialFeedbackOnce();
    if (seeded)
        Save();
    string valid;
    invalidSavedSelection = !LuckyRules.TryValidateSelection(selected.Value, out valid);
    // Writing back the validated value means an unusable saved id is replaced in config right
    // away, not on every read.
    selected.Value = valid;
    // Only on the seeding run: if passed events are skipped and the selection is already passed,
    // selection moves to the next included event after Random.
    if (seeded && !progress.IncludePassed && progress.Get(valid).Status == LuckyTestStatus.Passed)
        selected.Value = LuckyRules.Next("Random", Include);
}

/// <summary>
/// Filter shared by cycling and random choice. With IncludePassed off, entries marked Passed are
/// left out, while a manual Select still reaches them.
/// </summary>
bool Include(string id) {
    return progress.IncludePassed || progress.Get(id).Status != LuckyTestStatus.Passed;
}

/// <summary>
/// Developer access uses the current selection and the pass filter. Everyone else gets an
/// unfiltered random event.
/// </summary>
internal LuckyEventDefinition Choose(int luck, System.Func<double> random) {
    return DeveloperAccess.Enabled ? LuckyRules.Choose(Selection, luck, random, Include)
        : LuckyRules.Choose("Random", luck, random);
}
internal string EmptyQueueMessage {
    get { return T("Всё проверено! Выбери событие вручную или включи повторы [OK].",
        "All tested! Select an event manually or include [OK] repeats."); }
}
/// <summary>
/// Does nothing without a config entry, so progress then lives only for this session.
/// </summary>
void Save() { if (progressConfig != null) progressConfig.Value = progress.Save(); }
/// <summary>
/// Developer-only. Saves only when RecordOpening reports a change, and remembers the id for the
/// HUD's "Last" line only when the opening succeeded.
/// </summary>
internal void Record(string id, bool success, string reason) {
    if (!DeveloperAccess.Enabled)
        return;
    if (progress.RecordOpening(id, success, reason)) {
        if (success)
            lastEvent = id;
        Save();
    }
}
/// <summary>
/// True only when the mod, registry and world are ready and a living player is in a game that is
/// not loading. Giving items and the give buttons depend on it.
/// </summary>
bool Live { get {
    return plugin.ModEnabled && plugin.Registry.Ready && plugin.World.Ready && Inventory.instance != null &&
        ENT_Player.GetPlayer() != null && !ENT_Player.GetPlayer().dead && CL_GameManager.gMan != null &&
        CL_GameManager.IsInGame() && !CL_GameManager.IsLoading();
} }

/// <summary>
/// If the menu is already open, this only switches between the events and key-binding pages.
/// Otherwise it opens only when no other modal or external menu is up and the pause agrees to
/// begin.
/// </summary>
internal void Show(bool keyPage = false) {
    if (!DeveloperAccess.Enabled)
        return;
    if (Open) {
        bindings = keyPage;
        note.Blur();
        return;
    }
    if (!plugin.ModEnabled || MinecraftUi.ModalActive || MineKnucklePlugin.ExternalMenuOpen)
        return;
    if (!pause.Begin(CL_GameManager.gMan != null && CL_GameManager.IsInGame()))
        return;
    Open = true;
    bindings = keyPage;
    // Queue and the Escape check both need a later frame, so the key press that opened the menu
    // cannot also close it.
    openedFrame = UnityEngine.Time.frameCount;
    queued = 0;
    note.Blur();
    FocusSelection();
    // The invalid-selection warning appears only on the first opening after load.
    notice = invalidSavedSelection ? T("Сохранённый исход недоступен. Включён случайный режим.",
        "The saved event is unavailable. Switched to Random.") : "";
    invalidSavedSelection = false;
    plugin.RefreshLoadout();
}

/// <summary>
/// Per-frame driver. Losing developer access suspends the menu and drops any pending equip.
/// </summary>
internal void Tick(bool inMenu) {
    if (!DeveloperAccess.Enabled) {
        Suspend();
        return;
    }
    // Closes without resume when the mod is turned off, the pause is no longer valid, or a load
    // starts.
    if (Open && (!plugin.ModEnabled || !pause.Valid || (CL_GameManager.gMan != null && CL_GameManager.IsLoading())))
        Close(false);
    // A click or key seen on frame N runs no earlier than frame N+1. queued is cleared first, so
    // each action runs once.
    if (queued != 0 && UnityEngine.Time.frameCount > queuedFrame) {
        int action = queued;
        queued = 0;
        if (Open && action == 1) Give(false);
        else if (Open && action == 2) Give(true);
        else if (Open && action == 4) { plugin.ClearLuckyEvents(); notice = T(
            "Сцены убраны. Журнал и выбранное событие сохранены.", "Scenes cleared. Your journal and event selection are unchanged."); }
        else if (Open) Close(true);
    }
    // Focus is read before Escape blurs the note, so that same Escape does not also queue a close
    // below.
    bool typing = note.Focused;
    if (typing && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape))
        note.Blur();
    if (!typing && !keys.InputSuppressed && !plugin.KitMenuOpen && !MinecraftUi.ModalActive && !MineKnucklePlugin.ExternalMenuOpen) {
        // The menu key toggles the menu: it queues a close when open, and opens only from a menu
        // or a live run.
        if (keys.Down("lucky") && (inMenu || Live)) {
            if (Open) Queue(3); else Show();
        } else if (Open && UnityEngine.Time.frameCount > openedFrame && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape)) {
            Queue(3);
        } else if ((!Open || !bindings) && queued == 0 && (Open || MineKnucklePlugin.GameplayReady())) {
            if (keys.Down("luckyNext")) Step(1);
            else if (keys.Down("luckyPrevious")) Step(-1);
        }
    }
    // Reapplied every tick while open, so the cursor stays free for the menu.
    if (Open)
        UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
    if (Open) UnityEngine.Cursor.visible = true;
    // Deferred equip. End runs in finally even if equipping throws, and items destroyed in the
    // meantime are skipped.
    if (!Open && pendingEquip != null && MineKnucklePlugin.GameplayReady()) {
        Item held = pendingEquip; pendingEquip = null;
        HotbarAudio.Begin();
        try {
            if (!held.hasBeenDestroyed)
                HotbarControls.EquipFromLoadout(Inventory.instance, held);
        } finally { HotbarAudio.End(); }
        plugin.RefreshLoadout();
    }
}

/// <summary>
/// The first action in a frame window wins. Requests on the opening frame are ignored.
/// </summary>
void Queue(int action) {
    if (queued == 0 && UnityEngine.Time.frameCount > openedFrame) {
        queued = action; queuedFrame = UnityEngine.Time.frameCount;
    }
}

/// <summary>
/// Stores the validated id, clears any notice, and turns to the page that shows it.
/// </summary>
void Select(string id) {
    selected.Value = LuckyRules.ValidateSelection(id);
    notice = "";
    note.Blur();
    FocusSelection();
}

/// <summary>
/// On the potions page this wraps the potion index. For example, with 10 potions at index 0 and
/// direction -1: (0+10-1)%10 = 9. Otherwise it steps through events using the Include filter.
/// </summary>
void Step(int direction) {
    note.Blur();
    if (Open && potions) {
        potionIndex = (potionIndex + PotionRules.Catalog.Length + direction) % PotionRules.Catalog.Length;
        return;
    }
    string next = direction > 0 ? LuckyRules.Next(Selection, Include) : LuckyRules.Previous(Selection, Include);
    Select(next);
    // Whenever cycling lands on Random, the "All tested" hint is shown.
    if (next == "Random") notice = EmptyQueueMessage;
}

/// <summary>
/// Sets the page to the selection's position in the visible list divided by 10; for example, entry
/// 23 is on page 2. If the selection is not listed, the page is left as it was.
/// </summary>
void FocusSelection() {
    var visible = showAll ? LuckyCatalog.All : LuckyCatalog.Available;
    for (int i = 0; i < visible.Count; i++)
        if (visible[i].Id == Selection) { page = i / 10; return; }
}

/// <summary>
/// Gives 1 pickaxe, 1 potion or 64 lucky blocks. A null result means the registry is not ready, and
/// the menu stays open. On success the menu closes and Tick equips the item on a later frame.
/// </summary>
void Give(bool pickaxe) {
    if (!DeveloperAccess.Enabled)
        return;
    if (!Live) { notice = T("Выдача доступна после начала забега.", "Start a run to receive items."); return; }
    try {
        string id = pickaxe ? "WK_MineKnuckleDiamondPickaxe" :
            potions ? PotionRules.Catalog[potionIndex].Id : ItemCatalog.BlockId(BlockKind.LuckyBlock);
        pendingEquip = plugin.Registry.GiveTestItem(Inventory.instance, id, pickaxe || potions ? 1 : 64);
        if (pendingEquip == null) { notice = T("Предметы ещё загружаются. Попробуй снова.", "Items are still loading. Try again."); return; }
        Close(true);
    } catch (System.Exception e) {
        plugin.Error("Lucky Block test supply", e);
        notice = T("Не удалось выдать предмет. Подробности в журнале.", "Could not give the item. See the mod log.");
    }
}
/// <summary>
/// Safe to call twice. When resuming, player input is frozen for 0.15 s after closing.
/// </summary>
void Close(bool resume) {
    if (!Open)
        return;
    Open = false; queued = 0; note.Blur();
    keys.CancelCapture();
    pause.Dispose();
    ENT_Player player = ENT_Player.GetPlayer();
    if (resume && player != null) player.FreezeInputForTime(0.15f);
    plugin.RefreshLoadout();
}
/// <summary>
/// Closes without resume and forgets any item waiting to be equipped.
/// </summary>
internal void Suspend() { Close(false); pendingEquip = null; }
public void Dispose() { Suspend(); }
/// <summary>
/// Text marker per status. Any other status shows as unchecked.
/// </summary>
static string Badge(LuckyTestStatus status) {
    switch (status) {
        case LuckyTestStatus.Questions: return "[?]";
        case LuckyTestStatus.Passed: return "[OK]";
        default: return "[ ]";
    }
}
/// <summary>
/// Status colour: orange for questions, green for passed, grey otherwise.
/// </summary>
static UnityEngine.Color Tint(LuckyTestStatus status) {
    switch (status) {
        case LuckyTestStatus.Questions: return new UnityEngine.Color(1f, .72f, .3f);
        case LuckyTestStatus.Passed: return new UnityEngine.Color(.5f, 1f, .45f);
        default: return new UnityEngine.Color(.65f, .65f, .65f);
    }
}
/// <summary>
/// Counts over potions or implemented events, depending on the page. Unchecked is the remainder;
/// for example, 30 total, 12 passed and 3 questions gives 15 unchecked.
/// </summary>
string Counts() {
    int good = 0, questions = 0, total = 0;
    if (potions) foreach (var potion in PotionRules.Catalog) {
        Count(potion.Id, ref good, ref questions);
        total++;
    } else foreach (var implemented in LuckyCatalog.Available) {
        Count(implemented.Id, ref good, ref questions);
        total++;
    }
    return T("Работает ", "Passed ") + good + "   |   " + T("Вопросы ", "Questions ") + questions + "   |   " + T("Не проверено ", "Unchecked ") + (total - good - questions);
}
/// <summary>
/// Adds one to good or questions for the entry's status. Other statuses are left to the remainder.
/// </summary>
void Count(string id, ref int good, ref int questions) {
    LuckyTestStatus status = progress.Get(id).Status;
    if (status == LuckyTestStatus.Passed) ++good;
    else if (status == LuckyTestStatus.Questions) ++questions;
}

/// <summary>
/// GUI matrix, depth, colour and enabled state are saved first and restored in finally, including
/// on the early return from the bindings page.
/// </summary>
internal void Draw() {
    if (!DeveloperAccess.Enabled || !Open || !plugin.ModEnabled || MinecraftUi.ModalActive || MineKnucklePlugin.ExternalMenuOpen)
        return;
    var saved = UnityEngine.GUI.matrix;
    int savedDepth = UnityEngine.GUI.depth;
    var savedColor = UnityEngine.GUI.color;
    bool savedEnabled = UnityEngine.GUI.enabled;
    try {
        // Fits a 728x508 area, at no less than .35, and rounds down to whole steps at 1 or more.
        // For 1920x1080: min(2.637, 2.126) = 2.126, floored to 2, giving a 960x540 virtual screen
        // with left 128 and top 30.
        float scale = UnityEngine.Mathf.Max(.35f, UnityEngine.Mathf.Min(UnityEngine.Screen.width / 728f, UnityEngine.Screen.height / 508f));
        if (scale >= 1f)
            scale = UnityEngine.Mathf.Floor(scale);
        float virtualWidth = UnityEngine.Screen.width / scale;
        float virtualHeight = UnityEngine.Screen.height / scale;
        float left = (virtualWidth - 704f) / 2f;
        float top = (virtualHeight - 480f) / 2f;
        UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.Scale(new UnityEngine.Vector3(scale, scale, 1f));
        UnityEngine.GUI.depth = -1100;
        UnityEngine.GUI.color = UnityEngine.Color.white;
        MinecraftUi.Fill(new UnityEngine.Rect(0f, 0f, virtualWidth, virtualHeight),
            new UnityEngine.Color(0f, 0f, 0f, .92f));
        // Controls are disabled while an action is pending and on the frame the menu opened.
        UnityEngine.GUI.enabled = savedEnabled && queued == 0 && UnityEngine.Time.frameCount > openedFrame;
        if (MinecraftUi.Button(new UnityEngine.Rect(left, top, 104f, 22f), T("В игру / назад", "Back / resume")))
            Queue(3);
        if (MinecraftUi.Button(new UnityEngine.Rect(left + 112f, top, 112f, 22f),
            bindings ? T("События", "Events") : T("Клавиши", "Key bindings"))) {
            bindings = !bindings;
            keys.CancelCapture();
            note.Blur();
        }
        if (!bindings) {
            if (MinecraftUi.Button(new UnityEngine.Rect(left + 240f, top, 92f, 22f),
                T("Лаки-блоки", "Lucky blocks"), !potions)) {
                potions = false;
                note.Blur();
            }
            if (MinecraftUi.Button(new UnityEngine.Rect(left + 340f, top, 76f, 22f),
                T("Зелья", "Potions"), potions)) {
                potions = true;
                note.Blur();
            }
            // Clearing scenes needs a live run. Enabled is put back afterwards for the language
            // button.
            UnityEngine.GUI.enabled = UnityEngine.GUI.enabled && Live;
            if (MinecraftUi.Button(new UnityEngine.Rect(left + 432f, top, 210f, 22f),
                T("Убрать сцены и эффекты", "Clear scenes and effects")))
                Queue(4);
            UnityEngine.GUI.enabled = savedEnabled;
        }
        MinecraftUi.LanguageButton(new UnityEngine.Rect(left + 658f, top, 46f, 22f));
        MinecraftUi.Text(new UnityEngine.Rect(left, top + 32f, 704f, 18f),
            bindings ? T("УПРАВЛЕНИЕ MINEKNUCKLE", "MINEKNUCKLE CONTROLS") : T("ЖУРНАЛ ПРОВЕРКИ LUCKY BLOCK", "LUCKY BLOCK TEST JOURNAL"), 1.5f, true);
        if (bindings) {
            keys.Draw(new UnityEngine.Rect(left, top + 65f, 704f, 402f), true);
            return;
        }
        MinecraftUi.Text(new UnityEngine.Rect(left, top + 59f, 704f, 14f), Counts(), 1f, true);
        MinecraftUi.Text(new UnityEngine.Rect(left, top + 78f, 704f, 14f), potions
            ? T("8 эффектов и 2 смеси. Каждое зелье можно выдать отдельно.",
                "8 effects and 2 mixtures. Request any individual potion.")
            : T("Реализовано: ", "Implemented: ") + LuckyCatalog.Available.Count + " / " + LuckyCatalog.All.Count + T(". Выбор повторяется, пока ты его не изменишь.", ". The selected event repeats until you change it."), 1f, true);
        if (MinecraftUi.Button(new UnityEngine.Rect(left, top + 100f, 164f, 22f), "< " +
            keys.Get("luckyPrevious"))) Step(-1);
        if (MinecraftUi.Button(new UnityEngine.Rect(left + 172f, top + 100f, 164f, 22f), keys.Get("luckyNext") + " >")) Step(1);
        bool interfaceEnabled = UnityEngine.GUI.enabled;
        // Random and the show-all toggle do not apply to potions, so they are disabled on that
        // page.
        UnityEngine.GUI.enabled = interfaceEnabled && !potions;
        if (MinecraftUi.Button(new UnityEngine.Rect(left + 352f, top + 100f, 168f, 22f),
            T("Случайное", "Random"), Selection == "Random" && !potions)) Select("Random");
        if (MinecraftUi.Button(new UnityEngine.Rect(left + 528f, top + 100f, 176f, 22f),
            showAll ? T("Все ", "All ") + LuckyCatalog.All.Count : T("Только готовые", "Available only"))) {
            // Toggling the list jumps to the page that holds the selection, or to page 0 if it is
            // not listed.
            showAll = !showAll; page = 0; FocusSelection();
        }
        UnityEngine.GUI.enabled = interfaceEnabled;
        var visible = showAll ? LuckyCatalog.All : LuckyCatalog.Available;
        // Ten rows per page, rounded up, with at least one page; 23 entries give 3 pages. The page
        // is clamped in case the list shrank.
        int pages = potions ? 1 : System.Math.Max(1, (visible.Count + 9) / 10);
        page = System.Math.Max(0, System.Math.Min(pages - 1, page));
        for (int i = 0; i < 10; i++) {
            // Potions always fill the rows from index 0 on a single page.
            int index = potions ? i : page * 10 + i;
            if (index >= (potions ? PotionRules.Catalog.Length : visible.Count)) break;
            string id = potions ? PotionRules.Catalog[index].Id : visible[index].Id;
            string title = potions ? PotionRules.Catalog[index].Name(ModText.Russian) :
                id + "  " + (ModText.Russian ? visible[index].RuName : visible[index].EnName);
            // With show-all, unimplemented events are listed but their rows are disabled and
            // tagged "later".
            bool canSelect = potions || visible[index].Implemented;
            LuckyTestStatus status = progress.Get(id).Status;
            MinecraftUi.Text(new UnityEngine.Rect(left, top + 138f + i * 24, 30f, 20f), Badge(status), 1f, false, Tint(status));
            bool rowEnabled = UnityEngine.GUI.enabled;
            UnityEngine.GUI.enabled = rowEnabled && canSelect;
            if (MinecraftUi.Button(new UnityEngine.Rect(left + 34f, top + 138f + i * 24, 302f, 22f), title + (canSelect ? "" : T(" [позже]", " [later]")),
                potions ? potionIndex == index : Selection == id)) {
                if (potions) { potionIndex = index; note.Blur(); } else Select(id);
            }
            UnityEngine.GUI.enabled = rowEnabled;
        }
        if (!potions) {
            // The page arrows wrap; for example, with 3 pages, "<" from page 0 goes to page 2.
            if (MinecraftUi.Button(new UnityEngine.Rect(left, top + 384f, 50f, 20f), "<")) page = (page + pages - 1) % pages;
            MinecraftUi.Text(new UnityEngine.Rect(left + 56f, top + 384f, 60f, 20f), page + 1 + " / " + pages, 1f, true);
            if (MinecraftUi.Button(new UnityEngine.Rect(left + 116f, top + 384f, 162f, 20f),
                progress.IncludePassed ? T("Повторять [OK]", "Include [OK]") : T("Пропускать [OK]", "Skip [OK]"))) {
                // Saves only when the flag actually changed. The notice explaining the filter is
                // shown either way.
                if (progress.SetIncludePassed(!progress.IncludePassed)) Save();
                notice = T("Фильтр действует на переключение и случайные тесты. Ручной выбор доступен всегда.", "Filter affects cycling and random tests. Manual selection is always available.");
            }
            if (MinecraftUi.Button(new UnityEngine.Rect(left + 286f, top + 384f, 50f, 20f), ">")) page = (page + 1) % pages;
        }
        DrawDetail(new UnityEngine.Rect(left + 352f, top + 138f, 352f, 266f));
        bool liveToggle = UnityEngine.GUI.enabled;
        // Both give buttons need a live run. The button only queues, so Give runs on a later tick.
        UnityEngine.GUI.enabled = liveToggle && Live;
        if (MinecraftUi.Button(new UnityEngine.Rect(left, top + 420f, 224f, 26f),
            potions ? T("Выдать зелье в руку", "Give potion and equip") : T("Выдать 64 и взять в руку", "Give 64 and equip"), false, true))
            Queue(1);
        if (MinecraftUi.Button(new UnityEngine.Rect(left + 232f, top + 420f, 104f, 26f), T("Взять кирку", "Get pickaxe")))
            Queue(2);
        UnityEngine.GUI.enabled = liveToggle;
        // Message priority: newer-journal lock, then any notice, then the live or not-live hint.
        string message = progress.UnsupportedVersion
            ? T("Журнал из более новой версии: изменения отключены.", "Journal from a newer version: editing is disabled.")
            : notice.Length > 0 ? notice : Live ? T("Открытие запоминается. Оценку и заметку сохраняешь ты.", "Openings are recorded. You decide the verdict and note.")
            : T("Выбор и журнал доступны сейчас. Выдача — в забеге.", "Selection and journal are available now. Items require a run.");
        Wrapped(new UnityEngine.Rect(left + 352f, top + 420f, 352f, 42f), message, 13f);
        MinecraftUi.Text(new UnityEngine.Rect(left, top + 463f, 704f, 14f),
            T("[ ] Не проверено    [OK] Работает    [?] Есть вопросы    |    ", "[ ] Unchecked    [OK] Passed    [?] Questions    |    ") +
            keys.Get("lucky") + T(": меню", ": menu"), 1f, true);
    } finally {
        UnityEngine.GUI.matrix = saved; UnityEngine.GUI.depth = savedDepth; UnityEngine.GUI.color = savedColor;
        UnityEngine.GUI.enabled = savedEnabled;
    }
}

/// <summary>
/// Shows the selected potion or event with its status buttons and note. An unknown or Random
/// selection has no id, so only the description is drawn.
/// </summary>
void DrawDetail(UnityEngine.Rect area) {
    float x = area.x, y = area.y;
    MinecraftUi.Fill(area, new UnityEngine.Color(.09f, .09f, .09f, .95f));
    LuckyEventDefinition item = LuckyCatalog.Find(Selection);
    // Read on every page, so potionIndex must stay inside the catalog.
    PotionDefinition potion = PotionRules.Catalog[potionIndex];
    string id = potions ? potion.Id : item == null ? null : item.Id;
    string headline = potions ? potion.Name(ModText.Russian) :
        item == null ? T("СЛУЧАЙНЫЙ РЕЖИМ", "RANDOM MODE") : item.Id + " — " + T(item.RuName, item.EnName);
    Wrapped(new UnityEngine.Rect(x + 10f, y + 8f, 332f, 30f), headline, 14f);
    string body = potions ? potion.Description(ModText.Russian) :
        item == null ? (progress.IncludePassed
        ? T("Случайный исход из всех готовых, включая [OK]. Переключатель внизу списка возвращает пропуск проверенных.",
            "Random among all available events, including [OK]. Use the switch below the list to skip passed events again.")
        : T("Случайный исход из очереди тестов. [OK] пропускаются; ручной выбор любого события остаётся доступен.",
            "Random from the test queue. [OK] events are skipped; you can still select any event manually.")) :
        T(item.RuDescription, item.EnDescription);
    Wrapped(new UnityEngine.Rect(x + 10f, y + 43f, 332f, 66f), body, 13f);
    if (id == null)
        return;
    LuckyTestRecord record = progress.Get(id);
    bool state = UnityEngine.GUI.enabled;
    // A journal from a newer version is locked against status and note edits.
    UnityEngine.GUI.enabled = state && !progress.UnsupportedVersion;
    if (MinecraftUi.Button(new UnityEngine.Rect(x + 10f, y + 115f, 98f, 22f), T("Не проверено", "Unchecked"), record.Status == LuckyTestStatus.Unchecked))
        SetStatus(id, LuckyTestStatus.Unchecked);
    if (MinecraftUi.Button(new UnityEngine.Rect(x + 116f, y + 115f, 98f, 22f), T("Работает", "Passed"), record.Status == LuckyTestStatus.Passed))
        SetStatus(id, LuckyTestStatus.Passed);
    if (MinecraftUi.Button(new UnityEngine.Rect(x + 222f, y + 115f, 120f, 22f), T("Есть вопросы", "Questions"), record.Status == LuckyTestStatus.Questions))
        SetStatus(id, LuckyTestStatus.Questions);
    MinecraftUi.Text(new UnityEngine.Rect(x + 10f, y + 145f, 332f, 12f), T("Заметка (сохраняется сразу)", "Note (saved automatically)"), 1f, false);
    // Saves only when the text differs and SetNote accepts it, so unchanged frames do not write
    // the config.
    string edited = note.Draw(new UnityEngine.Rect(x + 10f, y + 162f, 332f, 76f), id, record.Note);
    if (edited != record.Note && progress.SetNote(id, edited))
        Save();
    UnityEngine.GUI.enabled = state;
    string stats = T("Открытий: ", "Openings: ") + record.CountOpened;
    // "Executed" or "Failed" is added only when an outcome has been recorded. A failure also turns
    // the line orange.
    if (record.HasResult) stats += record.LastSuccess ? T(" | Сработало", " | Executed") : T(" | Не сработало", " | Failed");
    MinecraftUi.Text(new UnityEngine.Rect(x + 10f, y + 246f, 332f, 13f), stats, 1f, false,
        record.HasResult && !record.LastSuccess ? new UnityEngine.Color(1f, .65f, .3f) : new UnityEngine.Color(.75f, .75f, .75f));
}
/// <summary>
/// Unfocuses the note before changing status, and saves only if the status changed.
/// </summary>
void SetStatus(string id, LuckyTestStatus status) {
    note.Blur();
    if (progress.SetStatus(id, status)) Save();
}

/// <summary>
/// Closed-menu banner for developers. A scenarioId, such as the aimed block's, overrides the
/// selection.
/// </summary>
internal void DrawHud(string scenarioId = null, float statusRightPixels = 0f,
    float statusBottomPixels = 0f) {
    if (!DeveloperAccess.Enabled)
        return;
    if (Open || !plugin.ModEnabled)
        return;
    LuckyEventDefinition current = LuckyCatalog.Find(scenarioId ?? Selection);
    string title = current == null ? T("Lucky Block: случайное событие", "Lucky Block: random event") : current.Id + " — " + T(current.RuName, current.EnName);
    string detail = "";
    LuckyEventDefinition last = LuckyCatalog.Find(lastEvent);
    // In Random mode the detail line shows the last successful event. For a fixed event it shows
    // its badge and where it came from.
    if (current == null && last != null) detail = T("Последнее: ", "Last: ") + last.Id + " " + T(last.RuName, last.EnName);
    else if (current != null)
        detail = Badge(progress.Get(current.Id).Status) + "   " + (scenarioId != null
            ? T("Сценарий блока в прицеле", "Aimed block scenario") : T("Закреплено до переключения", "Fixed until changed"));
    var saved = UnityEngine.GUI.matrix; var savedColor = UnityEngine.GUI.color;
    int savedDepth = UnityEngine.GUI.depth;
    try {
        // Scale follows screen height over 720, clamped to .6–2. Width is the least of 360, the
        // scaled width minus 16, and 9/16 of the scaled height minus 16. At 1920x1080 that is
        // scale 1.5, width 360, left 460.
        float fixedScale = UnityEngine.Mathf.Clamp(UnityEngine.Screen.height / 720f, .6f, 2f);
        float safeWidth = UnityEngine.Mathf.Min(360f, UnityEngine.Mathf.Min(
            UnityEngine.Screen.width / fixedScale - 16f, UnityEngine.Screen.height * 9f / 16f / fixedScale - 16f));
        UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.Scale(new UnityEngine.Vector3(fixedScale, fixedScale, 1f));
        UnityEngine.GUI.color = UnityEngine.Color.white;
        UnityEngine.GUI.depth = -30;
        float left = (UnityEngine.Screen.width / fixedScale - safeWidth) / 2f;
        float top = 18f;
        // If a status overlay reaches past the banner's left edge and below its top, measured in
        // pixels, the banner moves 8 units under it.
        if (statusRightPixels > left * fixedScale && statusBottomPixels > top * fixedScale)
            top = statusBottomPixels / fixedScale + 8f;
        MinecraftUi.Fill(new UnityEngine.Rect(left, top, safeWidth, 58f), new UnityEngine.Color(0f, 0f, 0f, .65f));
        MinecraftUi.Text(new UnityEngine.Rect(left + 6f, top + 5f, safeWidth - 12f, 16f),
            title, 1f, true);
        MinecraftUi.Text(new UnityEngine.Rect(left + 6f, top + 24f, safeWidth - 12f, 12f), detail, 1f, true);
        MinecraftUi.Text(new UnityEngine.Rect(left + 6f, top + 42f, safeWidth - 12f, 12f),
            keys.Get("luckyPrevious") + " / " + keys.Get("luckyNext") + T(": сменить   |   ", ": switch   |   ") + keys.Get("lucky") + T(": журнал", ": journal"),
            1f, true, new UnityEngine.Color(.8f, 1f, .8f));
    } finally { UnityEngine.GUI.matrix = saved; UnityEngine.GUI.color = savedColor;
        UnityEngine.GUI.depth = savedDepth;
    }
}

/// <summary>
/// Greedy word wrap: newlines count as spaces, and a single word wider than the area still takes a
/// line. Drawing stops once the next line would pass the bottom edge, so the final line drawn after
/// the loop always fits.
/// </summary>
internal static void Wrapped(UnityEngine.Rect area, string value, float lineHeight) {
    string line = "";
    float y = area.y;
    foreach (string word in (value ?? "").Replace('\n', ' ').Split(' ')) {
        string candidate = line.Length == 0 ? word : line + " " + word;
        if (line.Length > 0 && MinecraftUi.TextWidth(candidate) > area.width) {
            MinecraftUi.Text(new UnityEngine.Rect(area.x, y, area.width, lineHeight), line, 1f, false);
            y += lineHeight;
            line = word;
            if (y + lineHeight > area.y + area.height) return;
        } else line = candidate;
    }
    if (line.Length > 0)
        MinecraftUi.Text(new UnityEngine.Rect(area.x, y, area.width, lineHeight), line, 1f, false);
}
}
}
