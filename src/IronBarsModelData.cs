namespace MineKnuckle
{
    /// <summary>
    /// Minecraft's iron bars as thin panes on the 16-pixel iron_bars texture. Each face is four
    /// corners of five floats: x, y, z, then u, v, in the half-unit block cube, wound so that
    /// AnvilGeometry.Append faces it outward. Vertical panes show both sides; u follows the pane
    /// and v the height. Horizontal edges sit 0.001 inside the cube so they never fight a
    /// neighbour's face.
    /// </summary>
    internal static class IronBarsModelData
    {
        /// <summary>
        /// The post's top and bottom squares, 2/16 wide, always present.
        /// </summary>
        internal static readonly float[][] PostEnds =
        {
            new[] { -.0625f, .499f, -.0625f, .4375f, .4375f, -.0625f, .499f, .0625f, .4375f, .5625f, .0625f, .499f, .0625f, .5625f, .5625f, .0625f, .499f, -.0625f, .5625f, .4375f },
            new[] { -.0625f, -.499f, -.0625f, .4375f, .4375f, .0625f, -.499f, -.0625f, .5625f, .4375f, .0625f, -.499f, .0625f, .5625f, .5625f, -.0625f, -.499f, .0625f, .4375f, .5625f }
        };
        /// <summary>
        /// Two crossed panes, 2/16 wide, for bars with no neighbour.
        /// </summary>
        internal static readonly float[][] Post =
        {
            new[] { 0f, -.5f, -.0625f, .4375f, 0f, 0f, .5f, -.0625f, .4375f, 1f, 0f, .5f, .0625f, .5625f, 1f, 0f, -.5f, .0625f, .5625f, 0f },
            new[] { 0f, -.5f, -.0625f, .4375f, 0f, 0f, -.5f, .0625f, .5625f, 0f, 0f, .5f, .0625f, .5625f, 1f, 0f, .5f, -.0625f, .4375f, 1f },
            new[] { -.0625f, -.5f, 0f, .4375f, 0f, .0625f, -.5f, 0f, .5625f, 0f, .0625f, .5f, 0f, .5625f, 1f, -.0625f, .5f, 0f, .4375f, 1f },
            new[] { -.0625f, -.5f, 0f, .4375f, 0f, -.0625f, .5f, 0f, .4375f, 1f, .0625f, .5f, 0f, .5625f, 1f, .0625f, -.5f, 0f, .5625f, 0f }
        };
        /// <summary>
        /// With a single bar towards -z: the pane carried on through the post and closed by an end
        /// pane at z 1/16. Turned, it serves a single bar towards +x.
        /// </summary>
        internal static readonly float[][] Cap =
        {
            new[] { 0f, -.5f, 0f, .5f, 0f, 0f, .5f, 0f, .5f, 1f, 0f, .5f, .0625f, .5625f, 1f, 0f, -.5f, .0625f, .5625f, 0f },
            new[] { 0f, -.5f, 0f, .5f, 0f, 0f, -.5f, .0625f, .5625f, 0f, 0f, .5f, .0625f, .5625f, 1f, 0f, .5f, 0f, .5f, 1f },
            new[] { -.0625f, -.5f, .0625f, .4375f, 0f, .0625f, -.5f, .0625f, .5625f, 0f, .0625f, .5f, .0625f, .5625f, 1f, -.0625f, .5f, .0625f, .4375f, 1f },
            new[] { -.0625f, -.5f, .0625f, .4375f, 0f, -.0625f, .5f, .0625f, .4375f, 1f, .0625f, .5f, .0625f, .5625f, 1f, .0625f, -.5f, .0625f, .5625f, 0f }
        };
        /// <summary>
        /// With a single bar towards +z: the mirror of Cap, closed at z -1/16. Turned, towards -x.
        /// </summary>
        internal static readonly float[][] CapAlt =
        {
            new[] { 0f, -.5f, -.0625f, .4375f, 0f, 0f, .5f, -.0625f, .4375f, 1f, 0f, .5f, 0f, .5f, 1f, 0f, -.5f, 0f, .5f, 0f },
            new[] { 0f, -.5f, -.0625f, .4375f, 0f, 0f, -.5f, 0f, .5f, 0f, 0f, .5f, 0f, .5f, 1f, 0f, .5f, -.0625f, .4375f, 1f },
            new[] { -.0625f, -.5f, -.0625f, .4375f, 0f, .0625f, -.5f, -.0625f, .5625f, 0f, .0625f, .5f, -.0625f, .5625f, 1f, -.0625f, .5f, -.0625f, .4375f, 1f },
            new[] { -.0625f, -.5f, -.0625f, .4375f, 0f, -.0625f, .5f, -.0625f, .4375f, 1f, .0625f, .5f, -.0625f, .5625f, 1f, .0625f, -.5f, -.0625f, .5625f, 0f }
        };
        /// <summary>
        /// The bar towards -z (mask bit 1): a pane at x 0 from the edge to the centre, both sides,
        /// with its top and bottom edges. Turned, it is the bar towards +x (bit 2).
        /// </summary>
        internal static readonly float[][] Side =
        {
            new[] { 0f, -.5f, -.5f, 0f, 0f, 0f, .5f, -.5f, 0f, 1f, 0f, .5f, 0f, .5f, 1f, 0f, -.5f, 0f, .5f, 0f },
            new[] { 0f, -.5f, -.5f, 0f, 0f, 0f, -.5f, 0f, .5f, 0f, 0f, .5f, 0f, .5f, 1f, 0f, .5f, -.5f, 0f, 1f },
            new[] { -.0625f, .499f, -.5f, .4375f, 0f, -.0625f, .499f, -.0625f, .4375f, .4375f, .0625f, .499f, -.0625f, .5625f, .4375f, .0625f, .499f, -.5f, .5625f, 0f },
            new[] { -.0625f, -.499f, -.5f, .4375f, 0f, .0625f, -.499f, -.5f, .5625f, 0f, .0625f, -.499f, -.0625f, .5625f, .4375f, -.0625f, -.499f, -.0625f, .4375f, .4375f }
        };
        /// <summary>
        /// The bar towards +z (bit 4), from the centre to the edge. Turned, towards -x (bit 8).
        /// </summary>
        internal static readonly float[][] SideAlt =
        {
            new[] { 0f, -.5f, 0f, .5f, 0f, 0f, .5f, 0f, .5f, 1f, 0f, .5f, .5f, 1f, 1f, 0f, -.5f, .5f, 1f, 0f },
            new[] { 0f, -.5f, 0f, .5f, 0f, 0f, -.5f, .5f, 1f, 0f, 0f, .5f, .5f, 1f, 1f, 0f, .5f, 0f, .5f, 1f },
            new[] { -.0625f, .499f, .0625f, .4375f, .5625f, -.0625f, .499f, .5f, .4375f, 1f, .0625f, .499f, .5f, .5625f, 1f, .0625f, .499f, .0625f, .5625f, .5625f },
            new[] { -.0625f, -.499f, .0625f, .4375f, .5625f, .0625f, -.499f, .0625f, .5625f, .5625f, .0625f, -.499f, .5f, .5625f, 1f, -.0625f, -.499f, .5f, .4375f, 1f }
        };
    }
}
