// Stand-in for the host game's menus, HUD, terminals and announcer: the main menu with its
// gamemode screen (LoadGamemode starts a run), tab groups, window titles, the HUD description,
// the computer OS with its perk page, and the leaderboard switch.
// Host-facing: MenuManager.Boot() makes the game's managers and the menu and returns the
// UI_GamemodeScreen; UI_GamemodeScreen.LoadGamemode() is the Play button (a loaded save runs when
// CL_SaveManager.loadSessionSaveOnLoad is set, from CL_SaveManager.saveState/sessionSave);
// OS_Manager.CreateComputer(position) builds a terminal with a perk page, Use() and Leave() it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CL_Leaderboard
{
    public static class WK_Leaderboard_Core
    {
        public static bool disableLeaderboards;
    }
}

public class MenuManager : MonoBehaviour
{
    public Transform menu;

    /// The game's persistent managers (once) and the main menu with its gamemode screen.
    public static UI_GamemodeScreen Boot()
    {
        if (InputManager.instance == null)
        {
            GameObject managers = new GameObject("Managers");
            DontDestroyOnLoad(managers);
            managers.AddComponent<InputManager>();
            managers.AddComponent<CL_LocalizationManager>();
            managers.AddComponent<AudioManager>();
            managers.AddComponent<CL_SaveManager>();
            managers.AddComponent<CL_AssetManager>();
            managers.AddComponent<CommandConsole>();
            managers.AddComponent<AnnouncementController>();
            LayerMask.SetLayerName(UI_GamemodeScreen.PlayerLayer, "Player");
            CL_AssetManager.InitializeAssetManager();
        }
        UI_GamemodeScreen[] existing = FindObjectsByType<UI_GamemodeScreen>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (existing.Length > 0) return existing[0];
        GameObject root = new GameObject("Main Menu", typeof(RectTransform));
        root.AddComponent<Canvas>();
        root.AddComponent<MenuManager>().menu = root.transform;
        GameObject screen = new GameObject("Gamemode Screen", typeof(RectTransform));
        screen.transform.SetParent(root.transform, false);
        UI_GamemodeScreen gamemode = screen.AddComponent<UI_GamemodeScreen>();
        GameObject play = new GameObject("Play", typeof(RectTransform));
        play.transform.SetParent(screen.transform, false);
        ((RectTransform)play.transform).sizeDelta = new Vector2(200f, 60f);
        play.AddComponent<Image>();
        play.AddComponent<Button>().onClick.AddListener(gamemode.LoadGamemode);
        GameObject label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(play.transform, false);
        label.AddComponent<Text>().text = "PLAY";
        return gamemode;
    }
}

public class UI_MenuScreen : MonoBehaviour { }

/// The mode screen of the main menu. LoadGamemode builds a run: the game manager, a level with a
/// floor, the player with camera, hands, controller and colliders, the inventory and the HUD.
public class UI_GamemodeScreen : UI_MenuScreen
{
    public const int WorldLayer = 0, PlayerLayer = 8;
    public int seed = 1;
    public bool ironKnuckle;
    internal static readonly List<GameObject> run = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGamemode()
    {
        foreach (GameObject old in run) if (old != null) DestroyImmediate(old);
        run.Clear();
        MenuManager.Boot();
        CL_AssetManager.InitializeAssetManager();
        Time.timeScale = 1f;
        CL_GameManager.runRoaches = 0;
        CL_SaveManager.sessionFlags.Clear();

        GameObject managerObject = Track(new GameObject("CL_GameManager"));
        CL_GameManager manager = managerObject.AddComponent<CL_GameManager>();
        manager.seed = seed; manager.ironKnuckle = ironKnuckle;
        manager.pauseMenu = new GameObject("Pause Menu");
        manager.pauseMenu.transform.SetParent(managerObject.transform, false);
        manager.pauseMenu.SetActive(false);

        GameObject level = Track(new GameObject("Level"));
        level.AddComponent<M_Level>();
        GameObject floor = new GameObject("Floor");
        floor.layer = WorldLayer;
        floor.transform.SetParent(level.transform, false);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

        ENT_Player player = BuildPlayer();
        Inventory inventory = managerObject.AddComponent<Inventory>();
        inventory.Setup(player);

        GameObject hud = Track(new GameObject("HUD", typeof(RectTransform)));
        hud.AddComponent<Canvas>();
        hud.AddComponent<CL_UIManager>();
        GameObject crosshair = new GameObject("Crosshair", typeof(RectTransform));
        crosshair.transform.SetParent(hud.transform, false);
        crosshair.AddComponent<Image>();
        foreach (ENT_Player.Hand hand in player.hands)
        {
            GameObject icon = new GameObject("Interact " + hand.id, typeof(RectTransform));
            icon.transform.SetParent(hud.transform, false);
            hand.uiInteract = icon.AddComponent<Image>();
            hand.uiInteract.enabled = false;
        }
        gameObject.SetActive(false);
        if (CL_SaveManager.loadSessionSaveOnLoad) CL_SaveManager.LoadSave(CL_SaveManager.saveState, CL_SaveManager.sessionSave);
    }

