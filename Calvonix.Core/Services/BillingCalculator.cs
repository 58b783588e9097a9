/*
 * Computes a session's room charge from a Rate, start and end times and paused seconds, and
 * formats the elapsed time. The base price covers the base period and the grace window; overtime
 * after that is billed in half-hour blocks, split between two hourly prices when a time band
 * starts after BaseHours.
 */
using Calvonix.Core.Models;

namespace Calvonix.Core.Services;

/// <summary>
/// 台费计算 —— 24 小时时段逻辑。
///
/// 名词：
///   base 段   起始后 0 .. BaseHours 小时，按 BasePrice 收取
///   第一段超时  (BaseHours .. TimeBandStartHour] 或 (BaseHours .. 到结账]，按 OvertimePerHour
///   第二段超时  (TimeBandStartHour .. 结账]，按 TimeBandRate
///
/// 关键约束：
///   * 超时不足 30 分钟按 30 分钟收。
///   * 超出基础时段但仍在宽限时长内，按基础价收取。
/// </summary>
public static class BillingCalculator
{
    /// <returns>当前场次累计台费金额；不含商品消费。</returns>
    public static decimal CalculateRoomCharge(
        Rate rate,
        DateTime start,
        DateTime end,
        int pausedSeconds = 0)
    {
        if (rate is null) throw new ArgumentNullException(nameof(rate));
        // An end before start is clamped to start, which makes the charge 0.
        if (end < start) end = start;
        if (pausedSeconds < 0) pausedSeconds = 0;

        // Paused time is subtracted in fractional minutes: 2h10m elapsed with 600 paused seconds
        // gives 120 minutes.
        var effectiveMinutes = (decimal)(end - start).TotalMinutes - pausedSeconds / 60m;
        // A fully paused or zero-length session is charged nothing, not even the base price.
        if (effectiveMinutes <= 0) return 0m;

        var baseMinutes = rate.BaseHours * 60m;
        if (effectiveMinutes <= baseMinutes)
            return rate.BasePrice;

        // 还在宽限期内 → 仍按基础价
        var overtimeMinutes = effectiveMinutes - baseMinutes;
        // A grace of 0 or less disables this check; with BaseHours 2 and grace 10, 130 minutes
        // still costs the base price, while 131 minutes is billed as overtime.
        if (rate.GraceMinutes > 0 && overtimeMinutes <= rate.GraceMinutes)
            return rate.BasePrice;

        // 处理第二段超时（时段价）
        decimal overtimeCharge;
        if (!(rate.TimeBandStartHour.HasValue && rate.TimeBandRate.HasValue) ||
            rate.TimeBandStartHour.Value <= rate.BaseHours)
        {
            // 单价段：整段超时都按 OvertimePerHour
            var blocks = (int)Math.Ceiling(overtimeMinutes / 30m);
            // Each 30-minute block costs half the hourly price: 11 minutes over at 20 per hour is
            // 1 block, costing 10.
            overtimeCharge = blocks * 0.5m * rate.OvertimePerHour;
        }
        else
        {
            // 第一段超时：BaseHours .. TimeBandStart
            // 第二段超时：TimeBandStart .. 结账
            var firstBandEnd = rate.TimeBandStartHour.Value * 60m;
            // Still inside the first band, so all overtime uses OvertimePerHour.
            if (effectiveMinutes <= firstBandEnd)
            {
                var blocks = (int)Math.Ceiling(overtimeMinutes / 30m);
                overtimeCharge = blocks * 0.5m * rate.OvertimePerHour;
            }
            else
            {
                // Each band is rounded up to whole blocks on its own; with BaseHours 2, band start
                // 4, prices 20 and 30, 310 minutes gives 4 blocks costing 40 plus 3 blocks costing
                // 45.
                var firstBand = (int)Math.Ceiling((firstBandEnd - baseMinutes) / 30m) * 0.5m * rate.OvertimePerHour;
                var secondBand = (int)Math.Ceiling((effectiveMinutes - firstBandEnd) / 30m) * 0.5m * rate.TimeBandRate.Value;
                overtimeCharge = firstBand + secondBand;
            }
        }

        return rate.BasePrice + overtimeCharge;
    }

    /// <summary>格式化「占用时长」为「n 小时 mm 分钟」字符串。</summary>
    public static string FormatElapsed(DateTime start, DateTime end, int pausedSeconds = 0)
    {
        if (end < start) end = start;
        var seconds = (end - start).TotalSeconds - pausedSeconds;
        if (seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(seconds);
        // TotalHours is truncated, so hours past 24 keep accumulating and leftover seconds are
        // dropped: 25h05m30s gives 25 hours and 5 minutes.
        var hours = (int)t.TotalHours;
        var mins = t.Minutes;
        if (hours <= 0) return $"{mins} 分钟";
        if (mins <= 0) return $"{hours} 小时";
        return $"{hours} 小时 {mins} 分钟";
    }
}
