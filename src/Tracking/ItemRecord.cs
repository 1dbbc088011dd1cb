/*
 * Holds what is known about one valuable in the current level: its value, fate, box, extracted
 * value, damage, healing and which players held it.
 */
using System.Collections.Generic;

namespace ItemStats.Tracking
{
    /// <summary>
    /// Everything we know about one valuable for the current level.
    /// </summary>
    internal sealed class ItemRecord
    {
        public ValuableObject Valuable;
        public int InstanceId;
        public string Name;

        public float OriginalValue;

        public bool IsBonus;
        public bool IsOrb;
        /// <summary>
        /// Only items that are neither bonus nor orb count toward the main totals.
        /// </summary>
        public bool Counted => !IsBonus && !IsOrb;

        public ItemFate Fate;
        public int BoxId;
        public float BoxValue;

        public float ExtractedValue;
        public float Damage;
        public float Healed;
        public readonly HashSet<int> Holders = new HashSet<int>();
        /// <summary>
        /// -1 means nobody has grabbed the item yet; WasGrabbed tests for a non-negative id.
        /// </summary>
        public int FirstGrabber = -1;
        public bool WasGrabbed => FirstGrabber >= 0;
    }
}
