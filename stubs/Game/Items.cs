// Stand-in for the host game's items: the item data (Item), its world object (Item_Object), the
// item modules, and the Inventory that holds items in its hands, bag and pouches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

[Serializable] public class Item_Data { }
[Serializable] public class ItemExecutionModule { }
[Serializable] public class Item_InteractionModule { }

/// The data of one item. It makes its world object from itemAsset and its held object from
/// handItemAsset.
[Serializable]
public class Item
{
    public enum InteractType { Normal, Grab, Drink }
    public enum UnlockType { None, Coin, RANDOM }
    [Serializable] public class DataModuleSave { }

    public string prefabName = "", itemName = "", itemTag = "", itemGUID = "", pickupStat = "", flagOnPickup = "", flagOnDrop = "",
        progressionUnlockID = "", statUnlockName = "", respawnLimitFlagID = "";
    public List<string> itemTags = new List<string>(), data = new List<string>();
    public float itemWeight, inventoryScale = 1f, lockboxScale = 1f, dropVel = 1f;
    public int worth, respawnLimit = -1, statUnlockAmount;
    public bool used, allowCosmetics = true, pocketable = true, pouchable = true, useFlags, hasBeenDestroyed, hasBeenPickedUp, inBag;
    public InteractType interactType;
    public UnlockType unlockType;
    public Vector3 upDirection = Vector3.up;
    public List<Item_Data> dataModules = new List<Item_Data>();
    public List<DataModuleSave> dataModuleSaves = new List<DataModuleSave>();
    public List<ItemExecutionModule> executionModules = new List<ItemExecutionModule>();
    public List<AudioClip> pickupSounds = new List<AudioClip>();
    public Item_Object itemAsset;
    public HandItem handItemAsset;
    public Sprite normalSprite;
    [NonSerialized] public Inventory inventory;
    [NonSerialized] Item_Object dropObject;

