/*
 * Customer record; new rows start active and take the local time as their creation stamp, while
 * phone and notes may stay null.
 */
namespace Calvonix.Core.Models;

/// <summary>
/// 顾客档案。
/// </summary>
public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
