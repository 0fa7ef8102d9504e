/*
 * Row geometry for a virtualised list with a fixed 50-unit row height.
 */
using System;

namespace CyriBex.Crafting;

public static class OperationViewportRules
{
    public const float Height = 50f;
    public static object RowBinding(object target, object icon, string label, bool selected, bool equipped, string favouriteKey, bool favourite) =>
        (target, icon, label, selected, equipped, favouriteKey, favourite);
    /// <summary>
    /// Viewport 120 gives ceil(2.4) + 1 = 4 rows; the extra row covers partial rows, and there is
    /// always at least one.
    /// </summary>
    public static int Capacity(float viewport) => Math.Max(1, (int)Math.Ceiling(viewport / Height) + 1);
    /// <summary>
    /// An offset of 130 gives row 2, capped at count - capacity so the last page stays full.
    /// </summary>
    public static int First(float offset, int count, int capacity) => Math.Max(0, Math.Min(Math.Max(0, count - capacity), (int)(offset / Height)));
    /// <summary>
    /// Limits the scroll offset to between 0 and count * 50 - viewport: 10 rows in a 120 viewport
    /// allow at most 380.
    /// </summary>
    public static float Clamp(float offset, int count, float viewport) => Math.Max(0f, Math.Min(offset, Math.Max(0f, count * Height - viewport)));
}
