/*
 * Defines the XML shape of the schedule record store and a singleton entry point that runs the
 * schedule agent. A ScheduleRecordList root holds ScheduleRecord elements, and each record holds
 * an OperationList of OperationObj entries. The DateTimeOffset values are serialized through
 * string properties, which write empty text while the value is DateTimeOffset.MinValue.
 * ScheduleTask.GetInstance hands out one shared instance, whose DoTask runs ScheduleAgent.Execute
 * on the caller's thread and then returns a keep-alive response.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask
{
    /// <summary>
    /// Root element that lists every ScheduleRecord directly beneath it, with no wrapper, and
    /// carries LastToastDatetime as an attribute.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false, ElementName = "ScheduleRecordList")]
    public class ScheduleRecordList
    {
        public ScheduleRecordList()
        {
            List = new List<ScheduleRecord>();
        }

        [System.Xml.Serialization.XmlElementAttribute("ScheduleRecord", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public System.Collections.Generic.List<ScheduleRecord> List { get; set; }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public System.DateTimeOffset LastToastDatetime { get; set; }

        /// <summary>
        /// Writes LastToastDatetime as a root attribute. The text is empty while the value is
        /// DateTimeOffset.MinValue, and otherwise uses Constants.DateTimeFormat in the invariant
        /// culture. When read back, empty or whitespace text leaves the value unchanged, and other
        /// text goes through DateTimeOffset.Parse.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("LastToastDatetime")]
        public string XmlDateCreatedDoNotUse
        {
            get
            {
                string xmlDateCreated = string.Empty;

                // Only set the value if it has been defined
                if (LastToastDatetime != DateTimeOffset.MinValue)
                {
                    xmlDateCreated = LastToastDatetime.ToString(Constants.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
                return xmlDateCreated;
            }

            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                    LastToastDatetime = DateTimeOffset.Parse(value);
            }
        }

    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ScheduleRecord
    {
        /// <summary>
        /// A new record starts with an empty OperationList, so its Items can be appended to at
        /// once.
        /// </summary>
        public ScheduleRecord()
        {
            OperationList = new OperationList();
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "friendlyName")]
        public string FriendlyName { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "taskType")]
        public TaskTypeEnum TaskType { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("OperationList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public OperationList OperationList { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public sealed class OperationList
    {

        public OperationList()
        {
            Items = new List<OperationObj>();
        }

        [System.Xml.Serialization.XmlElementAttribute("OperationObj", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public System.Collections.Generic.List<OperationObj> Items { get; set; }
    }

    /// <summary>
    /// One operation entry: rangeNumber is stored as an attribute, while OperateDatetime and
    /// UserAction are child elements.
    /// </summary>
    public sealed class OperationObj
    {
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "rangeNumber")]
        public
        int RangeNumber { get; set; }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public System.DateTimeOffset OperateDatetime { get; set; }

        /// <summary>
        /// Follows the same rules as the LastToastDatetime text but is written as an element, so an
        /// unset OperateDatetime appears as an empty OperateDatetime element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("OperateDatetime", IsNullable = true)]
        public string XmlDateCreatedDoNotUse
        {
            get
            {
                string xmlDateCreated = string.Empty;
                // Only set the value if it has been defined
                if (OperateDatetime != DateTimeOffset.MinValue)
                {
                    xmlDateCreated = OperateDatetime.ToString(Constants.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
                return xmlDateCreated;
            }

            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                    OperateDatetime = DateTimeOffset.Parse(value);
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "UserAction")]
        public UserActionEnum UserAction { get; set; }
    }
    /// <summary>
    /// The private constructor and the Lazy field make GetInstance the only way to obtain an
    /// instance. In its default mode, Lazy creates that instance once, even if several threads ask
    /// for it at the same time.
    /// </summary>
    public class ScheduleTask
    {
        private ScheduleTask()
        {
        }

        public static ScheduleTask GetInstance()
        {
            return instanceWrapper.Value;
        }

        /// <summary>
        /// HandleScheduleTask runs to completion before anything is returned, so the returned task
        /// is already finished. The response has no text and asks for int.MaxValue keep-alive
        /// minutes.
        /// </summary>
        public async Task<HandlerResponse> DoTask(TriggerType triggerType)
        {
            var durationInMinutes = int.MaxValue;
            HandleScheduleTask();
            return await Task.FromResult(new HandlerResponse { Response = "", HasResponse = false, KeepAliveMinutes = durationInMinutes, HasKeepAliveMinutes = true });
        }


        private void HandleScheduleTask()
        {
            Logger.Log(Logger.LogSeverity.Info, "======ScheduleTask: enter HandleScheduleTask=========>");

            // A fresh ScheduleAgent is created on every call rather than being kept on the
            // singleton.
            ScheduleAgent scheduleAgent = new ScheduleAgent();
            // Exceptions from Execute are logged and not rethrown, so a trigger always gets its
            // response.
            try
            {
                scheduleAgent.Execute();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "======ScheduleTask: HandleScheduleTask=========> Exception caught when execute the scheduled task: " + ex.Message);
            }
        }

        private static Lazy<ScheduleTask> instanceWrapper = new Lazy<ScheduleTask>(() => { return new ScheduleTask(); });
    }
}
