// Stand-in for the host game's run and asset managers: CL_GameManager (pause, roaches, flags,
// world offset), CL_AssetManager with its WKAssetDatabase of prefabs, CL_SaveManager (session
// flags and saves) and CL_LocalizationManager.
// Host-facing: CL_GameManager.HostReset() clears the game's statics for a fresh start;
// CL_AssetManager.GetAssetGameObject(id), CreateItem(prefabName), SpawnItem(prefabName, position);
// CL_SaveManager.SaveSession() and loadSessionSaveOnLoad.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
    [Serializable] public class SessionFlag { public string name, data; public bool state, global; }
    public struct SeededRandom { public ulong state, inc; }

    public static CL_GameManager gMan;
    public static int runRoaches, globalRoaches;
    public bool isPaused, canPause = true, freecam, loading = true, ironKnuckle, lockPlayer, lockPlayerInput;
    public int seed, noReplaceCount;
    public float worldOffset;
    public GameObject pauseMenu;

    void Awake() { gMan = this; }
    void OnDestroy() { if (gMan == this) gMan = null; }

    void Update()
    {
        loading = false;
        if (InputManager.GetButton("Pause").Down) { if (isPaused) UnPause(); else if (canPause) Pause(); }
    }

    /// Forgets every run, manager, flag, command, button state and registered database.
    public static void HostReset()
    {
        gMan = null; runRoaches = globalRoaches = 0;
        ENT_Player.playerObject = null;
        Inventory.instance = null; Inventory.showing = false;
        InputManager.instance = null; InputManager.Release();
        CommandConsole.instance = null; CommandConsole.lines.Clear(); CommandConsole.SetVisible(false);
        CL_SaveManager.loadSessionSaveOnLoad = false; CL_SaveManager.saveState = null; CL_SaveManager.sessionSave = null; CL_SaveManager.sessionFlags.Clear();
        CL_AssetManager.baseDatabase = null; CL_AssetManager.databases.Clear();
        CL_LocalizationManager.instance = null; CL_UIManager.instance = null; AnnouncementController.instance = null;
        AudioManager.instance = null; AudioManager.auds.Clear();
        OS_Manager.currentOS = null; UI_GamemodeScreen.run.Clear();
        CL_CameraControl.Shake = null; CL_CameraControl.ShakeAtPosition = null;
        CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = false;
        Time.timeScale = 1f;
    }

    public static bool IsInGame() { return gMan != null && ENT_Player.GetPlayer() != null; }
    public static bool IsLoading() { return gMan != null && gMan.loading; }
    public static bool IsIronKnuckle() { return gMan != null && gMan.ironKnuckle; }

    public void Pause()
    {
        isPaused = true; Time.timeScale = 0f;
        if (pauseMenu != null) pauseMenu.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnPause()
    {
        isPaused = false; Time.timeScale = 1f;
        if (pauseMenu != null) pauseMenu.SetActive(false);
    }

    public float GetPlayerCorrectedHeight()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        return player == null ? 0f : player.transform.position.y - worldOffset;
    }

    public Vector3 GetCorrectedPosition(Vector3 position) { return position - Vector3.up * worldOffset; }

    /// Moves the game's world (levels, the player, loose items and denizens) by amount upward.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWorldOffset(float amount)
    {
        worldOffset += amount;
        List<Transform> moved = new List<Transform>();
        foreach (M_Level level in FindObjectsByType<M_Level>(FindObjectsSortMode.None)) moved.Add(level.transform.root);
        foreach (Item_Object item in FindObjectsByType<Item_Object>(FindObjectsSortMode.None)) moved.Add(item.transform.root);
        foreach (Denizen denizen in FindObjectsByType<Denizen>(FindObjectsSortMode.None)) moved.Add(denizen.transform.root);
        if (ENT_Player.GetPlayer() != null) moved.Add(ENT_Player.GetPlayer().transform.root);
        foreach (Transform root in new HashSet<Transform>(moved)) root.position += Vector3.up * amount;
        Physics.SyncTransforms();
    }

    public static void AddRoaches(int amount, bool bank) { if (bank) globalRoaches += amount; else runRoaches += amount; }
    public static int GetRoaches(bool bank) { return bank ? globalRoaches : runRoaches; }

    public static SessionFlag GetGameFlag(string name) { return CL_SaveManager.sessionFlags.Find(flag => flag.name == name); }
    public static bool HasActiveFlag(string name, bool global)
    {
        SessionFlag flag = GetGameFlag(name);
        return flag != null && flag.state && (!global || flag.global);
    }
    public static void SetGameFlag(string name, bool state, string data, bool global, bool save)
    {
        SessionFlag flag = GetGameFlag(name);
        if (flag == null) CL_SaveManager.sessionFlags.Add(flag = new SessionFlag { name = name });
        flag.state = state; flag.data = data; flag.global = global;
    }

    /// A PCG stream seeded by the run seed and the object's position.
    public static SeededRandom GetSeededRandom(Transform target)
    {
        Vector3 p = gMan != null ? gMan.GetCorrectedPosition(target.position) : target.position;
        ulong mix = (ulong)(gMan != null ? gMan.seed : 0) * 6364136223846793005UL;
        mix ^= (ulong)Mathf.RoundToInt(p.x * 100f) * 73856093UL ^ (ulong)Mathf.RoundToInt(p.y * 100f) * 19349663UL ^ (ulong)Mathf.RoundToInt(p.z * 100f) * 83492791UL;
        return new SeededRandom { state = mix * 6364136223846793005UL + 1442695040888963407UL, inc = (mix << 1) | 1UL };
    }
}

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
    public GameObject nullItemObject;
}

