// Stand-in for the host's SDK: the ImController client models that a contract request, its
// response and a host event travel in. Plain XmlSerializer classes; a ContractRequest is also an
// element inside WakeUpSchedule.xml and the callback files.
namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        public string Name { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
        public string RequestType { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
    }

    public class ResponseData
    {
        public string Data { get; set; }
        public string DataType { get; set; }
    }

    public class BrokerResponseTask
    {
        public int KeepAliveMinutes { get; set; }
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
        public ContractResponse ContractResponse { get; set; }
    }

    public class BrokerResponse
    {
        public BrokerResponseTask Task { get; set; }
    }

    /// <summary>
    /// A host event, routed by the monitor that raised it and the trigger that fired.
    /// </summary>
    public class EventReaction
    {
        public string MonitorName { get; set; }
        public string TriggerName { get; set; }
    }

    public class EventResponse
    {
        public int KeepAliveMinutes { get; set; }
        public string DataType { get; set; }
        public string Parameter { get; set; }
    }
}
