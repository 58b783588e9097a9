/*
 * Room categories with fixed integer values; Mahjong, value 0, is Room's default.
 */
namespace Calvonix.Core.Models;

public enum RoomType
{
    Mahjong = 0,
    Billiards = 1,
    Other = 2,
    Retail = 3,
}
