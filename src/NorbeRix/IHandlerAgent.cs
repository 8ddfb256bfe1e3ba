/*
 * Declares four asynchronous HandleRequest overloads that take an EventReaction, optionally with
 * an object, string or generic payload and a flag, and each yields a HandlerResponse. A string
 * argument binds to the string overload, because a non-generic method wins a tie with the generic
 * one.
 */
namespace Evritra.Modern.Plugins.NorbeRix
{
    public interface IHandlerAgent
    {
        System.Threading.Tasks.Task<HandlerResponse> HandleRequest(Evritra.Modern.ImController.ImClient.Models.EventReaction eventDetails);

        System.Threading.Tasks.Task<HandlerResponse> HandleRequest(Evritra.Modern.ImController.ImClient.Models.EventReaction eventDetails, object obj, bool flag);

        System.Threading.Tasks.Task<HandlerResponse> HandleRequest(Evritra.Modern.ImController.ImClient.Models.EventReaction eventDetails, string info, bool flag);

        System.Threading.Tasks.Task<HandlerResponse> HandleRequest<T>(Evritra.Modern.ImController.ImClient.Models.EventReaction eventDetails, T info, bool flag);
    }
}
