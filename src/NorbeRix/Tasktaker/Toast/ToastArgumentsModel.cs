/*
 * These types map the toast resource XML for XmlSerializer. The root ToastArgumentsModel element
 * holds a SettingsList and a ResourceList, and each ResourceStringModel inside the list carries
 * activation area and type, optional page, return-to-plugin and action strings, and a list of
 * key/text strings. Constructors create every nested object and list, so an element missing from
 * the XML leaves an empty collection rather than null.
 */
using Evritra.Modern.Contracts.EvritraSettingsApp;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast
{
    /// <summary>
    /// With no element name given, the root element is named after the class, ToastArgumentsModel.
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public sealed class ToastArgumentsModel
    {
        public ToastArgumentsModel()
        {
            SettingsList = new SettingsList();
            ResourceList = new ResourceStringModelList();
        }

        [XmlElement("SettingsList", Form = XmlSchemaForm.Unqualified)]
        public SettingsList SettingsList { get; set; }

        [XmlElement("ResourceList", Form = XmlSchemaForm.Unqualified)]
        public ResourceStringModelList ResourceList { get; set; }
    }

    public sealed class ResourceStringModelList
    {
        public ResourceStringModelList()
        {
            Items = new List<ResourceStringModel>();
        }

        /// <summary>
        /// Because the list has XmlElement and no wrapper, ResourceStringModel elements sit
        /// directly inside ResourceList. Two such elements give Items.Count 2.
        /// </summary>
        [XmlElement("ResourceStringModel", Form = XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<ResourceStringModel> Items { get; set; }
    }

    [XmlType(AnonymousType = true)]
    public sealed class ResourceStringModel
    {
        public ResourceStringModel()
        {
            ResourceStringList = new ResourceStringList();
        }

        /// <summary>
        /// Enum values are matched by member name, and text that matches no member makes
        /// deserialization throw.
        /// </summary>
        [XmlElement(ElementName = "ActivationArea")]
        public ActivationAreaEnum ActivationArea { get; set; }

        [XmlElement(ElementName = "ActivationType")]
        public ActivationTypeEnum ActivationType { get; set; }

        [XmlElement(ElementName = "PageName", IsNullable = true)]
        public string PageName { get; set; }

        [XmlElement(ElementName = "ReturnToPlugin", IsNullable = true)]
        public string ReturnToPlugin { get; set; }

        [XmlElement(ElementName = "Action", IsNullable = true)]
        public string Action { get; set; }

        /// <summary>
        /// This is a public field rather than a property, but XmlSerializer still reads it.
        /// </summary>
        [XmlElement(ElementName = "ResourceStringList")]
        public ResourceStringList ResourceStringList;
    }

    [XmlType(AnonymousType = true)]
    public sealed class ResourceStringList
    {
        public ResourceStringList()
        {
            List = new List<ResourceString>();
        }

        /// <summary>
        /// ResourceString elements repeat directly inside ResourceStringList with no extra wrapper.
        /// </summary>
        [XmlElement("ResourceString", Form = XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<ResourceString> List { get; set; }
    }

    [XmlType(AnonymousType = true)]
    public sealed class ResourceString
    {
        /// <summary>
        /// For example, &lt;ResourceString Key="Title"&gt;Hi&lt;/ResourceString&gt; gives Key
        /// "Title" and Value "Hi".
        /// </summary>
        [XmlAttribute(AttributeName = "Key")]
        public string Key { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
