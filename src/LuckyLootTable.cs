/*
 * Holds the rules and runtime gates for lucky equipment. A profile is a kind plus a luck value,
 * stored in item data as "1:kind:luck", and Valid accepts only a sword or bow with luck 0 or a
 * potion with luck +100 or -100. LuckyEquipmentRules validates, parses, names and rolls effects
 * from fixed pools, and plans drops for event ids. LuckyEquipmentRuntime is the entry point for
 * hits. Melee hits and arrow impacts must claim a per-item cooldown kept in a weak table, arrows
 * must also pass a one-shot impact gate, and all three paths must pass Ready before Execute rolls
 * an effect and hands it to the plugin's Lucky runner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    internal sealed class LuckyEquipmentProfile
    {
        internal readonly LuckyEquipmentKind Kind;
        internal readonly int Luck;
        internal LuckyEquipmentProfile(LuckyEquipmentKind kind, int luck = 0)
        {
            Kind = kind;
            Luck = luck;
        }
    }

    internal static partial class LuckyEquipmentRules
    {
        /// <summary>
        /// Same prefix as LuckyEquipmentItems.Key; Read finds profile entries by it.
        /// </summary>
        internal const string Key = "mineknuckle_lucky=";
        /// <summary>
        /// Minimum seconds between effect attempts for one item; MeleeHit and ArrowImpact pass
        /// these to that item's cooldown.
        /// </summary>
        internal const double SwordCooldown = .6;
        internal const double BowCooldown = .8;
        internal const int MaximumMobsPerEffect = 3;
        internal const int MaximumTargets = 32;
        /// <summary>
        /// Also used as the bow's None weight in Roll.
        /// </summary>
        internal const int FireworkCount = 20;
        internal const int FireworkLimit = 40;
        /// <summary>
        /// Each pool lists five effects. Roll picks evenly among them, and Supports accepts only
        /// effects from the profile's own pool.
        /// </summary>
        private static readonly LuckyEquipmentEffect[] sword =
        {
            LuckyEquipmentEffect.HealRegenerate,
            LuckyEquipmentEffect.Knockback,
            LuckyEquipmentEffect.Uppercut,
            LuckyEquipmentEffect.Fire,
            LuckyEquipmentEffect.Lightning
        };
        private static readonly LuckyEquipmentEffect[] bow =
        {
            LuckyEquipmentEffect.Chicken,
            LuckyEquipmentEffect.Explosion,
            LuckyEquipmentEffect.Knockback,
            LuckyEquipmentEffect.HarmSplash,
            LuckyEquipmentEffect.ChargedCreeper
        };
        /// <summary>
        /// Potions choose between the good and bad pools by the sign of Luck: good for +100, bad
        /// for -100.
        /// </summary>
        private static readonly LuckyEquipmentEffect[] good =
        {
            LuckyEquipmentEffect.Speed,
            LuckyEquipmentEffect.Strength,
            LuckyEquipmentEffect.HealRegenerate,
            LuckyEquipmentEffect.Food,
            LuckyEquipmentEffect.Experience
        };
        private static readonly LuckyEquipmentEffect[] bad =
        {
            LuckyEquipmentEffect.Knockback,
            LuckyEquipmentEffect.HarmSplash,
            LuckyEquipmentEffect.Explosion,
            LuckyEquipmentEffect.Poison,
            LuckyEquipmentEffect.WeaknessMonsters
        };

        internal static bool Valid(LuckyEquipmentProfile p)
        {
            // Kind must lie in 0..2. A potion needs luck of exactly +100 or -100 and a sword or
            // bow exactly 0, so a sword with luck 5 is invalid.
            return p != null && (int)p.Kind >= 0 && (int)p.Kind <= 2 &&
                   (p.Kind == LuckyEquipmentKind.Potion ? p.Luck == 100 || p.Luck == -100 : p.Luck == 0);
        }
        /// <summary>
        /// Accepts only version "1" with exactly three colon-separated fields. The kind field
        /// allows no sign or spaces, while luck may have a leading sign; an overflowing number
        /// fails TryParse and yields null. For example, "1:0:0" parses to kind 0 with luck 0 and is
        /// returned only if Valid accepts it.
        /// </summary>
        internal static LuckyEquipmentProfile Parse(string encoded)
        {
            if (encoded == null)
                return null;
            string[] parts = encoded.Split(':');
            int kind, luck;
            if (parts.Length != 3 || parts[0] != "1" || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out kind) ||
                !int.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out luck))
            {
                return null;
            }
            LuckyEquipmentProfile p = new LuckyEquipmentProfile((LuckyEquipmentKind)kind, luck);
            return Valid(p) ? p : null;
        }
        internal static string Encode(LuckyEquipmentProfile p)
        {
            // Invariant culture keeps the number formatting fixed, so Parse can read back exactly
            // what is written here.
            return "1:" + (int)p.Kind + ":" + p.Luck.ToString(CultureInfo.InvariantCulture);
        }
        internal static string BaseId(LuckyEquipmentProfile p)
        {
            // Ties each profile to one prefab, with the potion prefab chosen by the sign of luck;
            // Read uses this to reject a profile stored on the wrong prefab.
            return p.Kind == LuckyEquipmentKind.Sword ? "WK_MineKnuckleDiamondSword" : p.Kind == LuckyEquipmentKind.Bow ? "WK_MineKnuckleBow" :
                p.Luck > 0 ? "WK_MineKnuckleSplashHero" : "WK_MineKnuckleSplashHarmful";
        }
        /// <summary>
        /// Maps the two instant-bottle event ids to fixed potions; any other id gets null.
        /// </summary>
        internal static LuckyEquipmentProfile InstantBottleProfile(string eventId)
        {
            if (eventId == "B117")
                return new LuckyEquipmentProfile(LuckyEquipmentKind.Potion, -100);
            if (eventId == "B118")
                return new LuckyEquipmentProfile(LuckyEquipmentKind.Potion, 100);
            return null;
        }
        /// <summary>
        /// Returns a profile only when data holds exactly one lucky entry that parses, passes Valid
        /// and has a base prefab equal to baseId. A second lucky entry returns null at once, even
        /// if both are valid, and so does a null list.
        /// </summary>
        internal static LuckyEquipmentProfile Read(string baseId, IList<string> data)
        {
            if (data == null) return null;
            LuckyEquipmentProfile found = null;
            bool seen = false;
            foreach (string entry in data)
            {
                if (entry == null || !entry.StartsWith(Key, StringComparison.Ordinal)) continue;
                if (seen) return null;
                seen = true;
                found = Parse(entry.Substring(Key.Length));
            }
            return found != null && BaseId(found) == baseId ? found : null;
        }
        internal static string Name(LuckyEquipmentProfile p, bool russian)
        {
            // Invalid or null profiles get an empty name rather than an exception.
            if (!Valid(p)) return "";
            if (p.Kind == LuckyEquipmentKind.Sword) return russian ? "Удачный меч" : "Lucky Sword";
            if (p.Kind == LuckyEquipmentKind.Bow) return russian ? "Удачный лук" : "Lucky Bow";
            // The negative suffix uses the Unicode minus sign, which the label font's character
            // table includes.
            return (russian ? "Зелье удачи" : "Lucky Potion") + (p.Luck > 0 ? " (+100)" : " (−100)");
        }
        internal static string Description(LuckyEquipmentProfile p, bool russian)
        {
            if (!Valid(p)) return "";
            if (p.Kind == LuckyEquipmentKind.Sword)
                return russian ? "Попадание иногда вызывает один особый эффект: лечение, толчок, подброс, огонь или молнию." : "A hit can trigger healing, knockback, an upward launch, fire or lightning.";
            if (p.Kind == LuckyEquipmentKind.Bow)
                return russian ? "При попадании стрелы возможны курица, взрыв, толчок, зелье вреда или заряженный крипер." : "An arrow impact can cause a chicken, explosion, knockback, harming splash or charged creeper.";
            return p.Luck > 0
                ? (russian ? "Брось: один случайный полезный исход. Эффект выбирается при разбитии." : "Throw: one random helpful outcome, chosen when the bottle breaks.")
                : (russian ? "Брось: один случайный опасный исход. Эффект выбирается при разбитии." : "Throw: one random harmful outcome, chosen when the bottle breaks.");
        }
        // Weighted allocation: ordinary presets make an unlikely effect. Potion
        // luck changes only the favorable/unfavorable pool.
        internal static LuckyEquipmentEffect Roll(LuckyEquipmentProfile p, System.Random random)
        {
            if (!Valid(p) || random == null) return LuckyEquipmentEffect.None;
            LuckyEquipmentEffect[] pool = p.Kind == LuckyEquipmentKind.Sword ? sword : p.Kind == LuckyEquipmentKind.Bow ? bow :
                (p.Luck > 0 ? good : bad);
            // Extra weight for None. A sword draws from 5 + 24 = 29 outcomes, so it gets an effect
            // 5 times in 29 (about 17%); a bow draws from 5 + 20 = 25, so 1 time in 5; a potion
            // adds nothing and always gets an effect.
            int weight = p.Kind == LuckyEquipmentKind.Sword ? 24 : p.Kind == LuckyEquipmentKind.Bow ? FireworkCount : 0;
            int value = random.Next(pool.Length + weight);
            return value < pool.Length ? pool[value] : LuckyEquipmentEffect.None;
        }
        internal static bool Supports(LuckyEquipmentProfile p, LuckyEquipmentEffect effect)
        {
            if (!Valid(p)) return false;
            // None is an accepted outcome only for swords and bows, matching Roll, where potions
            // have no None weight.
            if (effect == LuckyEquipmentEffect.None) return p.Kind != LuckyEquipmentKind.Potion;
            LuckyEquipmentEffect[] pool = p.Kind == LuckyEquipmentKind.Sword ? sword : p.Kind == LuckyEquipmentKind.Bow ? bow :
                (p.Luck > 0 ? good : bad);
            foreach (LuckyEquipmentEffect effectInPool in pool)
            {
                if (effectInPool == effect)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Builds the drop list for an event id: B112 gives a sword, B113 a bow, B114 potions, and
        /// B115 all three; any other id gives an empty list. random is required even when it goes
        /// unused.
        /// </summary>
        internal static List<LuckyEquipmentProfile> Plan(string eventId, System.Random random)
        {
            if (random == null) throw new ArgumentNullException("random");
            List<LuckyEquipmentProfile> result = new List<LuckyEquipmentProfile>();
            if (eventId == "B112" || eventId == "B115") result.Add(new LuckyEquipmentProfile(LuckyEquipmentKind.Sword));
            if (eventId == "B113" || eventId == "B115") result.Add(new LuckyEquipmentProfile(LuckyEquipmentKind.Bow));
            if (eventId == "B114" || eventId == "B115")
            {
                // Next(6) returns 0..5, so 10 to 15 potions, each an even coin flip between +100
                // and -100.
                int count = 10 + random.Next(6);
                for (int i = 0; i < count; i++)
                    result.Add(new LuckyEquipmentProfile(LuckyEquipmentKind.Potion, random.Next(2) == 0 ? 100 : -100));
            }
            return result;
        }
    }

    internal sealed class LuckyEquipmentCooldown
    {
        /// <summary>
        /// Starting at negative infinity lets the first valid claim always succeed.
        /// </summary>
        private double previous = double.NegativeInfinity;
        internal bool Claim(double now, double seconds)
        {
            // Rejects non-finite or negative times and non-positive durations without changing
            // state.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
                return false;
            // Time has gone backwards, so the stored time is dropped instead of blocking claims
            // until the clock catches up.
            if (now < previous)
                previous = double.NegativeInfinity;
            // With seconds = 0.6 and a claim at 1.0, a claim at 1.5 fails (0.5 < 0.6) and keeps
            // previous at 1.0; a claim at 1.7 succeeds and becomes the new previous.
            if (now - previous < seconds)
                return false;
            previous = now;
            return true;
        }
    }

    internal sealed class LuckyEquipmentImpactGate
    {
        /// <summary>
        /// Returns true on the first call only; every later call returns false.
        /// </summary>
        internal bool TryCommit()
        {
            if (Committed)
                return false;
            Committed = true;
            return true;
        }
        internal bool Committed { get; private set; }
    }

    /// <summary>
    /// Captured when an arrow is fired: the impact uses the bow's profile as it was then, while the
    /// cooldown object stays the bow's own, and each shot carries its own impact gate.
    /// </summary>
    internal sealed class LuckyEquipmentShot
    {
        internal readonly LuckyEquipmentProfile Profile;
        internal readonly LuckyEquipmentCooldown Cooldown;
        internal readonly LuckyEquipmentImpactGate Impact = new LuckyEquipmentImpactGate();
        internal LuckyEquipmentShot(LuckyEquipmentProfile profile, LuckyEquipmentCooldown cooldown)
        {
            Profile = profile;
            Cooldown = cooldown;
        }
    }

    internal static class LuckyEquipmentRuntime
    {
        /// <summary>
        /// Cooldowns keyed by item instance; ConditionalWeakTable drops an entry once its item is
        /// collected, and GetValue creates one on first use.
        /// </summary>
        private static readonly ConditionalWeakTable<Item, LuckyEquipmentCooldown> cooldowns =
            new ConditionalWeakTable<Item, LuckyEquipmentCooldown>();
        private static bool Ready(ENT_Player player)
        {
            MineKnucklePlugin plugin = MineKnucklePlugin.Instance;
            // Effects run only for the living local player, while the plugin is enabled, its Lucky
            // runner and World exist, the world is ready and the simulation is running.
            return player != null && player == ENT_Player.GetPlayer() && !player.dead && plugin != null && plugin.ModEnabled &&
                   plugin.Lucky != null && plugin.World != null && plugin.World.Ready && MineKnucklePlugin.SimulationReady();
        }
        internal static LuckyEquipmentShot SnapshotArrow(Item bow)
        {
            LuckyEquipmentProfile p = LuckyEquipmentItems.Read(bow);
            // The cooldown object is the bow's own, so all arrows from one bow share one cooldown.
            return p != null && p.Kind == LuckyEquipmentKind.Bow ? new LuckyEquipmentShot(p, cooldowns.GetValue(bow, key => new LuckyEquipmentCooldown())) : null;
        }
        internal static void MeleeHit(Item weapon, ENT_Player owner, Damageable target, Vector3 point)
        {
            LuckyEquipmentProfile p = LuckyEquipmentItems.Read(weapon);
            // The conditions short-circuit in order, so the cooldown is claimed only after the
            // sword and Ready checks pass; once claimed, it stays spent even when Execute rolls
            // None.
            if (p == null || p.Kind != LuckyEquipmentKind.Sword || !Ready(owner) || !cooldowns.GetValue(weapon, key => new LuckyEquipmentCooldown()).Claim(Time.time, LuckyEquipmentRules.SwordCooldown))
                return;
            GameObject gameObject = target == null ? null : target.GetGameObject();
            // Uses the target itself if it is a GameEntity, otherwise the nearest GameEntity on
            // its object or a parent, or null.
            Execute(p, point, owner, target as GameEntity ?? (gameObject == null ? null : gameObject.GetComponentInParent<GameEntity>()));
        }
        internal static void ArrowImpact(LuckyEquipmentShot shot, Vector3 point, ENT_Player owner, GameEntity target)
        {
            // The gate is committed first, so each arrow gets exactly one attempt, even when Ready
            // or the cooldown then refuses it.
            if (shot == null || !shot.Impact.TryCommit() || !Ready(owner) || !shot.Cooldown.Claim(Time.time, LuckyEquipmentRules.BowCooldown))
                return;
            Execute(shot.Profile, point, owner, target);
        }
        internal static void PotionImpact(LuckyEquipmentProfile profile, Vector3 point, ENT_Player owner, GameEntity target)
        {
            // Potions pass through no cooldown or gate; every call with a ready owner rolls.
            if (profile != null && profile.Kind == LuckyEquipmentKind.Potion && Ready(owner))
                Execute(profile, point, owner, target);
        }
        private static void Execute(LuckyEquipmentProfile profile, Vector3 point, ENT_Player owner, GameEntity target)
        {
            // Points with a NaN or infinite coordinate are dropped before any roll.
            if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) || float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z))
                return;
            try
            {
                // Each hit gets a new System.Random seeded from Unity's random state.
                LuckyEquipmentEffect effect = LuckyEquipmentRules.Roll(
                    profile, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
                if (effect != LuckyEquipmentEffect.None)
                    MineKnucklePlugin.Instance.Lucky.InvokeLuckyEquipmentEffect(profile, effect, point, owner, target);
            }
            catch (Exception exception)
            {
                // Exceptions from the roll or the runner are logged and swallowed; any cooldown or
                // gate the caller already spent stays spent.
                MineKnucklePlugin.Instance.Error("Lucky equipment effect (source already committed)", exception);
            }
        }
    }
}
