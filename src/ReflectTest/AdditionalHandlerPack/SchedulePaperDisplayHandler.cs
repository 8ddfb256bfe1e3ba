/*
 * Decides whether a display schedule feature may be offered on this machine. GetCapability returns
 * false when IsRS2 is true, and when the capability query sent through SendRequest gives no
 * response or no true FeatureSupported item. It also returns false when the plugin's registry
 * value IsScheduled is True, when the settings app's data folder is absent, or when any step
 * throws. BrokerRequestAgent is created on first use and reused for later requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Services;
using System.Threading;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Plugins.NorbeRix;
using Microsoft.Win32;
using ReflectTest.AdditionalHandlerPack;
using VisionProtectionContract;
using System.IO;

namespace ReflectTest.AdditionalHandlerPack
{
    public class SchedulePaperDisplayHandler:IAdditionalHandler
    {
        public SchedulePaperDisplayHandler()
        {

        }

        BrokerRequestAgent _brokerRequestAgent;
        private BrokerRequestAgent BrokerRequestAgent
        {
            get
            {
                // Creates the agent on the first read and returns the same one afterwards.
                return _brokerRequestAgent ?? (_brokerRequestAgent = new BrokerRequestAgent());
            }
        }

        /// <summary>
        /// Handed to the broker for intermediate responses, and answers false to each one.
        /// </summary>
        Func<BrokerResponseTask, bool> ResponseFunction = delegate (BrokerResponseTask response)
        {
            return false;
        };

        public bool GetCapability()
        {
            bool isCapable = true;
            Logger.Log(Logger.LogSeverity.Info, "=========SchedulePaperDisplayHandler: GetCapability=======> enter the function");
            // IsRS2 is called before the try block, so an exception from it reaches
            // GetCapability's caller instead of giving false.
            if (IsRS2())
            {
                Logger.Log(Logger.LogSeverity.Info, "The OS is RS2, night mode is not supported on this machine, return false;");
                return false;
            }

            try
            {
                var contractName = CTempContractConstants.Get.ContractName;
                var contractCommandName = CTempContractConstants.Get.CommandNameGetCapability;
                var request = new ContractRequest() { Name = contractName, Command = new ContractCommandRequest() { Name = contractCommandName, Parameter = null } };
                // Result blocks until SendRequest finishes. SendRequest gives null on timeout or
                // on any error.
                var response = SendRequest(request).Result;
                if (response == null)
                {
                    Logger.Log(Logger.LogSeverity.Info, "=========SchedulePaperDisplayHandler: GetCapability=======> no BrokerResponse for Capability, return false ");
                    isCapable  = false;
                    return false;
                }
                
                // Reads Task, ContractResponse, Response and Data without null checks. A null
                // anywhere in that chain throws, and the outer catch returns false.
                var capabilityResponse = Serializer.Deserialize<VisionProtectionContract.CapabilityResponse>(response.Task.ContractResponse.Response.Data);
                var capabilityList = capabilityResponse.List.Items;
               
                if (!capabilityList.Any())
                {
                    Logger.Log(Logger.LogSeverity.Info, "=========SchedulePaperDisplayHandler: GetCapability=======> no items in  CapabilityList , return false ");
                    isCapable = false;
                    return false;
                }
                
                var value = capabilityList.FirstOrDefault(
                    o => o.key.Equals(CTempContractConstants.Get.VarFeatureSupported, StringComparison.OrdinalIgnoreCase));
                // bool.Parse accepts only true or false, in any letter case. For example, "True"
                // gives true, but "1" throws FormatException, which the outer catch turns into
                // false.
                isCapable = (value != null) && bool.Parse(value.value);
                if(!isCapable)
                {
                    Logger.Log(Logger.LogSeverity.Info, "=========SchedulePaperDisplayHandler: GetCapability=======> no item for the key VarFeatureSupported or its vaule is false, return false ");
                    isCapable = false;
                    return false;
                }
                
                // If the registry key does not exist, OpenSubKey returns null and GetValue throws.
                // This inner catch swallows that, so a missing key counts as not scheduled.
                try
                {
                    // query the value of the key IsScheduled
                    string registryPath = @"SOFTWARE\Evritra\ImController\PluginData\EvritraVisionProtectionPlugin";
                    RegistryKey pluginDataKey = Registry.CurrentUser.OpenSubKey(registryPath);
                    var isScheduledValue = pluginDataKey.GetValue("IsScheduled");
                    pluginDataKey.Dispose();
                    // Compares the value's text form without regard to case, so a stored "true" or
                    // "True" both stop the check here.
                    if (isScheduledValue != null && isScheduledValue.ToString().Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=========SchedulePaperDisplayHandler: GetCapability=======> the value of IsSchedule is True, meaning that user has knowm this feture, return false ");
                        isCapable  = false;
                        return false;
                    };

                }
                catch (Exception)
                {
                }

                
                {
                    // check if the uap is installed, if not, return false 
                    if (!Directory.Exists(PathConfig.EvritraSettingsDataFolder))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=========SchedulePaperDisplayHandler: GetCapability=======> uap user data folder does not exist, meaning that uap is uninstalled, return false.");
                        isCapable = false;
                        return false;
                    }
                }

                
               
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Info, "=========SchedulePaperDisplayHandler: GetCapability=======> exception thown, return false");
                return false;
            }
             
           
            // Reaching this line means every check passed, so isCapable is true.
            return isCapable;
        }

        /// <summary>
        /// Builds "major.minor.build.UBR" from registry values and compares it with 10.0.15002. For
        /// example, 10.0.15002.0 counts as at or above it, because the limit's unset revision
        /// compares as -1. A missing value leaves an empty part in the string, and the Version
        /// constructor then throws.
        /// </summary>
        public bool IsRS2()
        {
            RegistryKey windowsVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
        
            var CurrentMajorVersionNumber = windowsVersionKey.GetValue("CurrentMajorVersionNumber");
            var CurrentMinorVersionNumber = windowsVersionKey.GetValue("CurrentMinorVersionNumber");
            var CurrentBuildNumber = windowsVersionKey.GetValue("CurrentBuildNumber");
            var UBR = windowsVersionKey.GetValue("UBR");
            windowsVersionKey.Dispose();
            var VersionCode = $"{CurrentMajorVersionNumber}.{CurrentMinorVersionNumber}.{CurrentBuildNumber}.{UBR}";

            Version CurrentWindowsVersion = new Version(VersionCode);
            Version version = new Version("10.0.15002");

            bool isRs2 = CurrentWindowsVersion >= version;
            Logger.Log(Logger.LogSeverity.Info, "The current version of OS is:" + VersionCode);
            return isRs2;
        }

       


        /// <summary>
        /// The token cancels after 30 seconds. MakeRequestAsync gives the request task, and
        /// awaiting its ResponseRetreivalTask gives the final response. Any exception, cancellation
        /// included, leaves the result null.
        /// </summary>
        async private Task<BrokerResponse> SendRequest(ContractRequest request)
        {
            BrokerResponse finalResponse = null;

            try
            {
                CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var requestTask = await BrokerRequestAgent.MakeRequestAsync(request, ResponseFunction, cts.Token);

                finalResponse = await requestTask.ResponseRetreivalTask;
            }

            catch (Exception)
            {
            }



            return finalResponse;
        }
    }
}
