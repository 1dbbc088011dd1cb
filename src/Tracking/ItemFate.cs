namespace ItemStats.Tracking
{
    /// <summary>Where a valuable ended up. InLevel comes first, as new records never set it.</summary>
    internal enum ItemFate
    {
        InLevel,
        InBox,
        Extracted,
        Destroyed,
    }
}
