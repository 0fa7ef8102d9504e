namespace CyriBex.Crafting
{
    /// <summary>What the recipe detail needs after a refresh, as CraftingRefreshRules.Detail decides it.</summary>
    public enum DetailWork
    {
        Empty,
        Build,
        Rewrite,
        Counts,
        State
    }
}
