// Stand-in for the host's broker (ImController ImClient.Services): it carries a contract request
// to the plug-in that owns the contract. Here the owners are the answering functions that the host
// side (the example, the tests) puts into ContractOwners under a contract name.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;

namespace Evritra.Modern.ImController.ImClient.Services
{
    public class BrokerRequestAgent
    {
        /// <summary>
        /// Contract name to the function that answers for the plug-in owning that contract.
        /// </summary>
        public static readonly ConcurrentDictionary<string, Func<ContractRequest, BrokerResponseTask>> ContractOwners =
            new ConcurrentDictionary<string, Func<ContractRequest, BrokerResponseTask>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The retrieval task fails when nobody answers the contract or the token is cancelled.
        /// </summary>
        public Task<BrokerRequest> MakeRequestAsync(ContractRequest request, Func<BrokerResponseTask, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            var retrieval = Task.Run(() =>
            {
                Func<ContractRequest, BrokerResponseTask> owner;
                if (request == null || request.Name == null || !ContractOwners.TryGetValue(request.Name, out owner))
                {
                    throw new InvalidOperationException("No plug-in answers the contract " + request?.Name);
                }
                var task = owner(request);
                cancellationToken.ThrowIfCancellationRequested();
                return new BrokerResponse { Task = task };
            }, cancellationToken);
            return Task.FromResult(new BrokerRequest { ResponseRetreivalTask = retrieval });
        }
    }

    public class BrokerRequest
    {
        public Task<BrokerResponse> ResponseRetreivalTask { get; set; }
    }
}
