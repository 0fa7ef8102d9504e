/*
 * Pure predicates for station actions: acting needs all conditions and no busy state, a missing
 * link counts as linked, and a zero token gives null without calling resolve.
 */
using System;

namespace CyriBex.Crafting
{
    public static class StationActionRules
    {
        public static bool MayAct(bool valid, bool owner, bool access, bool busy)
        {
            return valid && owner && access && !busy;
        }

        public static bool Linked(bool hasLink, bool sameChest)
        {
            return !hasLink || sameChest;
        }

        public static T Target<T>(long token, Func<long, T> resolve) where T : class
        {
            return token == 0 ? null : resolve(token);
        }
    }
}
