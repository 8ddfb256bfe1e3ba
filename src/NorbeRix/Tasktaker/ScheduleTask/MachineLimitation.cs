/*
 * Defines enums for XML-serialized task data: the two task types and the recorded user-action
 * outcomes. Their XmlEnum names pin the text written to XML, so renaming a member keeps the XML
 * the same. FeatureStatus has no XmlEnum attributes, so its XML text would follow the member names
 * as they stand, including UserKoowIt.
 */
using System.Xml.Serialization;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask
{
    public enum TaskTypeEnum
    {
        [XmlEnum(Name = "SendContract")]
        SendContract,
        [XmlEnum(Name = "SendToast")]
        SendToast
    }


    public enum UserActionEnum
    {
        [XmlEnum(Name = "Failure")]
        Failure,
        [XmlEnum(Name = "NotSupport")]
        NotSupport,
        [XmlEnum(Name = "Timeout")]
        Timeout,
        [XmlEnum(Name = "Unknown")]
        Unknown,
        [XmlEnum(Name = "ContractSent")]
        ContractSent,
        [XmlEnum(Name = "BrandNotAvailable")]
        BrandNotAvailable,
        [XmlEnum(Name = "ToastSent")]
        ToastSent,
        [XmlEnum(Name = "Button1")]
        Button1,
        [XmlEnum(Name = "Button2")]
        Button2,
        [XmlEnum(Name = "Button3")]
        Button3,
        [XmlEnum(Name = "Button4")]
        Button4,
        [XmlEnum(Name = "Button5")]
        Button5,
        [XmlEnum(Name = "TextClicked")]
        TextClicked,
        [XmlEnum(Name = "Dismiss")]
        Dismiss,
        [XmlEnum(Name = "ApplicationHidden")]
        ApplicationHidden,
    }

    public enum FeatureStatus
    {
        NotCapable,
        UAPUninstalled,
        UserKoowIt,
    }
}
