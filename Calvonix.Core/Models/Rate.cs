namespace Calvonix.Core.Models;

/// <summary>
/// 费率。
///
/// 24h 模型：
///   base 段      起始后 0 .. BaseHours 小时，按 BasePrice 收取
///   第一段超时   自 BaseHours 起按 OvertimePerHour 计，直到 TimeBandStart（如有）
///   第二段超时   自 TimeBandStart 起按 TimeBandRate 计
/// 不足 30 分钟按 30 分钟收。
/// </summary>
public class Rate
{
    /// <summary>
    /// Primary key.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Display name; empty by default.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>基础时段单价（一场至少支付）。</summary>
    public decimal BasePrice { get; set; }

    /// <summary>基础时段时长（小时）。</summary>
    public int BaseHours { get; set; }

    /// <summary>超时单价（元/小时，仅第一段超时使用）。</summary>
    public decimal OvertimePerHour { get; set; }

    /// <summary>宽限时长（分钟）；超过基础时段时长但不超出宽限，按基础价收取。</summary>
    public int GraceMinutes { get; set; } = 10;

    /// <summary>
    /// 时段价开始的小时数。
    /// null 或仍 ≤ BaseHours → 整段超时都按 OvertimePerHour。
    /// </summary>
    public int? TimeBandStartHour { get; set; }

    /// <summary>第二段超时单价（元/小时）。</summary>
    public decimal? TimeBandRate { get; set; }

    /// <summary>
    /// Inactive rates stay stored so past sessions keep their rate reference.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
