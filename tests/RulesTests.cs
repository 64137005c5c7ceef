/*
 * Unit tests of the Rules helpers that need no scene: weight shares, moon-name trimming, the ten
 * o'clock check, the egg roll and picking another player.
 */
using System;
using Xunit;

namespace SolraTia.Tests;

public sealed class RulesTests
{
    [Fact]
    public void ShareWeightGivesTheShareAndThrowsOutsideItsRange()
    {
        // ShareWeight returns a weight w so that w/(sum+w) equals the share. A quarter of a total
        // of 30 needs 10, since 10/40 is 0.25, and a half needs 30. Shares of 0 or 1 throw, and a
        // result beyond the int range throws OverflowException.
        Assert.Equal(10, Rules.ShareWeight([10, 20], 0.25));
        Assert.Equal(30, Rules.ShareWeight([10, 20], 0.5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Rules.ShareWeight([10], 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Rules.ShareWeight([10], 0));
        Assert.Throws<OverflowException>(() => Rules.ShareWeight([int.MaxValue, int.MaxValue], 0.5));
    }

    [Fact]
    public void MoonNameDropsOnlyALeadingNumber()
    {
        // Surrounding spaces and a leading number are dropped, while a leading word such as "Old"
        // stays.
        Assert.Equal("Experimentation", Rules.MoonName(" 41 Experimentation "));
        Assert.Equal("Old Vow", Rules.MoonName("Old Vow"));
        Assert.Equal("Embrion", Rules.MoonName("Embrion"));
    }

    [Fact]
    public void TenPmIsSixteenOfTheDaysHours()
    {
        Assert.True(Rules.IsTenPm(16f / 18));
        Assert.False(Rules.IsTenPm(15.9f / 18));
        // The optional second argument is the day's length in hours, so 0.8 of 20 is 16.
        Assert.True(Rules.IsTenPm(0.8f, 20));
    }

    [Fact]
    public void EggExplodesOnTwentyFiveOfAHundredRolls()
    {
        // Rolls below 25 explode, so 24 does and 25 does not.
        Assert.True(Rules.EggExplodes(24));
        Assert.False(Rules.EggExplodes(25));
    }

    [Fact]
    public void OtherPlayerIsNeverTheCurrentOneAndNoneWhenAlone()
    {
        // Returns -1 when the only listed player is the current one or when the list is empty.
        Assert.Equal(-1, Rules.OtherPlayer([2], 2, new Random(1)));
        Assert.Equal(-1, Rules.OtherPlayer([], 0, new Random(1)));
        Assert.Equal(3, Rules.OtherPlayer([0, 3], 0, new Random(1)));
    }
}
