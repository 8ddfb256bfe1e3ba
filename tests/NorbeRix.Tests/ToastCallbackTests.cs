/*
 * Checks the toast-callback path. A signed mapping file lists, per button name, the contracts to
 * send, and a SendToastCallback request naming that file and a button should send only that
 * button's contracts, in file order. A scheduled callback, marked by isscheduled true and a task
 * name, instead records the pressed button as the user action in the schedule record. The last
 * test expects nothing to be sent for a mapping file reached by climbing out of the plugins
 * folder, or for one altered after signing.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.EvritraAppPromotion;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using Evritra.Modern.Utilities.Services;
using Xunit;

namespace NorbeRix.Tests
{
    public class ToastCallbackTests : Sandbox
    {
        /// <summary>
        /// Given to the plug-in as the path setting, relative to PluginsDir.
        /// </summary>
        private const string CallbackFile = @"NorbeRix\Callback\NightLight.xml";

        /// <summary>
        /// button2 maps to two contracts, Display then Reminder; the first test expects them in
        /// that order.
        /// </summary>
        private static readonly string CallbackXml = "<ToastCallbackMappingList><ToastMapping><CmdList>"
            + "<Cmd Name=\"button1\"><Callback><ContractList>" + ContractXml("Contract.Display", "Turn-On") + "</ContractList></Callback></Cmd>"
            + "<Cmd Name=\"button2\"><Callback><ContractList>" + ContractXml("Contract.Display", "Remind-Later") + ContractXml("Contract.Reminder", "Set") + "</ContractList></Callback></Cmd>"
            + "</CmdList></ToastMapping></ToastCallbackMappingList>";

        public ToastCallbackTests()
        {
            // Both contract names in CallbackXml get owners, so whatever is sent lands in
            // Received.
            Owns("Contract.Display");
            Owns("Contract.Reminder");
        }

        private static ContractRequest Callback(params string[] keysAndValues)
        {
            // Builds a SendToastCallback request whose parameter is the settings list made from
            // the pairs.
            return PromotionRequest(EvritraAppPromotionContractConstants.Get.CommandNameSendToastCallback, Settings(keysAndValues));
        }

        [Fact]
        public void SendToastCallback_ThroughHost_SendsTheContractsOfTheChosenButton()
        {
            Lay(Path.Combine(PathConfig.PluginsDir, CallbackFile), CallbackXml);
            var request = Callback("isscheduled", "false", "iscallback", "true", "path", CallbackFile, "button", "button2");

            // Goes through the full host path: the request is serialized, handled by PluginEntry,
            // and the answer deserialized.
            var answer = Serializer.Deserialize<BrokerResponseTask>(new PluginEntry().HandleAppRequest(Serializer.Serialize(request), s => true, null));
            // The contracts can arrive after the answer, so the test waits for both before
            // comparing.
            WaitFor(() => Received.Count >= 2);

            Assert.Equal(EvritraAppPromotionContractConstants.Get.DataTypeSendToastCallback, answer.ContractResponse.Response.DataType);
            Assert.Equal(new[] { "Contract.Display/Remind-Later", "Contract.Reminder/Set" }, Received.Select(r => r.Name + "/" + r.Command.Name));
        }

        [Fact]
        public async Task ScheduledToastCallback_SetsTheUserActionOnTheLatestOperationOnly()
        {
            // Laid unsigned. NightLight's latest operation, number 2, holds ToastSent; the earlier
            // operation and the Backup record must come through unchanged.
            Lay(RecordFile, "<ScheduleRecordList LastToastDatetime=\"2026-01-05T10:00:00\">"
                + "<ScheduleRecord friendlyName=\"NightLight\" taskType=\"SendToast\"><OperationList>"
                + "<OperationObj rangeNumber=\"1\"><OperateDatetime>2026-01-01T10:00:00</OperateDatetime><UserAction>Timeout</UserAction></OperationObj>"
                + "<OperationObj rangeNumber=\"2\"><OperateDatetime>2026-01-05T10:00:00</OperateDatetime><UserAction>ToastSent</UserAction></OperationObj>"
                + "</OperationList></ScheduleRecord>"
                + "<ScheduleRecord friendlyName=\"Backup\" taskType=\"SendContract\"><OperationList>"
                + "<OperationObj rangeNumber=\"1\"><OperateDatetime>2026-01-02T10:00:00</OperateDatetime><UserAction>ContractSent</UserAction></OperationObj>"
                + "</OperationList></ScheduleRecord></ScheduleRecordList>", sign: false);

            await ToastCallbackTask.GetInstance().DoTask(Callback("isscheduled", "true", "name", "NightLight", "button", "button1"), TriggerType.RequestHandler);

            var operations = Record("NightLight").OperationList.Items;
            // Only the latest operation takes the button, written Button1 in the record; its
            // number stays 2 and its date keeps its day.
            Assert.Equal(new[] { "Timeout", "Button1" }, operations.Select(o => o.UserAction.ToString()));
            Assert.Equal(new[] { 1, 2 }, operations.Select(o => o.RangeNumber));
            Assert.Equal(5, operations[1].OperateDatetime.Day);
            Assert.Equal(UserActionEnum.ContractSent, Record("Backup").OperationList.Items.Single().UserAction);
        }

        [Fact]
        public async Task CallbackFileOutsideThePluginsFolderOrAltered_SendsNothing()
        {
            Lay(Path.Combine(Root, "Outside", "NightLight.xml"), CallbackXml);
            var altered = Lay(Path.Combine(PathConfig.PluginsDir, CallbackFile), CallbackXml);
            // Editing after Lay breaks the signature, which covers the whole document.
            File.WriteAllText(altered, File.ReadAllText(altered).Replace("Remind-Later", "Remind-Never"));

            // The path climbs out of PluginsDir to a copy that is validly signed, so only the
            // folder rule can stop it.
            await ToastCallbackTask.GetInstance().DoTask(Callback("isscheduled", "false", "iscallback", "true", "path", @"..\Outside\NightLight.xml", "button", "button2"), TriggerType.RequestHandler);
            await new CallbackXMLHandler().HandleCallBack(altered, "button2");
            // A short wait gives any background send time to show up before the test asserts that
            // none came.
            WaitFor(() => Received.Any(), 3);

            Assert.Empty(Received);
        }
    }
}
