/*
 * Single-row record with Id defaulting to 1 and InstalledAt defaulting to local time at
 * construction.
 */
namespace Calvonix.Core.Models;

/// <summary>
/// 记录数据库创建时间（试用期计算的基准）。
/// </summary>
public class AppMeta
{
    public int Id { get; set; } = 1;

    /// <summary>数据库首次创建时间（用作试用期起点）。</summary>
    public DateTime InstalledAt { get; set; } = DateTime.Now;
}
