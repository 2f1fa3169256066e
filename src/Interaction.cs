/*
 * Holds two small pieces of state logic: a press-edge test for a VR select, and chest pairing by
 * cell and facing, kept apart from scene objects so BlockWorld can pair and unpair cells and then
 * restyle them.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle {
    /// <summary>Closed result of the SteamVR select gesture.</summary>
    internal static class VrSelection {
        /// <summary>
        /// True only on the frame the button goes down, and only if seconds is at most 0.12.
        /// </summary>
        public static bool Selects(bool wasDown, bool isDown, float seconds) {
            return isDown && !wasDown && seconds <= 0.12f;
        }
    }

    /// <summary>Mod-owned physical state of a half chest.</summary>
    public sealed class ChestState {
        public int Facing;
        public ChestHalf Half;
        public Cell? Partner;

        public ChestState(int facing) {
            Facing = facing;
        }
    }

    /// <summary>Keeps half-chest pairing independent of Unity GameObjects.</summary>
    public sealed class ChestConnections {
        readonly Dictionary<Cell, ChestState> states = new Dictionary<Cell, ChestState>();

        /// <summary>
        /// Stores the chest, then checks the sides at facing+3 and facing+1. The first neighbour
        /// with the same facing that is single and not linked to another cell becomes its partner.
        /// Returns the partner cell, or null.
        /// </summary>
        public Cell? Add(Cell cell, int facing) {
            ChestState state = new ChestState(facing);
            states[cell] = state;
            foreach (int offset in new[] { 3, 1 }) {
                int side = Wrap(facing + offset);
                Cell other = cell.Next(Grid.Face(side));
                if (!states.TryGetValue(other, out ChestState partner) ||
                    partner.Facing != facing || partner.Half != ChestHalf.Single ||
                    (partner.Partner.HasValue && !partner.Partner.Value.Equals(cell))) continue;
                state.Half = offset == 1 ? ChestHalf.Left : ChestHalf.Right;
                state.Partner = other;
                partner.Half = offset == 1 ? ChestHalf.Right : ChestHalf.Left;
                partner.Partner = cell;
                return other;
            }
            return null;
        }

        /// <summary>
        /// Removes a chest and, if it was paired, makes the partner single again and returns its
        /// cell for a refresh.
        /// </summary>
        public Cell? Remove(Cell cell) {
            if (!states.TryGetValue(cell, out ChestState removed)) return null;
            states.Remove(cell);
            if (!removed.Partner.HasValue) return null;
            if (states.TryGetValue(removed.Partner.Value, out ChestState remaining)) {
                remaining.Half = ChestHalf.Single;
                remaining.Partner = null;
                return removed.Partner;
            }
            return null;
        }

        public bool TryGet(Cell cell, out ChestState state) { return states.TryGetValue(cell, out state); }
        public void Clear() { states.Clear(); }

        /// <summary>
        /// Maps any side to 0..3: -1 gives 3 and 5 gives 1.
        /// </summary>
        public static int Wrap(int side) {
            while (side < 0) side += 4;
            return side % 4;
        }
    }
}
