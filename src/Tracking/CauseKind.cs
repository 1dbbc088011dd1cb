namespace ItemStats.Tracking
{
    /// <summary>What a loss of value is booked to.</summary>
    internal enum CauseKind
    {
        Player,
        Monster,
        Trap,
        Environment,
        PlayersDowned,
    }
}
