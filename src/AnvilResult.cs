/*
 * Lists the enchantments a book can carry and every outcome an anvil operation can report.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle;

internal enum BookEnchant
{
    Sharpness,
    FireAspect,
    Power,
    Flame,
    Punch,
    Efficiency,
    Fortune,
    Impaling
}

internal enum AnvilResult
{
    Success,
    MissingItem,
    NotBook,
    Incompatible,
    NoUpgrade,
    NoLevel,
    TransferRejected,
    Changed,
    Failed,
    AlreadyCommitted
}
