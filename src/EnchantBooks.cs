/*
 * Reads and writes enchanted-book data on items. Read decodes a book from an item's prefab name
 * and data list through EnchantRules. Apply stores one encoded book entry on an enchanted-book
 * item and renames it in the current language.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle
{
    internal sealed class EnchantBook
    {
        internal readonly BookEnchant Kind;
        internal readonly int Level;
        internal EnchantBook(BookEnchant kind, int level) { Kind = kind; Level = level; }
    }

    internal static class EnchantBooks
    {
        internal static EnchantBook Read(Item item)
        {
            return item == null || item.hasBeenDestroyed ? null : EnchantRules.Book(item.prefabName, item.data);
        }

        internal static void Apply(Item item, EnchantBook book)
        {
            // Only a book that survives an encode-then-parse round trip is accepted, and only for
            // the enchanted-book prefab.
            if (item == null || item.prefabName != "WK_MineKnuckleEnchantedBook" || book == null ||
                EnchantRules.ParseBook(EnchantRules.EncodeBook(book)) == null)
                throw new ArgumentException("Invalid enchanted book.");
            // The data is edited on a copy and then assigned back. Other entries keep their order,
            // and exactly one book entry remains.
            List<string> data = item.data == null ? new List<string>() : new List<string>(item.data);
            data.RemoveAll(delegate(string value) {
                return value != null && value.StartsWith("mineknuckle-book=", StringComparison.Ordinal);
            });
            data.Add("mineknuckle-book=" + EnchantRules.EncodeBook(book));
            item.data = data;
            item.itemName = EnchantRules.BookName(book, ModText.Russian);
        }
    }
}
