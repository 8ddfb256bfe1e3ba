/*
 * Checks the login-driven schedule. A signed WakeUpSchedule.xml lists tasks with offsets, a
 * contract to send, and optional machine limits or extra handlers, and each run of ScheduleTask
 * for a login should send what is due and append a numbered operation with its outcome to the
 * schedule record. The fixture owns the display contract, where sent tasks land, and the system
 * information contract, whose answer reports the current value of brand. Most tests run the
 * schedule twice with something changed in between; the first goes through the host's login event
 * and the Start menu shortcut.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evritra.Modern.Contracts.EvritraAppPromotion;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix;
using Evritra.Modern.Plugins.NorbeRix.TaskManager;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using VisionProtectionContract;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Xunit;

namespace NorbeRix.Tests
{
    public class UserLoginTests : Sandbox
    {
        private const string Display = "Contract.Display";
        /// <summary>
        /// Read at each system information request, so setting it between runs changes the brand
        /// the plug-in sees.
        /// </summary>
        private BrandType brand = BrandType.Evritra;

        public UserLoginTests()
        {
            Owns(Display);
            Owns(ContractConstants.Get.ContractName, () => Serializer.Serialize(new MachineInformation { Brand = brand, SubBrand = "none", Family = "none" }));
        }

        /// <summary>
        /// The signed schedule that each run reads, kept in FileFolder.
        /// </summary>
        private string ScheduleFile => Path.Combine(PathConfig.FileFolder, "WakeUpSchedule.xml");

        private static string TaskXml(string name, string type, string offsets, string contract, string property = "", string handlers = "")
        {
            // property goes inside Property after the offsets, as the machine limits do; handlers
            // follows ContractList.
            return "<TaskObject><Property><FriendlyName>" + name + "</FriendlyName><TaskType>" + type + "</TaskType><OffsetArrayList>" + offsets + "</OffsetArrayList>"
                + property + "</Property><ContractList>" + contract + "</ContractList>" + handlers + "</TaskObject>";
        }

        private void LaySchedule(params string[] tasks)
        {
            Lay(ScheduleFile, "<TaskScheduleModel>" + string.Concat(tasks) + "</TaskScheduleModel>");
        }

        private static void Run()
        {
            // Blocks until the run ends, so each assertion sees that run's contracts and record.
            ScheduleTask.GetInstance().DoTask(TriggerType.UserLoginEvent).Wait();
        }

        private string[] Actions(string friendlyName)
        {
            // Formats each operation as number:action, for example "1:ContractSent".
            return Record(friendlyName).OperationList.Items.Select(o => o.RangeNumber + ":" + o.UserAction).ToArray();
        }

        [Fact]
        public async Task UserLogin_KeepsTheShortcutWhileAToastIsPending_ThenRemovesItAndRunsTheSchedule()
        {
            // Laid unsigned under the Roaming folder that Sandbox sets; its content does not
            // matter.
            var shortcut = Lay(Path.Combine(Root, "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Evritra Settings.lnk"), "<link />", sign: false);
            LaySchedule(TaskXml("Backup", "SendContract", "<Offset>0</Offset>", ContractXml(Display, "Back-Up")));
            // An empty toast for the app id leaves an entry in the history, which counts as a
            // pending toast.
            ToastNotificationManager.CreateToastNotifier(AppId).Show(new ToastNotification(new XmlDocument()));

            // The host's login event is answered at once and handled in the background: its
            // shortcut step keeps the shortcut, its scheduled run comes after the delay.
            var reaction = new EventReaction { MonitorName = SystemEventConstants.Get.SystemEventMonitorName, TriggerName = SystemEventConstants.Get.UserLoginTriggerName };
            var answer = Serializer.Deserialize<EventResponse>(new PluginEntry().HandleEvent(Serializer.Serialize(reaction)));
            // The host gets this answer at once: ten keep-alive minutes and a fixed parameter.
            Assert.Equal(10, answer.KeepAliveMinutes);
            Assert.Equal("success response", answer.Parameter);
            // Ten seconds let the background handling pass its shortcut step, which must leave the
            // file in place while the toast is pending.
            Thread.Sleep(10000);
            Assert.True(File.Exists(shortcut));

            // With no toast pending the shortcut goes; this login's own run, ten seconds after the
            // event's, finds the task done.
            ToastNotificationManager.History.Clear(AppId);
            // Not awaited yet: the shortcut must already be gone when the call returns, while the
            // run may still be going.
            var login = TaskManager.GetInstance().HandleUserLoginEventAsync(reaction);
            Assert.False(File.Exists(shortcut));
            await login;

            Assert.Equal(new[] { "Back-Up" }, ReceivedCommands(Display));
            Assert.Equal(new[] { "1:ContractSent" }, Actions("Backup"));
        }

        [Fact]
        public void DueToastTasks_ShowOneToastARunAndNoneWithinTwoHours_AndRecordToastSent()
        {
            LayToastArguments();
            var promotion = EvritraAppPromotionContractConstants.Get;
            // Both tasks are due at offset 0 and point at the same resource file; NightLight is
            // listed first.
            LaySchedule(
                TaskXml("NightLight", "SendToast", "<Offset>0</Offset>", ContractXml(promotion.ContractName, promotion.CommandNameSendToastNotification, Settings("FriendlyName", "NightLight", "Resourcefile", ResourceFile))),
                TaskXml("Eyecare", "SendToast", "<Offset>0</Offset>", ContractXml(promotion.ContractName, promotion.CommandNameSendToastNotification, Settings("FriendlyName", "Eyecare", "Resourcefile", ResourceFile))));

            Run();

            // Single: one run shows one toast even though two are due.
            var toast = XDocument.Parse(ToastNotificationManager.History.GetHistory(AppId).Single().Content.GetXml()).Root;
            // Scheduled toasts carry isscheduled true and the task's name, the same settings a
            // scheduled callback sends back.
            Assert.Equal("true", Arguments(toast, "launch")["isscheduled"]);
            Assert.Equal("NightLight", Arguments(toast, "launch")["name"]);
            Assert.Equal(new[] { "1:ToastSent" }, Actions("NightLight"));
            // Eyecare's record exists, since Record finds it, but holds no operation: the task was
            // not tried, rather than marked as failed.
            Assert.Empty(Actions("Eyecare"));

            // A later login within two hours of that toast shows none.
            Run();
            // The second run counts against the toast shown moments earlier.
            Assert.Single(ToastNotificationManager.History.GetHistory(AppId));
            Assert.Empty(Actions("Eyecare"));
        }

        [Fact]
        public void MachineLimitedTask_RecordsBrandNotAvailable_ThenRunsOnALaterLoginOnceTheBrandMatches()
        {
            // Two ranks, each including only the brand under test, matching the two offsets.
            var limitation = "<IsMachineLimitationAvailable>true</IsMachineLimitationAvailable><MachineLimitationList>"
                + "<MachineLimitation Rank=\"1\"><IncludeList><Include>Evritra</Include></IncludeList></MachineLimitation>"
                + "<MachineLimitation Rank=\"2\"><IncludeList><Include>Evritra</Include></IncludeList></MachineLimitation></MachineLimitationList>";
            LaySchedule(TaskXml("Backup", "SendContract", "<Offset>0</Offset><Offset>0</Offset>", ContractXml(Display, "Back-Up"), limitation));

            brand = BrandType.Other;
            Run();
            Assert.Empty(ReceivedCommands(Display));
            // The refused attempt still uses number 1, so the later run records number 2.
            Assert.Equal(new[] { "1:BrandNotAvailable" }, Actions("Backup"));

            brand = BrandType.Evritra;
            Run();
            Assert.Equal(new[] { "Back-Up" }, ReceivedCommands(Display));
            Assert.Equal(new[] { "1:BrandNotAvailable", "2:ContractSent" }, Actions("Backup"));
        }

        [Fact]
        public void TaskRunAsOftenAsItHasOffsets_IsNotRunAgain()
        {
            LaySchedule(TaskXml("Backup", "SendContract", "<Offset>0</Offset>", ContractXml(Display, "Back-Up")));

            Run();
            // One offset means one run; the second run sends nothing and adds no operation.
            Run();

            Assert.Equal(new[] { "Back-Up" }, ReceivedCommands(Display));
            Assert.Equal(new[] { "1:ContractSent" }, Actions("Backup"));
        }

        [Fact]
        public void AdditionalHandler_LetsTheTaskRunOnlyWhileItReportsTheFeatureSupported()
        {
            using (var version = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                version.SetValue("CurrentMajorVersionNumber", 10);
                version.SetValue("CurrentMinorVersionNumber", 0);
                version.SetValue("CurrentBuildNumber", "14393");
                version.SetValue("UBR", 0);
            }
            using (var plugin = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evritra\ImController\PluginData\EvritraVisionProtectionPlugin"))
            {
                plugin.SetValue("IsScheduled", "False");
            }
            Directory.CreateDirectory(PathConfig.EvritraSettingsDataFolder);
            var supported = "true";
            // supported is read at each capability request, so changing it before the second run
            // flips the answer.
            Owns(CTempContractConstants.Get.ContractName, () => Serializer.Serialize(new CapabilityResponse { List = { Items = { new Capability { key = CTempContractConstants.Get.VarFeatureSupported, value = supported } } } }));
            var handler = "<AdditionalHandlerList><AdditionalHandlerWrapper><AdditionalHandler Key=\"Capability\">ReflectTest.AdditionalHandlerPack.SchedulePaperDisplayHandler</AdditionalHandler></AdditionalHandlerWrapper></AdditionalHandlerList>";
            var nightLight = TaskXml("NightLight", "SendContract", "<Offset>0</Offset>", ContractXml(Display, "Schedule"), handlers: handler);

            LaySchedule(nightLight);
            Run();
            supported = "false";
            // The second schedule keeps NightLight, already run for its one offset, and adds Paper
            // with the same handler.
            LaySchedule(nightLight, TaskXml("Paper", "SendContract", "<Offset>0</Offset>", ContractXml(Display, "Paper"), handlers: handler));
            Run();

            Assert.Equal(new[] { "Schedule" }, ReceivedCommands(Display));
            Assert.Equal(new[] { "1:ContractSent" }, Actions("NightLight"));
            // Paper gets an operation marked NotSupport and sends no contract, while NightLight is
            // not run again.
            Assert.Equal(new[] { "1:NotSupport" }, Actions("Paper"));
        }

        [Fact]
        public void UnsignedOrAlteredSchedule_RunsNothingAndWritesNoRecord()
        {
            var task = TaskXml("Backup", "SendContract", "<Offset>0</Offset>", ContractXml(Display, "Back-Up"));
            // The first run reads an unsigned schedule; the second, below, reads one that was
            // altered after signing.
            Lay(ScheduleFile, "<TaskScheduleModel>" + task + "</TaskScheduleModel>", sign: false);
            Run();
            LaySchedule(task);
            File.WriteAllText(ScheduleFile, File.ReadAllText(ScheduleFile).Replace("Back-Up", "Wipe-Disk"));
            Run();

            Assert.Empty(Received);
            // No record file at all: neither run got as far as writing one.
            Assert.False(File.Exists(RecordFile));
        }
    }
}
