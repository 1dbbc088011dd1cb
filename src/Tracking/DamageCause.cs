using System;

namespace ItemStats.Tracking
{
    /// <summary>
    /// What a single hit was attributed to, for the per-cause breakdown.
    /// </summary>
    internal readonly struct DamageCause
    {
        public readonly CauseKind Kind;
        public readonly int PlayerId;

        /// <summary>
        /// PlayerId stays -1 when no player caused the hit, as with the shared Monster, Trap and
        /// Environment values.
        /// </summary>
        public DamageCause(CauseKind kind, int playerId = -1)
        {
            Kind = kind;
            PlayerId = playerId;
        }

        public static readonly DamageCause Monster = new DamageCause(CauseKind.Monster);
        public static readonly DamageCause Trap = new DamageCause(CauseKind.Trap);
        public static readonly DamageCause Environment = new DamageCause(CauseKind.Environment);
    }
}
