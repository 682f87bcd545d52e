using System;

namespace MelnoLor {
    // A car on a server, with its slot counts.
    class CarSlot {
        public string Model;
        public string Name;
        public int Slots, Taken, Usable;
        public bool Installed;
        /// <summary>
        /// Free seats exist but none are usable, e.g. Slots 4, Taken 1, Usable 0. Free is clamped,
        /// so Taken above Slots gives 0, not a negative.
        /// </summary>
        public bool MembersOnly { get { return Usable == 0 && Slots > Taken; } }
        public int Free { get { return Math.Max(0, Slots - Taken); } }
    }
}
