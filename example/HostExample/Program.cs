// The host's part, and no more: lays the plug-in's input where PathConfig says the host installs
// it, answers the broker as the other plug-ins would, creates PluginEntry and sends it
// each request and event.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Evritra.Modern.Contracts.EvritraAppPromotion;
using Evritra.Modern.Contracts.EvritraSettingsApp;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.Modern.Plugins.NorbeRix;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Validation;
using Microsoft.Win32;
using VisionProtectionContract;
using Windows.UI.Notifications;

namespace HostExample
{
    public static class Program
    {
        /// <summary>
        /// Unsigned sample files, read from a Samples folder beside the executable; Lay signs each
        /// one before placing it.
        /// </summary>
        private static readonly string Samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples");
        /// <summary>
        /// Folder where ScheduleRecord.xml appears after the scheduled run; LayInput deletes it so
        /// that a record left by an earlier run cannot end the waits in Main early.
        /// </summary>
        private static readonly string RecordFolder = Path.Combine(PathConfig.LocalAppData, "Evritra", "ImController", "PluginData", "ScheduledTask");
        /// <summary>
        /// The requests in Main name these files as NorbeRix\x64\ToastResources\..., which
        /// ToastTask joins to PathConfig.PluginsDir, so they are found only when
        /// PathConfig.NorbeRix is the NorbeRix folder under PluginsDir.
        /// </summary>
        private static readonly string ToastResources = Path.Combine(PathConfig.NorbeRix, "x64", "ToastResources");
        /// <summary>
        /// Count of broker requests that Received has answered; broker answers run on other
        /// threads, hence Interlocked, and a step compares it with a snapshot to see that a new
        /// request arrived.
        /// </summary>
        private static int received;

        /// <summary>
        /// Files, registry values and broker answers are in place before the plug-in is created.
        /// Each step then waits, with a timeout, for an effect it can observe; a wait that times
        /// out does not stop the run.
        /// </summary>
        public static void Main()
        {
            LayInput();
            AnswerForTheOtherPlugins();
            var plugin = new PluginEntry();

            Step("SendToastNotification");
            Console.WriteLine(Request(plugin, EvritraAppPromotionContractConstants.Get.CommandNameSendToastNotification,
                "FriendlyName", "NightLight", "Resourcefile", @"NorbeRix\x64\ToastResources\NightLight.xml"));
            // Polls the toast history under the same app id that ToastTask shows with, for up to
            // 10 s.
            WaitFor(() => ToastNotificationManager.History.GetHistory("Evritra Settings").Count > 0, 10);

            Step("SendToastCallback: the user picked button1 on that toast");
            // Snapshot, so the wait below ends only on a broker request that arrives after this
            // callback is sent.
            var before = received;
            Console.WriteLine(Request(plugin, EvritraAppPromotionContractConstants.Get.CommandNameSendToastCallback,
                "isscheduled", "false", "iscallback", "true", "path", @"NorbeRix\x64\ToastResources\NightLightCallback.xml", "button", "button1"));
            WaitFor(() => received > before, 10);

            Step("User login event");
            var reaction = new EventReaction { MonitorName = SystemEventConstants.Get.SystemEventMonitorName, TriggerName = SystemEventConstants.Get.UserLoginTriggerName };
            Console.WriteLine(plugin.HandleEvent(Serializer.Serialize(reaction)));
            Console.WriteLine("Waiting " + TimeConstant.delay_second + " s for the scheduled run...");
            var recordFile = Path.Combine(RecordFolder, "ScheduleRecord.xml");
            // The scheduled run is expected about TimeConstant.delay_second after login, so the
            // wait allows 30 s more.
            WaitFor(() => File.Exists(recordFile), TimeConstant.delay_second + 30);
            // File.Exists is true as soon as the file is created, so this pause lets the writer
            // finish before the file is read.
            Thread.Sleep(2000);
            Console.WriteLine(File.Exists(recordFile) ? File.ReadAllText(recordFile) : "No ScheduleRecord.xml was written.");

            Step("SendToastCallback: the user picked button2 on the scheduled toast");
            // Write time before the callback, so the wait below ends when the record is rewritten;
            // for a missing file the call gives a fixed placeholder time, and the wait then ends
            // when the file appears.
            var written = File.GetLastWriteTimeUtc(recordFile);
            Console.WriteLine(Request(plugin, EvritraAppPromotionContractConstants.Get.CommandNameSendToastCallback,
                "isscheduled", "true", "name", "NightLight", "button", "button2"));
            WaitFor(() => File.GetLastWriteTimeUtc(recordFile) != written, 10);
            Thread.Sleep(500);
            Console.WriteLine(File.ReadAllText(recordFile));
        }

