/*
 * Maps toast activation types and clickable areas to lowercase XML names. Serialized text
 * therefore reads "foreground", "button1" and so on, and those names stay fixed even if the
 * members are renamed.
 */
using System.Xml.Serialization;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast
{
    public enum ActivationTypeEnum
    {
        [XmlEnum(Name = "foreground")]
        foreground,
        [XmlEnum(Name = "background")]
        background,
        [XmlEnum(Name = "protocol")]
        protocol
    }

    public enum ActivationAreaEnum
    {
        [XmlEnum(Name = "title")]
        title,
        [XmlEnum(Name = "text")]
        text,
        [XmlEnum(Name = "button1")]
        button1,
        [XmlEnum(Name = "button2")]
        button2,
        [XmlEnum(Name = "button3")]
        button3,
        [XmlEnum(Name = "button4")]
        button4,
        [XmlEnum(Name = "button5")]
        button5,
    }
}
