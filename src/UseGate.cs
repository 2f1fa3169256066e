namespace MineKnuckle {
    // Latches one use per press. A press still held from before, or from an unavailable state,
    // is ignored until the button has been released.
    internal sealed class UseGate {
        private bool armed, previous;
        internal bool Pressed { get; private set; }
        internal bool Held { get; private set; }
        internal void Cancel() { armed = false; previous = true; Held = Pressed = false; }
        /// <summary>
        /// Call once per frame. Pressed is true only on the first down frame after a release, and
        /// Held stays true while that press lasts.
        /// </summary>
        internal void Tick(bool down, bool available) {
            Pressed = Held = false;
            if (!available) { Cancel(); return; }
            if (!down) { armed = true; previous = false; return; }
            if (!armed) return;
            Held = true; Pressed = !previous; previous = true;
        }
    }
}
