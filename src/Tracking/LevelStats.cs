/*
 * Holds one level's summary as count-and-value buckets, cosmetic counts, per-cause damage rows and
 * per-player rows. Publish puts the latest summary in a static slot and bumps Revision so readers
 * can tell that a new summary has arrived.
 */
using System.Collections.Generic;

namespace ItemStats.Tracking
{
    /// <summary>
    /// Summary of one level. Every category carries both counts and values.
    /// </summary>
    internal sealed class LevelStats
    {
        public static LevelStats Last { get; private set; }
        public static int Revision { get; private set; }

        /// <summary>
        /// Each call replaces Last and increments Revision, so a reader that stored the previous
        /// Revision sees a change even if the same object is published again.
        /// </summary>
        public static void Publish(LevelStats stats)
        {
            Last = stats;
            Revision++;
        }

        public EndReason Reason;

        public Bucket Total;
        public Bucket Extracted;
        public Bucket Destroyed;
        public Bucket FoundLeft;
        public Bucket NotFound;
        public int NotFoundSeen;
        public Bucket Damaged;
        public float Healed;

        public float ExtractedUnassigned;

        public Bucket Bonus;
        public Bucket Orbs;
        public Bucket OrbsExtracted;

        public float Transferred;
        public Bucket InBox;

        /// <summary>
        /// Pairs a count with a value for one category, so each category reports both how many
        /// items and how much they were worth.
        /// </summary>
        public struct Bucket
        {
            public int Count;
            public float Value;

            public Bucket(int count, float value)
            {
                Count = count;
                Value = value;
            }
        }

        /// <summary>
        /// Unlike the Bucket categories, cosmetics carry counts only and no values.
        /// </summary>
        public struct CosmeticStats
        {
            public int Total, Extracted, Destroyed, FoundLeft, NotFound;
        }
        public CosmeticStats Cosmetics;

        public readonly List<CauseRow> DamageByCause = new List<CauseRow>();
        public readonly List<PlayerRow> Players = new List<PlayerRow>();

        public sealed class CauseRow
        {
            public CauseKind Kind;
            public string PlayerName;
            public float Value;
        }

        public sealed class PlayerRow
        {
            public string Name;
            public int Found;
            public float Extracted;
            public float Damage;
        }
    }
}
