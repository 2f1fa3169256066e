/*
 * Enumerates ambient encounter types and which native source produced an encounter.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal enum AmbientEncounter
{
    Native,
    Creeper,
    Skeleton,
    Horseman
}

internal enum NativeEncounterSource
{
    Other,
    GroundEnemy,
    Bloodbug
}
