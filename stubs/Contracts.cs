// Stand-in for the contract names and data models of the host and of the other plug-ins that this
// plug-in talks to through the broker: the system events, the app-promotion contract it serves,
// the settings app's request, the machine information contract and the vision protection contract.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.Modern.CoreTypes.Events.SystemEvent
{
    public class SystemEventConstants
    {
        public static SystemEventConstants Get { get; } = new SystemEventConstants();

        public string SystemEventMonitorName => "Evritra.Modern.CoreTypes.Events.SystemEvent";
        public string UserLoginTriggerName => "UserLogin";
    }
}

namespace Evritra.Modern.Contracts.EvritraAppPromotion
{
    public class EvritraAppPromotionContractConstants
    {
        public static EvritraAppPromotionContractConstants Get { get; } = new EvritraAppPromotionContractConstants();

        public string ContractName => "Evritra.Modern.Contracts.EvritraAppPromotion";
        public string ContractVersion => "1.0.0.0";
        public string CommandNameSendToastNotification => "SendToastNotification";
        public string CommandNameSendToastCallback => "SendToastCallback";
        public string DataTypeSendToastNotification => "SendToastNotificationResponse";
        public string DataTypeSendToastCallback => "SendToastCallbackResponse";
    }

    public class CommonResponse
    {
        public string ErrorCode { get; set; }
    }
}

namespace Evritra.Modern.Contracts.EvritraSettingsApp
{
    /// <summary>
    /// The settings app's key and value list, e.g. a toast's activation arguments.
    /// </summary>
    public class EvritraSettingsAppRequest
    {
        public EvritraSettingsAppRequest()
        {
            List = new SettingsList();
        }

        [XmlElement("SettingsList")]
        public SettingsList List { get; set; }
    }

    public class SettingsList
    {
        public SettingsList()
        {
            Items = new List<Item>();
        }

        [XmlElement("Item")]
        public List<Item> Items { get; set; }
    }

    public class Item
    {
        [XmlAttribute("Key")]
        public string Key { get; set; }

        [XmlAttribute("Value")]
        public string Value { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Contracts.SystemInformation
{
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "Evritra.Modern.Contracts.SystemInformation";
        public string CommandNameGetMachineInformation => "Get-MachineInformation";
    }

    /// <summary>
    /// 0 stands for no known brand.
    /// </summary>
    public enum BrandType
    {
        None = 0,
        Evritra,
        Other
    }

    public class MachineInformation
    {
        public BrandType Brand { get; set; }
        public string SubBrand { get; set; }
        public string Family { get; set; }
    }
}

namespace VisionProtectionContract
{
    public class CTempContractConstants
    {
        public static CTempContractConstants Get { get; } = new CTempContractConstants();

        public string ContractName => "Evritra.Modern.Contracts.VisionProtection";
        public string CommandNameGetCapability => "Get-Capability";
        public string VarFeatureSupported => "FeatureSupported";
    }

    public class CapabilityResponse
    {
        public CapabilityResponse()
        {
            List = new CapabilityList();
        }

        public CapabilityList List { get; set; }
    }

    public class CapabilityList
    {
        public CapabilityList()
        {
            Items = new List<Capability>();
        }

        [XmlElement("Capability")]
        public List<Capability> Items { get; set; }
    }

    public class Capability
    {
        [XmlAttribute]
        public string key { get; set; }

        [XmlAttribute]
        public string value { get; set; }
    }
}
