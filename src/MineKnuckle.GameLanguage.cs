/*
 * Picks the mod's text language and keeps item names in step with it. An automatic code comes
 * first from the code passed to the game's LoadLocalization, then from the Steam client language,
 * then English. When connected to SharedLanguage, that automatic code is handed over and
 * SharedLanguage calls back into Apply. Otherwise a config value of "ru" or "en" is applied, and
 * the automatic code is used for any other value. Tick runs at most once per second of unscaled
 * time, and resetting nextPoll to zero forces the next call through.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using WKModUI;

namespace MineKnuckle
{
    internal static class GameLanguage
    {
        /// <summary>
        /// Non-zero while CL_LocalizationManager.Awake is running; Loaded ignores codes that arrive
        /// during that time.
        /// </summary>
        internal static int BootstrapDepth;
        private static string explicitCode;
        private static float nextPoll;
        private static ConfigEntry<string> selection;
        private static bool connected;
        private static string lastSteam;
        /// <summary>
        /// Key under which this mod registers with SharedLanguage in Connect, Disconnect,
        /// OwnsButton and Automatic.
        /// </summary>
        private const string Participant = "maker.whiteknuckle.mineknuckle";

        internal static void Initialize(ConfigEntry<string> config)
        {
            selection = config;
            nextPoll = 0f;
            Tick();
        }

        internal static void Connect(string directory, Func<bool> visible, Action<Exception> error)
        {
            // Re-read the host before replacing its button and callback.
            nextPoll = 0f; Tick();
            SharedLanguage.Connect(Participant, Apply, visible, automatic,
                selection == null ? null : selection.Value, () => SharedLanguageConfig.Open(directory), error);
            connected = true;
        }

        internal static void Disconnect()
        {
            connected = false;
            SharedLanguage.Disconnect(Participant);
        }

        internal static bool OwnsButton { get { return connected && SharedLanguage.OwnsButton(Participant); } }
        internal static string ButtonLabel { get { return SharedLanguage.Label; } }

        internal static void Toggle()
        {
            if (connected) { SharedLanguage.Toggle(); return; }
            if (selection == null) return;
            // Without SharedLanguage the toggle flips the config between "en" and "ru" based on
            // the language now shown; the forced Tick then applies it.
            selection.Value = ModText.Russian ? "en" : "ru";
            nextPoll = 0f;
            Tick();
        }

        internal static void Loaded(string code)
        {
            if (BootstrapDepth != 0) return;
            explicitCode = code;
            nextPoll = 0f;
            Tick();
        }

        internal static void Tick()
        {
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 1f;
            string steam = null;
            // Any failure reading Steam leaves steam null, so the choice falls back to the next
            // source.
            try { if (SteamClient.IsValid) steam = SteamApps.GameLanguage; }
            catch (Exception) { }
            // Clearing after a Steam language change lets the next poll win.
            if (lastSteam != null && steam != lastSteam) explicitCode = null;
            lastSteam = steam;
            // For example, with no loaded code and Steam unavailable, automatic becomes "en".
            automatic = explicitCode ?? steam ?? "en";
            if (connected) SharedLanguage.Automatic(Participant, automatic);
            else Apply(selection != null && (selection.Value == "ru" || selection.Value == "en")
                ? selection.Value : automatic);
        }

        private static string automatic = "en";
        private static void Apply(string code)
        {
            // Item names are rewritten only when the Russian flag actually changes, so switching
            // between two non-Russian codes refreshes nothing.
            bool before = ModText.Russian;
            ModText.SetLanguage(code);
            if (before == ModText.Russian) return;
            var items = Inventory.instance == null ? null : Inventory.instance.GetItems(true, true, true);
            if (items != null) foreach (Item item in items) Refresh(item);
            // FindObjectsOfTypeAll also returns inactive objects, so items placed in the world are
            // renamed too.
            foreach (Item_Object item in Resources.FindObjectsOfTypeAll<Item_Object>())
                if (item != null) Refresh(item.itemData);
        }

        internal static void Refresh(Item item)
        {
            if (item == null) return;
            // Potions get a runtime name; the kit prefab takes the grass block's catalog name; any
            // other prefab is looked up by its own name and kept unchanged if it is not found.
            if (PotionRules.IsPotion(item.prefabName)) item.itemName = PotionRuntime.ItemName(item, ModText.Russian);
            else { LoadoutEntry entry = LoadoutCatalog.Find(item.prefabName == "WK_MineKnuckleKit"
                ? ItemCatalog.BlockId(BlockKind.Grass) : item.prefabName); if (entry != null) item.itemName = ModText.Get(entry.Name); }
        }
    }

    [HarmonyPatch(typeof(CL_LocalizationManager), "Awake")]
    internal static class LanguageBootstrapPatch
    {
        private static void Prefix() { GameLanguage.BootstrapDepth++; }
        /// <summary>
        /// A Harmony finalizer runs even when Awake throws, so the depth always drops back.
        /// </summary>
        private static void Finalizer() { GameLanguage.BootstrapDepth--; }
    }

    [HarmonyPatch(typeof(CL_LocalizationManager), "LoadLocalization")]
    internal static class LanguageLoadPatch
    {
        private static void Postfix(string __0) { GameLanguage.Loaded(__0); }
    }

    [HarmonyPatch(typeof(Item), "GetFullItemName")]
    internal static class LocalizedItemNamePatch
    {
        private static void Postfix(Item __instance, ref string __result)
        {
            // Only this mod's items are touched; the returned name becomes the refreshed itemName.
            if (!ItemCatalog.IsMine(__instance.prefabName)) return;
            GameLanguage.Refresh(__instance);
            __result = __instance.itemName;
        }
    }

    [HarmonyPatch(typeof(Item_Object), "OnHover")]
    internal static class LocalizedItemHoverPatch
    {
        private static void Prefix(Item_Object __instance)
        {
            if (__instance != null) GameLanguage.Refresh(__instance.itemData);
        }
    }
}
