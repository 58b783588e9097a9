/*
 * Staff member; listings order by Id, new rows default to active, and Role is optional text.
 */
namespace Calvonix.Core.Models;

/// <summary>
/// 工作人员（收银员）。
/// </summary>
public class Staff
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Role { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
