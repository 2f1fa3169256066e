/*
 * Validates, upgrades and names enchantments stored as prefixed text entries in an item's data
 * list, and keeps one ender chest slot set bound to a single player. Book and Item find the single
 * entry for their prefix through Value, then parse it into an EnchantBook or HeroProfile. They
 * reject anything out of range or not compatible with the item's kind. Upgrade and Merge derive
 * new profiles from parsed ones. EnderChestStorage keeps its owner and slots in static fields, so
 * For, KeepOwner and Clear decide when slot contents are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class EnchantRules
    {
        /// <summary>
        /// Prefixes that mark the book entry and the item enchant entry in an item's data list; the
        /// text after the prefix is a colon-separated payload whose first field must be 1.
        /// </summary>
        internal const string BookKey = "mineknuckle-book="; internal const string ItemKey = "mineknuckle-enchant=";
        /// <summary>
        /// Level caps are Fire Aspect and Punch 2, Fortune 3, Flame 1 and every other kind 5;
        /// ParseBook, Upgrade and Roll all check against this.
        /// </summary>
        internal static int Maximum(BookEnchant kind) { return kind == BookEnchant.FireAspect || kind == BookEnchant.Punch ? 2 : kind == BookEnchant.Fortune ? 3 : kind == BookEnchant.Flame ? 1 : 5; }
        /// <summary>
        /// Accepts only "1:kind:level" with plain digits, since NumberStyles.None rejects signs and
        /// spaces. Kind must be 0 to 7 and level 1 to its Maximum, so "1:3:2" (Flame II) gives
        /// null. Bad input returns null instead of throwing.
        /// </summary>
        internal static EnchantBook ParseBook(string value) { if (value == null) return null; var p = value.Split(':'); int kind, level; if (p.Length != 3 || p[0] != "1" || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out kind) || !int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out level) || kind < 0 || kind > 7 || level < 1 || level > Maximum((BookEnchant)kind)) return null; return new EnchantBook((BookEnchant)kind, level); }
        /// <summary>
        /// Writes the same three-field form that ParseBook reads back.
        /// </summary>
        internal static string EncodeBook(EnchantBook book) { return "1:" + (int)book.Kind + ":" + book.Level; }
        internal static EnchantBook Book(string id, IList<string> data) { return id == "WK_MineKnuckleEnchantedBook" ? ParseBook(Value(data, BookKey)) : null; }
        /// <summary>
        /// Returns the text after the entry that starts with key, or null when there is none or
        /// when two entries share the prefix. A duplicated entry therefore invalidates the item
        /// instead of one copy being picked.
        /// </summary>
        static string Value(IList<string> data, string key) { string value = null; bool found = false; if (data != null) foreach (var entry in data) if (entry != null && entry.StartsWith(key, StringComparison.Ordinal)) { if (found) return null; found = true; value = entry.Substring(key.Length); } return value; }
        /// <summary>
        /// Tool tiers map to their hero kind; otherwise only the bow and trident ids succeed. On
        /// failure kind is still set to Bow, so callers must check the return value.
        /// </summary>
        internal static bool Kind(string id, out HeroKind kind) { var tier = ToolTiers.Find(id); if (tier != null) { kind = tier.Tool == ToolKind.Axe ? HeroKind.Axe : tier.Tool == ToolKind.Shovel ? HeroKind.Shovel : tier.Tool == ToolKind.Sword ? HeroKind.Sword : HeroKind.Pickaxe; return true; } kind = id == "WK_MineKnuckleTrident" ? HeroKind.Trident : HeroKind.Bow; return id == "WK_MineKnuckleBow" || id == "WK_MineKnuckleTrident"; }
        /// <summary>
        /// The final branch gives Efficiency and Fortune to pickaxes, axes and shovels, so an axe
        /// accepts both Sharpness and the mining enchants.
        /// </summary>
        internal static bool Compatible(HeroKind kind, BookEnchant book) { return book == BookEnchant.Sharpness ? kind == HeroKind.Sword || kind == HeroKind.Axe : book == BookEnchant.FireAspect ? kind == HeroKind.Sword : book == BookEnchant.Power || book == BookEnchant.Flame || book == BookEnchant.Punch ? kind == HeroKind.Bow : book == BookEnchant.Impaling ? kind == HeroKind.Trident : kind == HeroKind.Pickaxe || kind == HeroKind.Axe || kind == HeroKind.Shovel; }
        /// <summary>
        /// Payload is "1:kind:power:fire:punch:efficiency:fortune". The kind must match the one
        /// derived from the id, and fire may go up to 1 on bows and 2 elsewhere. The power slot is
        /// checked as Power, Impaling or Sharpness, and the fire slot as Flame or Fire Aspect, by
        /// kind. A sword with fortune 1 is rejected. An all-zero profile returns null, the same as
        /// invalid data.
        /// </summary>
        internal static HeroProfile Item(string id, IList<string> data) { HeroKind defaultKind; if (!Kind(id, out defaultKind)) return null; string value = Value(data, ItemKey); if (value == null) return null; var p = value.Split(':'); var values = new int[6]; if (p.Length != 7 || p[0] != "1") return null; for (int i = 0; i < 6; i++) if (!int.TryParse(p[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out values[i])) return null; if (values[0] != (int)defaultKind || values[1] < 0 || values[1] > 5 || values[2] < 0 || values[2] > (defaultKind == HeroKind.Bow ? 1 : 2) || values[3] < 0 || values[3] > 2 || values[4] < 0 || values[4] > 5 || values[5] < 0 || values[5] > 3) return null; if ((values[1] > 0 && !Compatible(defaultKind, defaultKind == HeroKind.Bow ? BookEnchant.Power : defaultKind == HeroKind.Trident ? BookEnchant.Impaling : BookEnchant.Sharpness)) || (values[2] > 0 && !Compatible(defaultKind, defaultKind == HeroKind.Bow ? BookEnchant.Flame : BookEnchant.FireAspect)) || (values[3] > 0 && !Compatible(defaultKind, BookEnchant.Punch)) || (values[4] > 0 && !Compatible(defaultKind, BookEnchant.Efficiency)) || (values[5] > 0 && !Compatible(defaultKind, BookEnchant.Fortune))) return null; return values[1] + values[2] + values[3] + values[4] + values[5] == 0 ? null : new HeroProfile(defaultKind, values[1], values[2], values[3], values[4], values[5]); }
        /// <summary>
        /// Takes the higher level in each slot; a null side yields the other profile, and profiles
        /// of different kinds return a unchanged.
        /// </summary>
        internal static HeroProfile Merge(HeroProfile a, HeroProfile b) { return a == null ? b : b == null ? a : (a.Kind != b.Kind ? a : new HeroProfile(a.Kind, Math.Max(a.Power, b.Power), Math.Max(a.Fire, b.Fire), Math.Max(a.Punch, b.Punch), Math.Max(a.Efficiency, b.Efficiency), Math.Max(a.Fortune, b.Fortune))); }
        /// <summary>
        /// A book equal to the slot's level raises it by one, and a higher book jumps to the book's
        /// level, capped at Maximum; no gain returns null. Sharpness III on power 3 gives 4,
        /// Sharpness II on power 4 gives null, and Sharpness V on 5 returns null. Sharpness, Power
        /// and Impaling all use the power slot.
        /// </summary>
        internal static HeroProfile Upgrade(string id, HeroProfile current, EnchantBook book) { HeroKind kind; if (book == null || !Kind(id, out kind) || !Compatible(kind, book.Kind)) return null; current = current ?? new HeroProfile(kind, 0, 0, 0, 0, 0); int power = current.Power, fire = current.Fire, punch = current.Punch, efficiency = current.Efficiency, fortune = current.Fortune; int slotLevel = book.Kind == BookEnchant.FireAspect || book.Kind == BookEnchant.Flame ? fire : book.Kind == BookEnchant.Punch ? punch : book.Kind == BookEnchant.Efficiency ? efficiency : book.Kind == BookEnchant.Fortune ? fortune : power; int next = Math.Min(Maximum(book.Kind), slotLevel == book.Level ? slotLevel + 1 : Math.Max(slotLevel, book.Level)); if (next <= slotLevel) return null; if (book.Kind == BookEnchant.FireAspect || book.Kind == BookEnchant.Flame) fire = next; else if (book.Kind == BookEnchant.Punch) punch = next; else if (book.Kind == BookEnchant.Efficiency) efficiency = next; else if (book.Kind == BookEnchant.Fortune) fortune = next; else power = next; return new HeroProfile(kind, power, fire, punch, efficiency, fortune); }
        /// <summary>
        /// Names are indexed by the BookEnchant value and numerals by level, so both depend on the
        /// enum order and on the level range that ParseBook enforces.
        /// </summary>
        internal static string BookName(EnchantBook book, bool ru) { if (book == null) return ru ? "Зачарованная книга" : "Enchanted Book"; string[] en = { "Sharpness", "Fire Aspect", "Power", "Flame", "Punch", "Efficiency", "Fortune", "Impaling" }; string[] names = ru ? new[] { "Острота", "Заговор огня", "Сила", "Воспламенение", "Откидывание", "Эффективность", "Удача", "Пронзатель" } : en; string[] romans = { "", "I", "II", "III", "IV", "V" }; return (ru ? "Книга: " : "Book: ") + names[(int)book.Kind] + " " + romans[book.Level]; }
        /// <summary>
        /// Picks one of the eight kinds, then a level from 1 to that kind's Maximum inclusive.
        /// </summary>
        internal static EnchantBook Roll(System.Random random) { var kind = (BookEnchant)random.Next(8); return new EnchantBook(kind, random.Next(1, Maximum(kind) + 1)); }
    }

    internal static class EnderChestStorage
    {
        /// <summary>
        /// One slot set for the whole process, bound to the player that last asked for it.
        /// </summary>
        static ENT_Player owner; static ChestSlots slots;
        /// <summary>
        /// A request for a different player discards the previous slots first, so contents never
        /// pass between players; slots are created on first request.
        /// </summary>
        internal static ChestSlots For(ENT_Player player) { if (!ReferenceEquals(owner, player)) { Clear(); owner = player; } return slots ?? (slots = new ChestSlots()); }
        /// <summary>
        /// Drops the slots without binding the new player, so the next For call creates fresh
        /// slots.
        /// </summary>
        internal static void KeepOwner(ENT_Player player) { if (!ReferenceEquals(owner, player)) Clear(); }
        /// <summary>
        /// Discards slots before dropping both references; calling it with nothing held does
        /// nothing harmful.
        /// </summary>
        internal static void Clear() { if (slots != null) slots.Discard(); slots = null; owner = null; }
    }

}
