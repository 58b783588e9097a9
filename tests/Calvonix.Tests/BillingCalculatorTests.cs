using Calvonix.Core.Models;
using Calvonix.Core.Services;

namespace Calvonix.Tests;

public class BillingCalculatorTests
{
    private static readonly DateTime Start = new(2026, 6, 1, 12, 0, 0);

    [Theory]
    // base block: any time up to BaseHours pays BasePrice
    [InlineData(4, 10, null, null, 1, 0, 100)]
    [InlineData(4, 10, null, null, 240, 0, 100)]
    // grace is inclusive; once passed, the whole overtime is billed
    [InlineData(4, 10, null, null, 250, 0, 100)]
    [InlineData(4, 10, null, null, 251, 0, 110)]
    // each started half hour is half the hourly rate: 41 min = 2 blocks
    [InlineData(4, 0, null, null, 281, 0, 120)]
    // time band: each band rounded up on its own (base 3 h, band at 4 h, 250 min = 2 + 1 blocks)
    [InlineData(3, 10, 4, 30, 250, 0, 135)]
    // still inside the first band: billed like the single rate
    [InlineData(3, 10, 4, 30, 230, 0, 120)]
    // a band starting at or before the base end falls back to the single rate
    [InlineData(4, 10, 4, 30, 300, 0, 120)]
    // pauses are subtracted: 260 min with 10 min paused is within grace
    [InlineData(4, 10, null, null, 260, 600, 100)]
    // pauses covering the whole span cost nothing
    [InlineData(4, 10, null, null, 60, 3600, 0)]
    // end before start is clamped to zero length
    [InlineData(4, 10, null, null, -30, 0, 0)]
    public void CalculateRoomCharge_FollowsTheRateRules(int baseHours, int grace, int? bandStart, int? bandRate,
        int minutes, int pausedSeconds, int expected)
    {
        var rate = new Rate
        {
            BasePrice = 100, BaseHours = baseHours, OvertimePerHour = 20, GraceMinutes = grace,
            TimeBandStartHour = bandStart, TimeBandRate = bandRate,
        };
        var charge = BillingCalculator.CalculateRoomCharge(rate, Start, Start.AddMinutes(minutes), pausedSeconds);
        Assert.Equal(expected, charge);
    }

    [Theory]
    [InlineData(0, 0, "0 分钟")]
    [InlineData(120, 0, "2 小时")]
    [InlineData(26 * 60 + 5, 0, "26 小时 5 分钟")]
    [InlineData(90, 1800, "1 小时")]
    [InlineData(-10, 0, "0 分钟")]
    [InlineData(10, 1200, "0 分钟")]
    public void FormatElapsed_CountsHoursAndMinutesLessPauses(int minutes, int pausedSeconds, string expected)
    {
        Assert.Equal(expected, BillingCalculator.FormatElapsed(Start, Start.AddMinutes(minutes), pausedSeconds));
    }
}
