/*
 * Records an anvil and player collider pair and their earlier collision-ignore state.
 */
using System.Diagnostics.CodeAnalysis;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal struct AnvilIgnoredPair
{
    internal Collider Anvil;
    internal Collider Player;
    internal bool WasIgnored;
}
