/*
 * Unit tests for CraftQueueRules: the quantity search against an affordability predicate, and the
 * fixed size limit of the craft queue.
 */
using CyriBex.Crafting;
using Xunit;

public class CraftQueueRulesTests
{
    [Fact]
    public void MaximumFindsTheLargestAffordableQuantity()
    {
        // Bag 10 Wood, cost 2 each: five crafts, not six.
        Assert.Equal(5, CraftQueueRules.Maximum(n => n * 2 <= 10));
        Assert.Equal(0, CraftQueueRules.Maximum(n => false));
        // A predicate that never fails stops at QuantityLimit instead of growing without bound.
        Assert.Equal(CraftQueueRules.QuantityLimit, CraftQueueRules.Maximum(n => true));
    }

    [Fact]
    public void QueueHoldsAtMostTheLimit()
    {
        var queue = new System.Collections.Generic.List<int>();
        for (var i = 0; i < CraftQueueRules.Limit; i++) Assert.True(CraftQueueRules.Add(queue, i));
        // Add reports false once the queue holds Limit items and leaves the list at that size.
        Assert.False(CraftQueueRules.Add(queue, 99));
        Assert.Equal(CraftQueueRules.Limit, queue.Count);
    }
}
