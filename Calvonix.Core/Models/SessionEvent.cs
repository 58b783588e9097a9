/*
 * Log entry about a Session, typed by SessionEventType, optionally tied to a staff member and
 * timestamped in local time at construction.
 */
namespace Calvonix.Core.Models;

/// <summary>场次事件日志。</summary>
public class SessionEvent
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public Session Session { get; set; } = null!;
    public SessionEventType EventType { get; set; }
    public int? StaffId { get; set; }
    public Staff? Staff { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Description { get; set; } = "";
}
