/*
 * Checks how a run starts: the kit picker and the starter supply, the loadout read from a
 * hand-edited config, the controls menu with its keybind rules, the shared language choice, and
 * the menu splash, plus the pure helpers behind them. The UI helpers recompute the layout each
 * menu draws and click rectangles in menu units, scaled to screen pixels. Several tests restart
 * Session from the same folder so that one session's config is read by the next. NoErrors scans
 * the whole session log for error, exception or warning tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MineKnuckle;
using UnityEngine;
using WKModUI;
using Xunit;

public class RunStartTests
{
    static string ConfigFile => Path.Combine(Session.Folder, "BepInEx", "config", MineKnucklePlugin.Guid + ".cfg");
    /// <summary>
    /// Empty lines are dropped and each line is trimmed, so the result compares directly with
    /// string arrays.
    /// </summary>
    static string[] Inventory() => Host.Run("inv").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    static LoadoutMenu Kits => (LoadoutMenu)Session.Private(Session.Plugin, "loadout");
    static ModKeybinds Keys => (ModKeybinds)Session.Private(Session.Plugin, "keybinds");
    static ControlsMenu Controls => (ControlsMenu)Session.Private(Session.Plugin, "controlsMenu");
    /// <summary>
    /// The whole log is checked, so a warning from any earlier step of the test also fails it.
    /// </summary>
    static void NoErrors() => Assert.DoesNotMatch(@"\[(Error|Exception|Warning)", Session.Log.ToString());
    static readonly string[] NoItems = { "hand 0: (empty)", "hand 1: (empty)" };

    /// Presses Play, picks the kit (if given) as Session.StartRun does and presses the picker's start button.
    static void Play(string kit = null)
    {
        Host.Play();
        // The game's Play button area at scale 1 is the anchor the kit rows must fit above.
        Rect anchor = ((NativePlayButton)Session.Private(Kits, "playAnchor")).Area(1f);
        // The scale takes the anchor's y into account, so the rows stay clear of the Play button.
        float scale = LoadoutMenu.MenuScale(Screen.width, Screen.height, StarterKits.All.Length, anchor.y);
        LoadoutMenu.RowLayout(Screen.height / scale, StarterKits.All.Length, anchor.y / scale, out float top, out float pitch);
        // With no kit given, or an unknown one, the index is -1 and no kit row is clicked.
        int index = Array.FindIndex(StarterKits.All, k => k.Id == kit);
        // The kit row is 4 units inside the centred 520-unit list, 47 below the rows' top plus one
        // pitch per row, and 168 × 26 in size.
        if (index >= 0) Session.Click(new Rect((Screen.width / scale - 520f) / 2f + 4f, top + 47f + index * pitch, 168f, 26f), scale);
        Session.Click(anchor);
    }
    /// Runs past the one second the plug-in waits after a run starts, in few frames.
    static void RunPastStart() => EngineHost.RunFrames(8, 0.2f);

    /// The kit menu outside a run (no Play anchor), laid out as LoadoutMenu.Draw does.
    static float KitScale => LoadoutMenu.MenuScale(Screen.width, Screen.height, StarterKits.All.Length, 0f);
    static float KitWidth => Screen.width / KitScale;
    static float KitHeight => Screen.height / KitScale;
    static void ClickKitMenu(float x, float y, float w, float h) => Session.Click(new Rect(x, y, w, h), KitScale);
    /// <summary>
    /// The main menu's kit button is 210 units from the right edge and 32 from the bottom.
    /// </summary>
    static void OpenKitMenuFromMainMenu() => ClickKitMenu(KitWidth - 210f, KitHeight - 32f, 200f, 20f);
    static void OpenControlsFromKitMenu()
    {
        LoadoutMenu.RowLayout(KitHeight, StarterKits.All.Length, 0f, out float top, out _);
        OpenKitMenuFromMainMenu();
        // The controls button sits at the rows' top + 273, moved down 42 per kit beyond five; with
        // seven kits that is 84 more.
        ClickKitMenu((KitWidth - 520f) / 2f + 4f, top + 273f + (StarterKits.All.Length - 5) * 42f, 116f, 20f);
    }

    /// The controls menu, laid out as ControlsMenu.Draw does: x and y from the panel's corner.
    static float ControlsScale { get { float s = Mathf.Max(0.35f, Mathf.Min(Screen.width / 728f, Screen.height / 508f)); return s >= 1f ? Mathf.Floor(s) : s; } }
    static void ClickControls(float x, float y, float w, float h)
    {
        // The scale fits a 728 × 508 area and is floored to a whole number at 1 or above; at 1920
        // × 1080, min(2.64, 2.13) floors to 2.
        float s = ControlsScale;
        // The 704 × 480 panel is centred, and x and y are added to its corner.
        Session.Click(new Rect((Screen.width / s - 704f) / 2f + x, (Screen.height / s - 480f) / 2f + y, w, h), s);
    }
    /// The key button of the i-th visible binding (six rows, left column first).
    static void ClickBinding(int i) => ClickControls(i / 6 * 361f + 343f - 84f, 90f + i % 6 * 26f, 84f, 20f);

    [Fact]
    public void KitPickerGivesTheChosenKitWithTheFirstToolInHandAndOffersItOnTheNextStart()
    {
        Session.Start();
        Play("speedrunner");
        RunPastStart();
        // The first tool of the kit, the trident, goes to hand 1; stacks above 64 are split.
        Assert.Equal(new[] { "hand 0: (empty)", "hand 1: WK_MineKnuckleTrident", "bag: WK_MineKnuckleBow", "bag: WK_MineKnuckleShield",
            "bag: WK_MineKnuckleCookedBeef x64", "bag: WK_MineKnuckleArrow x64", "bag: WK_MineKnuckleArrow x64",
            "bag: WK_MineKnuckleEnderPearl x16", "bag: WK_MineKnuckleEnderPearl x16" }, Inventory());
        string config = File.ReadAllText(ConfigFile);
        Assert.Contains("StarterKit = speedrunner", config);
        // The saved count is per item, so 128 arrows become two stacks of 64.
        Assert.Contains("WK_MineKnuckleArrow=128", config);
        NoErrors();

        Session.Start(Session.Folder);
        // Play opens the picker again with the last kit as its draft, and that kit's item choices
        // and counts are restored.
        Host.Play();
        Assert.True(Session.Plugin.KitMenuOpen);
        Assert.Equal("speedrunner", Session.Private(Kits, "draftKit"));
        Assert.False(Kits.Selection.Enabled("WK_MineKnuckleDiamondPickaxe"));
        // The pearls are saved as 32 and come back as 32.
        Assert.Equal(32, Kits.Selection.Count(LoadoutCatalog.Find("WK_MineKnuckleEnderPearl"), 64));
        NoErrors();
    }

    [Fact]
    public void LoadedSaveAndGiveAtRunStartOffSkipThePickerAndGiveNoKit()
    {
        Session.Start();
        // A fresh save marked to load makes the run a loaded one.
        CL_SaveManager.saveState = new CL_SaveManager.SaveState();
        CL_SaveManager.sessionSave = new CL_SaveManager.SessionSave { playerSave = CL_SaveManager.saveState };
        CL_SaveManager.loadSessionSaveOnLoad = true;
        Host.Play();
        // A loaded run skips the picker, is flagged "loaded" and gets no items.
        Assert.False(Session.Plugin.KitMenuOpen);
        Assert.Equal("loaded", CL_GameManager.GetGameFlag(ToolRegistry.StarterFlag).data);
        RunPastStart();
        Assert.Equal(NoItems, Inventory());
        NoErrors();

        // A hand-edited config: picker off, an item turned off, a count changed, a kit that is gone.
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("GiveAtRunStart = true", "GiveAtRunStart = false")
            .Replace("DisabledItems = ", "DisabledItems = WK_MineKnuckleTorch").Replace("ItemQuantities = ", "ItemQuantities = WK_MineKnuckleArrow=100")
            .Replace("StarterKit = builder", "StarterKit = gone"));
        Session.Start(Session.Folder);
        Assert.False(Kits.Selection.Enabled("WK_MineKnuckleTorch"));
        Assert.False(Kits.Selection.Enabled(ItemCatalog.BlockId(BlockKind.LuckyBlock)));
        Assert.True(Kits.Selection.Enabled("WK_MineKnuckleDiamondPickaxe"));
        // The hand-written count of 100 is read back.
        Assert.Equal(100, Kits.Selection.Count(LoadoutCatalog.Find("WK_MineKnuckleArrow"), 64));
        // The unknown kit "gone" is replaced with builder in the file.
        Assert.Contains("StarterKit = builder", File.ReadAllText(ConfigFile));
        Host.Play();
        // With GiveAtRunStart off, Play skips the picker, the player still spawns, and no kit is
        // given.
        Assert.False(Session.Plugin.KitMenuOpen);
        Assert.NotNull(ENT_Player.GetPlayer());
        RunPastStart();
        Assert.Equal(NoItems, Inventory());
        NoErrors();
    }

    [Fact]
    public void ControlsMenuFromTheKitMenuAndThePauseScreenRebindsUnbindsCancelsAndResets()
    {
        Session.Start();
        OpenControlsFromKitMenu();
        // Opening the controls from the kit menu closes the kit menu, and Escape then closes the
        // controls.
        Assert.False(Session.Plugin.KitMenuOpen);
        Assert.True(Controls.Open);
        Host.Run("press Escape");
        Assert.False(Controls.Open);

        Play();
        Host.Run("press Pause");
        // The pause screen's controls button is 10 units from the left and 32 from the bottom.
        Session.Click(new Rect(10f, Screen.height / ControlsScale - 32f, 216f, 22f), ControlsScale);
        Assert.True(Controls.Open);
        // Binding 0 is the chest key; the next key pressed is captured and written to the config
        // at once.
        ClickBinding(0);
        Host.Run("press F7");
        Assert.Equal(KeyCode.F7, Keys.GetEntry("chest").Value);
        Assert.Contains("OpenChest = F7", File.ReadAllText(ConfigFile));
        // The developer's kit-menu key F7 now clashes with the player's chest key and answers None.
        Host.Run("console mineknuckle_debug on");
        Assert.Equal(KeyCode.None, Keys.Get("loadout"));
        // A key that another binding holds keeps the capture open.
        ClickBinding(1);
        // Alpha1 belongs to another binding, so the capture stays open and swap keeps F.
        Host.Run("press Alpha1");
        Assert.True(Keys.CaptureActive);
        Assert.Equal(KeyCode.F, Keys.GetEntry("swap").Value);
        // Delete unbinds the binding being captured.
        Host.Run("press Delete");
        Assert.Equal(KeyCode.None, Keys.GetEntry("swap").Value);
        ClickBinding(2);
        // Escape cancels only the capture; the menu stays open and "empty" keeps Alpha0.
        Host.Run("press Escape");
        Assert.True(Controls.Open);
        Assert.False(Keys.CaptureActive);
        Assert.Equal(KeyCode.Alpha0, Keys.GetEntry("empty").Value);
        // The reset button is in the right column at y 65 + 402 − 69 = 398; it restores the player
        // keys, which frees F7 for the kit menu.
        ClickControls(361f, 65f + 402f - 69f, 343f, 20f);
        Assert.Equal(KeyCode.E, Keys.GetEntry("chest").Value);
        Assert.Equal(KeyCode.F, Keys.GetEntry("swap").Value);
        Assert.Equal(KeyCode.F7, Keys.Get("loadout"));
        Host.Run("console mineknuckle_debug off");
        NoErrors();
    }

    [Fact]
    public void LanguageButtonSwitchesTextsAndWritesTheSharedFileWhileAutoFollowsTheGame()
    {
        // Clears the shared language slot in the AppDomain so this session connects as the only
        // client.
        AppDomain.CurrentDomain.SetData(SharedLanguage.Protocol, null);
        try
        {
            Session.Start();
            string shared = Path.Combine(Session.Folder, "BepInEx", "config", SharedLanguageConfig.Filename);
            // The shared file starts as "auto", so the mod follows the game's language.
            Assert.Contains("Language = auto", File.ReadAllText(shared));
            CL_LocalizationManager.instance.LoadLocalization("en");
            Assert.Equal("Builder", ModText.Get(StarterKits.Find("builder").Name));
            CL_LocalizationManager.instance.LoadLocalization("ru");
            Assert.Equal("Строитель", ModText.Get(StarterKits.Find("builder").Name));
            Assert.Equal("RU", GameLanguage.ButtonLabel);
            // The language button is 58 units from the kit menu's right edge; it switches to
            // English and writes "en".
            ClickKitMenu(KitWidth - 58f, 10f, 46f, 20f);
            Assert.Equal("ENG", GameLanguage.ButtonLabel);
            Assert.False(ModText.Russian);
            Assert.Contains("Language = en", File.ReadAllText(shared));
            // A chosen language no longer follows the game.
            CL_LocalizationManager.instance.LoadLocalization("ru");
            Assert.False(ModText.Russian);
            // The controls menu's button, opened from the kit menu, switches back.
            OpenControlsFromKitMenu();
            // The controls panel's button is at x 658 of its 704-unit width.
            ClickControls(658f, 0f, 46f, 22f);
            Assert.True(ModText.Russian);
            Assert.Contains("Language = ru", File.ReadAllText(shared));
        }
        finally
        {
            // Restores English and an empty slot even if an assertion fails, so later tests start
            // in English.
            CL_LocalizationManager.instance?.LoadLocalization("en");
            AppDomain.CurrentDomain.SetData(SharedLanguage.Protocol, null);
            ModText.SetLanguage("en");
        }
    }

    [Fact]
    public void MenuSplashShowsOnTheMainMenuAndTheKitMenuLinkOpensTheAddress()
    {
        Session.Start();
        GameObject splash = GameObject.Find("MineKnuckle menu splash");
        var graphic = splash.GetComponent<MenuSplashGraphic>();
        Assert.Contains(graphic.Text, SplashCatalog.Texts);
        // Two glyphs (shadow and face) of four corners for each character; behind the mode screen.
        Assert.Equal(graphic.Text.Length * 8, ((UnityEngine.UI.VertexHelper)Session.Private(graphic, "vertices")).currentVertCount);
        // Sibling index 0 draws the splash behind the other menu elements.
        Assert.Equal(0, splash.transform.GetSiblingIndex());
        OpenKitMenuFromMainMenu();
        // The link button 370 units from the list's left edge opens exactly one address.
        ClickKitMenu((KitWidth - 520f) / 2f + 370f, KitHeight - 32f, 146f, 20f);
        Assert.Equal(new[] { "https://www.youtube.com/@ExampleAuthor" }, EngineHost.OpenedUrls);
        Host.Run("press Escape");
        Play();
        // The splash is destroyed once a run starts.
        Assert.Null(GameObject.Find("MineKnuckle menu splash"));
    }

    [Fact]
    public void RunStartGateHoldsOneStartPerScreenLetsTheResumedStartThroughAndResetsOnFailure()
    {
        var gate = new RunStartGate();
        object screen = new object(), other = new object();
        int starts = 0; bool? reentered = null;
        // Hold keeps the start for later and returns true. During Resume the nested Hold for the
        // same screen returns false without running its action, so the resumed start passes
        // through.
        Assert.True(gate.Hold(screen, false, () => { starts++; reentered = gate.Hold(screen, false, () => starts += 10); }));
        // A second Hold on a screen already held returns true but keeps the first action; the +100
        // never runs.
        Assert.True(gate.Hold(screen, false, () => starts += 100));
        Assert.True(gate.Resume());
        Assert.Equal(1, starts);
        Assert.False(reentered);
        // With nothing held, Resume returns false.
        Assert.False(gate.Resume());
        Assert.True(gate.Hold(other, false, () => starts++));
        Assert.False(gate.Approved);
        // A loaded save passes and drops the held start.
        Assert.False(gate.Hold(other, true, () => starts++));
        Assert.False(gate.Waiting);
        Assert.Throws<ArgumentNullException>(() => gate.Hold(screen, false, null));
        // An action that throws escapes from Resume, and the gate is left neither approved nor
        // waiting.
        gate.Hold(screen, false, () => throw new InvalidOperationException());
        Assert.Throws<InvalidOperationException>(() => gate.Resume());
        Assert.False(gate.Approved || gate.Waiting);
        Assert.Equal(1, starts);
    }

    [Fact]
    public void StarterSupplyGrantsOnceAndKitsReplaceTheSelectionWithMergedRolledItems()
    {
        var steps = new List<string>();
        // If either flag is set, nothing is granted and neither step runs.
        Assert.False(StarterSupply.Grant(true, false, () => steps.Add("supply"), () => steps.Add("mark")));
        Assert.False(StarterSupply.Grant(false, true, () => steps.Add("supply"), () => steps.Add("mark")));
        Assert.True(StarterSupply.Grant(false, false, () => steps.Add("supply"), () => steps.Add("mark")));
        // When the supply throws, the mark step never runs, so the starter is not marked as given.
        Assert.Throws<InvalidOperationException>(() => StarterSupply.Grant(false, false, () => throw new InvalidOperationException(), () => steps.Add("late")));
        Assert.Equal(new[] { "supply", "mark" }, steps);

        Assert.Equal(new[] { "builder", "demolition", "speedrunner", "woodpecker", "miner", "good_luck", "wind_mace" }, StarterKits.All.Select(k => k.Id));
        Assert.Null(StarterKits.Find("gone"));
        var selection = new LoadoutSelection("", "WK_MineKnuckleCookedBeef=3");
        // Applying a kit replaces the selection: the beef count of 3 becomes the kit's 64.
        StarterKits.Apply(selection, StarterKits.Find("demolition"));
        Assert.Equal(192, selection.Count(LoadoutCatalog.Find(ItemCatalog.BlockId(BlockKind.Tnt)), 64));
        Assert.Equal(64, selection.Count(LoadoutCatalog.Find("WK_MineKnuckleCookedBeef"), 64));
        Assert.True(selection.Enabled("WK_MineKnuckleFlintAndSteel"));
        Assert.False(selection.Enabled(ItemCatalog.BlockId(BlockKind.Grass)));
        // Save lists disabled ids, so six catalog entries are enabled after applying demolition.
        Assert.Equal(LoadoutCatalog.Entries.Length - 6, selection.Save().Split(',').Length);
        // Seven pool slots draw seven different blocks; the preview cycles every 0.8 s, shifted 5 per slot.
        foreach (string id in new[] { "woodpecker", "miner" })
            Assert.Equal(7, StarterKits.Roll(StarterKits.Find(id), new System.Random(3)).Skip(1).Take(7).Select(i => i.Id).Distinct().Count());
        // Slot 1 at 2.0 s is step 2 of the 0.8 s cycle, shifted by 5 for the slot.
        Assert.Equal(ItemCatalog.BlockId(BlockKind.DarkOakLog), StarterKits.Preview(new KitItem(KitPool.Wood), 1, 2.0).Id);
        Assert.Equal(ItemCatalog.BlockId(BlockKind.Stone), StarterKits.Preview(new KitItem(KitPool.Stone), 0, -5.0).Id);
    }

    [Fact]
    public void LoadoutSelectionParsesClampsAndSavesInOrdinalOrder()
    {
        // Ids are trimmed and empty ones dropped. Counts with empty keys, non-numbers, zero or
        // negatives are discarded, while "a=b=7" is kept as written.
        var selection = new LoadoutSelection(" b , a ,,", "x=0,y=-2,z=abc,=5,a=b=7,WK_MineKnuckleArrow=9999,WK_MineKnuckleDiamondPickaxe=5");
        Assert.False(selection.Enabled("a") || selection.Enabled("b"));
        Assert.True(selection.Enabled("c"));
        // Ordinal order puts "a" before "b".
        Assert.Equal("a,b", selection.Save());
        // Arrows 9999 clamp to 512 when saved. In ordinal order "WK_…" (W is 87) comes before "a"
        // (97).
        Assert.Equal("WK_MineKnuckleArrow=512,WK_MineKnuckleDiamondPickaxe=5,a=b=7", selection.SaveCounts());
        LoadoutEntry arrows = LoadoutCatalog.Find("WK_MineKnuckleArrow"), pickaxe = LoadoutCatalog.Find("WK_MineKnuckleDiamondPickaxe");
        LoadoutEntry stone = LoadoutCatalog.Find(ItemCatalog.BlockId(BlockKind.Stone));
        Assert.Equal(512, selection.Count(arrows, 64));
        // The saved pickaxe count of 5 reads as 1 through Count.
        Assert.Equal(1, selection.Count(pickaxe, 64));
        // An entry's own Count raises 0 to 1 and caps stone at 512 and TNT at 16.
        Assert.Equal(1, stone.Count(0));
        Assert.Equal(512, selection.Count(stone, 1000));
        Assert.Equal(16, LoadoutCatalog.Find(ItemCatalog.BlockId(BlockKind.Tnt)).Count(100));
        // Setting count 0 and 9 saves both as 1, and enabling "a" leaves only "b" disabled.
        selection.SetCount("WK_MineKnuckleArrow", 0);
        selection.SetCount("WK_MineKnuckleDiamondPickaxe", 9);
        selection.Set("a", true);
        LoadoutSelection copy = selection.Copy();
        Assert.Equal("b", copy.Save());
        Assert.Equal("WK_MineKnuckleArrow=1,WK_MineKnuckleDiamondPickaxe=1,a=b=7", copy.SaveCounts());
    }

    [Fact]
    public void KitMenuScaleAndRowsFitAbovePlayAndTheSplashIsChosenOnce()
    {
        // Five kits on 1920 × 1080 draw at scale 3, a Play anchor at 600 lowers it to 2, and a 200
        // × 100 screen drops it to 0.5.
        Assert.Equal(3f, LoadoutMenu.MenuScale(1920, 1080, 5, 0f));
        Assert.Equal(2f, LoadoutMenu.MenuScale(1920, 1080, 5, 600f));
        Assert.Equal(0.5f, LoadoutMenu.MenuScale(200, 100, 7, 0f));
        // Five kits in 360 units start at top 32 with a 300 anchor, or at 20 without; seven kits
        // in 540 shrink the pitch to 34.
        LoadoutMenu.RowLayout(360f, 5, 300f, out float top, out float pitch);
        Assert.Equal((32f, 42f), (top, pitch));
        LoadoutMenu.RowLayout(360f, 5, 0f, out top, out pitch);
        Assert.Equal((20f, 42f), (top, pitch));
        LoadoutMenu.RowLayout(540f, 7, 300f, out top, out pitch);
        Assert.Equal((32f, 34f), (top, pitch));

        var splash = new SplashSession();
        // The out-of-range −1 picks nothing, n − 1 picks 9, and the later pick of 0 is ignored.
        splash.SelectOnce(10, n => -1);
        splash.SelectOnce(10, n => n - 1);
        splash.SelectOnce(10, n => 0);
        Assert.Equal(9, splash.Choice);
    }

    [Fact]
    public void DeveloperKeysYieldToPlayerKeysAndNumpadTwinsAndResetLeavesThemUnlessIncluded()
    {
        Session.Start();
        // Developer keys answer None, and DownOrDefault is false, until the developer command is
        // on.
        Assert.Equal(KeyCode.None, Keys.Get("lucky"));
        Assert.False(ModKeybinds.DownOrDefault("lucky", KeyCode.Insert));
        Host.Run("console mineknuckle_debug on");
        Assert.Equal(KeyCode.Insert, Keys.Get("lucky"));
        // Slot 3 at its default also claims Keypad3; rebinding it drops that twin.
        Keys.GetEntry("lucky").Value = KeyCode.Keypad3;
        Assert.Equal(KeyCode.None, Keys.Get("lucky"));
        // Rebinding slot 3 to Z drops its keypad twin, so Keypad3 goes back to the lucky key.
        Keys.GetEntry("slot3").Value = KeyCode.Z;
        Assert.Equal(KeyCode.Keypad3, Keys.Get("lucky"));
        // Player keys answer even when they clash.
        Keys.GetEntry("chest").Value = KeyCode.Z;
        Assert.Equal(KeyCode.Z, Keys.Get("chest"));
        Assert.Equal(KeyCode.Z, Keys.Get("slot3"));
        // A plain reset restores player keys but leaves the developer's Keypad3;
        // ResetDefaults(true) resets it to Insert too.
        Keys.ResetDefaults();
        Assert.Equal(KeyCode.Alpha3, Keys.GetEntry("slot3").Value);
        Assert.Equal(KeyCode.Keypad3, Keys.GetEntry("lucky").Value);
        Keys.ResetDefaults(true);
        Assert.Equal(KeyCode.Insert, Keys.GetEntry("lucky").Value);
        Host.Run("console mineknuckle_debug off");
        Assert.Equal(KeyCode.None, Keys.Get("lucky"));
    }

    [Fact]
    public void SharedLanguageImportsTheLegacyChoiceOnceFollowsTheLowestClientAndReportsFailedWrites()
    {
        // The live value is kept and put back in finally, so the session's own registration
        // survives this test.
        object live = AppDomain.CurrentDomain.GetData(SharedLanguage.Protocol);
        AppDomain.CurrentDomain.SetData(SharedLanguage.Protocol, null);
        try
        {
            // Casing, spacing and native or English names of Russian normalise to "ru"; anything
            // else, including null, to "en".
            Assert.Equal(new[] { "ru", "ru", "ru", "en", "en" }, new[] { " RU_ru ", "Русский", "russian", "rus", null }.Select(SharedLanguage.Normalize));
            string file = "auto", a = null, b = null; bool failWrite = false, aVisible = false;
            var written = new List<string>(); var errors = new List<Exception>();
            // The settings array is a flag, a reader of the shared file and a writer; the writer
            // throws IOException while failWrite is set.
            Func<object[]> settings = () => new object[] { false, (Func<string>)(() => file),
                (Action<string>)(v => { if (failWrite) throw new IOException("disk"); written.Add(v); file = v; }) };
            // With the file on "auto", b follows its game language "ru-RU" as "ru".
            SharedLanguage.Connect("b", v => b = v, () => true, "ru-RU", "xx", settings, errors.Add);
            Assert.Equal("ru", b);
            // Client a joins with a game language of "en", and both clients move to "en".
            SharedLanguage.Connect("a", v => a = v, () => aVisible, "en", null, null, errors.Add);
            Assert.Equal(("en", "en"), (a, b));
            Assert.True(SharedLanguage.OwnsButton("b"));
            aVisible = true;
            // Once a is visible, b no longer owns the button.
            Assert.False(SharedLanguage.OwnsButton("b"));
            SharedLanguage.Automatic("a", "ru");
            Assert.Equal(("ru", "ru"), (a, b));
            // The legacy choice counts while no shared choice exists, then never again.
            SharedLanguage.Connect("c", v => { }, () => false, "ru", "en", null, errors.Add);
            SharedLanguage.Connect("d", v => { }, () => false, "ru", "ru", null, errors.Add);
            Assert.Equal(new[] { "en" }, written);
            Assert.Equal(("en", "en"), (a, b));
            failWrite = true;
            // The toggle still switches both clients to "ru" when the write fails; the error
            // callbacks collect four reports.
            SharedLanguage.Toggle();
            Assert.Equal(("ru", "ru"), (a, b));
            Assert.Equal(4, errors.Count);
            // A language other than "en" or "ru" throws ArgumentException.
            Assert.Throws<ArgumentException>(() => SharedLanguage.SetChoice("de"));
        }
        finally { AppDomain.CurrentDomain.SetData(SharedLanguage.Protocol, live); }
    }
}
