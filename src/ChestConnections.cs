/*
 * Tracks chests per grid cell and links adjacent single chests into the left and right halves of a
 * double chest. Add and Remove return the neighbour whose state changed, or null, so the caller
 * can update that chest too.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle {
    internal struct ChestState {
        internal int Facing; internal ChestHalf Half; internal Cell? Partner;
    }
    // Pairs a new chest with a free side-by-side neighbour to form a double chest.
    internal sealed class ChestConnections {
        private readonly Dictionary<Cell, ChestState> states = new Dictionary<Cell, ChestState>();
        internal bool TryGet(Cell cell, out ChestState state) { return states.TryGetValue(cell, out state); }
        internal static Cell Right(int facing) {
            // Facing is reduced to 0..3 even when negative, so -1 acts as 3 and yields (0,0,1).
            switch (((facing % 4) + 4) % 4) { case 0: return new Cell(1, 0, 0); case 1: return new Cell(0, 0, -1); case 2: return new Cell(-1, 0, 0); default: return new Cell(0, 0, 1); }
        }
        private static Cell Opposite(Cell direction) { return new Cell(-direction.X, -direction.Y, -direction.Z); }
        internal Cell? Add(Cell cell, int facing) {
            facing = ((facing % 4) + 4) % 4;
            // Dictionary.Add throws if the cell is already registered, so a cell must be removed
            // before it is added again.
            states.Add(cell, new ChestState { Facing = facing });
            var right = Right(facing); var left = Right(facing - 1);
            foreach (var direction in new[] { right, Opposite(right), left, Opposite(left) }) {
                Cell neighbour = cell.Next(direction); ChestState other;
                if (!states.TryGetValue(neighbour, out other) || other.Half != ChestHalf.Single) continue;
                // The direction must lie along the neighbour's own side axis, and a projection of
                // +1 makes the new chest the right half. Example: a new chest facing 0 with a
                // single neighbour facing 0 at +X gives a projection of 1. The new chest becomes
                // Right, the neighbour becomes Left, and the new chest takes the neighbour's
                // facing.
                Cell otherRight = Right(other.Facing); int projection = direction.X * otherRight.X + direction.Z * otherRight.Z;
                if (Mathf.Abs(projection) != 1) continue;
                var half = projection > 0 ? ChestHalf.Right : ChestHalf.Left;
                states[cell] = new ChestState { Facing = other.Facing, Half = half, Partner = neighbour };
                other.Half = half == ChestHalf.Right ? ChestHalf.Left : ChestHalf.Right; other.Partner = cell; states[neighbour] = other;
                return neighbour;
            }
            return null;
        }
        internal Cell? Remove(Cell cell) {
            ChestState state; if (!states.TryGetValue(cell, out state)) return null;
            states.Remove(cell); if (!state.Partner.HasValue) return null;
            Cell partner = state.Partner.Value; ChestState other;
            // The partner is freed only if it still points back to this cell; otherwise it is left
            // unchanged and null is returned.
            if (!states.TryGetValue(partner, out other) || !other.Partner.HasValue || !other.Partner.Value.Equals(cell)) return null;
            other.Half = ChestHalf.Single; other.Partner = null; states[partner] = other; return partner;
        }
        internal void Clear() { states.Clear(); }
    }
}
