using System;

namespace CyriBex.Crafting
{
    /// <summary>How much of an item automation may withdraw while preserving reserves.</summary>
    public static class AutomationReserveRules
    {
        public static int Take(int requested,int stack,long total,int reserve)
        {
            // Negative inputs count as 0. Requested 10, stack 20, total 25, reserve 20 gives 5.
            return (int)Math.Max(0,Math.Min(Math.Min(Math.Max(0,requested),Math.Max(0,stack)),Math.Max(0,total-Math.Max(0,reserve))));
        }
    }
}
