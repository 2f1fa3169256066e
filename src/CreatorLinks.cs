/*
 * Holds a single constant link string for use elsewhere.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal static class CreatorLinks
{
    internal const string YouTube = "https://www.youtube.com/@SampleChannel27";
}
