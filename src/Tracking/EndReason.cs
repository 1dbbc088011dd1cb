namespace ItemStats.Tracking
{
    /// <summary>Why a summary was made: the three ends of a level, leaving it mid-way, or the F9 dump.</summary>
    internal enum EndReason
    {
        LevelCompleted,
        LevelFailed,
        MoneyStep,
        Left,
        Manual,
    }
}
