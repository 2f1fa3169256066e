/*
 * Enumerates tool types and the hero kinds a player can play as.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal enum ToolKind
{
    Pickaxe,
    Axe,
    Shovel,
    Sword
}

internal enum HeroKind
{
    Sword,
    Bow,
    Trident,
    Pickaxe,
    Axe,
    Shovel
}
