/*
 * Enumerates lucky equipment kinds, the effects they can trigger and particle visuals for falling
 * objects.
 */
using UnityEngine;

namespace MineKnuckle;

internal enum LuckyEquipmentKind
{
    Sword,
    Bow,
    Potion
}

internal enum LuckyEquipmentEffect
{
    None,
    HealRegenerate,
    Knockback,
    Uppercut,
    Fire,
    Lightning,
    Chicken,
    Explosion,
    HarmSplash,
    ChargedCreeper,
    Speed,
    Strength,
    Food,
    Experience,
    Poison,
    WeaknessMonsters
}

internal enum LuckyFallingVisual
{
    None,
    Smoke,
    Flame,
    Happy,
    Splash
}
