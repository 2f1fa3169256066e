/*
 * Fixed name lists: one Owner name, one Skeleton name and a General list of 47 names. The Owner
 * value also appears in General, while the Skeleton value does not.
 */
namespace MineKnuckle {
    internal static class CommunityMobRoster {
        internal const string Owner = "Viewer 45";
        internal const string Skeleton = "Viewer 00";
        /// <summary>
        /// Entries run in numeric order from 01 to 47 with no gaps.
        /// </summary>
        internal static readonly string[] General = { "Viewer 01", "Viewer 02", "Viewer 03",
            "Viewer 04", "Viewer 05", "Viewer 06", "Viewer 07", "Viewer 08", "Viewer 09", "Viewer 10", "Viewer 11",
            "Viewer 12", "Viewer 13", "Viewer 14", "Viewer 15", "Viewer 16", "Viewer 17", "Viewer 18", "Viewer 19",
            "Viewer 20", "Viewer 21", "Viewer 22", "Viewer 23", "Viewer 24", "Viewer 25",
            "Viewer 26", "Viewer 27", "Viewer 28", "Viewer 29", "Viewer 30", "Viewer 31", "Viewer 32",
            "Viewer 33", "Viewer 34", "Viewer 35", "Viewer 36", "Viewer 37", "Viewer 38", "Viewer 39", "Viewer 40",
            "Viewer 41", "Viewer 42", "Viewer 43", "Viewer 44", "Viewer 45", "Viewer 46",
            "Viewer 47" };
    }
}
