namespace ItemStats.Patches
{
    /// <summary>A valuable's values before a call that may rewrite them. Valid stays false unless both were read.</summary>
    internal struct ValueSnapshot
    {
        public float Original;
        public float Current;
        public bool Valid;
    }
}