/// Holds the asset databases. The base database carries the game's own items and creatures; the
/// plug-in adds its own database.
public class CL_AssetManager : MonoBehaviour
{
    public static WKAssetDatabase baseDatabase;
    internal static readonly Dictionary<string, WKAssetDatabase> databases = new Dictionary<string, WKAssetDatabase>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeAssetManager()
    {
        if (baseDatabase == null) baseDatabase = BaseAssets.Build();
    }

    public static void AddNewDatabase(string id, WKAssetDatabase database) { databases[id] = database; }
    public static void RemoveDatabase(string id) { databases.Remove(id); }

    /// The item or entity prefab with this name, from the base database first.
    public static GameObject GetAssetGameObject(string id)
    {
        List<WKAssetDatabase> all = new List<WKAssetDatabase> { baseDatabase };
        all.AddRange(databases.Values);
        foreach (WKAssetDatabase database in all)
        {
            if (database == null) continue;
            foreach (GameObject prefab in database.itemPrefabs) if (prefab != null && prefab.name == id) return prefab;
            foreach (GameObject prefab in database.entityPrefabs) if (prefab != null && prefab.name == id) return prefab;
        }
        return null;
    }

    /// A new item made from the prefab's item data.
    public static Item CreateItem(string prefabName)
    {
        GameObject prefab = GetAssetGameObject(prefabName);
        Item_Object template = prefab != null ? prefab.GetComponent<Item_Object>() : null;
        return template != null && template.itemData != null ? template.itemData.GetClone(null, false) : null;
    }

    /// A new item lying in the world at position.
    public static Item_Object SpawnItem(string prefabName, Vector3 position)
    {
        Item item = CreateItem(prefabName);
        Item_Object world = item != null ? item.GetDropObject(true) : null;
        if (world == null) return null;
        world.transform.position = position;
        world.gameObject.SetActive(true);
        return world;
    }
}

public class CL_SaveManager : MonoBehaviour
{
    [Serializable]
    public class SaveState
    {
        public ENT_Player.SaveData playerData;
        public List<CL_GameManager.SessionFlag> flags = new List<CL_GameManager.SessionFlag>();
        public int roaches;
    }

    public class SessionSave
    {
        public SaveState playerSave;
        public List<Item> handItems = new List<Item>(), bagItems = new List<Item>();
    }

    public static bool loadSessionSaveOnLoad;
    public static SaveState saveState;
    public static SessionSave sessionSave;
    public static List<CL_GameManager.SessionFlag> sessionFlags = new List<CL_GameManager.SessionFlag>();

    /// Records the running session (player, flags, roaches, inventory) as the save to load.
    public static SessionSave SaveSession()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null) return null;
        SaveState state = new SaveState { playerData = new ENT_Player.SaveData(), roaches = CL_GameManager.runRoaches };
        state.playerData.SaveDataIntoClass(player);
        foreach (CL_GameManager.SessionFlag flag in sessionFlags)
            state.flags.Add(new CL_GameManager.SessionFlag { name = flag.name, data = flag.data, state = flag.state, global = flag.global });
        SessionSave session = new SessionSave { playerSave = state };
        if (Inventory.instance != null)
        {
            foreach (Inventory.ItemHand hand in Inventory.instance.itemHands) session.handItems.Add(hand.currentItem == null ? null : hand.currentItem.GetClone(null, true));
            foreach (Item item in Inventory.instance.bagItems) session.bagItems.Add(item.GetClone(null, true));
        }
        saveState = state; sessionSave = session;
        return session;
    }

    /// Puts a save back into the running session.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadSave(SaveState state, SessionSave session)
    {
        SaveState source = session != null && session.playerSave != null ? session.playerSave : state;
        if (source == null) return;
        ENT_Player player = ENT_Player.GetPlayer();
        if (player != null && source.playerData != null) source.playerData.LoadDataIntoPlayer(player);
        sessionFlags.Clear();
        foreach (CL_GameManager.SessionFlag flag in source.flags) CL_GameManager.SetGameFlag(flag.name, flag.state, flag.data, flag.global, false);
        CL_GameManager.runRoaches = source.roaches;
        Inventory inventory = Inventory.instance;
        if (session == null || inventory == null) return;
        for (int i = 0; i < session.handItems.Count; i++) if (session.handItems[i] != null) inventory.AddItemToHand(session.handItems[i].GetClone(null, true), i);
        foreach (Item item in session.bagItems) inventory.AddItemToInventoryCenter(item.GetClone(null, true));
    }
}

public class CL_LocalizationManager : MonoBehaviour
{
    public static CL_LocalizationManager instance;
    public string language = "en";

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; LoadLocalization(language); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLocalization(string code) { language = code; }
}
