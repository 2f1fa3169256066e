/*
 * Names whether a chest stands alone or forms one side of a pair.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal enum ChestHalf
{
    Single,
    Left,
    Right
}
