/*
 * Sets up the plugin's host entry point, its path constants and its shared response types.
 * PluginEntry's constructor turns on logging and wires two toast contract commands and the
 * user-login event to RequestResponder methods through a CommandMapper. It then passes every app
 * request and event to a PluginEntryWrapper built over that mapper. Each RequestResponder handler
 * starts the real work on a thread-pool task through the TaskManager singleton. It answers the
 * broker at once with a fixed success response and does not wait for that work to finish.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.CoreTypes.Events.SystemEvent;

using Evritra.Modern.Utilities.Services.Logging;

using Windows.Data.Xml.Dom;
using Evritra.Modern.Contracts.EvritraSettingsApp;
using System.Runtime;
using Evritra.Modern.Contracts.EvritraAppPromotion;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask;
using Windows.UI.Notifications;

namespace Evritra.Modern.Plugins.NorbeRix
{
    /// <summary>
    /// Static fields are set once, in declaration order, when the type is first used. Later fields
    /// read earlier ones, so moving a field above one it depends on would make it read null.
    /// </summary>
    public static class PathConfig
    {
        /// <summary>
        /// C:\Users\%UserName%\AppData\Local
        /// </summary>
        public static string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// C:\ProgramData
        /// </summary>
        public static string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// C:\ProgramData\Evritra\ImController\Plugins
        /// </summary>
        public static string PluginsDir = ProgramData + @"\Evritra\ImController\Plugins";

        /// <summary>
        /// C:\ProgramData\Evritra\ImController\Plugins\NorbeRix
        /// </summary>
        public static string NorbeRix = PluginsDir + @"\NorbeRix";

        /// <summary>
        /// C:\ProgramData\Evritra\ImController\Plugins\NorbeRix\x64\Resources
        /// </summary>
        public static string FileFolder = NorbeRix + @"\x64\Resources";

        /// <summary>
        /// C:\ProgramData\Evritra\ImController\Plugins\NorbeRix\x64\Resources\WakeUpSchedule.xml
        /// </summary>
        public static string ScheduleTaskXml = NorbeRix + @"\x64\Resources" + @"\WakeUpSchedule.xml";

        /// <summary>
        /// C:\Users\%UserName%\AppData\Local\Packages
        /// </summary>
        public static string EvritraSettingsDataContainerFolder = Path.Combine(LocalAppData, "Packages");

        /// <summary>
        /// C:\Users\%UserName%\AppData\Local\Packages\EvritraCorporation.EvritraSettings_4642shxvsv8s2
        /// </summary>
        public static string EvritraSettingsDataFolder = Path.Combine(EvritraSettingsDataContainerFolder, "EvritraCorporation.EvritraSettings_4642shxvsv8s2");

        /// <summary>
        /// C:\Users\%UserName%\AppData\Local\Packages\EvritraCorporation.EvritraSettings_4642shxvsv8s2\LocalState
        /// </summary>
        public static string CacheFolder = Path.Combine(EvritraSettingsDataFolder, "LocalState");

        /// <summary>
        /// file:///C:/ProgramData/Evritra/ImController/Plugins/NorbeRix/x64/toastImageAndText.png
        /// </summary>
        public static string Icon_URI = new Uri(Path.GetFullPath(NorbeRix + @"\x64\toastImageAndText.png")).AbsoluteUri;

        /// <summary>
        /// C:\ProgramData\Evritra\ImController\Plugins\NorbeRix\x64\ToastResources
        /// </summary>
        public static string FileFolderForToastApp = NorbeRix + @"\x64\ToastResources";
    }

    /// <summary>
    /// Declares four HandleRequest overloads that every concrete agent must supply. It keeps no
    /// state of its own.
    /// </summary>
    public abstract class AbstractHandlerAgent : IHandlerAgent
    {
        public AbstractHandlerAgent() { }

        public abstract Task<HandlerResponse> HandleRequest(EventReaction eventDetails);

        public abstract Task<HandlerResponse> HandleRequest(EventReaction eventDetails, object obj, bool flag);

        public abstract Task<HandlerResponse> HandleRequest(EventReaction eventDetails, string info, bool flag);

        public abstract Task<HandlerResponse> HandleRequest<T>(EventReaction eventDetails, T info, bool flag);
    }

    /// <summary>
    /// Plain data carrier for a handler's outcome. Each Has* flag tells whether the value next to
    /// it is meaningful.
    /// </summary>
    public class HandlerResponse
    {
        public HandlerResponse() { }

        /// <summary>
        /// The trailing parameters are optional. When left out, NeedOptout and Flag are false and
        /// both messages are null.
        /// </summary>
        public HandlerResponse(string response, bool hasResponse, int keepAliveMinutes, bool hasKeepAliveMinutes, bool needOptOut = false, bool flag = false, String stringMessage = null, Object[] otherMessages = null)
        {
            Response = response;
            HasResponse = hasResponse;
            KeepAliveMinutes = keepAliveMinutes;
            HasKeepAliveMinutes = hasKeepAliveMinutes;
            NeedOptout = needOptOut;
            Flag = flag;
            StringMessage = stringMessage;
            OtherMessages = otherMessages;
        }

        public string Response { get; set; }
        public bool HasResponse { get; set; }
        public int KeepAliveMinutes { get; set; }
        public Boolean HasKeepAliveMinutes { get; set; }
        public Boolean NeedOptout { get; set; }
        public bool Flag { get; set; }
        public string StringMessage { get; set; }
        public object[] OtherMessages { get; set; }
    }

    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;

        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        /// <summary>
        /// Logging is set up first so that later failures can be logged. The mapper must exist
        /// before the wrapper, which is given it. The three registrations tie a contract command or
        /// a system event trigger to a RequestResponder method.
        /// </summary>
        public PluginEntry()
        {
            Logger.IsLoggingEnabled = true;
            Logger.Setup(Logger.LogSeverity.Info, "Plugins.NorbeRix");
            Logger.Setup(Logger.LogSeverity.Error, "Plugins.NorbeRix.Error");

            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);
            _commandMapper.RegisterRequestCommandHandler(EvritraAppPromotionContractConstants.Get.ContractName, EvritraAppPromotionContractConstants.Get.CommandNameSendToastCallback, _requestResponder.ToastCallbackAsync);
            _commandMapper.RegisterRequestCommandHandler(EvritraAppPromotionContractConstants.Get.ContractName, EvritraAppPromotionContractConstants.Get.CommandNameSendToastNotification, _requestResponder.ToastNotificationRequestAsync);

            _commandMapper.RegisterEventHandler(SystemEventConstants.Get.SystemEventMonitorName, SystemEventConstants.Get.UserLoginTriggerName, _requestResponder.UserLoginEventAsync);

        }

        /// <summary>
        /// Passes the request, callback and cancel handle on unchanged. The return value is
        /// whatever the wrapper produces.
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, System.Threading.WaitHandle cancelEvent)
        {
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }

        /// <summary>
        /// Logs the raw event text and the wrapper's reply, both at Info, around the delegated
        /// call.
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandleEvent received event with parameter:\n{0}", eventReaction);
            string retVal = _pluginEntryWrapper.HandleEvent(eventReaction);

            Logger.Log(Logger.LogSeverity.Info, "HandleEvent return value::\n{0}", retVal);
            return retVal;
        }
    }

    /// <summary>
    /// Every handler here returns its reply without waiting for the TaskManager work it starts.
    /// </summary>
    internal class RequestResponder
    {

        public RequestResponder()
        {
        }

        public async Task<EventResponse> UserLoginEventAsync(EventReaction eventDetails)
        {
            Logger.Log(Logger.LogSeverity.Info, "UserLoginEventAsync Called!");

            // The try covers only creating and starting the task. The login handling runs later on
            // the thread pool, so errors thrown inside it never reach this catch.
            try
            {
                var t = new Task(async () => await TaskManager.TaskManager.GetInstance().HandleUserLoginEventAsync(eventDetails));

                t.Start();
            }
            catch (Exception e) { }
            string parameter = "success response";
            // This reply is sent as soon as the task is started, asking for a keep-alive of 10
            // minutes.
            return await Task.FromResult(
                        new EventResponse()
                        {
                            KeepAliveMinutes = 10,
                            DataType = null,
                            Parameter = parameter
                        });
        }

        /// <summary>
        /// The intermediate response function and the cancellation token are not passed on. The
        /// same is true of ToastCallbackAsync below.
        /// </summary>
        public async Task<BrokerResponseTask> ToastNotificationRequestAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await HandleToastNotificationRequestAsync(request);
        }

        public async Task<BrokerResponseTask> ToastCallbackAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await HandleToastCallbackRequestAsync(request);
        }

        /// <summary>
        /// Called When UAP ask to send toast notification
        /// </summary>
        /// <param name="request">ContractRequest</param>
        /// <returns>ContractResponse</returns>
        private Task<BrokerResponseTask> HandleToastNotificationRequestAsync(ContractRequest request)
        {
            // Task.Start runs the async lambda on the thread pool. This method goes on at once
            // without awaiting the toast work.
            var t = new Task(async () => await TaskManager.TaskManager.GetInstance().HandleToastNotificationRequestAsync(request));

            t.Start();

            // ErrorCode "0" is sent whatever happens to the toast work, because that work has not
            // finished at this point.
            var data = new CommonResponse
            {
                ErrorCode = "0"
            };

            var response = new ContractResponse
            {
                ContractVersion = EvritraAppPromotionContractConstants.Get.ContractVersion,

                Response = new ResponseData()
                {
                    Data = Serializer.Serialize(data),
                    DataType = EvritraAppPromotionContractConstants.Get.DataTypeSendToastNotification
                }
            };

            // Marks the reply complete at 100 percent with a 5-minute keep-alive, so this single
            // response is the final one for the request.
            return Task.FromResult(new BrokerResponseTask
            {
                KeepAliveMinutes = 5,
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = response
            });
        }

        /// <summary>
        /// Called when UAP sends a toast callback.
        /// </summary>
        /// <param name="request">ContractRequest</param>
        /// <returns>ContractResponse</returns>
        private Task<BrokerResponseTask> HandleToastCallbackRequestAsync(ContractRequest request)
        {
            // Same pattern as the notification handler above. Only the TaskManager method and the
            // response DataType differ.
            var t = new Task(async () => await TaskManager.TaskManager.GetInstance().HandleToastCallbackRequestAsync(request));

            t.Start();

            var data = new CommonResponse
            {
                ErrorCode = "0"
            };

            var response = new ContractResponse
            {
                ContractVersion = EvritraAppPromotionContractConstants.Get.ContractVersion,

                Response = new ResponseData()
                {
                    Data = Serializer.Serialize(data),
                    DataType = EvritraAppPromotionContractConstants.Get.DataTypeSendToastCallback
                }
            };

            return Task.FromResult(new BrokerResponseTask
            {
                KeepAliveMinutes = 5,
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = response
            });
        }
    }
}
