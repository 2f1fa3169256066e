/*
 * Holds the position offsets and rotation angles that describe a swing.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle;

internal struct SwingPose
{
    internal float X, Y, Z, YawBefore, Roll, Pitch, YawAfter;
}
