/*
 * Entity for a room, optionally linked to a default Rate through DefaultRateId; a new instance
 * starts as an active, idle Mahjong room.
 */
namespace Calvonix.Core.Models;

public class Room
{
    public int Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string? DisplayName { get; set; }

    public RoomType Type { get; set; } = RoomType.Mahjong;
    public int? DefaultRateId { get; set; }
    public Rate? DefaultRate { get; set; }

    public RoomStatus Status { get; set; } = RoomStatus.Idle;
    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }
}