    static GameObject Track(GameObject made) { run.Add(made); return made; }

    static ENT_Player BuildPlayer()
    {
        GameObject body = Track(new GameObject("Player"));
        body.layer = PlayerLayer;
        body.transform.position = new Vector3(0f, 0.05f, 0f);
        CharacterController controller = body.AddComponent<CharacterController>();
        controller.height = 1.8f; controller.radius = 0.4f; controller.center = new Vector3(0f, 0.9f, 0f);
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f; capsule.radius = 0.4f; capsule.center = new Vector3(0f, 0.9f, 0f); capsule.isTrigger = true;
        body.AddComponent<ObjectTagger>().tags = new List<string> { "Player", "Damageable", "Entity" };
        ENT_Player player = body.AddComponent<ENT_Player>();
        player.cCon = controller; player.capsuleCollider = capsule;
        player.interactMask = player.jumpMask = player.stepMask = 1 << WorldLayer;
        player.parentMask = 1 << WorldLayer;

        player.cam = Camera(body.transform, "Main Camera", new Vector3(0f, 1.6f, 0f));
        player.cam.tag = "MainCamera";
        player.cam.gameObject.AddComponent<AudioListener>();
        player.cam.gameObject.AddComponent<CL_CameraControl>();
        player.inventoryCam = Camera(player.cam.transform, "Inventory Camera", Vector3.zero);
        player.overlayCam = Camera(player.cam.transform, "Overlay Camera", Vector3.zero);
        player.inventoryCam.enabled = player.overlayCam.enabled = false;

        player.hands = new ENT_Player.Hand[2];
        for (int id = 0; id < 2; id++)
        {
            ENT_Player.Hand hand = new ENT_Player.Hand { id = id, player = player, fireButton = id == 0 ? "Hand-Left" : "Hand-Right" };
            hand.handBase = new GameObject(id == 0 ? "Hand_L" : "Hand_R").transform;
            hand.handBase.SetParent(player.cam.transform, false);
            hand.handBase.localPosition = new Vector3(id == 0 ? -0.3f : 0.3f, -0.3f, 0.5f);
            hand.accessoryBase = new GameObject("Accessory").transform;
            hand.accessoryBase.SetParent(hand.handBase, false);
            GameObject sprite = new GameObject("Hand Sprite");
            sprite.transform.SetParent(hand.handBase, false);
            hand.handSprite = sprite.AddComponent<SpriteRenderer>();
            sprite.AddComponent<Hand_SpriteController>();
            GameObject front = new GameObject("Hand Foreground");
            front.transform.SetParent(hand.handBase, false);
            hand.handForegroundSprite = front.AddComponent<SpriteRenderer>();
            player.hands[id] = hand;
        }
        return player;
    }

    static Camera Camera(Transform parent, string name, Vector3 position)
    {
        GameObject view = new GameObject(name);
        view.transform.SetParent(parent, false);
        view.transform.localPosition = position;
        Camera camera = view.AddComponent<Camera>();
        camera.cullingMask = ~0;
        return camera;
    }
}

/// The HUD: it shows a short description line.
public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;
    public string description = "";
    public float descriptionTime;

    void Awake() { instance = this; }
    void Update() { if (descriptionTime > 0f && (descriptionTime -= Time.deltaTime) <= 0f) description = ""; }
    public void SetDescription(string text) { description = text ?? ""; descriptionTime = 3f; }
}

/// Clicks its button when its input button goes down.
public class UI_PressButtonOnInput : MonoBehaviour
{
    public string inputName = "Interact";
    public Button button;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        InputManager.ButtonInput input = InputManager.GetButton(inputName);
        if (input != null && input.Down && button != null && button.interactable) button.onClick.Invoke();
    }
}

