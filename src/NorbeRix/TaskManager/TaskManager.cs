/*
 * Handles plugin events and returns a HandlerResponse for each. On user login it first removes
 * leftover Start Menu shortcuts, but only when the settings app has no notifications left in the
 * action center. It then runs the scheduled task after a fixed delay. Toast requests and toast
 * callbacks are passed to their task singletons on pool threads. Every entry point catches its own
 * exceptions, so callers always get a response object back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback;

using Evritra.Modern.Utilities.Services;
using System.Threading;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using System.IO;
using Windows.UI.Notifications;

namespace Evritra.Modern.Plugins.NorbeRix.TaskManager
{
    public class TaskManager
    {
        private TaskManager()
        { }

        /// <summary>
        /// The runtime initializes this nested class once, so every GetInstance call returns the
        /// same TaskManager, and the private constructor blocks any other instance.
        /// </summary>
        private static class SingletonNested
        {
            internal static readonly TaskManager instance = new TaskManager();
        }

        public static TaskManager GetInstance()
        {
            return SingletonNested.instance;
        }

        /// <summary>
        /// Everything before the first await, including up to three one-second sleeps, runs on the
        /// caller's thread. The returned task completes only after the delayed DoTask has finished.
        /// </summary>
        public async Task<HandlerResponse> HandleUserLoginEventAsync(EventReaction eventDetails)
        {
            
            Logger.Log(Logger.LogSeverity.Debug, "======TaskManager: enter HandleUserLoginEventAsync=========>");
            // This value is sent back as KeepAliveMinutes, with HasKeepAliveMinutes set to true.
            int keepAliveValue = 10;

           
            // To delete the short that maybe left for EvritraSettings as the EvritraSettings is forcely ended
            // Only delete it when there is no toast in action center
            try
            {
                // GetHistory returns only the notifications recorded under this app id, so the id
                // must match the one the toasts were shown with.
                string AppIdStr = "Evritra Settings";

                // Read referrence for the api from:
                // https://blogs.msdn.microsoft.com/tiles_and_toasts/2016/01/25/new-windows-10-feature-for-uwp-developers-read-programmatically-and-remove-individual-notifications-from-the-action-center/
                IReadOnlyList<ToastNotification> list = ToastNotificationManager.History.GetHistory(AppIdStr);

                // Any remaining toast keeps every shortcut in place. Deletion happens only when
                // the history is null or empty.
                if (list != null && list.Count > 0)
                {
                    Logger.Log(Logger.LogSeverity.Debug, "---------> Toast for EvritraSettings exists, the short cut will not be deleted!");
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Debug, "------> No toast in action center, try to delete the shortcut that maybe left.");

                    // All three candidate shortcuts are in the per-user roaming Start Menu
                    // Programs folder and are checked in this order: the v1 name, the current
                    // name, then the v2 name.
                    string shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\Evritra Settings.lnk";
                    string oldShortcutPath_v1 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\EvritraSettings.lnk";
                    string oldShortcutPath_v2 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\联想设置中心.lnk";
                    
                    if (System.IO.File.Exists(oldShortcutPath_v1))
                    {
                        // File.Delete throws on a read-only file, so the attributes are reset to
                        // Normal before each delete.
                        System.IO.File.SetAttributes(oldShortcutPath_v1, FileAttributes.Normal);
                        System.Threading.Thread.Sleep(1000);
                        System.IO.File.Delete(oldShortcutPath_v1);
                    }

                    if (File.Exists(shortcutPath))
                    {
                        File.SetAttributes(shortcutPath, FileAttributes.Normal);
                        Thread.Sleep(1000);
                        File.Delete(shortcutPath);
                    }
                    if (File.Exists(oldShortcutPath_v2))
                    {
                        File.SetAttributes(oldShortcutPath_v2, FileAttributes.Normal);
                        Thread.Sleep(1000);
                        File.Delete(oldShortcutPath_v2);
                    }

                }
            }
            catch (Exception)
            {
                // The first failure skips any deletions that are still left. It is logged only at
                // Debug level, and the scheduled task below still runs.
                Logger.Log(Logger.LogSeverity.Debug, "------> Exception caught when try to delete the remaining shortcut in user-login event handler.");
            }


            try
            {
                // The delay and DoTask run on a pool thread, so this sleep does not block the
                // caller. Exceptions from them are logged.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // The wait length comes from TimeConstant.delay_second. A larger value delays
                    // both DoTask and the completion of the returned task.
                    Thread.Sleep(TimeSpan.FromSeconds(Utilities.Models.TimeConstant.delay_second));
                    Logger.Log(Logger.LogSeverity.Debug, "==========begin scheduled task called by user-login============at" + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"));
                    // Tagging the run as UserLoginEvent tells ScheduleTask which trigger started
                    // it.
                    Tasktaker.ScheduleTask.ScheduleTask.GetInstance().DoTask(TriggerType.UserLoginEvent);
                });
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "------> Exception caught when run the scheduled task in user-login event handler: " + ex.Message);
            }

            // HasResponse is false and Response is empty, so only the 10-minute keep-alive carries
            // information here.
            return await Task.FromResult(new HandlerResponse
            {
                Response = "" ,
                HasResponse = false,
                KeepAliveMinutes = keepAliveValue,
                HasKeepAliveMinutes = true,
            });
        }

        /// <summary>
        /// Passes the request unchanged to the ToastTask singleton with the RequestHandler trigger
        /// and waits for it. Any exception is swallowed without logging.
        /// </summary>
        public async Task<HandlerResponse> HandleToastNotificationRequestAsync(ContractRequest request)
        {

            int keepAliveMinute = 5;
            string responseStr = string.Empty;
            try
            {
                Logger.Log(Logger.LogSeverity.Debug, "==========handle toast request called by other plugin============at" + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"));
                await System.Threading.Tasks.Task.Run(() =>
                {
                    ToastTask.GetInstance().DoTask(request, TriggerType.RequestHandler);
                });
            }
            catch (Exception)
            { }

            // Response is always the empty string. The 5-minute keep-alive is sent with
            // HasKeepAliveMinutes set to false.
            return await Task.FromResult(new HandlerResponse
            {
                Response = responseStr,
                HasResponse = true,
                KeepAliveMinutes = keepAliveMinute,
                HasKeepAliveMinutes = false
            });
        }

        /// <summary>
        /// Does the same as the toast request handler, but dispatches to the ToastCallbackTask
        /// singleton. Failures are swallowed, and the empty response has HasResponse set to true.
        /// </summary>
        public async Task<HandlerResponse> HandleToastCallbackRequestAsync(ContractRequest request)
        {

            int keepAliveMinute = 5;
            string responseStr = string.Empty;
            try
            {
                Logger.Log(Logger.LogSeverity.Debug, "==========handle callback from toast============at" + DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"));
                await System.Threading.Tasks.Task.Run(() =>
                {
                    ToastCallbackTask.GetInstance().DoTask(request, TriggerType.RequestHandler);
                });
            }
            catch (Exception)
            { }

            return await Task.FromResult(new HandlerResponse
            {
                Response = responseStr,
                HasResponse = true,
                KeepAliveMinutes = keepAliveMinute,
                HasKeepAliveMinutes = false
            });
        }
    }
}
