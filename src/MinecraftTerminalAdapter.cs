/*
 * Adds a "Minecraft" tab to the game's perk-purchase window and keeps it in step with that window.
 * The tab button is cloned from the native "current" tab, and a content page is laid out like the
 * "buy" page. Harmony postfixes attach an adapter when a perk page starts or its window reopens,
 * and forward tab selection and title-bar dragging to it. Initialization waits one frame, finds
 * the OS through reflection, registers the tab and a static owner entry, and raises Created. From
 * then on Sync hides the native reroll and out-of-perks roots while the tab is shown and raises
 * Changed on state changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MineKnuckle
{
    internal sealed class MinecraftTerminalAdapter : MonoBehaviour
    {
        internal const string TabName = "mineknuckle";
        /// <summary>
        /// Lets the static SelectTab hook find the adapter for a tab group. Entries are added in
        /// Initialize and removed in Dispose.
        /// </summary>
        private static readonly Dictionary<UI_TabGroup, MinecraftTerminalAdapter> owners =
            new Dictionary<UI_TabGroup, MinecraftTerminalAdapter>();
        /// <summary>
        /// These reflected fields may be null, so every read checks them before use.
        /// </summary>
        private static readonly FieldInfo nativeCards = AccessTools.Field(typeof(App_PerkPage), "cards");
        private static readonly FieldInfo nativeOS = AccessTools.Field(typeof(OS_Window), "os");
        private UI_TabGroup tabs;
        private UI_TabGroup.Tab ownTab;
        private CanvasGroup contentGroup, windowGroup;
        private bool ready, disposed, initializing, dragging, masked;
        private bool previousSelected, previousInteractable;
        private GameObject reroll, outOfPerks;
        private bool rerollWasActive, outOfPerksWasActive;
        /// <summary>
        /// Name of the native tab to reselect if the Minecraft tab is removed while showing. It
        /// defaults to "buy" and follows whichever native tab was last active.
        /// </summary>
        private string returnTab = "buy";

        internal App_PerkPage Page { get; private set; }
        internal OS_Window Window { get; private set; }
        internal OS_Manager OS { get; private set; }
        internal RectTransform ContentRoot { get; private set; }
        internal Button TabButton { get; private set; }
        internal RectTransform TabRect { get { return TabButton == null ? null : TabButton.transform as RectTransform; } }
        internal string StableId { get; private set; }
        internal int Seed { get; private set; }
        internal static event Action<MinecraftTerminalAdapter> Created;
        internal static event Action<MinecraftTerminalAdapter> Changed;

        internal bool Selected
        {
            get
            {
                // ContentRoot is the tab's page object, so the tab group's activation of it is
                // what marks this tab as shown.
                return !disposed && ready && isActiveAndEnabled && ContentRoot != null && ContentRoot.gameObject.activeInHierarchy;
            }
        }

        internal bool CanInteract
        {
            get
            {
                var os = OS;
                var game = CL_GameManager.gMan;
                // Every gate must pass. This OS must be the current one, a computer must be in use
                // and controllable, and the window and its groups must be interactable with no
                // message showing. The game must not be paused, loading, in IronKnuckle mode or
                // flagged "blockperks".
                return Selected && EnabledForMod() && !dragging && os != null && os == OS_Manager.GetCurrentOS() &&
                    OS_Manager.IsAnyComputerInUse() && os.canControl && Window != null &&
                    Window.gameObject.activeInHierarchy && (windowGroup == null || windowGroup.interactable) &&
                    (os.computerGroup == null || os.computerGroup.interactable) &&
                    (os.messageManager == null || !os.messageManager.showingMessage) && game != null &&
                    !game.isPaused && !CL_GameManager.IsLoading() && !CL_GameManager.IsIronKnuckle() &&
                    !CL_GameManager.HasActiveFlag("blockperks", false);
            }
        }

        internal int NativePrimaryPrice
        {
            get
            {
                // Takes the cheapest positive cost among the native cards, so costs 0, 3 and 7
                // give 3. With no priced card it falls back to refreshCost raised to at least 1,
                // or to 5 without a page.
                int result = int.MaxValue;
                var cards = Page != null && nativeCards != null ? nativeCards.GetValue(Page) as List<App_PerkPage_Card> : null;
                if (cards != null)
                    foreach (App_PerkPage_Card card in cards)
                        if (card != null && card.perk != null && card.perk.cost > 0)
                            result = Math.Min(result, card.perk.cost);
                return result == int.MaxValue ? Math.Max(1, Page != null ? Page.refreshCost : 5) : result;
            }
        }

        private static bool EnabledForMod()
        {
            return MineKnucklePlugin.Instance != null && MineKnucklePlugin.Instance.ModEnabled;
        }

        internal static void Attach(App_PerkPage page)
        {
            // Calling Attach again on a page that already has an adapter only retries
            // initialization, which returns at once if the adapter is already ready.
            if (!EnabledForMod() || page == null || !page.isActiveAndEnabled || !page.gameObject.activeInHierarchy) return;
            var existing = page.GetComponent<MinecraftTerminalAdapter>();
            if (existing != null)
            {
                existing.BeginInitialize();
                return;
            }
            var adapter = page.gameObject.AddComponent<MinecraftTerminalAdapter>();
            adapter.Page = page;
            adapter.Window = page.GetComponent<OS_Window>();
            adapter.OS = adapter.Window != null && nativeOS != null ? nativeOS.GetValue(adapter.Window) as OS_Manager : null;
            adapter.BeginInitialize();
        }

        private void BeginInitialize()
        {
            // The guard flags stop a second coroutine from starting while one is pending or after
            // setup has finished or failed.
            if (ready || disposed || initializing || Page == null || !isActiveAndEnabled) return;
            initializing = true;
            StartCoroutine(InitializeAfterStart());
        }

        private IEnumerator InitializeAfterStart()
        {
            // Setup is deferred one frame. The window and OS are then read again instead of
            // relying on the values found in Attach.
            yield return null;
            initializing = false;
            if (disposed) yield break;
            if (Page != null) Window = Page.GetComponent<OS_Window>();
            OS = Window != null && nativeOS != null ? nativeOS.GetValue(Window) as OS_Manager : null;
            // If the mod is off or the window or OS is missing, the adapter disposes itself rather
            // than staying half-built.
            if (!EnabledForMod() || Page == null || Window == null || OS == null) { Dispose(); yield break; }
            try { Initialize(); }
            catch (Exception ex) { Report("Minecraft terminal tab", ex); Dispose(); }
        }

        private void Initialize()
        {
            windowGroup = Window.GetComponent<CanvasGroup>();
            UI_TabGroup.Tab buy = null, current = null;
            // Inactive children are included, and the first group with "buy" and "current" tabs
            // that have buttons (and a page for buy) is used.
            foreach (UI_TabGroup candidate in Page.GetComponentsInChildren<UI_TabGroup>(true))
            {
                if (candidate.tabs == null) continue;
                UI_TabGroup.Tab candidateBuy = null, candidateCurrent = null;
                foreach (UI_TabGroup.Tab tab in candidate.tabs)
                {
                    if (tab.name == "buy") candidateBuy = tab;
                    if (tab.name == "current") candidateCurrent = tab;
                }
                if (candidateBuy != null && candidateCurrent != null && candidateBuy.button != null &&
                    candidateBuy.tabObject != null && candidateCurrent.button != null)
                { tabs = candidate; buy = candidateBuy; current = candidateCurrent; break; }
            }
            if (tabs == null) throw new InvalidOperationException("WK perk buy/current tab contract is unavailable.");
            foreach (UI_TabGroup.Tab tab in tabs.tabs)
            {
                // A throw here is caught by the coroutine, which reports it and disposes this
                // adapter.
                if (tab.name == TabName) throw new InvalidOperationException("Minecraft terminal tab already exists.");
                if (tab.tabObject != null && tab.tabObject.activeSelf) returnTab = tab.name;
            }
            var source = buy.tabObject.transform as RectTransform;
            if (source == null) throw new InvalidOperationException("WK purchase page has no RectTransform.");
            var root = new GameObject("MineKnuckle Minecraft Page", typeof(RectTransform), typeof(CanvasGroup));
            // The page starts inactive, and its visibility is then driven by the tab group as the
            // tab's page object.
            root.SetActive(false);
            root.layer = buy.tabObject.layer;
            ContentRoot = root.transform as RectTransform;
            ContentRoot.SetParent(source.parent, false);
            // Copying the rect puts the page over the same area as the buy page.
            CopyRect(source, ContentRoot);
            contentGroup = root.GetComponent<CanvasGroup>();
            var tabObject = UnityEngine.Object.Instantiate(current.button.gameObject, current.button.transform.parent, false);
            tabObject.name = "MineKnuckle Minecraft Tab";
            tabObject.SetActive(false);
            TabButton = tabObject.GetComponent<Button>();
            if (TabButton == null) { UnityEngine.Object.Destroy(tabObject); throw new InvalidOperationException("WK tab template has no Button."); }
            var audio = tabObject.GetComponent<OS_ButtonAudio>();
            var label = tabObject.GetComponentInChildren<Text>(true);
            // The label may shrink down to 9 points (or its own size, if smaller) to fit the
            // 64-unit wide button.
            if (label != null) { label.text = "Minecraft"; label.resizeTextForBestFit = true; label.resizeTextMinSize = Math.Min(9, label.fontSize); label.resizeTextMaxSize = label.fontSize; }
            RectTransform tabRect = tabObject.transform as RectTransform;
            if (tabRect != null) tabRect.sizeDelta = new Vector2(64f, tabRect.sizeDelta.y);
            tabObject.transform.SetAsLastSibling();
            // Adding the tab to the group lets SelectTab(TabName) show and hide the page along
            // with the native ones.
            ownTab = new UI_TabGroup.Tab { name = TabName, button = TabButton, tabObject = root, onlyDev = false };
            tabs.tabs.Add(ownTab);
            // Dictionary.Add throws if the group is already registered, which aborts setup through
            // the coroutine's catch.
            owners.Add(tabs, this);
            reroll = Page.reloadSettingsRoot;
            outOfPerks = Page.outOfPerksRoot;
            ResolveIdentity();
            // ready is set before the button is activated and wired, because Sync and
            // SelectMinecraft both do nothing until it is true.
            ready = true;
            tabObject.SetActive(true);
            // A new event drops the clicks cloned from the template, so the button selects only
            // this tab. It keeps the click sound through the audio component.
            TabButton.onClick = new Button.ButtonClickedEvent();
            if (audio != null) TabButton.onClick.AddListener(audio.PressButton);
            TabButton.onClick.AddListener(SelectMinecraft);
            if (tabRect != null && tabRect.parent is RectTransform) LayoutRebuilder.MarkLayoutForRebuild((RectTransform)tabRect.parent);
            var created = Created;
            if (created != null) created(this);
            // A forced sync raises Changed at once, even though nothing has changed yet.
            Sync(true);
        }

        private static void CopyRect(RectTransform source, RectTransform target)
        {
            target.anchorMin = source.anchorMin; target.anchorMax = source.anchorMax;
            target.pivot = source.pivot; target.sizeDelta = source.sizeDelta;
            target.anchoredPosition3D = source.anchoredPosition3D;
            target.localRotation = source.localRotation; target.localScale = source.localScale;
        }

        private void ResolveIdentity()
        {
            var owner = OS.worldInterface;
            if (owner == null) throw new InvalidOperationException("WK perk window has no computer owner.");
            // The high half is folded into the low half and masked to a non-negative int, so
            // 0x100000003 gives 3 ^ 1 = 2.
            ulong seed = CL_GameManager.GetSeededRandom(owner.transform).inc;
            Seed = (int)((seed ^ (seed >> 32)) & int.MaxValue);
            // When there is no computerID, a key is built from the facility, the seed, the
            // corrected position to 2 decimals and the names on the transform path up to the root.
            // That key is then hashed into an "anonymous-" id.
            if (!string.IsNullOrEmpty(owner.computerID))
                StableId = owner.computerID;
            else
            {
                var builder = new StringBuilder(owner.facilityID ?? "");
                builder.Append('|').Append(Seed.ToString(CultureInfo.InvariantCulture));
                var position = CL_GameManager.gMan != null ? CL_GameManager.gMan.GetCorrectedPosition(owner.transform.position) : owner.transform.position;
                builder.Append('|').Append(position.x.ToString("F2", CultureInfo.InvariantCulture));
                builder.Append('|').Append(position.y.ToString("F2", CultureInfo.InvariantCulture));
                builder.Append('|').Append(position.z.ToString("F2", CultureInfo.InvariantCulture));
                for (Transform walk = owner.transform; walk != null; walk = walk.parent)
                    builder.Append('|').Append(walk.name);
                StableId = "anonymous-" + Hash(builder.ToString()).ToString("x16", CultureInfo.InvariantCulture);
            }
            if (Seed < 0) Seed = (int)(Hash(StableId) & int.MaxValue);
        }

        /// <summary>
        /// A 64-bit FNV-1a style hash taken over each UTF-16 char instead of each byte.
        /// Multiplication wraps on overflow.
        /// </summary>
        internal static ulong Hash(string value)
        {
            ulong result = 14695981039346656037UL;
            foreach (char character in value) { result ^= character; result *= 1099511628211UL; }
            return result;
        }

        internal void RegisterFirstSelect(Selectable selection)
        {
            if (ownTab == null) return;
            // The tab group uses firstSelect when this tab is chosen. The control is also selected
            // now, but only on gamepad while the tab can be used.
            ownTab.firstSelect = selection;
            if (CanInteract && selection != null && InputManager.IsGamepad()) selection.Select();
        }

        private void SelectMinecraft()
        {
            if (!disposed && ready && EnabledForMod() && tabs != null) tabs.SelectTab(TabName);
        }

        internal static void TabChanged(UI_TabGroup group)
        {
            MinecraftTerminalAdapter adapter;
            // This runs for every tab group that gets a selection, and groups without an adapter
            // are ignored.
            if (group != null && owners.TryGetValue(group, out adapter) && adapter != null) adapter.Sync(true);
        }

        internal static void SetDragging(UI_Window_Title title, bool value)
        {
            if (title == null || title.window == null) return;
            var adapter = title.window.GetComponent<MinecraftTerminalAdapter>();
            if (adapter == null || adapter.disposed) return;
            // While dragging, CanInteract is false and the forced sync reports the change at once.
            adapter.dragging = value;
            adapter.Sync(true);
        }

        private void LateUpdate()
        {
            if (!ready || disposed) return;
            if (!EnabledForMod()) { Dispose(); return; }
            // The unforced sync only raises Changed when the shown or usable state has flipped
            // since the last call.
            Sync(false);
        }

        private void OnEnable()
        {
            if (disposed) return;
            if (ready) Sync(true);
            else BeginInitialize();
        }

        private void OnDisable()
        {
            // If the adapter is disabled before setup, the pending coroutine is stopped, and
            // OnEnable starts it again through BeginInitialize.
            if (!ready) StopAllCoroutines();
            initializing = false;
            if (!ready || disposed) return;
            dragging = false;
            // LateUpdate stops while the adapter is disabled, so the hidden native roots are put
            // back now.
            RestoreNativeRoots();
            Sync(true);
        }

        private void Sync(bool force)
        {
            if (!ready || disposed) return;
            bool selected = Selected;
            if (selected)
            {
                // Their state is captured only when masking begins, so later syncs do not record
                // the forced-off state as the one to restore.
                if (!masked)
                {
                    rerollWasActive = reroll != null && reroll.activeSelf;
                    outOfPerksWasActive = outOfPerks != null && outOfPerks.activeSelf;
                    masked = true;
                }
                if (reroll != null) reroll.SetActive(false);
                if (outOfPerks != null) outOfPerks.SetActive(false);
            }
            else
            {
                RestoreNativeRoots();
                if (tabs != null && tabs.tabs != null)
                    foreach (UI_TabGroup.Tab tab in tabs.tabs)
                        if (tab != ownTab && tab.tabObject != null && tab.tabObject.activeSelf) returnTab = tab.name;
            }
            bool interactive = CanInteract;
            if (contentGroup != null)
            {
                contentGroup.interactable = interactive;
                // The page blocks raycasts whenever it is shown, but its controls work only while
                // CanInteract holds.
                contentGroup.blocksRaycasts = selected;
            }
            if (!force && selected == previousSelected && interactive == previousInteractable) return;
            previousSelected = selected;
            previousInteractable = interactive;
            var changed = Changed;
            if (changed != null)
            {
                try { changed(this); }
                catch (Exception ex) { Report("Minecraft terminal state", ex); }
            }
        }

        private void RestoreNativeRoots()
        {
            if (!masked) return;
            masked = false;
            if (reroll != null) reroll.SetActive(rerollWasActive);
            if (outOfPerks != null) outOfPerks.SetActive(outOfPerksWasActive);
        }

        internal void Dispose()
        {
            if (disposed) return;
            disposed = true;
            StopAllCoroutines();
            RestoreNativeRoots();
            // The cast to object skips Unity's destroyed-object equality, so the entry is removed
            // even if the group has already been destroyed.
            if ((object)tabs != null) owners.Remove(tabs);
            if (tabs != null)
            {
                // An active page means this tab was showing, so a native tab is selected again
                // after removal.
                bool selectedMine = ContentRoot != null && ContentRoot.gameObject.activeSelf;
                if (tabs.tabs != null) tabs.tabs.Remove(ownTab);
                if (selectedMine) RestoreNativeTab();
            }
            if (TabButton != null)
            {
                TabButton.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(TabButton.gameObject);
            }
            if (ContentRoot != null)
            {
                ContentRoot.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(ContentRoot.gameObject);
            }
            var changed = Changed;
            if (changed != null)
            {
                try { changed(this); }
                catch (Exception ex) { Report("Minecraft terminal disposal", ex); }
            }
            // OnDestroy then finds disposed set and does nothing.
            Destroy(this);
        }

        internal static void DisposeAll()
        {
            // The values are copied first because Dispose removes entries from owners during the
            // loop.
            foreach (var adapter in new List<MinecraftTerminalAdapter>(owners.Values)) if (adapter != null) adapter.Dispose();
            owners.Clear();
        }

        private void RestoreNativeTab()
        {
            // It falls back to the first tab. If any tab lacks a button or page, it returns
            // without changing the selection.
            if (tabs.tabs == null || tabs.tabs.Count == 0) return;
            var target = tabs.tabs[0];
            foreach (UI_TabGroup.Tab tab in tabs.tabs)
            {
                if (tab.button == null || tab.tabObject == null) return;
                if (tab.name == returnTab) target = tab;
            }
            var selected = target.firstSelect;
            // firstSelect is cleared only for this call when the group is inactive or there is no
            // EventSystem, so no control is focused. The finally block puts it back.
            if (!tabs.gameObject.activeInHierarchy || EventSystem.current == null) target.firstSelect = null;
            try { tabs.SelectTab(target.name, true); }
            finally { target.firstSelect = selected; }
        }

        private void OnDestroy() { if (!disposed) Dispose(); }

        private static void Report(string key, Exception ex)
        {
            if (MineKnucklePlugin.Instance != null) MineKnucklePlugin.Instance.Error(key, ex);
        }
    }

    /// <summary>
    /// Once a perk page has started, an adapter is attached to it.
    /// </summary>
    [HarmonyPatch(typeof(App_PerkPage), "Start")]
    internal static class MinecraftTerminalStartPatch
    {
        private static void Postfix(App_PerkPage __instance) { MinecraftTerminalAdapter.Attach(__instance); }
    }

    /// <summary>
    /// Reopening a window attaches the adapter again, or retries its setup if it is already there.
    /// </summary>
    [HarmonyPatch(typeof(OS_Window), "OpenApp")]
    internal static class MinecraftTerminalReopenPatch
    {
        private static void Postfix(OS_Window __instance)
        { MinecraftTerminalAdapter.Attach(__instance.GetComponent<App_PerkPage>()); }
    }

    /// <summary>
    /// After any tab selection, the group's adapter re-syncs.
    /// </summary>
    [HarmonyPatch(typeof(UI_TabGroup), "SelectTab", new[] { typeof(string), typeof(bool) })]
    internal static class MinecraftTerminalSelectionPatch
    {
        private static void Postfix(UI_TabGroup __instance) { MinecraftTerminalAdapter.TabChanged(__instance); }
    }

    /// <summary>
    /// Dragging the window title makes the tab non-interactive until the drag ends.
    /// </summary>
    [HarmonyPatch(typeof(UI_Window_Title), "OnBeginDrag")]
    internal static class MinecraftTerminalBeginDragPatch
    {
        private static void Postfix(UI_Window_Title __instance) { MinecraftTerminalAdapter.SetDragging(__instance, true); }
    }

    [HarmonyPatch(typeof(UI_Window_Title), "OnEndDrag")]
    internal static class MinecraftTerminalEndDragPatch
    {
        private static void Postfix(UI_Window_Title __instance) { MinecraftTerminalAdapter.SetDragging(__instance, false); }
    }
}
