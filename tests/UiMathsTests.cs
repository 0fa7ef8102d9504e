/*
 * Checks the pure layout arithmetic behind the UI controls: row wrapping, need strips, row text
 * sizing and control widths. Each assertion spells its expected figure as the sum of paddings,
 * gaps and sizes it is made of, so the arithmetic in each case can be read from the expected value
 * itself.
 */
using System.Linq;
using CyriBex.UI;
using UnityEngine;
using Xunit;

public class UiMathsTests : World
{
    [Fact]
    public void WrapPlacesItemsInRowsAndClampsAnItemWiderThanTheRow()
    {
        var left = new float[4];
        var width = new float[4];
        // 40 + 6 + 40 fits in 100; the third starts row two; 150 gets a row of its own, clamped to 100.
        Assert.Equal(3 * 26f + 2 * 6f, WrapMath.Place(new[] { 40f, 40f, 30f, 150f }, 100f, 26f, 6f, 6f, left, width));
        // The second item starts at 40 + 6 = 46, and the third and fourth each start a new row at
        // 0.
        Assert.Equal(new[] { 0f, 46f, 0f, 0f }, left);
        Assert.Equal(new[] { 40f, 40f, 30f, 100f }, width);
        // 50 + 6 + 44 = 100 fits exactly in one row of height 26, and an empty list has zero
        // height.
        Assert.Equal(26f, WrapMath.Place(new[] { 50f, 44f }, 100f, 26f, 6f, 6f, left, width));
        Assert.Equal(0f, WrapMath.Place(new float[0], 100f, 26f, 6f, 6f, left, width));
    }

    [Fact]
    public void NeedStripCountsWrappedLinesAndShowsOnlyIconChipsUpToSix()
    {
        float chip = NeedStripMath.ChipWidth(20f);
        Assert.Equal(46f, chip);
        // Two chips plus one gap fit exactly on one line; one unit less forces a second line.
        Assert.Equal(1, NeedStripMath.LineCount(new[] { chip, chip }, 2 * chip + NeedStripMath.Gap));
        Assert.Equal(2, NeedStripMath.LineCount(new[] { chip, chip }, 2 * chip + NeedStripMath.Gap - 1f));
        Assert.Equal(0, NeedStripMath.LineCount(new float[0], 100f));
        Assert.Equal(0f, NeedStripMath.Height(0));
        // Lines are 18 high with a gap of 2 between them.
        Assert.Equal(2 * 18f + 2f, NeedStripMath.Height(2));
        var sprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
        KitNeed Need() => new KitNeed { Icon = sprite, Amount = 2 };
        // The strip shows between one and six needs, and only when every one has an icon.
        Assert.True(NeedStripMath.CanShow(Enumerable.Range(0, 6).Select(_ => Need()).ToArray()));
        Assert.False(NeedStripMath.CanShow(Enumerable.Range(0, 7).Select(_ => Need()).ToArray()));
        Assert.False(NeedStripMath.CanShow(new[] { Need(), new KitNeed { Amount = 2 } }));
        Assert.False(NeedStripMath.CanShow(new KitNeed[0]));
    }

    [Fact]
    public void RowTextWidthAndHeightLeaveRoomForLeadButtonAndPadding()
    {
        // 300 - 2 * 8 pad - 32 lead - 40 button - 2 * 6 gaps.
        Assert.Equal(200f, RowMath.FixedTextWidth(300f, 32f, 40f, 6f));
        // When the fixed parts exceed the row, the text width clamps to 0.
        Assert.Equal(0f, RowMath.FixedTextWidth(50f, 32f, 40f, 6f));
        Assert.Equal(20f + 2f + 16f + 8f, RowMath.FixedHeight(false, true, 20f, 16f, 40f));
        Assert.Equal(20f + 2f + 4f, RowMath.FixedHeight(true, true, 20f, 0f, 0f));
        // With both flags off, the height is the last argument, 40.
        Assert.Equal(40f, RowMath.FixedHeight(false, false, 20f, 16f, 40f));
    }

    [Fact]
    public void ControlWidthsNeverFallBelowTheirMinimums()
    {
        // The normal icon-only button is 34 wide regardless of the 200 text width.
        Assert.Equal(34f, ButtonMath.Width(ButtonSize.Normal, true, 200f, true));
        Assert.Equal(28f, ButtonMath.Width(ButtonSize.Small, false, 0f, false));
        Assert.Equal(2 * 12f + 60f + 16f + 6f, ButtonMath.Width(ButtonSize.Normal, false, 60f, true));
        // Without text, the button is the padding plus 16, with no gap.
        Assert.Equal(2 * 12f + 16f, ButtonMath.Width(ButtonSize.Normal, false, 0f, true));
        // The 5-wide segment counts as 36, while the 50-wide one counts as 50 plus 24.
        Assert.Equal(2 * 2f + 36f + (50f + 24f), SegmentedMath.Width(new[] { 5f, 50f }));
        Assert.Equal(2 * 28f + 40f + 2 * 4f + 4f + 30f, StepperMath.Width(28f, true, 30f));
    }
}
