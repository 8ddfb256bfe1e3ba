// Stand-in for the host's plug-in glue (ImController PluginUtilities): the IPlugin entry the host
// calls, and the mapper and wrapper that route a contract request or an event, as XML, to the
// handler the plug-in registered for it.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;

namespace Evritra.Modern.ImController.PluginUtilities
{
    public interface IPlugin
    {
        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);

        string HandleEvent(string eventReaction);
    }

    public class CommandMapper
    {
        internal readonly Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>> RequestHandlers =
            new Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>>(StringComparer.OrdinalIgnoreCase);

        internal readonly Dictionary<string, Func<EventReaction, Task<EventResponse>>> EventHandlers =
            new Dictionary<string, Func<EventReaction, Task<EventResponse>>>(StringComparer.OrdinalIgnoreCase);

        public void RegisterRequestCommandHandler(string contractName, string commandName, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> handler)
        {
            RequestHandlers[contractName + "/" + commandName] = handler;
        }

        public void RegisterEventHandler(string monitorName, string triggerName, Func<EventReaction, Task<EventResponse>> handler)
        {
            EventHandlers[monitorName + "/" + triggerName] = handler;
        }
    }

    public class PluginEntryWrapper
    {
        private readonly CommandMapper _commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            _commandMapper = commandMapper;
        }

        /// <summary>
        /// Runs the handler registered for the request's contract and command, and answers its
        /// BrokerResponseTask as XML; null when nothing is registered for them.
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            var request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
            Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> handler;
            if (request.Command == null || !_commandMapper.RequestHandlers.TryGetValue(request.Name + "/" + request.Command.Name, out handler))
            {
                return null;
            }
            // The host signals cancelEvent to cancel the request; the handler sees it as its token.
            var cancellation = new CancellationTokenSource();
            var registration = cancelEvent == null ? null
                : ThreadPool.RegisterWaitForSingleObject(cancelEvent, (state, timedOut) => cancellation.Cancel(), null, Timeout.Infinite, true);
            try
            {
                return Serializer.Serialize(handler(request, responseFunction, cancellation.Token).Result);
            }
            finally
            {
                registration?.Unregister(null);
            }
        }

        /// <summary>
        /// Runs the handler registered for the event's monitor and trigger, and answers its
        /// EventResponse as XML; null when nothing is registered for them.
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            var reaction = Serializer.Deserialize<EventReaction>(eventReaction);
            Func<EventReaction, Task<EventResponse>> handler;
            if (!_commandMapper.EventHandlers.TryGetValue(reaction.MonitorName + "/" + reaction.TriggerName, out handler))
            {
                return null;
            }
            return Serializer.Serialize(handler(reaction).Result);
        }
    }
}
