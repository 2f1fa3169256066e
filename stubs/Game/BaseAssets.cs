// Stand-in for the host game's own prefabs: the items (hand scanner, hammer, returning rebar, flare
// gun, flashlight, food) and the creatures of the base asset database. Each item is an inactive
// world object (Item_Object, CL_Prop, collider, outlined renderer) and an inactive held object.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class BaseAssets
{
    static Sprite handSprite;

    internal static WKAssetDatabase Build()
    {
        WKAssetDatabase database = ScriptableObject.CreateInstance<WKAssetDatabase>();
        database.name = database.id = "base";
        handSprite = Sprite.Create(new Texture2D(16, 32), new Rect(0f, 0f, 16f, 32f), new Vector2(0.5f, 0.5f), 32f);
        database.nullItemObject = Prefab("Item_Null");
        Item(database, "Item_HandScanner", "HAND SCANNER", typeof(HandItem_HandScanner), typeof(Item_Object_Flashlight), null, null);
        Item(database, "Item_Hammer", "HAMMER", typeof(HandItem_Melee), typeof(Item_Object), new List<string> { "hammer", "tool" }, hand =>
        {
            HandItem_Melee melee = (HandItem_Melee)hand;
            melee.hammerAmount = 1;
            melee.aud = hand.gameObject.AddComponent<UT_AudioClipHandler>();
            melee.aud.groups.Add(new UT_AudioClipHandler.AudioGroup { name = "hit", audioSets = new List<UT_AudioClipHandler.AudioSet> {
                new UT_AudioClipHandler.AudioSet { name = "hit-piton" }, new UT_AudioClipHandler.AudioSet { name = "hit-secure" } } });
        });
        Item(database, "Item_Rebar_Return", "RETURNING REBAR", typeof(HandItem_Shoot_Spear), typeof(Item_Object), new List<string> { "weapon" }, hand =>
        {
            ((HandItem_Shoot)hand).projectile = Shot("Projectile_ReturnRebar", typeof(Projectile_ReturnRebar), "Projectile", 20f);
            ((HandItem_Shoot_Spear)hand).spearSprite = hand.GetComponentInChildren<SpriteRenderer>(true);
        });
        Item(database, "Item_Flaregun", "FLARE GUN", typeof(HandItem_Shoot), typeof(Item_Object), new List<string> { "weapon" },
            hand => ((HandItem_Shoot)hand).projectile = Shot("Projectile_Flare", typeof(Projectile), "flare", 5f));
        Item(database, "Item_Flashlight", "FLASHLIGHT", typeof(HandItem_Flashlight), typeof(Item_Object_Flashlight), new List<string> { "light" },
            hand => new GameObject("Light").AddComponent<Light>().transform.SetParent(hand.transform, false));
        Item(database, "Item_Food_Beans", "BEANS", typeof(HandItem_Food), typeof(Item_Object), new List<string> { "food" }, null);
        Item(database, "Item_Roach", "ROACH", typeof(HandItem_Food), typeof(Item_Object), new List<string> { "currency" }, null);
        foreach (Type kind in new[] { typeof(DEN_Crawler), typeof(DEN_Hopper), typeof(DEN_Phage), typeof(DEN_SlugGrub), typeof(DEN_Roach), typeof(DEN_Bloodbug) })
            database.entityPrefabs.Add(Creature(kind));
        return database;
    }

    static GameObject Prefab(string name)
    {
        GameObject made = new GameObject(name);
        made.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(made);
        return made;
    }

    static void Item(WKAssetDatabase database, string name, string title, Type handType, Type objectType, List<string> tags, Action<HandItem> setup)
    {
        GameObject hand = Prefab(name + "_Hand");
        HandItem held = (HandItem)hand.AddComponent(handType);
        hand.AddComponent<ViewSway>();
        held.anim = hand.AddComponent<Animator>();
        GameObject sprite = new GameObject("Sprite");
        sprite.transform.SetParent(hand.transform, false);
        sprite.AddComponent<SpriteRenderer>().sprite = handSprite;
        sprite.AddComponent<Hand_SpriteController>();
        setup?.Invoke(held);

        GameObject world = Prefab(name);
        BoxCollider box = world.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, 0.3f, 0.3f);
        world.AddComponent<Rigidbody>();
        world.AddComponent<MeshFilter>();
        Material outline = new Material(Shader.Find("Dark Machine/SHDR_Outline")) { name = "Outline" };
        outline.SetColor("_Color", Color.white);
        outline.SetFloat("_Brightness", 1f);
        world.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = name }, outline };
        world.AddComponent<ObjectTagger>().tags = new List<string> { "Item", "Prop" };
        world.AddComponent<CL_Prop>().entityPrefabID = name;
        Item_Object item = (Item_Object)world.AddComponent(objectType);
        item.itemData = new Item { prefabName = name, itemName = title, itemTags = tags ?? new List<string>(), itemAsset = item, handItemAsset = held,
            itemGUID = Guid.NewGuid().ToString(), worth = 5, itemWeight = 1f };
        database.itemPrefabs.Add(world);
    }

    static GameObject Shot(string name, Type kind, string damageType, float damage)
    {
        GameObject shot = Prefab(name);
        Projectile projectile = (Projectile)shot.AddComponent(kind);
        projectile.damageType = damageType;
        projectile.damage = damage;
        shot.AddComponent<SpriteRenderer>().sprite = handSprite;
        return shot;
    }

    static GameObject Creature(Type kind)
    {
        GameObject creature = Prefab(kind.Name);
        CapsuleCollider body = creature.AddComponent<CapsuleCollider>();
        body.radius = 0.4f; body.height = 1f; body.center = Vector3.up * 0.5f;
        creature.AddComponent<ObjectTagger>().tags = new List<string> { "Damageable", "Entity", "Creature", "Enemy" };
        GameEntity entity = (GameEntity)creature.AddComponent(kind);
        entity.entityPrefabID = entity.objectType = kind.Name;
        entity.maxHealth = entity.health = kind == typeof(DEN_Roach) || kind == typeof(DEN_Bloodbug) ? 5f : 30f;
        return creature;
    }
}
