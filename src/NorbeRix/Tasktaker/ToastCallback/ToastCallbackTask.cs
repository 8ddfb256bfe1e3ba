/*
 * Provides one shared handler, built on the first GetInstance call, for toast callback contract
 * requests. DoTask runs ToastCallbackAgent synchronously, and any exception it throws is caught
 * and logged. It then returns an empty response that asks for a five-minute keep-alive.
 */
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback
{
    public class ToastCallbackTask
    {
        private ToastCallbackTask()
        {
        }
        /// <summary>
        /// Lazy&lt;T&gt; uses its thread-safe mode by default, so concurrent first calls still
        /// produce a single instance.
        /// </summary>
        private static Lazy<ToastCallbackTask> instanceWrapper = new Lazy<ToastCallbackTask>(() => new ToastCallbackTask());
        public static ToastCallbackTask GetInstance()
        {
            return instanceWrapper.Value;
        }

        public async Task<HandlerResponse> DoTask(ContractRequest request, TriggerType triggerType)
        {
            int keepAlive = 5; // in minutes
            Logger.Log(Logger.LogSeverity.Info, "==========enter ToastCallback============");
            // This runs to completion before the response is built. A callback started for another
            // plugin may still be running in the background after DoTask returns.
            HandleToastCallback(request);
            return await Task.FromResult(new HandlerResponse
            {
                Response = "",
                HasResponse = false,
                KeepAliveMinutes = keepAlive,
                HasKeepAliveMinutes = true,
            });
        }


        private void HandleToastCallback(ContractRequest request)
        {
            try
            {
                ToastCallbackAgent agent = new ToastCallbackAgent();
                agent.Execute(request);
            }
            catch (Exception ex)
            {
                // The exception details are not included in this log entry, and the caller still
                // receives the normal response.
                Logger.Log(Logger.LogSeverity.Error, "Exception caught when handle the callback from contract request from Evritra Settings activated by toast.");
            }


        }
    }
} 
