/*
 * Decides how many experience points a killed creature drops and pays them once per death. Mob
 * gives fixed values per mob kind, and Native maps a creature's type name and health to points.
 * The Harmony patch wraps Denizen Kill overrides. Its prefix records position and points while the
 * creature is still alive, and its postfix spawns the experience only if the call left the
 * creature dead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class CreatureExperience
    {
        internal static int Mob(LuckyMobKind kind, float size, int roll)
        {
            switch(kind)
            {
                case LuckyMobKind.Wither: return 50;
                case LuckyMobKind.Bat:
                case LuckyMobKind.Villager: return 1;
                case LuckyMobKind.Slime:
                // Points grow with size and are clamped to 1..11: size 1.04 gives round(2.0)=2,
                // size 0.1 gives 0 and is raised to 1, and sizes from about 5.5 up give 11.
                case LuckyMobKind.MagmaCube: return Math.Max(1, Math.Min(11, (int)Math.Round(size / .52f)));
                case LuckyMobKind.Creeper:
                case LuckyMobKind.GiantZombie:
                case LuckyMobKind.Bob:
                case LuckyMobKind.Witch:
                case LuckyMobKind.Ghast:
                case LuckyMobKind.Skeleton:
                case LuckyMobKind.Spider:
                case LuckyMobKind.CaveSpider:
                case LuckyMobKind.Silverfish:
                case LuckyMobKind.Endermite:
                case LuckyMobKind.Zombie: return 5;
                case LuckyMobKind.Guardian: return 10;
                // Any other kind gives 1 to 3 points; Math.Abs keeps negative rolls in range, for
                // example roll -4 gives 1 + 1 = 2.
                default: return 1 + Math.Abs(roll % 3);
            }
        }

        internal static int Native(string type, float maxHealth)
        {
            if(type=="DEN_Roach" || type=="DEN_Bloodbug") return 1;
            // Exact type-name match; every other creature gives 10 points at 100 or more max
            // health and 5 below it.
            return maxHealth>=100f ? 10 : 5;
        }
    }

    [HarmonyPatch]
    internal static class NativeCreatureExperiencePatch
    {
        internal struct DeathState { internal bool Alive; internal Vector3 Position; internal int Points; }
        private sealed class Award { internal bool Paid; }
        /// <summary>
        /// Weak table, so entries go away with their entity; it remembers per entity whether the
        /// current death has been paid.
        /// </summary>
        private static readonly ConditionalWeakTable<GameEntity, Award> awards = new ConditionalWeakTable<GameEntity, Award>();

        /// <summary>
        /// Selects each Denizen type, Denizen itself included, that declares a concrete instance
        /// Kill(string, DamageInfo), so each override is patched on its own.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Every Denizen subclass that declares its own Kill(string, DamageInfo)
            foreach(Type type in typeof(GameEntity).Assembly.GetTypes())
            {
                if(!typeof(Denizen).IsAssignableFrom(type)) continue;
                System.Reflection.MethodInfo m = type.GetMethod("Kill",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly,
                    null, new Type[]{ typeof(string), typeof(Damageable.DamageInfo) }, null);
                if(m!=null && !m.IsAbstract) yield return m;
            }
        }

        private static void Prefix(GameEntity __instance, string __0, out DeathState __state)
        {
            __state=default(DeathState);
            MineKnucklePlugin plugin=MineKnucklePlugin.Instance;
            // Skips already-dead or zero-health creatures, kills whose first argument is despawn
            // or cleanup, and everything while the mod or world is not ready; __state then stays
            // default with Alive false.
            if(plugin==null || !plugin.ModEnabled || !plugin.World.Ready || __instance==null || __instance.dead || __instance.maxHealth<=0f || __0=="despawn" || __0=="cleanup") return;
            // Clearing Paid here and setting it in the postfix pays once even when an override
            // calls a patched base Kill: the inner postfix pays, and the outer one finds Paid
            // already set.
            awards.GetOrCreateValue(__instance).Paid=false;
            __state.Alive=true;
            __state.Position=__instance.transform.position;
            // Taken before Kill runs, so the postfix uses the values the creature had while alive.
            __state.Points=CreatureExperience.Native(__instance.GetType().Name, __instance.maxHealth);
        }

        private static void Postfix(GameEntity __instance, DeathState __state)
        {
            // Pays only when the prefix saw a live creature and Kill actually left it dead; the
            // object cast compares against real null instead of Unity's destroyed-object check.
            if(!__state.Alive || (object)__instance==null || !__instance.dead) return;
            Award award=awards.GetOrCreateValue(__instance);
            if(award.Paid) return;
            award.Paid=true;
            MineKnucklePlugin plugin=MineKnucklePlugin.Instance;
            if(plugin!=null && plugin.ModEnabled) plugin.Lucky.SpawnExperience(__state.Position, __state.Points);
        }
    }
}
