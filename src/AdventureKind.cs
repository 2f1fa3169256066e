/*
 * Declares adventure item kinds and an Aim record holding a block-targeting result: surface hit,
 * cell, target block, point, normal and reason.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal enum AdventureKind { Bow, Arrow, Shield, Pearl, Torch, Mace, WindCharge }

internal struct Aim
{
    internal bool HasSurface, Valid;
    internal Cell Cell;
    internal Vector3 Center;
    internal MineBlock Target;
    internal Collider Surface;
    internal Vector3 HitPoint, Normal;
    internal string Reason;
}
