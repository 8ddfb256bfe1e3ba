/*
 * Builds a Windows toast from a contract request and shows it under the app id Evritra Settings.
 * DoTask is the entry point: it runs ShowToast and returns the same empty response with
 * KeepAliveMinutes 5 whether the toast was shown, skipped or failed, since it logs any exception
 * and goes on. ShowToast gets its texts from a resolved model's resource list or from a resource
 * file the request names. It writes the title and text lines into the binding and one action per
 * button, and asks GetArguments for the launch string of the body and of each button. Those
 * strings are serialized EvritraSettingsAppRequest lists, which come back as the SendToastCallback
 * parameter.
 */
using Evritra.Modern.Contracts.EvritraSettingsApp;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.MultiLanguague;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast
{
    /// <summary>
    /// Shows the toast that a contract request describes, for the settings app's app id.
    /// </summary>
    public class ToastTask
    {
        private ToastTask()
        {
        }
        /// <summary>
        /// Lazy's default mode creates the one instance only once, even when several threads ask
        /// for it at the same time.
        /// </summary>
        private static Lazy<ToastTask> instanceWrapper = new Lazy<ToastTask>(() => new ToastTask());
        public static ToastTask GetInstance()
        {
            return instanceWrapper.Value;
        }

        public async Task<HandlerResponse> DoTask(ContractRequest request, TriggerType triggerType)
        {
            int keepAlive = 5; // in minutes
            Logger.Log(Logger.LogSeverity.Info, "=====ToastTask.DoTask=====> enter, trigger: " + triggerType);
            try
            {
                ShowToast(request, triggerType);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "=====ToastTask.DoTask=====> Exception caught when show the toast: " + ex.Message);
            }
            // The awaited task is already complete, so the toast has been shown, or its failure
            // logged, before DoTask returns.
            return await Task.FromResult(new HandlerResponse
            {
                Response = "",
                HasResponse = false,
                KeepAliveMinutes = keepAlive,
                HasKeepAliveMinutes = true,
            });
        }

        private void ShowToast(ContractRequest request, TriggerType triggerType)
        {
            // A null result shows nothing; otherwise Item1 picks the source of the texts: the
            // model's resource list when true, the request's Resourcefile item when false.
            var resolved = new RequestResolve().GetToastArgumentsModel(request);
            if (resolved == null)
            {
                return;
            }

            // The areas keep the enum's order: title and text lines first, then button1..button5.
            var texts = new SortedDictionary<ActivationAreaEnum, string>();
            // Filled only from a model; for a resource file it stays empty, so every area gets the
            // foreground activation type and no pagename, returntoplugin or action.
            var resources = new Dictionary<ActivationAreaEnum, ResourceStringModel>();
            if (resolved.Item1)
            {
                foreach (var model in resolved.Item2.ResourceList.Items)
                {
                    // A later resource for the same area replaces an earlier one.
                    texts[model.ActivationArea] = MultiLanguagueAgent.GetInstance().GetStringFromResource(model);
                    resources[model.ActivationArea] = model;
                }
            }
            else
            {
                // Without a Resourcefile item FirstOrDefault yields null and reading its Value
                // throws; DoTask logs that, and no toast is shown.
                var resourceFile = resolved.Item3.List.Items.Where(s => "Resourcefile".Equals(s.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value;
                // The name is relative to PathConfig.PluginsDir, e.g.
                // NorbeRix\x64\ToastResources\NightLight.xml.
                var strs = MessageReadHelper.GetInstance().GetString(System.IO.Path.Combine(PathConfig.PluginsDir, resourceFile));
                if (strs == null || strs.Any(string.IsNullOrEmpty))
                {
                    Logger.Log(Logger.LogSeverity.Info, "=====ToastTask.ShowToast=====> No strings for the toast in " + resourceFile);
                    return;
                }
                // Only the first three strings are used, as the title, the text line and the
                // single button.
                texts[ActivationAreaEnum.title] = strs[0];
                texts[ActivationAreaEnum.text] = strs[1];
                texts[ActivationAreaEnum.button1] = strs[2];
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<toast><visual><binding template=\"ToastGeneric\"></binding></visual><actions></actions></toast>");
            var toast = (XmlElement)doc.SelectSingleNode("/toast");
            // A click on the toast body reports the text area, so its launch arguments carry
            // button=app-defined-string.
            toast.SetAttribute("launch", GetArguments(resolved, triggerType, ActivationAreaEnum.text, resources));
            toast.SetAttribute("activationType", GetActivationType(ActivationAreaEnum.text, resources));
            var binding = doc.SelectSingleNode("/toast/visual/binding");
            var actions = doc.SelectSingleNode("/toast/actions");
            foreach (var entry in texts)
            {
                if (entry.Key == ActivationAreaEnum.title || entry.Key == ActivationAreaEnum.text)
                {
                    var line = doc.CreateElement("text");
                    line.InnerText = entry.Value;
                    binding.AppendChild(line);
                    continue;
                }
                var action = doc.CreateElement("action");
                action.SetAttribute("content", entry.Value);
                action.SetAttribute("arguments", GetArguments(resolved, triggerType, entry.Key, resources));
                action.SetAttribute("activationType", GetActivationType(entry.Key, resources));
                actions.AppendChild(action);
            }
            var image = doc.CreateElement("image");
            image.SetAttribute("placement", "appLogoOverride");
            image.SetAttribute("src", PathConfig.Icon_URI);
            binding.AppendChild(image);

            // The example polls ToastNotificationManager.History.GetHistory with this same app id,
            // so the two must match.
            ToastNotificationManager.CreateToastNotifier("Evritra Settings").Show(new ToastNotification(doc));
            Logger.Log(Logger.LogSeverity.Info, "=====ToastTask.ShowToast=====> Toast shown: " + doc.GetXml());
        }

        private string GetActivationType(ActivationAreaEnum area, Dictionary<ActivationAreaEnum, ResourceStringModel> resources)
        {
            ResourceStringModel model;
            return (resources.TryGetValue(area, out model) ? model.ActivationType : ActivationTypeEnum.foreground).ToString();
        }

        /// <summary>
        /// What the settings app sends back as the SendToastCallback parameter when the user picks
        /// this area: the request's parameters, the toast's settings, then isscheduled, name and
        /// button, and the page, plug-in and action the resource names.
        /// </summary>
        private string GetArguments(Tuple<bool, ToastArgumentsModel, EvritraSettingsAppRequest> resolved, TriggerType triggerType, ActivationAreaEnum area, Dictionary<ActivationAreaEnum, ResourceStringModel> resources)
        {
            var arguments = new EvritraSettingsAppRequest();
            var items = arguments.List.Items;
            // Example: for the request FriendlyName=NightLight, Resourcefile=path, the body's
            // arguments are FriendlyName, Resourcefile, isscheduled=false, name=NightLight and
            // button=app-defined-string, and button1's differ only in button=button1. Items are
            // appended without removing duplicates, so a key the request already holds appears
            // twice.
            items.AddRange(resolved.Item3.List.Items);
            if (resolved.Item2 != null)
            {
                // Settings are added only when a model was resolved.
                items.AddRange(resolved.Item2.SettingsList.Items);
            }
            var friendlyName = resolved.Item3.List.Items.Where(s => "FriendlyName".Equals(s.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            // Only a login-triggered run marks the answer as scheduled.
            items.Add(new Item { Key = "isscheduled", Value = triggerType == TriggerType.UserLoginEvent ? "true" : "false" });
            // Null when the request has no FriendlyName item; XmlSerializer then writes no Value
            // attribute.
            items.Add(new Item { Key = "name", Value = friendlyName?.Value });
            items.Add(new Item { Key = "button", Value = area == ActivationAreaEnum.text ? "app-defined-string" : area.ToString() });
            ResourceStringModel model;
            // Each of pagename, returntoplugin and action is added only when the resource sets it.
            if (resources.TryGetValue(area, out model))
            {
                if (model.PageName != null)
                {
                    items.Add(new Item { Key = "pagename", Value = model.PageName });
                }
                if (model.ReturnToPlugin != null)
                {
                    items.Add(new Item { Key = "returntoplugin", Value = model.ReturnToPlugin });
                }
                if (model.Action != null)
                {
                    items.Add(new Item { Key = "action", Value = model.Action });
                }
            }
            return Serializer.Serialize(arguments);
        }
    }
}
