/*
 * Holds constant font data with no logic: a character list covering printable ASCII, Cyrillic
 * letters and some symbols, and a read-only byte table named Advance.
 */
namespace MineKnuckle
{
    internal static class MinecraftFontData
    {
        internal const string Chars = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюяЁё×—−→«»…°№·§±↑↓←";
        internal static readonly byte[] Advance = {4,2,4,6,6,6,6,2,4,4,4,6,2,6,2,6,6,6,6,6,6,6,6,6,6,6,2,2,5,6,5,6,7,6,6,6,6,6,6,6,6,4,6,6,6,6,6,6,6,6,6,6,6,6,6,6,6,6,6,4,6,4,6,6,3,6,6,6,6,6,5,6,6,2,6,5,3,6,6,6,6,6,6,6,4,6,6,6,6,6,6,4,2,4,7,6,6,6,6,7,6,8,6,6,6,6,6,6,6,6,6,6,6,6,6,8,6,7,6,8,9,7,8,6,6,8,6,6,6,6,5,7,6,6,6,6,6,5,6,6,6,6,6,6,6,6,6,6,6,6,6,6,7,7,7,6,6,8,6,6,6,6,9,6,8,7,7,8,5,10,2,6,6,6,6,8};
    }
}
