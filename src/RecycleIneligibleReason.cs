namespace CyriBex.Crafting
{
    /// <summary>Why an item cannot be recycled now; None means it can.</summary>
    public enum RecycleIneligibleReason
    {
        None = 0,
        NoItem,
        Station,
        Equipped,
        Hotbar,
        Full,
        Zero,
        GemsUnavailable,
        Needs
    }
}
