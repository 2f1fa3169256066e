/*
 * Enumerates lucky building materials and the potion effects the plugin can apply.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal enum LuckyBuildingMaterial
{
    Sandstone,
    Gold,
    Stairs,
    Lucky,
    Torch
}

internal enum PotionEffect
{
    Healing,
    Harming,
    Regeneration,
    Poison,
    Speed,
    Slowness,
    Strength,
    Weakness
}
