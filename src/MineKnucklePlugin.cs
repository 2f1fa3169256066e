/*
 * Runs the mod as a BepInEx plugin whose Unity callbacks drive every subsystem from one place.
 * Awake binds the configuration, builds the tool registry, block world, lucky-event runner and
 * menus in dependency order, and applies the Harmony patches. Update ticks the menus and
 * simulation, treats any change of game manager, player or inventory reference as a new run, then
 * sets up the block world, gives the starting kit and refreshes the hotbar at a throttled rate.
 * LateUpdate passes held-item input through a chain of interactions where the first one to claim
 * it wins, ending in placement, mining, combat or the piton hammer. OnGUI draws menus and, on
 * repaint, the HUD; OnDisable and OnDestroy tear down the static state that other classes reach
 * through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// The soft dependency makes BepInEx load this plugin after the named plugin when that plugin
    /// is installed, without requiring it. DefaultExecutionOrder(1200) makes Unity run this
    /// component's Update and LateUpdate after components with a lower order, including the default
    /// of 0.
    /// </summary>
    [BepInPlugin(Guid, DisplayName, Version)]
    [BepInDependency("melrator.whiteknuckle.cinema", BepInDependency.DependencyFlags.SoftDependency)]
    [DefaultExecutionOrder(1200)]
    public sealed class MineKnucklePlugin : BaseUnityPlugin
    {
        public const string Guid = "melrator.whiteknuckle.mineknuckle";
        public const string Version = "1.4.5";
        public const string DisplayName = "MineKnuckle: Tools & Luck";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component. The
        /// static members OwnsHotbarInput, AnyMenuOpen and GameplayReady read through it and treat
        /// null as "not ready".
        /// </summary>
        internal static MineKnucklePlugin Instance;
        internal readonly SlimeLanding Slime = new SlimeLanding();
        internal readonly AdventureWorld Adventure = new AdventureWorld();
        internal readonly Survival Survival = new Survival();
        readonly PortraitHeldItems portraitItems = new PortraitHeldItems();
        readonly MenuSplash splash = new MenuSplash();
        MinecraftMusic music;
        AnnouncementExport recordings;
        internal readonly HandTint HandTints = new HandTint();
        internal ToolRegistry Registry;
        internal BlockWorld World;
        internal LuckyEventRunner Lucky;
        /// <summary>
        /// Keys already reported by Error. Each key is logged once, so a failure that repeats every
        /// frame writes a single log entry.
        /// </summary>
        readonly HashSet<string> errors = new HashSet<string>();
        /// <summary>
        /// Published by LateUpdate from the active tool and read by other classes and by OnGUI.
        /// ResetRun sets it back to false and Selected back to Grass.
        /// </summary>
        internal bool Mining;
        internal BlockKind Selected;
        ConfigEntry<bool> enabledMod, giveAtStart, showCrosshair;
        ConfigEntry<float> gridSize, reach, repeatDelay;
        ConfigEntry<int> startingBlocks;
        internal ConfigEntry<KeyCode> GiveKey;
        /// <summary>
        /// Starts true so the first Update that passes the readiness gate calls World.Begin.
        /// ResetRun sets it true again.
        /// </summary>
        bool resetPending = true;
        Harmony harmony;
        /// <summary>
        /// Last references seen by Update. A change in any one of the three counts as a new run and
        /// triggers ResetRun.
        /// </summary>
        CL_GameManager observedManager;
        ENT_Player observedPlayer;
        Inventory observedInventory;
        bool gaveForRun;
        /// <summary>
        /// Edge flag for the disabled branch of Update: the clear-out runs once when the mod turns
        /// off, not on every frame while it stays off.
        /// </summary>
        bool wasEnabled = true;
        /// <summary>
        /// nextRegistration and readyAfter use unscaled real time, so they keep advancing while the
        /// game is paused. nextPlace and nextSwing use scaled Time.time.
        /// </summary>
        float nextRegistration, readyAfter, nextPlace, nextSwing;
        readonly MiningSession miningSession = new MiningSession();
        MineTool activeTool;
        readonly MineHud hud = new MineHud();
        readonly InventoryHotbar hotbar = new InventoryHotbar();
        readonly InventoryModels inventoryModels = new InventoryModels();
        readonly InverseCrosshair crosshair = new InverseCrosshair();
        readonly NativeCrosshair nativeCrosshair = new NativeCrosshair();
        readonly HotbarControls controls = new HotbarControls();
        readonly PitonHammer pitonHammer = new PitonHammer();
        readonly PickaxeCombat combat = new PickaxeCombat();
        /// <summary>
        /// Scaled time before which the pickaxe may not extinguish fire again.
        /// </summary>
        float extinguishUntil;
        /// <summary>
        /// Latest aim result from the block world. Its Reason text ends the HUD label, and OnGUI
        /// reads its Target.
        /// </summary>
        Aim aim;
        /// <summary>
        /// Unscaled time of the next hotbar refresh. Setting it to 0 forces a refresh on the next
        /// Update.
        /// </summary>
        float nextHotbarRefresh;
        LuckyTestMenu luckyMenu;
        ModKeybinds keybinds;
        LoadoutMenu loadout;
        ControlsMenu controlsMenu;
        /// <summary>
        /// Edge detector for the cake. It turns the raw fire-button state into a Pressed flag that
        /// is true on a single frame.
        /// </summary>
        readonly UseGate cakeUse = new UseGate();
        /// <summary>
        /// Resolved once through reflection. If the field does not exist this is null, and
        /// GameplayReady skips the cutscene check.
        /// </summary>
        static readonly FieldInfo cutscene = AccessTools.Field(typeof(ENT_Player), "cutsceneMode");

        internal bool TintEnabled => enabledMod != null && enabledMod.Value && isActiveAndEnabled;
        /// <summary>
        /// True only once the block world has started and gameplay is ready, so hotbar keys fall
        /// back to normal handling in menus or before a run.
        /// </summary>
        internal static bool OwnsHotbarInput => Instance != null && Instance.World != null && Instance.World.Ready && GameplayReady();
        internal bool ModEnabled => isActiveAndEnabled && enabledMod != null && enabledMod.Value;
        internal float BuildReach => reach.Value;
        internal int StartingSupply => startingBlocks.Value;
        internal static bool ExternalMenuOpen => CompanionMenus.CameraOpen;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so ExternalMenuOpen counts even when Instance is null.
        /// </summary>
        public static bool AnyMenuOpen => Instance != null && Instance.LoadoutOpen || ExternalMenuOpen;
        /// <summary>
        /// True when any of the mod's modal windows is open. GameplayReady returns false while it
        /// is true, which stops block interaction.
        /// </summary>
        public bool LoadoutOpen => MinecraftUi.ModalActive || KitMenuOpen || luckyMenu != null && luckyMenu.Open || controlsMenu != null && controlsMenu.Open;
        internal bool KitMenuOpen => loadout != null && loadout.Open;
        /// <summary>
        /// Does nothing unless developer access is enabled. It suspends the loadout and disposes
        /// the controls menu first, so only one of these windows is open at a time.
        /// </summary>
        internal void OpenLuckyMenu(bool keys = false)
        {
            if (!DeveloperAccess.Enabled) return;
            if (loadout != null) loadout.Suspend();
            if (controlsMenu != null) controlsMenu.Dispose();
            luckyMenu.Show(keys);
        }
        /// <summary>
        /// Not gated by developer access. It suspends the other two menus before showing itself.
        /// </summary>
        internal void OpenControlsMenu()
        {
            if (loadout != null) loadout.Suspend();
            if (luckyMenu != null) luckyMenu.Suspend();
            controlsMenu.Show();
        }
        /// <summary>
        /// Developer-only reset of every running lucky event, potion effect, survival effect and
        /// fishing state, followed by a hotbar rebuild.
        /// </summary>
        internal void ClearLuckyEvents()
        {
            if (!DeveloperAccess.Enabled) return;
            Lucky.Clear(); PotionRuntime.Clear(); Survival.ClearEffects(ENT_Player.GetPlayer()); Lucky127Fishing.Clear(); RefreshLoadout();
        }
        /// <summary>
        /// Treats every item as enabled until the loadout menu exists.
        /// </summary>
        internal bool LoadoutEnabled(string id) => loadout == null || loadout.Selection.Enabled(id);
        /// <summary>
        /// Dereferences loadout directly, so callers need Awake to have run.
        /// </summary>
        internal int LoadoutCount(LoadoutEntry entry) => loadout.Selection.Count(entry, StartingSupply);
        /// <summary>
        /// Lets the game's start screen continue at once when the mod or the starting kit is turned
        /// off. Otherwise the loadout menu decides, for example by showing the kit picker first.
        /// </summary>
        internal bool BeforeStart(UI_GamemodeScreen screen) => !ModEnabled || !giveAtStart.Value || loadout.BeforeStart(screen);
        /// <summary>
        /// Drops any held input and rebuilt inventory models, then forces a hotbar refresh now and
        /// again on the next Update.
        /// </summary>
        internal void RefreshLoadout() { CancelInput(); nextHotbarRefresh = 0; inventoryModels.Dispose(); if (Inventory.instance != null) hotbar.Refresh(Inventory.instance); }
        /// <summary>
        /// Order matters here: Instance is set before any constructor can read it, and the registry
        /// and block world are built before the lucky runner that takes both.
        /// </summary>
        void Awake()
        {
            Instance = this;
            GameLanguage.Initialize(Config.Bind("General", "Language", "auto", new ConfigDescription(
                "Legacy language preference, imported once if no shared choice exists. Use melrator.whiteknuckle.shared-language.cfg or RU/ENG in the menu. / Прежний язык: переносится при первом подключении. Общий выбор — melrator.whiteknuckle.shared-language.cfg или RU/ENG в меню.",
                new AcceptableValueList<string>("auto", "ru", "en"))));
            enabledMod = Config.Bind("General", "Enabled", true, "Enable MineKnuckle.");
            giveAtStart = Config.Bind("General", "GiveAtRunStart", true,
                "Offer a starting kit after Play for a fresh run. Saved runs keep their inventory.");
            startingBlocks = Config.Bind("Building", "StartingBlocks", 64, new ConfigDescription(
                "Default quantity for blocks without an individual target. Starter kit quantities take precedence. Stacks contain up to 64; saved runs never refill automatically.",
                new AcceptableValueRange<int>(1, 512)));
            gridSize = Config.Bind("Building", "BlockSize", 1f, new ConfigDescription("Fixed world grid size in metres. Applies on a new run/load.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            reach = Config.Bind("Building", "Reach", 6f, new ConfigDescription("Maximum placement/mining distance in metres.", new AcceptableValueRange<float>(1f, 12f)));
            // Stored schema number for one-time migrations. Each block bumps it, so a migration
            // runs once per config file.
            var version = Config.Bind("General", "ConfigVersion", 0, "Automatic migration of old standard defaults.");
            if (version.Value < 2)
            {
                // Only a value still equal to the old default is moved. A config holding Reach=3.5
                // with no ConfigVersion becomes 6 with ConfigVersion 2, while a user value of 4 is
                // kept.
                if (Mathf.Approximately(reach.Value, 3.5f)) reach.Value = 6f;
                version.Value = 2;
            }
            showCrosshair = Config.Bind("HUD", "InverseCrosshair", true, "Minecraft crosshair that inverts the colours directly under it.");
            repeatDelay = Config.Bind("Building", "RepeatDelay", 0.2f, new ConfigDescription(
                "Delay between placements while holding use. Minecraft default is 0.20 seconds.", new AcceptableValueRange<float>(0.15f, 1f)));
            // Runs after the reach migration, so a version-0 file gets both migrations. A
            // RepeatDelay of 0.24 becomes 0.2 and the version becomes 3.
            if (version.Value < 3) { if (Mathf.Approximately(repeatDelay.Value, 0.24f)) repeatDelay.Value = 0.2f; version.Value = 3; }
            keybinds = new ModKeybinds(Config);
            GiveKey = keybinds.GetEntry("give");
            // The three entries store disabled items, per-item quantities and the last chosen kit.
            // The menu reads and writes them itself.
            loadout = new LoadoutMenu(this,
                Config.Bind("Loadout", "DisabledItems", "", "Items excluded from the selected starter kit."),
                Config.Bind("Loadout", "ItemQuantities", "", "Starting quantities; pearls stack to 16, other resources to 64."),
                Config.Bind("Loadout", "StarterKit", "builder", "Last kit: builder, demolition, speedrunner, woodpecker, miner, good_luck."));
            Registry = new ToolRegistry(this);
            World = new BlockWorld();
            Lucky = new LuckyEventRunner(this, World, Registry);
            // Both entries carry InternalConfigVisibility as a tag, marking them as internal menu
            // state rather than user settings.
            luckyMenu = new LuckyTestMenu(this,
                Config.Bind("LuckyBlocks", "TestEvent", "Random", new ConfigDescription("Reserved internal state.", null, new InternalConfigVisibility())),
                keybinds,
                Config.Bind("LuckyBlocks", "TestProgress", "", new ConfigDescription("Reserved internal state.", null, new InternalConfigVisibility())));
            controlsMenu = new ControlsMenu(this, keybinds);
            // Routes potion test outcomes into the test menu's record. OnDestroy sets it back to
            // null.
            PotionRuntime.OnTestResult = luckyMenu.Record;
            music = new MinecraftMusic(this);
            recordings = new AnnouncementExport(this);
            // The Harmony instance uses the plugin Guid as its id, so UnpatchAll(Guid) in OnDestroy
            // removes only these patches.
            TerminalShop.Initialize(this); harmony = new Harmony(Guid);
            // Applies every Harmony patch class in this assembly.
            harmony.PatchAll(typeof(MineKnucklePlugin).Assembly);
            // OnEnable, which Unity calls right after Awake, initializes this again. The Registry
            // check there keeps it from running before Awake has built the registry.
            DeveloperAccess.Initialize(this);
            Log("MineKnuckle: Tools & Luck 1.4.5 loaded. Choose a starter kit before a new run. Key bindings are available from the mod menu and the pause screen. Constructions, fire, arrows and loose drops reset on loading a save.");
        }
        void OnEnable()
        {
            // Paired with OnDisable, which disconnects the portrait items and removes the scene
            // handler, so a disable and enable cycle does not register twice.
            portraitItems.Connect();
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += PortraitSceneChanged;
            if (Registry != null) DeveloperAccess.Initialize(this);
            // The predicate decides when the shared language selector may appear: mod enabled, no
            // external menu open, and a mod menu, the title splash or the terminal shop showing.
            GameLanguage.Connect(BepInEx.Paths.ConfigPath, () => ModEnabled && !ExternalMenuOpen &&
                (LoadoutOpen || splash.InMenu || TerminalShop.Visible), ex => Error("shared language", ex));
        }
        /// <summary>
        /// Portrait items are cleared on every active-scene change.
        /// </summary>
        private void PortraitSceneChanged(UnityEngine.SceneManagement.Scene previous, UnityEngine.SceneManagement.Scene current) { portraitItems.Clear(); }
        void Update()
        {
            try
            {
                portraitItems.Recover();
                DeveloperAccess.Tick(); TerminalShop.Tick(); GameLanguage.Tick();
                // The controls menu has priority. While it is open neither the loadout nor the
                // lucky menu ticks, and the loadout also waits while the lucky menu is open or a
                // key is being captured.
                splash.Tick(); LootChestMenu.Tick(); AnvilMenu.Tick(); JokeBookMenu.Tick(); Lucky127Fishing.Tick(Time.deltaTime); controlsMenu.Tick(); if (!controlsMenu.Open) { if (!luckyMenu.Open && !keybinds.InputSuppressed) loadout.Tick(splash.InMenu, keybinds.Get("loadout")); luckyMenu.Tick(splash.InMenu); }
                music.Tick(enabledMod.Value, splash.InMenu); recordings.Tick(); TridentAssets.Tick();
                // Re-checks item registration once per real-time second, including while paused.
                if (Time.unscaledTime >= nextRegistration) { nextRegistration = Time.unscaledTime + 1f; Registry.EnsureRegistered(); }

                var manager = CL_GameManager.gMan;
                var player = ENT_Player.GetPlayer();
                var inventory = Inventory.instance;
                // The reset runs before the references are stored, so ResetRun sees the previous
                // run's state.
                if (manager != observedManager || player != observedPlayer || inventory != observedInventory) { ResetRun(); observedManager = manager; observedPlayer = player; observedInventory = inventory; }
                // While the mod is off, only hand tints and the hotbar are cleared each frame. The
                // heavier clear-out runs once, on the frame the flag turns off.
                if (!enabledMod.Value) { if (wasEnabled) { Adventure.ClearTrials(); Clear127State(); Lucky.Clear(); PotionRuntime.Clear(); World.ClearAnvils(); luckyMenu.Suspend(); } wasEnabled = false; HandTints.Restore(); hotbar.Clear(); return; }
                wasEnabled = true;
                MinecraftExperienceSave.Bind(player); Survival.Tick(player, SimulationReady()); PotionRuntime.Tick(player, Time.deltaTime); if (SimulationReady()) { Lucky127AppleBuffRuntime.Tick(player, Time.deltaTime); Lucky127Status.Tick(player, Time.deltaTime); }
                // Repeats on every frame while the player is dead.
                if (player != null && player.dead) { Adventure.ClearTrials(); Clear127State(); Lucky.Clear(); PotionRuntime.Clear(); World.ClearAnvils(); }
                // These ticks sit before the GameplayReady gate, so fire, trials and lucky events
                // keep running while the inventory or a mod menu is open, but not while paused or
                // loading.
                if (World.Ready && SimulationReady()) { World.TickEffects(player, Registry); Adventure.Tick(Time.deltaTime); Lucky.Tick(player, Time.deltaTime); World.TickAnvils(player, Registry, Time.deltaTime); }
                // readyAfter holds this section back for one second after a reset or an exception.
                if (!GameplayReady() || inventory == null || !Registry.Ready || Time.unscaledTime < readyAfter) return;
                // The grid size is read only here, which is why BlockSize changes apply on a new
                // run or load.
                if (resetPending || !World.Ready) { World.Begin(player, gridSize.Value); resetPending = false; }
                // gaveForRun is cleared only by ResetRun, so the kit is given once per run.
                if (giveAtStart.Value && !gaveForRun)
                {
                    Registry.GiveStartup(inventory, startingBlocks.Value);
                    gaveForRun = true;
                }
                if (DeveloperAccess.Enabled && keybinds.Down("give"))
                {
                    Registry.GiveReplacement(inventory);
                    nextHotbarRefresh = 0;
                }
                if (DeveloperAccess.Enabled && keybinds.Down("refill"))
                {
                    Registry.RefillResources(inventory, startingBlocks.Value);
                    nextHotbarRefresh = 0;
                }
                // Empty stacks are removed on refresh frames only, before the world tick and the
                // hotbar rebuild below.
                if (Time.unscaledTime >= nextHotbarRefresh) Registry.RemoveEmptyStacks(inventory);
                World.Tick(player, Registry);
                // Throttled to one rebuild per 0.1 s, about ten per second, unless something sets
                // nextHotbarRefresh to 0.
                if (Time.unscaledTime >= nextHotbarRefresh)
                {
                    hotbar.Refresh(inventory);
                    inventoryModels.Refresh(hotbar.Slots);
                    nextHotbarRefresh = Time.unscaledTime + 0.1f;
                }
                if (HotbarControls.HasCommand()) hotbar.Refresh(inventory);
                // When the hotbar controls report a handled command, held input is dropped so the
                // newly selected item does not act on the same press.
                if (controls.Tick(inventory, hotbar))
                {
                    CancelInput();
                    nextHotbarRefresh = 0;
                    hotbar.Refresh(inventory);
                }
            }
            catch (Exception ex)
            {
                // Logged once under this key. readyAfter then skips the gameplay section for one
                // second instead of failing again on every frame.
                Error("update", ex);
                CancelInput();
                readyAfter = Time.unscaledTime + 1f;
            }
        }

        /// <summary>
        /// A looser check than GameplayReady: menus, inventory and input locks do not stop the
        /// simulation, only pause, death, loading or leaving the game.
        /// </summary>
        internal static bool SimulationReady()
        {
            var manager = CL_GameManager.gMan;
            var player = ENT_Player.GetPlayer();
            return manager != null && player != null && player.cam != null && !player.dead &&
                   !manager.isPaused && !CL_GameManager.IsLoading() && CL_GameManager.IsInGame();
        }

        /// <summary>
        /// True only when nothing else owns input: no mod or game menu, console, computer, freecam,
        /// input lock or cutscene, and the window has focus.
        /// </summary>
        internal static bool GameplayReady()
        {
            var plugin = Instance;
            var manager = CL_GameManager.gMan;
            var player = ENT_Player.GetPlayer();
            if (plugin == null || !plugin.isActiveAndEnabled || !plugin.enabledMod.Value ||
                plugin.LoadoutOpen || LootChestMenu.Open ||
                manager == null || player == null || player.cam == null || player.dead ||
                manager.isPaused || manager.lockPlayer || manager.lockPlayerInput || manager.freecam ||
                player.IsInputLocked() || CL_GameManager.IsLoading() || !CL_GameManager.IsInGame() ||
                Inventory.IsShowingInventory() || OS_Manager.IsAnyComputerInUse() || CommandConsole.IsConsoleVisible()) return false;
            return (cutscene == null || !(bool)cutscene.GetValue(player)) && Application.isFocused;
        }
        /// <summary>
        /// Uses hand index 1. The gate is ticked on every frame, even when not ready, so releasing
        /// the button is seen and a held press does not fire again later.
        /// </summary>
        bool TryUseCake()
        {
            var player = ENT_Player.GetPlayer();
            bool ready = GameplayReady() && World.Ready && player != null && !player.dead;
            var hand = ready && player.hands != null && player.hands.Length > 1 ? player.hands[1] : null;
            var input = hand != null && InputManager.instance != null ? InputManager.GetButton(hand.fireButton) : null;
            cakeUse.Tick(input != null && input.Pressed, ready && hand != null && !hand.IsLocked());
            return cakeUse.Pressed && World.TryEatCake(player, reach.Value);
        }

        /// <summary>
        /// Choice order: a tool whose gate was pressed this frame wins at once. Otherwise a held
        /// tool is chosen, preferring the current active tool. Otherwise any available tool, again
        /// preferring the active one. With the right hand held and the left pressed this frame, the
        /// left hand's tool is returned.
        /// </summary>
        MineTool FindTool()
        {
            MineTool fallback = null, held = null;
            var inventory = Inventory.instance;
            if (inventory == null || inventory.itemHands == null) return null;
            foreach (var slot in inventory.itemHands)
            {
                var tool = slot?.currentItem?.GetHandItem() as MineTool;
                if (tool == null || !tool.Available) continue;
                if (tool.Gate.Pressed) return tool;
                if (tool.Gate.Held && (held == null || tool == activeTool)) held = tool;
                if (fallback == null || tool == activeTool) fallback = tool;
            }
            return held ?? fallback;
        }
        /// <summary>
        /// Runs after Update so hand state for this frame is already set. Each interaction below
        /// claims the press in turn, and the first that succeeds cancels tool input and ends the
        /// frame.
        /// </summary>
        void LateUpdate()
        {
            try
            {
                if (music != null) music.LateTick();
                nativeCrosshair.Tick(GameplayReady() && showCrosshair.Value && World.Ready);
                // Leaving gameplay also drops mob and cake interaction and any partly mined block.
                if (!GameplayReady() || !World.Ready) { LuckyMobInteraction.Cancel(); cakeUse.Cancel(); CancelInput(); return; }
                if (JokeBookMenu.TryOpen(ENT_Player.GetPlayer())) { CancelInput(); return; }
                if (AnvilMenu.TryUse(ENT_Player.GetPlayer(), reach.Value)) { CancelInput(); return; }
                if (World.TryUseDragonEgg(ENT_Player.GetPlayer(), reach.Value)) { CancelInput(); return; }
                if (LootChestMenu.TryUse(ENT_Player.GetPlayer(), reach.Value)) { CancelInput(); return; }
                if (LuckyMobInteraction.TryUse(ENT_Player.GetPlayer(), reach.Value)) { CancelInput(); return; }
                if (TryUseCake()) { CancelInput(); return; }
                var tool = FindTool();
                if (tool == null)
                {
                    CancelInput();
                    return;
                }
                // Switching tools discards mining progress, hammer and combat state, the damage
                // overlay and every cooldown, so progress never carries from one item to another.
                if (tool != activeTool)
                {
                    if (activeTool != null) activeTool.CancelEating();
                    miningSession.Cancel();
                    pitonHammer.Cancel();
                    combat.Cancel();
                    World.HideDamage();
                    nextPlace = nextSwing = extinguishUntil = 0;
                }
                activeTool = tool;
                Mining = tool.isPickaxe;
                Selected = tool.Kind;
                var player = tool.hand.GetPlayer();
                // Special consumables, resources and food all cancel block interaction and only
                // set the HUD reason. Food and special consumables also advance eating while use
                // is held.
                if (Lucky127Consumables.IsSpecial(tool.item))
                {
                    miningSession.Cancel(); pitonHammer.Cancel(); combat.Cancel(); World.HideDamage(); World.HidePreview();
                    tool.TickEating(Survival);
                    aim.Reason = ModText.Russian ? "УДЕРЖИВАЙ ИСПОЛЬЗОВАНИЕ" : "HOLD USE";
                    return;
                }
                if (Lucky127Use.TryUse(tool))
                {
                    miningSession.Cancel(); pitonHammer.Cancel(); combat.Cancel(); World.HideDamage(); World.HidePreview();
                    aim.Reason = Lucky127Use.Hint(tool.item);
                    return;
                }
                if (tool.isResource)
                {
                    miningSession.Cancel(); pitonHammer.Cancel(); combat.Cancel(); World.HideDamage(); World.HidePreview();
                    aim.Reason = tool.item != null && tool.item.prefabName == "WK_MineKnuckleBook" ? (ModText.Russian ? "ЛКМ — ЧИТАТЬ" : "LMB — READ") : (ModText.Russian ? "РЕСУРС" : "RESOURCE");
                    return;
                }
                if (tool.isFood)
                {
                    miningSession.Cancel(); pitonHammer.Cancel(); combat.Cancel(); World.HideDamage(); World.HidePreview();
                    aim.Reason = Survival.Hunger.CanEat ? "HOLD USE TO EAT" : "HUNGER FULL";
                    tool.TickEating(Survival);
                    return;
                }
                // Needs the pickaxe held. The 0.2 s cooldown limits a held button to about five
                // extinguish swings per second.
                if (tool.isPickaxe && Time.time >= extinguishUntil && tool.Gate.Held && World.TryExtinguish(player, reach.Value))
                {
                    tool.Swing();
                    extinguishUntil = Time.time + 0.2f;
                    miningSession.Cancel();
                    pitonHammer.Cancel();
                    combat.Cancel();
                    World.HidePreview();
                    aim.Reason = "FIRE EXTINGUISHED";
                    return;
                }
                if (tool.isFlint)
                {
                    miningSession.Cancel();
                    pitonHammer.Cancel();
                    combat.Cancel();
                    World.HideDamage();
                    aim = World.GetFireAim(player, reach.Value);
                    if (aim.Target != null) World.Show(aim);
                    else World.HidePreview();
                    // A fresh press ignites at once. Holding repeats every 0.35 s, so a two-second
                    // hold makes about six attempts.
                    if (tool.Gate.Held && (tool.Gate.Pressed || Time.time >= nextPlace))
                    {
                        nextPlace = Time.time + 0.35f;
                        if (aim.Valid && World.Ignite(aim)) tool.Swing();
                    }
                    return;
                }
                // The stack count is passed in, so an empty stack can yield an invalid placement
                // aim.
                aim = World.GetAim(player, reach.Value, Mining, StackData.Count(tool.item), tool.Kind);
                World.Show(aim, Mining, tool.Kind);
                if (!Mining)
                {
                    miningSession.Cancel(); pitonHammer.Cancel(); combat.Cancel(); World.HideDamage();
                    // Same press-or-repeat rule as flint, using RepeatDelay. At the default 0.2 s,
                    // holding use places about five blocks per second.
                    if (tool.Gate.Held && (tool.Gate.Pressed || Time.time >= nextPlace))
                    {
                        nextPlace = Time.time + repeatDelay.Value;
                        if (aim.Valid && World.Place(aim, tool.item, player, reach.Value))
                        {
                            tool.Swing();
                            // When the last block of the stack is used, the item is destroyed and
                            // the hotbar rebuilt at once, so the empty slot is not used again.
                            if (StackData.DestroyIfEmpty(tool.item)) { CancelInput(); hotbar.Refresh(Inventory.instance); nextHotbarRefresh = 0; }
                        }
                    }
                    return;
                }
                // The piton hammer only acts when the pickaxe points at no block.
                if (tool.Tool == ToolKind.Pickaxe && aim.Target == null && pitonHammer.Tick(player, tool, Registry))
                {
                    miningSession.Cancel(); combat.Cancel(); World.HidePreview(); aim.Reason = pitonHammer.Status;
                    return;
                }
                if (aim.Target != null) pitonHammer.Cancel();
                // Combat gets the no-block flag so it can act when nothing in reach is targeted.
                // When it claims the input, mining is abandoned for this frame.
                if (combat.Tick(player, tool, Registry, aim.Target == null))
                {
                    miningSession.Cancel(); World.HidePreview(); aim.Reason = "USE TO STRIKE";
                    return;
                }
                // An invalid aim is treated as no target, which makes Advance receive null.
                var target = aim.Valid ? aim.Target : null;
                // Anvils and iron bars need the Pickaxe tool kind. Other mining tools are refused
                // with a reason.
                if ((target != null) && (target.Kind == BlockKind.Anvil || target.Kind == BlockKind.IronBars))
                {
                    if (tool.Tool != ToolKind.Pickaxe)
                    {
                        miningSession.Cancel();
                        World.HideDamage();
                        aim.Reason = "PICKAXE REQUIRED";
                        return;
                    }
                }
                if (target != null && target.Kind == BlockKind.Bedrock) { miningSession.Cancel(); World.HideDamage(); aim.Reason = "UNBREAKABLE"; return; }
                // Progress is scaled by the potion attack rate. With no target the kind falls back
                // to Grass and the speed multiplier to 1.
                bool broke = miningSession.Advance(target, target == null ? BlockKind.Grass : target.Kind, tool.Gate.Held, Time.deltaTime * PotionRuntime.AttackRate(player), tool.Tool, target == null ? 1 : HeroItems.MiningSpeed(tool.item, target.Kind));
                // Hit sounds follow successful swings and are spaced at least 0.2 s apart.
                if (tool.Gate.Held && target != null && Time.time >= nextSwing && tool.Swing())
                {
                    MinecraftAudio.MineHit(target.Kind, target.transform.position);
                    nextSwing = Time.time + 0.2f;
                }
                // The damage overlay follows the session's current stage for the target, or for
                // null when nothing is aimed at.
                World.ShowDamage(target, miningSession.Stage);
                if (broke) World.MineWithHero(target, tool.item);
            }
            catch (Exception ex) { Error("interaction", ex); CancelInput(); }
        }
        /// <summary>
        /// Special lucky blocks skip the event queue. Otherwise an event is chosen by the block's
        /// luck, the block is suspended while it runs, and the block is committed only if the event
        /// was accepted.
        /// </summary>
        internal bool OpenLuckyBlock(MineBlock block)
        {
            if (Lucky == null || block == null) return false;
            if (Lucky.HasSpecial(block))
            {
                string specialId = Lucky.SpecialId(block), specialMessage;
                bool specialAccepted = Lucky.TrySpecial(block, out specialMessage);
                luckyMenu.Record(specialId, specialAccepted, specialMessage);
                if (!string.IsNullOrEmpty(specialMessage)) Status(specialMessage);
                return specialAccepted;
            }
            var position = block.transform.position;
            // A null result means the test queue has nothing left to choose. The status message
            // says so and the block stays untouched.
            var selected = luckyMenu.Choose(LuckyEventRunner.LuckOf(block), () => UnityEngine.Random.value);
            if (selected == null)
            {
                Status(luckyMenu.EmptyQueueMessage);
                return false;
            }
            // If the source block cannot be suspended, no event runs.
            if (!World.LuckySuspendSource(block)) return false;
            string message;
            bool accepted = false;
            try
            {
                accepted = Lucky.Execute(selected.Id, position, LuckyEventRunner.LuckOf(block), out message);
                luckyMenu.Record(selected.Id, accepted, message);
                if (accepted)
                {
                    World.LuckyCommitSource(block);
                    MinecraftAudio.Break(BlockKind.LuckyBlock, position); Survival.ExhaustAction(0.005f);
                    Status(selected.Id + " | " + (ModText.Russian ? selected.RuName : selected.EnName) + (string.IsNullOrEmpty(message) ? "" : " | " + message));
                }
                else Status(message);
                return accepted;
            }
            finally { if (!accepted) World.LuckyResumeSource(block); }
        }

        /// <summary>
        /// Central input drop, called whenever another system claims the frame. Cancelling the gate
        /// also clears any held or pressed state the tool kept.
        /// </summary>
        void CancelInput()
        {
            if (activeTool != null)
            {
                activeTool.Gate.Cancel();
                activeTool.CancelEating();
            }
            activeTool = null;
            extinguishUntil = 0;
            miningSession.Cancel();
            pitonHammer.Cancel();
            combat.Cancel();
            if (World != null) World.HidePreview();
        }
        /// <summary>
        /// Called when the observed references change. It clears all per-run state and re-arms
        /// world setup, the starting kit and the one-second readiness delay.
        /// </summary>
        internal void ResetRun()
        {
            portraitItems.Clear();
            if (controlsMenu != null) controlsMenu.Dispose();
            Clear127State();
            LootChestMenu.Dispose();
            LuckyMobInteraction.Cancel();
            if (Lucky != null) Lucky.Clear();
            PotionRuntime.Clear();
            if (luckyMenu != null) luckyMenu.Suspend();
            Slime.Clear();
            HayLanding.Clear();
            CrouchEdgeGuard.Clear();
            splash.Dispose();
            CancelInput();
            Adventure.Dispose();
            if (World != null) World.Dispose();
            HandTints.Restore();
            hotbar.Clear();
            inventoryModels.Dispose();
            nextHotbarRefresh = 0;
            nativeCrosshair.Restore();
            controls.Reset();
            resetPending = true;
            gaveForRun = false;
            readyAfter = Time.unscaledTime + 1f;
            Mining = false;
            Selected = BlockKind.Grass;
        }
        /// <summary>
        /// Menus are drawn for every GUI event so they get input. The loadout is hidden while the
        /// lucky or controls menu is open.
        /// </summary>
        void OnGUI()
        {
            if (loadout != null && (luckyMenu == null || !luckyMenu.Open) && (controlsMenu == null || !controlsMenu.Open)) loadout.Draw(splash.InMenu);
            if (luckyMenu != null) luckyMenu.Draw();
            if (controlsMenu != null) controlsMenu.Draw();
            if (enabledMod.Value) { LootChestMenu.Draw(); AnvilMenu.Draw(); JokeBookMenu.Draw(); }
            // The HUD draws only on Repaint and only while gameplay is ready and the world has
            // started.
            if (Event.current.type != EventType.Repaint || !enabledMod.Value) return;
            if (!GameplayReady() || !World.Ready) return;
            try
            {
                var playerForHud = ENT_Player.GetPlayer();
                var potions = PotionHud.OccupiedArea(playerForHud);
                float nextY = Lucky127AppleBuffRuntime.Draw(playerForHud, potions.yMax + 8f);
                Lucky127Status.Draw(playerForHud, nextY);
                // The menu HUD is placed right of the potion area but no closer than 240 px, and
                // below the buff and status lines.
                luckyMenu.DrawHud(Lucky.SpecialId(aim.Target), Mathf.Max(potions.xMax, 240f), nextY);
                hotbar.UpdateCounts();
                var resourceDef = activeTool != null ? ResourceItems.Find(activeTool.resourceId) : null;
                // The label falls back through resource name, food, flint, tool name and finally
                // the selected block's name, followed by the aim reason.
                string label = (resourceDef != null ? (ModText.Russian ? resourceDef.Ru : resourceDef.En) :
                               activeTool != null && activeTool.isFood ? "COOKED BEEF" :
                               activeTool != null && activeTool.isFlint ? "FLINT AND STEEL" :
                               activeTool != null && Mining ? ToolRules.Name(activeTool.Tool) : BlockAssets.Names[(int)Selected]) + "  |  " + aim.Reason;
                // Item-specific labels replace the fallback. Equipment and hero or enchant items
                // drop the aim reason.
                if (activeTool != null && activeTool.item != null)
                {
                    var item = activeTool.item;
                    if (LuckyEquipmentItems.Read(item) != null) label = LuckyEquipmentItems.Name(item, ModText.Russian) + "  |  " + LuckyEquipmentItems.Description(item, ModText.Russian);
                    else if (HeroItems.Read(item) != null || EnchantBooks.Read(item) != null) label = HeroItems.Name(item, ModText.Russian);
                    else if (ToolTiers.Find(item.prefabName) != null) label = ToolTiers.Name(item.prefabName, ModText.Russian) + "  |  " + aim.Reason;
                    else if (Lucky127Eggs.Species(item) != null) label = Lucky127Eggs.Name(Lucky127Eggs.Species(item), ModText.Russian) + "  |  " + aim.Reason;
                }
                // Hand index 1 is treated as the held hand. When it is empty, the selected slot is
                // highlighted only if that slot is empty; otherwise the empty-hand marker is used.
                int held = hotbar.IndexOf(Inventory.instance.itemHands[1].currentItem);
                if (held < 0 && Inventory.instance.itemHands[1].currentItem == null) held = controls.Selected >= 0 && controls.Selected < InventoryHotbar.Capacity && hotbar.Slots[controls.Selected] == null ? controls.Selected : InventoryHotbar.EmptyHand;
                string potionLabel = PotionHud.HeldLabel(playerForHud);
                // Priority: enchantment text replaces the potion label, which replaces the item
                // label.
                if (!string.IsNullOrEmpty(potionLabel)) label = potionLabel;
                string enchantText = HeldEnchantmentLabel.Read(playerForHud);
                if (!string.IsNullOrEmpty(enchantText)) label = enchantText;
                PotionHud.Draw(playerForHud);
                hud.Draw(hotbar.Slots, activeTool != null || !string.IsNullOrEmpty(potionLabel) || !string.IsNullOrEmpty(enchantText), label, held,
                    HungerState.HeartUnits(playerForHud.health, playerForHud.maxHealth), Survival.Hunger.Food, Survival.Vitals.Blink, Survival.Vitals,
                    PotionRuntime.Remaining(playerForHud, PotionEffect.Poison) > 0,
                    PotionRuntime.Remaining(playerForHud, PotionEffect.Regeneration) > 0f || Lucky127AppleBuffRuntime.HasRegeneration(playerForHud));
            }
            catch (Exception ex) { Error("hotbar", ex); }
            // Drawn in its own try block, so a HUD exception does not hide the crosshair.
            if (showCrosshair.Value)
            {
                try { crosshair.Draw(); }
                catch (Exception ex) { Error("crosshair", ex); }
            }
        }
        /// <summary>
        /// Losing focus drops held input so a press is not stuck while the window is inactive.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (!focus) CancelInput(); }
        /// <summary>
        /// Rebuilds the hotbar first so the newly picked-up item has a slot, then stamps that
        /// slot's pickup time. An item not in the hotbar is ignored.
        /// </summary>
        internal void PickedUp(Item item)
        {
            try
            {
                hotbar.Refresh(Inventory.instance);
                int slot = hotbar.IndexOf(item);
                if (slot >= 0) hotbar.Slots[slot].PickupAt = Time.time;
            }
            catch (Exception ex) { Error("pickup animation", ex); }
        }
        internal void Log(string message) { Logger.LogInfo(message); }
        /// <summary>
        /// Only the first exception for each key is logged.
        /// </summary>
        internal void Error(string key, Exception ex) { if (errors.Add(key)) Logger.LogError(key + ": " + ex); }
        /// <summary>
        /// The message text is passed through ModText.Get before it reaches the game's description
        /// line.
        /// </summary>
        internal void Status(string message) { Log(message); if (CL_UIManager.instance != null) CL_UIManager.instance.SetDescription(ModText.Get(message)); }

        /// <summary>
        /// Resets the anvil, joke book, fishing, apple buff and status state together. Run reset,
        /// disable and destroy all call it.
        /// </summary>
        static void Clear127State() { AnvilMenu.Dispose(); JokeBookMenu.Close(); Lucky127Fishing.Clear(); Lucky127AppleBuffRuntime.Clear(null); Lucky127Status.Clear(); }

        /// <summary>
        /// Suspends menus and clears runtime state but keeps the assets and patches, so re-enabling
        /// can resume.
        /// </summary>
        void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= PortraitSceneChanged;
            portraitItems.Disconnect();
            DeveloperAccess.Shutdown();
            if (controlsMenu != null) controlsMenu.Dispose();
            TerminalShop.Disable();
            Clear127State(); LootChestMenu.Dispose(); PotionRuntime.Clear(); if (World != null) World.ClearAnvils(); if (luckyMenu != null) luckyMenu.Suspend(); if (Lucky != null) Lucky.Clear(); GameLanguage.Disconnect(); if (loadout != null) loadout.Suspend(); Adventure.Dispose(); splash.Dispose(); Slime.Clear(); HayLanding.Clear(); CrouchEdgeGuard.Clear(); if (music != null) music.Dispose();
            CancelInput();
            HandTints.Restore();
            nativeCrosshair.Restore();
            inventoryModels.Dispose();
        }
        /// <summary>
        /// Full teardown: it releases assets and static caches, removes the Harmony patches, and
        /// clears Instance last.
        /// </summary>
        void OnDestroy()
        {
            DeveloperAccess.Shutdown();
            if (controlsMenu != null) controlsMenu.Dispose();
            TerminalShop.Dispose();
            Clear127State(); Lucky127Fishing.Dispose(); Lucky127ItemVisuals.Dispose(); Lucky127Status.Dispose(); Lucky127Assets.Dispose(); LootChestMenu.Dispose(); GameLanguage.Disconnect(); PotionRuntime.OnTestResult = null; PotionRuntime.Dispose(); if (luckyMenu != null) luckyMenu.Dispose(); if (Lucky != null) Lucky.Dispose(); if (keybinds != null) keybinds.Dispose(); if (loadout != null) loadout.Dispose(); splash.Dispose(); CancelInput(); Adventure.Dispose(); if (World != null) World.Dispose();
            HandTints.Restore();
            nativeCrosshair.Restore();
            hotbar.Clear();
            inventoryModels.Dispose();
            crosshair.Dispose();
            if (music != null) music.Dispose();
            if (recordings != null) recordings.Dispose();
            Survival.Dispose(); FoodAssets.Dispose(); TridentAssets.Dispose(); AdventureAssets.Dispose(); PixelText.Reset();
            if (Registry != null) Registry.Dispose();
            // Unpatches by this instance's id, so other mods' patches are left in place.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            BlockAssets.Dispose(); FireAssets.Dispose(); ParticleAssets.Dispose(); ToolAssets.Dispose(); MinecraftAssets.Dispose(); MinecraftAudio.Dispose(); PixelNumbers.Reset();
            // Checks identity so that destroying a stale copy does not clear a newer instance.
            if (Instance == this) Instance = null;
        }
    }
}
