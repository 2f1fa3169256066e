/*
 * Defines an immutable set of hero enchantment levels and the rules around it. Roll draws random
 * levels for a kind, and Plan picks which kinds an id grants. Encode and Parse turn a profile into
 * a versioned colon-separated string and back; Read finds that string in item data after the Key
 * prefix. Parse accepts exactly the per-kind ranges that Roll produces, so every rolled profile
 * survives a round trip. The remaining methods turn a profile into damage, mining and drop numbers
 * and into localised stats text and names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MineKnuckle
{
    sealed class HeroProfile
    {
        internal readonly HeroKind Kind;
        internal readonly int Power;
        internal readonly int Fire;
        internal readonly int Punch;
        internal readonly int Efficiency;
        internal readonly int Fortune;
        /// <summary>
        /// All levels default to 0; the constructor does no range checking, which Parse and Roll do
        /// instead.
        /// </summary>
        internal HeroProfile(HeroKind kind, int power = 0, int fire = 0, int punch = 0,
            int efficiency = 0, int fortune = 0)
        {
            Kind = kind;
            Power = power;
            Fire = fire;
            Punch = punch;
            Efficiency = efficiency;
            Fortune = fortune;
        }
    }

    static class HeroRules
    {
        internal const string Key = "mineknuckle-hero=";

        internal static HeroProfile Roll(HeroKind kind, System.Random random)
        {
            if (random == null) throw new ArgumentNullException("random");
            // Only kinds 0 to 5 are accepted, the same range Parse checks and the six entries of
            // Name's noun tables.
            if ((int)kind < 0 || (int)kind > 5) throw new ArgumentOutOfRangeException("kind");
            switch (kind)
            {
                // Random.Next's upper bound is exclusive, so a sword gets power 1 to 5 and fire 1
                // to 2.
                case HeroKind.Sword: return new HeroProfile(kind, random.Next(1, 6), random.Next(1, 3));
                // A bow always has fire 1, plus power 1 to 5 and punch 1 to 2.
                case HeroKind.Bow: return new HeroProfile(kind, random.Next(1, 6), 1, random.Next(1, 3));
                case HeroKind.Trident: return new HeroProfile(kind, random.Next(1, 6));
                default:
                    // The three tools land here. Only the axe gets power 1 to 5; all three get
                    // efficiency 1 to 5 and fortune 1 to 3.
                    return new HeroProfile(kind, kind == HeroKind.Axe ? random.Next(1, 6) : 0, 0, 0,
                        random.Next(1, 6), random.Next(1, 4));
            }
        }
        internal static List<HeroKind> Plan(string id, System.Random random)
        {
            if (random == null) throw new ArgumentNullException("random");
            var result = new List<HeroKind>();
            // An unrecognised id returns an empty list rather than throwing.
            switch (id)
            {
                case "B105":
                    result.Add(HeroKind.Sword);
                    break;
                case "B106":
                    result.Add(HeroKind.Bow);
                    break;
                case "B107":
                    result.Add(HeroKind.Trident);
                    break;
                case "B108":
                    var tools = new List<HeroKind> { HeroKind.Pickaxe, HeroKind.Axe, HeroKind.Shovel };
                    // Draws one or two tools; removing each pick from the pool keeps the result
                    // free of duplicates.
                    int count = random.Next(1, 3);
                    for (int i = 0; i < count; i++)
                    {
                        int index = random.Next(tools.Count);
                        result.Add(tools[index]);
                        tools.RemoveAt(index);
                    }
                    break;
            }
            return result;
        }
        internal static string Encode(HeroProfile p)
        {
            // A leading "1" marks the format, followed by kind, power, fire, punch, efficiency and
            // fortune. A sword with power 3 and fire 2 encodes as "1:<kind>:3:2:0:0:0".
            return "1:" + ((int)p.Kind) + ":" + p.Power + ":" + p.Fire + ":" + p.Punch + ":" +
                p.Efficiency + ":" + p.Fortune;
        }
        internal static HeroProfile Parse(string text)
        {
            if (text == null) return null;
            string[] parts = text.Split(':');
            // The text must have exactly seven fields, and the first must be "1".
            if (parts.Length != 7 || parts[0] != "1") return null;
            int[] v = new int[6];
            for (int i = 0; i < 6; i++)
                if (!int.TryParse(parts[i + 1], System.Globalization.NumberStyles.None,
                    CultureInfo.InvariantCulture, out v[i])) return null;
            // The general bounds match the largest values Roll can produce for any kind.
            if (v[0] < 0 || v[0] > 5 || v[1] < 0 || v[1] > 5 || v[2] < 0 || v[2] > 2 ||
                v[3] < 0 || v[3] > 2 || v[4] < 0 || v[4] > 5 || v[5] < 0 || v[5] > 3) return null;
            var kind = (HeroKind)v[0];
            if (kind == HeroKind.Sword && (v[1] < 1 || v[2] < 1 || v[3] != 0 || v[4] != 0 || v[5] != 0)) return null;
            if (kind == HeroKind.Bow && (v[1] < 1 || v[2] != 1 || v[3] < 1 || v[4] != 0 || v[5] != 0)) return null;
            if (kind == HeroKind.Trident && (v[1] < 1 || v[2] != 0 || v[3] != 0 || v[4] != 0 || v[5] != 0)) return null;
            // Tools are found by enum order from Pickaxe upwards. They need efficiency and
            // fortune, and power only for the axe.
            if (kind >= HeroKind.Pickaxe && (v[2] != 0 || v[3] != 0 || v[4] < 1 || v[5] < 1 ||
                (kind == HeroKind.Axe ? v[1] < 1 : v[1] != 0))) return null;
            return new HeroProfile(kind, v[1], v[2], v[3], v[4], v[5]);
        }
        /// <summary>
        /// Returns null when no entry exists, when more than one prefixed entry exists, when
        /// parsing fails, or when the profile's base id differs from baseId.
        /// </summary>
        internal static HeroProfile Read(string baseId, IList<string> data)
        {
            if (data == null) return null;
            HeroProfile result = null;
            bool found = false;
            foreach (string item in data)
            {
                if (item == null || !item.StartsWith(Key, StringComparison.Ordinal)) continue;
                // A second prefixed entry rejects the item even if the first one parsed.
                if (found) return null;
                found = true;
                result = Parse(item.Substring(Key.Length));
            }
            return result == null || BaseId(result.Kind) != baseId ? null : result;
        }
        internal static string BaseId(HeroKind kind)
        {
            switch (kind)
            {
                case HeroKind.Sword: return "WK_MineKnuckleDiamondSword";
                case HeroKind.Bow: return "WK_MineKnuckleBow";
                case HeroKind.Trident: return "WK_MineKnuckleTrident";
                case HeroKind.Axe: return "WK_MineKnuckleDiamondAxe";
                case HeroKind.Shovel: return "WK_MineKnuckleDiamondShovel";
                default: return "WK_MineKnuckleDiamondPickaxe";
            }
        }
        internal static float MeleeMultiplier(HeroProfile p)
        {
            // Applies to every kind. Power 3 gives 1 + 0.6 = 1.6, and a null profile gives 1.
            return p == null ? 1f : 1f + p.Power * 0.2f;
        }
        internal static float BowMultiplier(HeroProfile p)
        {
            // Only bows are scaled. Power 4 gives 1 + 1.0 = 2.
            return p == null || p.Kind != HeroKind.Bow ? 1f : 1f + p.Power * 0.25f;
        }
        internal static double MiningSpeed(HeroProfile p, bool effective)
        {
            if (p == null || !effective || p.Efficiency == 0) return 1.0;
            // Integer sum, then divided by 8.0. Efficiency 2 gives (8 + 4 + 1) / 8 = 1.625.
            return (8 + p.Efficiency * p.Efficiency + 1) / 8.0;
        }
        internal static bool ExtraDrop(HeroProfile p, double roll)
        {
            // The chance is 0.1 per fortune level, capped at 0.3; fortune 2 succeeds for rolls in
            // [0, 0.2). NaN and negative rolls never succeed.
            return p != null && p.Fortune > 0 && !double.IsNaN(roll) && roll >= 0.0 &&
                roll < Math.Min(0.3, p.Fortune * 0.1);
        }
        internal static string Stats(HeroProfile p, bool ru)
        {
            var values = new List<string>();
            if (p.Power > 0)
                values.Add((ru ? "Урон" : "Damage") + " x" +
                    (p.Kind == HeroKind.Bow ? BowMultiplier(p) : MeleeMultiplier(p))
                    .ToString("0.##", CultureInfo.InvariantCulture));
            // Bows, and fire level 2, show a 5 s burn; fire level 1 on other kinds shows 2 s.
            if (p.Fire > 0) values.Add((ru ? "Огонь " : "Fire ") + (p.Kind == HeroKind.Bow || p.Fire > 1 ? 5 : 2) + (ru ? "с" : "s"));
            if (p.Punch > 0) values.Add((ru ? "Толчок " : "Punch ") + p.Punch);
            if (p.Efficiency > 0) values.Add((ru ? "Эффективность " : "Efficiency ") + p.Efficiency);
            if (p.Fortune > 0) values.Add((ru ? "Удача " : "Fortune ") + p.Fortune);
            // Tridents always list Loyalty, even if every level is zero.
            if (p.Kind == HeroKind.Trident) values.Add(ru ? "Возврат" : "Loyalty");
            return string.Join("; ", values.ToArray());
        }
        internal static string Name(HeroProfile p, bool ru)
        {
            string[] nouns = ru ? new[] { "Меч героя", "Лук героя", "Трезубец героя", "Кирка героя", "Топор героя", "Лопата героя" } :
                new[] { "Hero's Sword", "Hero's Bow", "Hero's Trident", "Hero's Pickaxe", "Hero's Axe", "Hero's Shovel" };
            // Example output: "Hero's Bow [Damage x2; Fire 5s; Punch 1]".
            return nouns[(int)p.Kind] + " [" + Stats(p, ru) + "]";
        }
    }
}
