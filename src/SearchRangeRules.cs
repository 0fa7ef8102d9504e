/*
 * Clamps configured station search ranges and tests offsets against them.
 */
using CyriBex.Core;

namespace CyriBex.Crafting
{
    public static class SearchRangeRules
    {
        public static float StationRange(float configured)
        {
            // NaN becomes 40, and other values are held within 10..100.
            return float.IsNaN(configured) ? 40f : System.Math.Max(10f, System.Math.Min(100f, configured));
        }

        public static float ExtensionRange(float native, float configured)
        {
            return System.Math.Max(native, StationRange(configured));
        }

        public static bool Within(float x, float y, float z, float range)
        {
            // Squared lengths avoid a square root. A negative or infinite range contains nothing.
            return range >= 0f && !float.IsInfinity(range) &&
                x * x + y * y + z * z <= range * range;
        }

        /// <summary>Whole map sectors needed at the nearest boundary.</summary>
        public static int SectorRadius(float range)
        {
            // For example, a range of 100 gives 100/64 = 1.5625, rounded up to 2.
            return (int)System.Math.Ceiling(range / 64f);
        }
    }
}
