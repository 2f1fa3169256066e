/*
 * Stores two fixed block layouts, Fort and Temple, as arrays of cell entries, each naming an
 * integer X, Y, Z cell, a material, a QuarterTurns value and an OuterCorner flag. The code here
 * only holds data and has no logic that reads the arrays or places blocks. Both layouts are listed
 * layer by layer from Y 0 upward, row by row along Z, with X centred on 0 and Z counting up from
 * 0. Each footprint therefore lies on the non-negative Z side of its origin and has the same
 * materials mirrored across X = 0.
 */
namespace MineKnuckle;

/// <summary>
/// A value type with only readonly fields, so an entry cannot be changed once constructed. Reading
/// one out of an array gives an independent copy. A default entry has every number at zero and
/// OuterCorner false.
/// </summary>
internal struct LuckyBuildingEntry {
    /// <summary>
    /// QuarterTurns is stored as passed, with no wrapping or range check, and the layouts use only
    /// 0 to 3. In each Temple stair ring every side shares one value: 3 on the low-Z side, 1 on the
    /// high-Z side, 0 on the negative-X side and 2 on the positive-X side. OuterCorner is true only
    /// on the four corners of the Y 2 and Y 3 rings, eight entries in all. Those corners take 0 at
    /// (-X, low Z), 3 at (+X, low Z), 2 at (+X, high Z) and 1 at (-X, high Z).
    /// </summary>
    internal readonly int X, Y, Z, QuarterTurns; internal readonly LuckyBuildingMaterial Material; internal readonly bool OuterCorner;
    /// <summary>
    /// The material comes before the two optional arguments, unlike the field order, so an entry
    /// written with four arguments is an unturned, non-corner block. For example, (-2,1,0,Stairs,3)
    /// gives QuarterTurns 3 and OuterCorner false, and (-2,2,1,Stairs,0,true) gives QuarterTurns 0
    /// with OuterCorner true. Nothing here checks coordinates or materials.
    /// </summary>
    internal LuckyBuildingEntry(int x, int y, int z, LuckyBuildingMaterial material, int quarterTurns = 0, bool outerCorner = false) { X = x; Y = y; Z = z; Material = material; QuarterTurns = quarterTurns; OuterCorner = outerCorner; }
}