/// Tabs: selecting one shows its page and hides the others.
public class UI_TabGroup : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public string name;
        public Button button;
        public GameObject tabObject;
        public Selectable firstSelect;
        public bool onlyDev;
    }

    public List<Tab> tabs = new List<Tab>();
    public string current;

    void Start()
    {
        foreach (Tab tab in tabs)
        {
            Tab bound = tab;
            if (tab.button != null) tab.button.onClick.AddListener(() => SelectTab(bound.name));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTab(string name, bool instant = false)
    {
        foreach (Tab tab in tabs) if (tab.tabObject != null) tab.tabObject.SetActive(tab.name == name);
        current = name;
        Tab chosen = tabs.Find(tab => tab.name == name);
        if (chosen != null && chosen.firstSelect != null && EventSystem.current != null) chosen.firstSelect.Select();
    }
}

/// The title bar of an OS window; the event system reports drags on it.
public class UI_Window_Title : MonoBehaviour
{
    public OS_Window window;
    public bool dragging;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBeginDrag(PointerEventData data) { dragging = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEndDrag(PointerEventData data) { dragging = false; }
}

public class OS_ButtonAudio : MonoBehaviour
{
    public AudioClip clip;
    public void PressButton() { if (clip != null) AudioManager.PlaySound(clip, transform.position, 1f, 1f, 0f, false, 0f, null, "ui"); }
}

public class OS_MessageManager : MonoBehaviour
{
    public bool showingMessage;
}

/// The world object a computer sits in.
public class OS_WorldInterface : MonoBehaviour
{
    public string computerID = "", facilityID = "";
}

/// A computer the player can use; one at a time is the current one.
public class OS_Manager : MonoBehaviour
{
    internal static OS_Manager currentOS;
    public bool canControl = true, inUse;
    public CanvasGroup computerGroup;
    public OS_MessageManager messageManager;
    public OS_WorldInterface worldInterface;
    public OS_Window window;

    public static OS_Manager GetCurrentOS() { return currentOS; }
    public static bool IsAnyComputerInUse() { return currentOS != null && currentOS.inUse; }

    public void Use() { currentOS = this; inUse = true; if (window != null) window.OpenApp(); }
    public void Leave() { inUse = false; if (currentOS == this) currentOS = null; }

    /// A terminal: the computer, its window and a perk page with "buy" and "current" tabs.
    public static OS_Manager CreateComputer(Vector3 position)
    {
        GameObject computer = new GameObject("Computer");
        computer.transform.position = position;
        computer.AddComponent<BoxCollider>();
        OS_Manager os = computer.AddComponent<OS_Manager>();
        os.worldInterface = computer.AddComponent<OS_WorldInterface>();
        os.messageManager = computer.AddComponent<OS_MessageManager>();
        GameObject screen = UiObject("Screen", computer.transform);
        screen.AddComponent<Canvas>();
        os.computerGroup = screen.AddComponent<CanvasGroup>();
        GameObject windowObject = UiObject("Perk Window", screen.transform);
        windowObject.SetActive(false);
        windowObject.AddComponent<CanvasGroup>();
        os.window = windowObject.AddComponent<OS_Window>();
        os.window.os = os;
        UiObject("Title", windowObject.transform).AddComponent<UI_Window_Title>().window = os.window;
        App_PerkPage page = windowObject.AddComponent<App_PerkPage>();
        page.reloadSettingsRoot = UiObject("Reroll", windowObject.transform);
        page.outOfPerksRoot = UiObject("Out Of Perks", windowObject.transform);
        page.outOfPerksRoot.SetActive(false);
        UI_TabGroup tabs = UiObject("Tabs", windowObject.transform).AddComponent<UI_TabGroup>();
        GameObject bar = UiObject("Tab Bar", tabs.transform);
        foreach (string name in new[] { "buy", "current" })
        {
            GameObject button = UiObject("Tab " + name, bar.transform);
            button.AddComponent<Image>();
            button.AddComponent<OS_ButtonAudio>();
            UiObject("Label", button.transform).AddComponent<Text>().text = name.ToUpperInvariant();
            GameObject content = UiObject("Page " + name, tabs.transform);
            content.SetActive(name == "buy");
            tabs.tabs.Add(new UI_TabGroup.Tab { name = name, button = button.AddComponent<Button>(), tabObject = content });
            if (name != "buy") continue;
            for (int i = 0; i < 3; i++)
            {
                App_PerkPage_Card card = UiObject("Card " + i, content.transform).AddComponent<App_PerkPage_Card>();
                card.perk = new Perk { id = "perk" + i, cost = 3 + 2 * i };
                page.Cards.Add(card);
            }
        }
        return os;
    }

    static GameObject UiObject(string name, Transform parent)
    {
        GameObject made = new GameObject(name, typeof(RectTransform));
        made.transform.SetParent(parent, false);
        return made;
    }
}

/// A window of the computer's OS that shows one app.
public class OS_Window : MonoBehaviour
{
    internal OS_Manager os;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenApp() { gameObject.SetActive(true); }
}

[Serializable]
public class Perk
{
    public string id;
    public int cost;
}

public class App_PerkPage_Card : MonoBehaviour
{
    public Perk perk;
}

/// The perk shop app: cards to buy, and a reroll that costs refreshCost.
public class App_PerkPage : MonoBehaviour
{
    public int refreshCost = 5;
    public GameObject reloadSettingsRoot, outOfPerksRoot;
    private List<App_PerkPage_Card> cards = new List<App_PerkPage_Card>();

    internal List<App_PerkPage_Card> Cards { get { return cards; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { if (outOfPerksRoot != null) outOfPerksRoot.SetActive(cards.Count == 0); }
}

/// The announcer: its categories of voice lines and the event clips.
public class AnnouncementController : MonoBehaviour
{
    [Serializable] public class Announcement { public AudioClip clip; public string subtitle; }
    [Serializable]
    public class Category
    {
        public string name;
        public List<Announcement> announcements = new List<Announcement>();
        public List<AudioClip> clips = new List<AudioClip>();
        public AudioClip tone;
    }

    public static AnnouncementController instance;
    public List<Category> announcementCategories = new List<Category>();
    public List<AudioClip> eventClips = new List<AudioClip>();

    void Awake() { instance = this; }
}
