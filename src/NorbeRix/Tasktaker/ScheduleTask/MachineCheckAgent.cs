/*
 * Decides whether the current machine is allowed by one rank's entry in a machine limitation list,
 * and defines XML shapes for scheduled task start times. GetAvailabilityOfMachine first calls
 * GetMachineBrand. GetMachineBrand sends a synchronous machine-information contract through
 * PutRequest and the lazily created BrokerRequestAgent, waits briefly, and deserializes the reply
 * into a brand, sub-brand and family. Only when that succeeds does GetAvailabilityOfMachine find
 * the list entry with a matching Rank and compare its include items against those three values.
 * Timeouts, empty replies, missing entries and exceptions all come back to the caller as false
 * rather than as an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask
{
    public class MachineCheckAgent
    {
        /// <summary>
        /// Created on first access and then kept, so every request from this instance goes through
        /// the same BrokerRequestAgent.
        /// </summary>
        private BrokerRequestAgent BrokerRequestAgent
        {
            get { return _brokerRequestAgent ?? (_brokerRequestAgent = new BrokerRequestAgent()); }
        }

        private BrokerRequestAgent _brokerRequestAgent = null;
        /// <summary>
        /// Handed to MakeRequestAsync with each request, and it answers false for every response
        /// task it is given.
        /// </summary>
        private Func<Evritra.Modern.ImController.ImClient.Models.BrokerResponseTask, bool> ResponseFunction = (response) =>
        {
            return false;
        };


        public MachineCheckAgent()
        {
        }

        /// <summary>
        /// Returns true only if the machine information was read and the entry for rank names the
        /// machine's family, sub-brand or brand in its IncludeItem. A null or empty list, a missing
        /// rank, no matching item or an exception all give false.
        /// </summary>
        public bool GetAvailabilityOfMachine(int rank, MachineLimitationList list)
        {
            var isAvailable = false;
            BrandType brand = 0;
            string subBrand = "none";
            string family = "none";

            // When this returns false the out values keep their defaults of 0 and "none", so they
            // are logged but never matched.
            var brandCheck = GetMachineBrand(out brand, out subBrand, out family);

            Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> brand: " + brand + ", subbrand: " + subBrand + ", family: " + family +
                ", successfully processed? " + brandCheck.ToString());

            if (!brandCheck)
            {
                Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> Machine type has not been processed successfully.");
                isAvailable = false;
                return isAvailable;
            }

            try
            {
                if (list == null || !list.Items.Any())
                {
                    isAvailable = false;
                    return isAvailable;
                }

                Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====>Setting item found, count: " + list.Items.Count);
                // Find returns the first entry with this rank, so a later entry with the same rank
                // is never consulted.
                var limitation = list.Items.Find(s => s.Rank == rank);
                if (limitation == null)
                {
                    Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====>No setting item is found in the machine limitation list for the rank " + rank);
                    isAvailable = false;
                    return isAvailable;
                }

                // Items are tried in order and the loop stops at the first match. For example,
                // with family "Alpha" and an include item " alpha ", the trimmed text matches
                // case-insensitively and the result is true without trying the brand.
                foreach (var includeItem in limitation.IncludeItem)
                {
                    var item = includeItem.Trim();
                    if (family.Equals(item, StringComparison.OrdinalIgnoreCase) || subBrand.Equals(item, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> the machine type(family or brand) is available, break the loop and return true. includeItem = " + includeItem);
                        isAvailable = true;
                        break;
                    }
                    
                    // parse our current string to match the brand- for instance evritra
                    if (!String.IsNullOrWhiteSpace(item))
                    {
                        BrandType brandEnum = 0; 

                        // Each non-blank item is also tried as a BrandType name, ignoring case.
                        // Enum.TryParse also accepts numeric text, so an item such as "2" is
                        // compared with the brand's underlying value.
                        if (Enum.TryParse(item, true, out brandEnum))
                        {
                            if(brandEnum == brand)
                            {
                                Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> the machine type(brand) is available, break the loop and return true. includeItem = " + includeItem);
                                isAvailable = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception during the lookup or the comparisons is logged, and the result
                // becomes false.
                Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> Exception caught when try to check the machine type, set false.");
                isAvailable = false;
            }
            return isAvailable;
        }

        /// <summary>
        /// get the computer type: ideapad/thinkpad/thinkcenter.
        /// </summary>
        private bool GetMachineBrand(out BrandType brand, out String subBrand, out String family)
        {
            // Returns true only after a non-null MachineInformation has been deserialized and
            // copied into the out values; every earlier exit leaves them at 0 and "none".
            var result = false;
            brand = 0;
            subBrand = "none";
            family = "none";

            try
            {
                // Asks for the machine information as a sync command with an empty parameter; the
                // Data text of the reply is later deserialized as MachineInformation.
                var contract = new ContractRequest()
                {
                    Name = ContractConstants.Get.ContractName,
                    Command = new ContractCommandRequest()
                    {
                        Name = ContractConstants.Get.CommandNameGetMachineInformation,
                        RequestType = "sync",
                        Parameter = string.Empty
                    }
                };

                var task = PutRequest(contract);
                // PutRequest catches its own exceptions and returns null, so a failed or cancelled
                // request reaches the null check below rather than throwing here. A request that
                // takes longer than five seconds counts as no information.
                if (!task.Wait(TimeSpan.FromSeconds(5)))
                {
                    return result;
                }

                var response = task.Result;
                // Every link of the reply is checked, so a partial answer returns false instead of
                // throwing.
                if (response == null || response.Task == null || response.Task.ContractResponse == null
                    || response.Task.ContractResponse.Response == null || response.Task.ContractResponse.Response.Data == null)
                {
                    return result;
                }

                var serializedResponse = response.Task.ContractResponse.Response.Data;
                Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> Successfully got the machine information: \n" + serializedResponse);

                MachineInformation machineInformation = null;
                try
                {
                    machineInformation = Serializer.Deserialize<MachineInformation>(serializedResponse);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> Exception caught when deserialize the machine information object.");
                    // A deserialization failure is replaced by a new exception, which the outer
                    // catch below turns into false.
                    throw new Exception("Exception caught when deserialize the machine information object. throw it.");
                }

                if (machineInformation == null)
                {
                    return result;
                }

                brand = machineInformation.Brand;
                subBrand = machineInformation.SubBrand;
                family = machineInformation.Family;

                result = true;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.GetAvailabilityOfMachine=====> Exception caught when get machine type information.");
                result = false;
                return result;
            }

            return result;
        }

        private async Task<BrokerResponse> PutRequest(ContractRequest contract)
        {
            BrokerResponse finalResponse = null;
            try
            {
                // The token passed to MakeRequestAsync cancels after 30 seconds, which is longer
                // than the five-second wait in GetMachineBrand. The request can therefore keep
                // running after that wait has given up, and the source is disposed only after
                // ResponseRetreivalTask has been awaited.
                using (var source = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    // MakeRequestAsync yields a request object, and the reply itself arrives later
                    // through its ResponseRetreivalTask.
                    var brokerRequest = await BrokerRequestAgent.MakeRequestAsync(contract, ResponseFunction, source.Token);
                    finalResponse = await brokerRequest.ResponseRetreivalTask;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, is logged with the contract and command
                // names, and null is returned.
                Logger.Log(Logger.LogSeverity.Info, "=====MachineCheckAgent.PutRequest==Exception caught when sending contract for ===" + contract.Name + "." + contract.Command.Name);
            }

            return finalResponse;
        }
    }
    /// <summary>
    /// Root element ScheduledTaskStartTimeModel, holding a single FirstWakeupDatetime child that is
    /// written through XmlDateCreatedDoNotUse.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false, ElementName = "ScheduledTaskStartTimeModel")]
    public class ScheduledTaskStartTimeModel
    {
        /// <summary>
        /// Not serialized directly; XmlDateCreatedDoNotUse converts it to and from text, and
        /// DateTimeOffset.MinValue means not set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public System.DateTimeOffset FirstWakeupDatetime { get; set; }

        /// <summary>
        /// Written with Constants.DateTimeFormat in the invariant culture, and empty while
        /// FirstWakeupDatetime is DateTimeOffset.MinValue. On reading, empty or whitespace text
        /// leaves FirstWakeupDatetime unchanged. Other text goes through DateTimeOffset.Parse,
        /// which throws if it cannot parse it.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("FirstWakeupDatetime", IsNullable = true)]
        public string XmlDateCreatedDoNotUse
        {
            get
            {
                string xmlDateCreated = string.Empty;

                // Only set the value if it has been defined
                if (FirstWakeupDatetime != DateTimeOffset.MinValue)
                {
                    xmlDateCreated = FirstWakeupDatetime.ToString(Constants.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
                return xmlDateCreated;
            }

            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                    FirstWakeupDatetime = DateTimeOffset.Parse(value);
            }
        }
    }

    /// <summary>
    /// Writes each ScheduledTaskStartTime element directly under the parent, with no wrapping
    /// element, because the list carries XmlElement rather than XmlArray.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ScheduledTaskStartTimeList
    {
        /// <summary>
        /// Starts with an empty list, so a new instance can be added to without a null check.
        /// </summary>
        public ScheduledTaskStartTimeList()
        {
            List = new System.Collections.Generic.List<ScheduledTaskStartTime>();
        }

        [System.Xml.Serialization.XmlElementAttribute("ScheduledTaskStartTime", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public System.Collections.Generic.List<ScheduledTaskStartTime> List { get; set; }
    }

    /// <summary>
    /// Serialized as one element in which Key becomes the Key attribute and Value becomes the
    /// element's text. For example, Key "k" with Value "v" gives an element with Key set to k that
    /// contains the text v.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ScheduledTaskStartTime
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "Key")]
        public string Key { get; set; }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }
    }
}