    public bool HasTag(string tag) { return itemTag == tag || itemTags != null && itemTags.Contains(tag); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetFullItemName() { return itemName; }

    /// A copy with its own lists; keepGUID keeps the identity.
    public Item GetClone(Item_Object dropObject, bool keepGUID)
    {
        Item clone = (Item)MemberwiseClone();
        clone.itemTags = new List<string>(itemTags ?? new List<string>()); clone.data = new List<string>(data ?? new List<string>());
        clone.dataModules = new List<Item_Data>(dataModules ?? new List<Item_Data>());
        clone.dataModuleSaves = new List<DataModuleSave>(dataModuleSaves ?? new List<DataModuleSave>());
        clone.executionModules = new List<ItemExecutionModule>(executionModules ?? new List<ItemExecutionModule>());
        clone.itemGUID = keepGUID ? itemGUID : Guid.NewGuid().ToString();
        clone.inventory = null; clone.inBag = false; clone.hasBeenDestroyed = false; clone.dropObject = dropObject;
        return clone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeItemData(Item_Object target)
    {
        if (target == null) return;
        target.itemData = this;
        if (target != itemAsset) dropObject = target;
    }

    /// The world object of this item; create makes one from itemAsset when there is none.
    public Item_Object GetDropObject(bool create)
    {
        if (dropObject == null && create && itemAsset != null)
        {
            GameObject made = UnityEngine.Object.Instantiate(itemAsset.gameObject);
            made.name = itemAsset.gameObject.name;
            InitializeItemData(made.GetComponent<Item_Object>());
        }
        return dropObject;
    }

    public void ClearDropObject() { dropObject = null; }

    public HandItem GetHandItem()
    {
        if (inventory == null || inventory.itemHands == null) return null;
        foreach (Inventory.ItemHand hand in inventory.itemHands)
            if (hand != null && hand.currentItem == this && hand.hand != null) return hand.hand.handItem;
        return null;
    }

    public void Destroy(bool destroyObject)
    {
        if (inventory != null) inventory.ClearItemFromInventory(this);
        hasBeenDestroyed = true;
        if (destroyObject && dropObject != null) { UnityEngine.Object.Destroy(dropObject.gameObject); dropObject = null; }
    }
}

/// An item lying in the world.
public class Item_Object : MonoBehaviour
{
    public Item itemData;
    public bool canPickup = true;
    public UnityEvent pickupEvent = new UnityEvent(), onPickup = new UnityEvent(), onFirstPickup = new UnityEvent(),
        onPlaceInInventory = new UnityEvent(), onPlaceInWorld = new UnityEvent(), onDrop = new UnityEvent();
    private float dropTime = -10f, dropWait = 0.5f;
    private bool hasPickedUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { if (itemData != null) itemData.InitializeItemData(this); }

    public bool CanPickup() { return canPickup && itemData != null && !itemData.hasBeenDestroyed && Time.time >= dropTime + dropWait; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickup()
    {
        if (!hasPickedUp) { hasPickedUp = true; onFirstPickup?.Invoke(); }
        if (itemData != null) itemData.hasBeenPickedUp = true;
        onPickup?.Invoke(); pickupEvent?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaceInInventory() { gameObject.SetActive(false); onPlaceInInventory?.Invoke(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDrop() { dropTime = Time.time; gameObject.SetActive(true); onDrop?.Invoke(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaceInWorld() { onPlaceInWorld?.Invoke(); }

    /// Shows the item's name while the player looks at it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHover() { if (CL_UIManager.instance != null && itemData != null) CL_UIManager.instance.SetDescription(itemData.GetFullItemName()); }
}

/// A battery item (the flashlight, the hand scanner): its use switches it on and off; while it is
/// on its battery drains, and an empty battery switches it off.
public class Item_Object_Flashlight : Item_Object
{
    public bool on;
    public float battery = 1f, batteryLife = 30f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Execute() { Switch(!on && battery > 0f); }

    void Update() { if (on && (battery = Mathf.Max(0f, battery - Time.deltaTime / batteryLife)) <= 0f) Switch(false); }

    void Switch(bool value)
    {
        on = value;
        foreach (Light light in GetComponentsInChildren<Light>(true)) light.enabled = on;
    }
}

public class Inventory : MonoBehaviour
{
    public class HandModel { public Vector3 targetOffset; }
    public class ItemHand
    {
        public Item currentItem;
        public ENT_Player.Hand hand;
        public HandModel handModel = new HandModel();
    }
    public class Pouch
    {
        public List<Item> pouchItems = new List<Item>();
        public int capacity = 4;
        public bool AddItemToPouch(Item item, bool silent)
        {
            if (pouchItems.Contains(item) || pouchItems.Count >= capacity) return false;
            pouchItems.Add(item);
            return true;
        }
        public void RemoveItemFromPouch(Item item) { pouchItems.Remove(item); }
    }
    public class Pocket
    {
        public int targetHandID;
        public Pouch pouch = new Pouch();
    }

    public static Inventory instance;
    internal static bool showing;
    public ItemHand[] itemHands;
    public List<Item> bagItems = new List<Item>();
    public List<Pocket> pockets = new List<Pocket>();
    public float encumberance;
    /// The bag's sounds: a hand takes an item, an item drops into the bag.
    readonly UT_AudioClipHandler.AudioSet grabSound = Sound("inventory-grab"), dropSound = Sound("inventory-drop");

    static UT_AudioClipHandler.AudioSet Sound(string name) =>
        new UT_AudioClipHandler.AudioSet { name = name, clips = { AudioClip.Create(name, 2205, 1, 44100, false) } };

    void Awake() { instance = this; }

    /// Links the hands to the player's hands; the pockets sit on the two hands.
    public void Setup(ENT_Player player)
    {
        itemHands = new ItemHand[player.hands.Length];
        pockets.Clear();
        for (int i = 0; i < itemHands.Length; i++)
        {
            itemHands[i] = new ItemHand { hand = player.hands[i] };
            player.hands[i].inventoryHand = itemHands[i];
            pockets.Add(new Pocket { targetHandID = i });
        }
    }

    void Update()
    {
        if (InputManager.GetButton("Inventory").Down) showing = !showing;
        if (InputManager.GetButton("SwapHands").Down) SwapHands();
        for (int i = 0; i < pockets.Count; i++) if (InputManager.GetButton("Pocket" + i).Down) TryPocketItemInHand(i);
    }

    public static bool IsShowingInventory() { return showing && instance != null; }

    public List<Item> GetItems(bool hands, bool bag, bool pouches)
    {
        List<Item> items = new List<Item>();
        if (hands && itemHands != null) foreach (ItemHand hand in itemHands) if (hand != null && hand.currentItem != null) items.Add(hand.currentItem);
        if (bag) items.AddRange(bagItems);
        if (pouches) foreach (Pouch pouch in GetAllPouches()) items.AddRange(pouch.pouchItems);
        return items;
    }

    public List<Pouch> GetAllPouches()
    {
        List<Pouch> pouches = new List<Pouch>();
        foreach (Pocket pocket in pockets) if (pocket.pouch != null) pouches.Add(pocket.pouch);
        return pouches;
    }

    public void AddItemToInventoryCenter(Item item)
    {
        if (item == null || item.hasBeenDestroyed) return;
        TakeIn(item);
        bagItems.Add(item);
        item.inBag = true;
        CalculateEncumberance(true);
    }

    /// Puts the item in the hand, moving what the hand held into the bag, and spawns its held object.
    public void AddItemToHand(Item item, int hand)
    {
        if (item == null || item.hasBeenDestroyed || itemHands == null || hand < 0 || hand >= itemHands.Length) return;
        ItemHand slot = itemHands[hand];
        if (slot.currentItem != null && slot.currentItem != item) { Item old = slot.currentItem; ClearItemFromHand(old); bagItems.Add(old); old.inBag = true; }
        TakeIn(item);
        slot.currentItem = item;
        item.inBag = false;
        grabSound.PlayAtPoint(transform.position);
        if (item.handItemAsset != null && slot.hand != null)
        {
            GameObject held = Instantiate(item.handItemAsset.gameObject, slot.hand.handBase);
            held.name = item.handItemAsset.gameObject.name;
            HandItem handItem = held.GetComponent<HandItem>();
            slot.hand.handItem = handItem;
            if (handItem != null) handItem.Initialize(item, slot.hand);
            held.SetActive(true);
        }
        CalculateEncumberance(true);
    }

    void TakeIn(Item item)
    {
        if (item.inventory != null && item.inventory != this) item.inventory.ClearItemFromInventory(item);
        else ClearItemFromInventory(item);
        item.inventory = this;
        Item_Object world = item.GetDropObject(false);
        if (world != null && world.gameObject.activeSelf) { world.OnPickup(); world.OnPlaceInInventory(); }
    }

    public void ClearItemFromHand(Item item)
    {
        if (itemHands == null) return;
        foreach (ItemHand slot in itemHands)
        {
            if (slot == null || slot.currentItem != item) continue;
            slot.currentItem = null;
            if (slot.hand == null || slot.hand.handItem == null) continue;
            HandItem held = slot.hand.handItem;
            slot.hand.handItem = null;
            held.OnDrop();
        }
    }

    internal void ClearItemFromInventory(Item item)
    {
        ClearItemFromHand(item);
        bagItems.Remove(item);
        foreach (Pouch pouch in GetAllPouches()) pouch.RemoveItemFromPouch(item);
        item.inBag = false;
    }

    /// Lets go of the hand's item into the bag (in the game, at position in the inventory's space).
    public bool DropItemFromHand(Vector3 position, int hand, bool playSound, bool throwItem, bool force)
    {
        if (itemHands == null || hand < 0 || hand >= itemHands.Length || itemHands[hand].currentItem == null) return false;
        Item item = itemHands[hand].currentItem;
        HandItem held = item.GetHandItem();
        if (!force && held != null && !held.CanDrop(false)) return false;
        AddItemToInventoryCenter(item);
        if (playSound) dropSound.PlayAtPoint(position);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapHands()
    {
        if (itemHands == null || itemHands.Length < 2) return;
        Item left = itemHands[0].currentItem, right = itemHands[1].currentItem;
        if (left != null) ClearItemFromHand(left);
        if (right != null) ClearItemFromHand(right);
        if (right != null) AddItemToHand(right, 0);
        if (left != null) AddItemToHand(left, 1);
    }

    /// Moves the item in the pocket's hand into the pocket's pouch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryPocketItemInHand(int pocket)
    {
        if (pocket < 0 || pocket >= pockets.Count) return;
        Pocket target = pockets[pocket];
        if (itemHands == null || target.targetHandID >= itemHands.Length) return;
        Item item = itemHands[target.targetHandID].currentItem;
        if (item == null || !item.pocketable || target.pouch == null) return;
        HandItem held = item.GetHandItem();
        if (held != null && !held.CanDrop(true)) return;
        ClearItemFromHand(item);
        if (!target.pouch.AddItemToPouch(item, false)) AddItemToHand(item, target.targetHandID);
    }

    public void CalculateEncumberance(bool silent)
    {
        encumberance = 0f;
        foreach (Item item in GetItems(true, true, true)) encumberance += item.itemWeight;
    }
}
