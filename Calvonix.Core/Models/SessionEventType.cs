/*
 * Kinds of session log entries, numbered explicitly for stored values.
 */
namespace Calvonix.Core.Models;

public enum SessionEventType
{
    Created = 0,
    StartTimeChanged = 1,
    RateChanged = 2,
    Paused = 3,
    Resumed = 4,
    Checkout = 5,
}
