/*
 * Shared test base for the plug-in. Each test instance points the plug-in's static folder settings
 * at a fresh temporary root, lays its input files there, answers contracts through fake owners and
 * reads the results back from the schedule record or the toast history. Files are signed by
 * default with one RSA key, so a test breaks a file's signature just by editing it after Lay. The
 * XML helpers build request and argument strings by concatenation, and Arguments decodes the
 * settings lists that toasts carry back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using Evritra.Modern.Contracts.EvritraAppPromotion;
using Evritra.Modern.Contracts.EvritraSettingsApp;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.Modern.Plugins.NorbeRix;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Validation;
using Windows.UI.Notifications;
using Xunit;

// The plug-in keeps its state in statics (PathConfig, singletons, the action center).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeRix.Tests
{
    /// <summary>
    /// Each test gets its own folder behind the plug-in's paths, an empty action center and a
    /// broker that only the test's owners answer; every contract that reaches one is kept.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        /// <summary>
        /// Key of the action-center history that the constructor clears and the toast tests read.
        /// </summary>
        protected const string AppId = "Evritra Settings";
        /// <summary>
        /// One key for the whole test run. XmlSigner puts its public half in each file's KeyInfo,
        /// and CertificateValidator checks against that, so a freshly made key verifies.
        /// </summary>
        private static readonly RSA Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// A new GUID per instance ("N" gives 32 hex digits without hyphens), so each test's files
        /// land in a folder no other test uses.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "norberix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Concurrent because owners can be called from the plug-in's background work while the
        /// test thread reads the queue through WaitFor.
        /// </summary>
        protected readonly ConcurrentQueue<ContractRequest> Received = new ConcurrentQueue<ContractRequest>();

        protected Sandbox()
        {
            // Order matters: NorbeRix is built from PluginsDir and FileFolder from NorbeRix, so
            // each must be set after the one it reads.
            PathConfig.LocalAppData = Path.Combine(Root, "Local");
            PathConfig.PluginsDir = Path.Combine(Root, "Plugins");
            PathConfig.NorbeRix = Path.Combine(PathConfig.PluginsDir, "NorbeRix");
            PathConfig.FileFolder = Path.Combine(PathConfig.NorbeRix, "x64", "Resources");
            PathConfig.EvritraSettingsDataFolder = Path.Combine(PathConfig.LocalAppData, "Packages", "Settings");
            // Mono's ApplicationData, where the Start menu shortcuts lie.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "Roaming"));
            // Clearing both tables keeps toasts and owners left by an earlier test out of this
            // one.
            ToastNotificationManager.History.Clear(AppId);
            BrokerRequestAgent.ContractOwners.Clear();
        }

        public void Dispose()
        {
            // Only the folder is removed; PathConfig and the other statics keep this test's values
            // until the next constructor replaces them.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }

        protected string RecordFile => Path.Combine(PathConfig.LocalAppData, "Evritra", "ImController", "PluginData", "ScheduledTask", "ScheduleRecord.xml");

        protected ScheduleRecord Record(string friendlyName)
        {
            // Single throws when no record, or more than one, has the name, and ReadAllText throws
            // when the file is absent.
            return Serializer.Deserialize<ScheduleRecordList>(File.ReadAllText(RecordFile)).List.Single(r => r.FriendlyName == friendlyName);
        }

        /// <summary>
        /// Answers the contract as the plug-in owning it would, with data as its response.
        /// </summary>
        protected void Owns(string contractName, Func<string> data = null)
        {
            // The indexer replaces any owner already set for the name. The request is queued
            // before answering, and data is called at each request, so a closure over a field or
            // local gives whatever value it holds then; a null data gives null Data.
            BrokerRequestAgent.ContractOwners[contractName] = request =>
            {
                Received.Enqueue(request);
                return new BrokerResponseTask { IsComplete = true, ContractResponse = new ContractResponse { Response = new ResponseData { Data = data?.Invoke() } } };
            };
        }

        protected string[] ReceivedCommands(string contractName)
        {
            // In the order the requests reached their owners.
            return Received.Where(r => r.Name == contractName).Select(r => r.Command.Name).ToArray();
        }

        protected static string Lay(string path, string xml, bool sign = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Returns the path so a test can alter the file afterwards; with sign false the text
            // is laid as is.
            File.WriteAllText(path, sign ? XmlSigner.Sign(xml, Key) : xml);
            return path;
        }

        protected static string ContractXml(string name, string command, string parameter = "")
        {
            // Only the parameter is escaped, so settings XML passed in arrives as text inside the
            // Parameter element; name and command go in unchanged.
            return "<ContractRequestWrapper><ContractRequest><Name>" + name + "</Name><Command><Name>" + command + "</Name><Parameter>"
                + SecurityElement.Escape(parameter) + "</Parameter></Command></ContractRequest></ContractRequestWrapper>";
        }

        /// <summary>
        /// The settings app's key and value list, from alternating keys and values.
        /// </summary>
        protected static string Settings(params string[] keysAndValues)
        {
            var request = new EvritraSettingsAppRequest();
            // Takes pairs: Settings("a", "1", "b", "2") gives items a=1 and b=2; an odd count
            // reads past the end and throws.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                request.List.Items.Add(new Item { Key = keysAndValues[i], Value = keysAndValues[i + 1] });
            }
            return Serializer.Serialize(request);
        }

        protected static ContractRequest PromotionRequest(string command, string parameter)
        {
            return new ContractRequest { Name = EvritraAppPromotionContractConstants.Get.ContractName, Command = new ContractCommandRequest { Name = command, Parameter = parameter } };
        }

        /// <summary>
        /// Relative to PluginsDir, in the same form the Resourcefile setting uses.
        /// </summary>
        protected const string ResourceFile = @"NorbeRix\x64\ToastResources\NightLight.xml";

        private static string Resource(string area, string english, string german)
        {
            // German is listed before English, so a lookup that took the first entry instead of
            // matching the culture would show up in the tests.
            return "<ResourceStringModel><ActivationArea>" + area + "</ActivationArea><ActivationType>foreground</ActivationType><ResourceStringList>"
                + "<ResourceString Key=\"de\">" + german + "</ResourceString><ResourceString Key=\"en\">" + english + "</ResourceString></ResourceStringList></ResourceStringModel>";
        }

        protected string LayToastArguments()
        {
            // The &amp; keeps the file well formed; read back, the text is "Rest your eyes &
            // sleep".
            return Lay(Path.Combine(PathConfig.PluginsDir, ResourceFile), "<ToastArgumentsModel><SettingsList><Item Key=\"iscallback\" Value=\"true\" /></SettingsList><ResourceList>"
                + Resource("title", "Night light", "Nachtlicht") + Resource("text", "Rest your eyes &amp; sleep", "Schonen Sie Ihre Augen")
                + Resource("button1", "Turn on", "Einschalten") + Resource("button2", "Later", "Später") + "</ResourceList></ToastArgumentsModel>");
        }

        protected static Dictionary<string, string> Arguments(XElement element, string attribute)
        {
            // The attribute holds a serialized settings request. GroupBy keeps the first value of
            // a repeated key, where ToDictionary alone would throw on the duplicate.
            return Serializer.Deserialize<EvritraSettingsAppRequest>((string)element.Attribute(attribute)).List.Items
                .GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First().Value);
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms and simply returns on timeout, leaving the failure to the
            // assertions that follow; with seconds set to 3 that is about 30 checks.
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(100);
            }
        }
    }
}