        /// <summary>
        /// Signs the sample files with a key made for this run, lays them, sets what the
        /// additional handler reads, and clears the plug-in's record of an earlier run.
        /// </summary>
        private static void LayInput()
        {
            // One 2048-bit key made for this run signs all three samples and is disposed once they
            // are laid.
            using (var key = new RSACryptoServiceProvider(2048))
            {
                Lay(key, "WakeUpSchedule.xml", PathConfig.FileFolder);
                Lay(key, "NightLight.xml", ToastResources);
                Lay(key, "NightLightCallback.xml", ToastResources);
            }
            Directory.CreateDirectory(PathConfig.EvritraSettingsDataFolder);
            if (Directory.Exists(RecordFolder))
            {
                Directory.Delete(RecordFolder, true);
            }
            // Writing under HKEY_LOCAL_MACHINE needs administrator rights, and a 32-bit process is
            // redirected to the WOW6432Node view; the values give major 10, minor 0, build 14393
            // and UBR 0.
            using (var version = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                version.SetValue("CurrentMajorVersionNumber", 10);
                version.SetValue("CurrentMinorVersionNumber", 0);
                version.SetValue("CurrentBuildNumber", "14393");
                version.SetValue("UBR", 0);
            }
            // IsScheduled is stored as the string False, not as a number.
            using (var plugin = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evritra\ImController\PluginData\EvritraVisionProtectionPlugin"))
            {
                plugin.SetValue("IsScheduled", "False");
            }
        }

        /// <summary>
        /// Reads the sample by name from Samples, signs its XML with key and writes it under the
        /// same name into folder, which is created if missing; an existing file is overwritten.
        /// </summary>
        private static void Lay(RSA key, string sample, string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, sample), XmlSigner.Sign(File.ReadAllText(Path.Combine(Samples, sample)), key));
        }

        private static void AnswerForTheOtherPlugins()
        {
            BrokerRequestAgent.ContractOwners[ContractConstants.Get.ContractName] = request =>
                Answer(Serializer.Serialize(new MachineInformation { Brand = BrandType.Evritra, SubBrand = "none", Family = "none" }));
            // Get-Capability on the vision protection contract reports FeatureSupported true; any
            // other command on that contract is counted through Received.
            BrokerRequestAgent.ContractOwners[CTempContractConstants.Get.ContractName] = request =>
                request.Command.Name == CTempContractConstants.Get.CommandNameGetCapability
                    ? Answer(Serializer.Serialize(new CapabilityResponse { List = { Items = { new Capability { key = CTempContractConstants.Get.VarFeatureSupported, value = "true" } } } }))
                    : Received(request);
            BrokerRequestAgent.ContractOwners["Evritra.Modern.Contracts.Reminder"] = Received;
        }

        /// <summary>
        /// Logs the contract, command and parameter, counts the request and answers it at once with
        /// empty data.
        /// </summary>
        private static BrokerResponseTask Received(ContractRequest request)
        {
            Console.WriteLine("Broker received " + request.Name + " / " + request.Command.Name + " (" + request.Command.Parameter + ")");
            Interlocked.Increment(ref received);
            return Answer("");
        }

        private static BrokerResponseTask Answer(string data)
        {
            return new BrokerResponseTask { IsComplete = true, PercentageComplete = 100, ContractResponse = new ContractResponse { Response = new ResponseData { Data = data } } };
        }

        /// <summary>
        /// Pairs keysAndValues as key, value, key, value, so the count must be even: (FriendlyName,
        /// NightLight, Resourcefile, path) gives the two items FriendlyName=NightLight and
        /// Resourcefile=path, sent as an async command on the app-promotion contract.
        /// </summary>
        private static string Request(PluginEntry plugin, string command, params string[] keysAndValues)
        {
            var parameter = new EvritraSettingsAppRequest();
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                parameter.List.Items.Add(new Item { Key = keysAndValues[i], Value = keysAndValues[i + 1] });
            }
            var request = new ContractRequest
            {
                Name = EvritraAppPromotionContractConstants.Get.ContractName,
                Command = new ContractCommandRequest { Name = command, Parameter = Serializer.Serialize(parameter), RequestType = "async" }
            };
            // Every intermediate response is accepted, and a null cancel event means the request
            // cannot be cancelled.
            return plugin.HandleAppRequest(Serializer.Serialize(request), response => true, null);
        }

        private static void Step(string title)
        {
            Console.WriteLine();
            Console.WriteLine("=== " + title + " ===");
        }

        /// <summary>
        /// Polls condition every 200 ms until it is true or seconds have passed, and returns in
        /// either case without saying which; a condition that is already true returns at once.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(200);
            }
        }
    }
}