/// <summary>
/// Both arrays are created once, when the class is first used, and the same instances are shared by
/// every reader. Readonly fixes only the array references: individual slots can still be
/// overwritten, and such a change would be seen by all later readers. Neither array lists the same
/// cell twice.
/// </summary>
internal static class LuckyBuildingData {
    /// <summary>
    /// A 5 by 5 footprint (X -2 to 2, Z 0 to 4) of 65 entries, none turned or marked as corners. Y
    /// 0 is a full floor of 25 sandstone. Y 1 has the 16-cell sandstone perimeter plus four Lucky
    /// blocks at the inner corners (X ±1, Z 1 and 3), leaving five interior cells empty. Y 2 is the
    /// bare 16-cell perimeter, and Y 3 holds a Gold block over each outer corner. The totals are 57
    /// sandstone, 4 Lucky and 4 Gold, laid out as 25 + 20 + 16 + 4.
    /// </summary>
    internal static readonly LuckyBuildingEntry[] Fort = {
        new LuckyBuildingEntry(-2,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,0,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,1,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,2,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,3,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,4,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,1,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,1,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,1,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,1,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,1,0,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,1,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,1,1,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(1,1,1,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(2,1,1,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,1,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,1,2,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,1,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,1,3,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(1,1,3,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(2,1,3,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,1,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,1,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,1,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,1,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,1,4,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,2,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,2,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,2,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,2,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,2,0,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,2,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,2,1,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,2,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,2,2,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,2,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,2,3,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,2,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,2,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,2,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,2,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,2,4,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,3,0,LuckyBuildingMaterial.Gold), new LuckyBuildingEntry(2,3,0,LuckyBuildingMaterial.Gold), new LuckyBuildingEntry(-2,3,4,LuckyBuildingMaterial.Gold), new LuckyBuildingEntry(2,3,4,LuckyBuildingMaterial.Gold) };
    /// <summary>
    /// A 7 by 7 footprint (X -3 to 3, Z 0 to 6) of 126 entries: 61 sandstone, 44 stairs, 8 Lucky, 8
    /// Torch and 5 Gold. Y 0 is a full 49-block floor. Sandstone pillars fill the outer corners
    /// from Y 1 to 3, capped with Gold at Y 4. Y 1 lines the rest of the outer edge with stairs and
    /// rings the cells just inside with Lucky and Torch alternating, Lucky at corners. Stair rings
    /// at Y 2 and Y 3 each step one cell inward per side, and Gold at (0, 4, 3) tops the empty
    /// centre.
    /// </summary>
    internal static readonly LuckyBuildingEntry[] Temple = {
        new LuckyBuildingEntry(-3,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,0,0,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,1,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,0,1,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,2,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,0,2,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,3,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,0,3,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,4,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,0,4,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,0,5,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,0,5,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,5,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,5,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,5,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,5,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,0,5,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,0,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,0,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-1,0,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(0,0,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(1,0,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(2,0,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,0,6,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,1,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,1,0,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(-1,1,0,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(0,1,0,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(1,1,0,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(2,1,0,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(3,1,0,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,1,1,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(-2,1,1,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(-1,1,1,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(0,1,1,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(1,1,1,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(2,1,1,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(3,1,1,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-3,1,2,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(-2,1,2,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(2,1,2,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(3,1,2,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-3,1,3,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(-2,1,3,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(2,1,3,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(3,1,3,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-3,1,4,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(-2,1,4,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(2,1,4,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(3,1,4,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-3,1,5,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(-2,1,5,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(-1,1,5,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(0,1,5,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(1,1,5,LuckyBuildingMaterial.Torch), new LuckyBuildingEntry(2,1,5,LuckyBuildingMaterial.Lucky), new LuckyBuildingEntry(3,1,5,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-3,1,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(-2,1,6,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(-1,1,6,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(0,1,6,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(1,1,6,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(2,1,6,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(3,1,6,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,2,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,2,0,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-2,2,1,LuckyBuildingMaterial.Stairs,0,true), new LuckyBuildingEntry(-1,2,1,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(0,2,1,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(1,2,1,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(2,2,1,LuckyBuildingMaterial.Stairs,3,true),
        new LuckyBuildingEntry(-2,2,2,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(2,2,2,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-2,2,3,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(2,2,3,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-2,2,4,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(2,2,4,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-2,2,5,LuckyBuildingMaterial.Stairs,1,true), new LuckyBuildingEntry(-1,2,5,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(0,2,5,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(1,2,5,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(2,2,5,LuckyBuildingMaterial.Stairs,2,true),
        new LuckyBuildingEntry(-3,2,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,2,6,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,3,0,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,3,0,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-1,3,2,LuckyBuildingMaterial.Stairs,0,true), new LuckyBuildingEntry(0,3,2,LuckyBuildingMaterial.Stairs,3), new LuckyBuildingEntry(1,3,2,LuckyBuildingMaterial.Stairs,3,true), new LuckyBuildingEntry(-1,3,3,LuckyBuildingMaterial.Stairs), new LuckyBuildingEntry(1,3,3,LuckyBuildingMaterial.Stairs,2),
        new LuckyBuildingEntry(-1,3,4,LuckyBuildingMaterial.Stairs,1,true), new LuckyBuildingEntry(0,3,4,LuckyBuildingMaterial.Stairs,1), new LuckyBuildingEntry(1,3,4,LuckyBuildingMaterial.Stairs,2,true),
        new LuckyBuildingEntry(-3,3,6,LuckyBuildingMaterial.Sandstone), new LuckyBuildingEntry(3,3,6,LuckyBuildingMaterial.Sandstone),
        new LuckyBuildingEntry(-3,4,0,LuckyBuildingMaterial.Gold), new LuckyBuildingEntry(3,4,0,LuckyBuildingMaterial.Gold), new LuckyBuildingEntry(0,4,3,LuckyBuildingMaterial.Gold), new LuckyBuildingEntry(-3,4,6,LuckyBuildingMaterial.Gold), new LuckyBuildingEntry(3,4,6,LuckyBuildingMaterial.Gold) };
}
