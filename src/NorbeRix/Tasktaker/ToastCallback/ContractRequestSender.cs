/*
 * Sends one contract request to the broker and waits for its response, cancelling after 30
 * seconds. The broker agent is created on first use and reused for every later request from the
 * same sender. Any failure while sending is logged and returned as a null response.
 */
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback
{
    public class ContractRequestSender
    {
        /// <summary>
        /// Passed to the broker as the response callback. It answers false for every response.
        /// </summary>
        private Func<BrokerResponseTask, bool> ResponseFunction = response => false;
        private BrokerRequestAgent _brokerRequestAgent;
        public BrokerRequestAgent BrokerRequestAgent => _brokerRequestAgent ?? (_brokerRequestAgent = new BrokerRequestAgent());

        public async Task<BrokerResponse> PutRequest(ContractRequest request)
        {
            var brokerResponse = await PutRequestAsync(request);
            var responseXml = Serializer.Serialize(brokerResponse);
            return brokerResponse;
        }
        private async Task<BrokerResponse> PutRequestAsync(ContractRequest contractRequest)
        {
            try
            {
                // A new 30-second token is made for each request. It is disposed only after the
                // response task has been awaited inside the block.
                using (var cancelToken = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    var requestTask = await BrokerRequestAgent.MakeRequestAsync(contractRequest, ResponseFunction, cancelToken.Token);
                    return await requestTask.ResponseRetreivalTask;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "ContractRequestSender.PutRequestAsync: Exception caught when sending the contract: " + e.Message);
                return null;
            }
        }
    }
}
