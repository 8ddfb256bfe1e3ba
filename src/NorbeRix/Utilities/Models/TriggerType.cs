/*
 * Marks what started a task: a request, a user login, or a time event.
 */
namespace Evritra.Modern.Plugins.NorbeRix.Utilities.Models
{
    public enum TriggerType
    {
        RequestHandler,
        UserLoginEvent,
        TimeBasedEvent
    }
}
