/*
 * Maps world coordinates to integer block cells of a given size and picks neighbouring cells by
 * face. Cell is an immutable value used both as a position and as a direction. Face reduces a
 * vector to its dominant axis. Outside uses that face to find the cell just beyond a surface
 * point.
 */
using System;
using UnityEngine;

namespace MineKnuckle
{
    internal struct Cell : IEquatable<Cell>
    {
        internal readonly int X;
        internal readonly int Y;
        internal readonly int Z;

        internal Cell(int x, int y, int z) { X = x; Y = y; Z = z; }
        public bool Equals(Cell other) { return X == other.X && Y == other.Y && Z == other.Z; }
        public override bool Equals(object obj) { return obj is Cell && Equals((Cell)obj); }
        public override int GetHashCode() { return (X * 397 ^ Y) * 397 ^ Z; }
        public override string ToString() { return X + "," + Y + "," + Z; }

        internal Cell Next(Cell direction)
        {
            return new Cell(X + direction.X, Y + direction.Y, Z + direction.Z);
        }
    }

    internal static class Grid
    {
        internal static Cell At(double x, double y, double z, double size)
        {
            return new Cell((int)Math.Floor(x / size), (int)Math.Floor(y / size), (int)Math.Floor(z / size));
        }

        internal static Cell Face(double x, double y, double z)
        {
            double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
            if (ay >= ax && ay >= az) return new Cell(0, y >= 0 ? 1 : -1, 0);
            if (ax >= az) return new Cell(x >= 0 ? 1 : -1, 0, 0);
            return new Cell(0, 0, z >= 0 ? 1 : -1);
        }

        internal static Cell Outside(double x, double y, double z, double size, Cell face)
        {
            Cell block = At(x, y, z, size);
            return new Cell(
                face.X == 0 ? block.X : OutsideAxis(x / size, face.X),
                face.Y == 0 ? block.Y : OutsideAxis(y / size, face.Y),
                face.Z == 0 ? block.Z : OutsideAxis(z / size, face.Z));
        }

        private static int OutsideAxis(double value, int direction)
        {
            // Lets a point a hair inside the boundary still count as lying on it.
            const double epsilon = 0.00001;
            if (direction > 0) return (int)Math.Ceiling(value - epsilon);
            return (int)Math.Floor(value + epsilon) - 1;
        }
    }
}
