/*
 * Lists every mob kind the lucky system can spawn, from farm animals to hostile creatures and
 * bosses.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineKnuckle;

internal enum LuckyMobKind
{
    Cow,
    Pig,
    Sheep,
    Chicken,
    Rabbit,
    Squid,
    Creeper,
    GiantZombie,
    KillerRabbit,
    Bob,
    Witch,
    Bat,
    Slime,
    MagmaCube,
    Wolf,
    Ghast,
    Villager,
    Horse,
    SkeletonHorse,
    ZombieHorse,
    Llama,
    Cat,
    Wither,
    Skeleton,
    Spider,
    CaveSpider,
    Silverfish,
    Endermite,
    Guardian,
    Zombie
}
