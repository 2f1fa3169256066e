/*
 * Turns flat face arrays into PixelGeometry quads, optionally rotated a quarter turn about the
 * vertical axis.
 */
namespace MineKnuckle;

static class AnvilGeometry
{
    internal static readonly float[][] Boxes =
    {
        new[] { 2f, 0f, 2f, 14f, 4f, 14f }, new[] { 4f, 4f, 3f, 12f, 5f, 13f },
        new[] { 6f, 5f, 4f, 10f, 10f, 12f }, new[] { 3f, 10f, 0f, 13f, 16f, 16f }
    };

    internal static PixelGeometry Build()
    {
        var result = new PixelGeometry();
        Append(result, AnvilModelData.Faces, false);
        return result;
    }

    internal static void Append(PixelGeometry result, float[][] faces, bool quarterTurn)
    {
        foreach (var face in faces)
        {
            // Each face holds 4 vertices of 5 floats: x, y, z and two texture values. A quarter
            // turn maps (x, z) to (-z, x), so (1, 0, 2) becomes (-2, 0, 1).
            int start = result.Vertices.Count;
            for (int i = 0; i < 4; i++)
            {
                int j = i * 5;
                float x = face[j], z = face[j + 2];
                result.Vertices.Add(new PixelVertex(quarterTurn ? -z : x, face[j + 1], quarterTurn ? x : z,
                    face[j + 3], face[j + 4]));
            }
            // Each quad is split into triangles 0-1-2 and 0-2-3.
            result.Front.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }
    }
}
