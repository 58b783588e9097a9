/*
 * Room occupancy states with explicit integer values, keeping stored numbers stable.
 */
namespace Calvonix.Core.Models;

public enum RoomStatus
{
    Idle = 0,
    Active = 1,
    AwaitingCleaning = 2,
}
