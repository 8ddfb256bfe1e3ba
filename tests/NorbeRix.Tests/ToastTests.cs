/*
 * Checks how toasts are built and shown. A SendToastNotification request names a signed toast
 * arguments file, and the toast that reaches the action center should take its title, text and
 * button labels from that file's resource strings in the display language, with callback arguments
 * on each button. The language lookup is tested directly on a resource model. Two more tests cover
 * a file altered after signing and the older request form, which names a messages file and no
 * FriendlyName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evritra.Modern.Contracts.EvritraAppPromotion;
using Evritra.Modern.Contracts.EvritraSettingsApp;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.MultiLanguague;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using Evritra.Modern.Utilities.Services;
using Windows.UI.Notifications;
using Xunit;

namespace NorbeRix.Tests
{
    public class ToastTests : Sandbox
    {
        // The display language is name; the regional formatting stays French, so text picked by
        // the formatting culture shows.
        private static void InCulture(string name, Action action)
        {
            // Saves the thread and default cultures of both kinds and restores them in finally, so
            // a failing assertion inside cannot leave later tests in another culture.
            var previous = Thread.CurrentThread.CurrentUICulture;
            var previousDefault = CultureInfo.DefaultThreadCurrentUICulture;
            var previousFormat = Thread.CurrentThread.CurrentCulture;
            var previousDefaultFormat = CultureInfo.DefaultThreadCurrentCulture;
            // Setting the defaults also sets the culture of threads and pool work started inside
            // the action, where the plug-in's background work may run.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(name);
            Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
                CultureInfo.DefaultThreadCurrentUICulture = previousDefault;
                Thread.CurrentThread.CurrentCulture = previousFormat;
                CultureInfo.DefaultThreadCurrentCulture = previousDefaultFormat;
            }
        }

        [Fact]
        public void SendToastNotification_ThroughHost_ShowsTheToastWithItsCallbackArguments()
        {
            LayToastArguments();
            // The pairs give the friendly name that the buttons carry back and the resource file
            // relative to PluginsDir.
            var request = PromotionRequest(EvritraAppPromotionContractConstants.Get.CommandNameSendToastNotification, Settings("FriendlyName", "NightLight", "Resourcefile", ResourceFile));

            InCulture("en-US", () =>
            {
                var answer = Serializer.Deserialize<BrokerResponseTask>(new PluginEntry().HandleAppRequest(Serializer.Serialize(request), s => true, null));
                // The answer carries ErrorCode "0". The toast may appear only later, hence the
                // wait inside the culture.
                Assert.Equal("0", Serializer.Deserialize<CommonResponse>(answer.ContractResponse.Response.Data).ErrorCode);
                Assert.Equal(EvritraAppPromotionContractConstants.Get.DataTypeSendToastNotification, answer.ContractResponse.Response.DataType);
                WaitFor(() => ToastNotificationManager.History.GetHistory(AppId).Any());
            });

            var toast = XDocument.Parse(ToastNotificationManager.History.GetHistory(AppId).Single().Content.GetXml()).Root;
            // English wins even though German comes first in each resource, and the escaped
            // ampersand reads back as &.
            Assert.Equal(new[] { "Night light", "Rest your eyes & sleep" }, toast.Descendants("text").Select(t => t.Value));
            // The toast's launch argument carries app-defined-string as its button; only the
            // actions carry button1 and button2.
            Assert.Equal("app-defined-string", Arguments(toast, "launch")["button"]);
            var actions = toast.Descendants("action").ToList();
            Assert.Equal(new[] { "Turn on", "Later" }, actions.Select(a => (string)a.Attribute("content")));
            for (int i = 0; i < actions.Count; i++)
            {
                // Each action's arguments combine the request's name, isscheduled false, its
                // 1-based button name and iscallback from the file's SettingsList; the second
                // action, for example, gives button2.
                var arguments = Arguments(actions[i], "arguments");
                Assert.Equal("false", arguments["isscheduled"]);
                Assert.Equal("NightLight", arguments["name"]);
                Assert.Equal("button" + (i + 1), arguments["button"]);
                Assert.Equal("true", arguments["iscallback"]);
            }
        }

        [Fact]
        public void GetStringFromResource_PicksTheExactCultureElseEnglish_AndFailsWithoutEnglish()
        {
            var model = new ResourceStringModel();
            // No en entry yet, so only an exact culture match can succeed.
            model.ResourceStringList.List.AddRange(new[]
            {
                new ResourceString { Key = "zh-TW", Value = "traditional" },
                new ResourceString { Key = "zh-CN", Value = "simplified" },
            });
            Func<string> read = () => MultiLanguagueAgent.GetInstance().GetStringFromResource(model);

            InCulture("zh-CN", () => Assert.Equal("simplified", read()));
            // zh-SG has no exact entry, and zh-CN is not taken in its place; Assert.Throws
            // requires exactly Exception, not a subclass.
            InCulture("zh-SG", () => Assert.Throws<Exception>(read));
            model.ResourceStringList.List.Add(new ResourceString { Key = "en", Value = "english" });
            // Once en exists it is the fallback for any unmatched culture; the French formatting
            // culture plays no part.
            InCulture("zh-SG", () => Assert.Equal("english", read()));
            InCulture("fr-FR", () => Assert.Equal("english", read()));
        }

        [Fact]
        public async Task ToastArgumentsFileWhoseSignedContentWasAltered_ShowsNoToast()
        {
            var file = LayToastArguments();
            // A label altered after signing fails the check, and the test expects no toast at all,
            // not one with the old text.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Turn on", "Turn off"));

            // Awaited directly, so nothing is pending when the history is read.
            await ToastTask.GetInstance().DoTask(PromotionRequest("SendToastNotification", Settings("FriendlyName", "NightLight", "Resourcefile", ResourceFile)), TriggerType.RequestHandler);

            Assert.Empty(ToastNotificationManager.History.GetHistory(AppId));
        }

        [Fact]
        public void OlderRequestWithoutFriendlyName_ShowsTheMessageFileStrings()
        {
            // The messages file lies in the NorbeRix folder itself, with the French description
            // listed before the English one.
            Lay(Path.Combine(PathConfig.NorbeRix, "Messages.xml"), "<ToastMessages><Message><Notification>ColorTemperatureChange</Notification><Descriptions>"
                + "<Description lang=\"fr\" button=\"Ouvrir\">Couleurs changées</Description>"
                + "<Description lang=\"en\" button=\"Open settings\">Colors were changed</Description></Descriptions></Message></ToastMessages>");

            // Wait() keeps the whole call inside the culture.
            InCulture("en-US", () => ToastTask.GetInstance().DoTask(PromotionRequest("SendToastNotification", Settings("Resourcefile", @"NorbeRix\Messages.xml")), TriggerType.RequestHandler).Wait());

            var toast = XDocument.Parse(ToastNotificationManager.History.GetHistory(AppId).Single().Content.GetXml()).Root;
            // Without a friendly name, the title is the app id and the text is the description in
            // the display language.
            Assert.Equal(new[] { "Evritra Settings", "Colors were changed" }, toast.Descendants("text").Select(t => t.Value));
            Assert.Equal("Open settings", (string)toast.Descendants("action").Single().Attribute("content"));
        }
    }
}
