/*
 * Describes the XML layout of a task schedule for XmlSerializer. A root TaskScheduleModel holds
 * repeated TaskObject elements. Each task has a Property block and lists of contract requests,
 * protocol entries and additional handlers, and each list entry carries an isCapable attribute.
 * Constructors create every child object and list up front, so an element missing from the XML
 * leaves an empty object rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.Modern.ImController.ImClient.Models;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask
{
    /// <summary>
    /// The element name is fixed as TaskScheduleModel with no namespace, so documents must use that
    /// exact root.
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "TaskScheduleModel")]
    public class TaskScheduleModel
    {
        public TaskScheduleModel()
        {
            List = new List<TaskObject>();
        }
        /// <summary>
        /// Because XmlElement is on a list, items appear directly as repeated TaskObject children
        /// with no wrapper element.
        /// </summary>
        [XmlElement("TaskObject", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<TaskObject> List { get; set; }
    }

    [XmlType(AnonymousType = true)]
    public class TaskObject
    {
        /// <summary>
        /// XmlSerializer calls this constructor before it reads child elements, so sections missing
        /// from the XML stay as empty, non-null objects.
        /// </summary>
        public TaskObject()
        {
            Property = new Property();
            ContractList = new ContractList();
            ProtocalList = new ProtocalList();
            AdditionalHandlerList = new AdditionalHandlerList();
        }

        /// <summary>
        /// With IsNullable true, a null member is written as an element with xsi:nil="true" instead
        /// of being left out.
        /// </summary>
        [XmlElement("Property", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
            IsNullable = true)]
        public Property Property { set; get; }

        [XmlElement("ContractList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
           IsNullable = true)]
        public ContractList ContractList { set; get; }

        [XmlElement("ProtocalList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
           IsNullable = true)]
        public ProtocalList ProtocalList { set; get; }

        [XmlElement("AdditionalHandlerList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
           IsNullable = true)]
        public AdditionalHandlerList AdditionalHandlerList { set; get; }
    }


    [XmlType(AnonymousType = true)]
    public class Property
    {
        public Property()
        {
            MachineLimitationList = new MachineLimitationList();
        }

        [XmlElement(ElementName = "FriendlyName")]
        public string FriendlyName { set; get; }

        [XmlElement(ElementName = "TaskType")]
        public TaskTypeEnum TaskType { set; get; }
        
        /// <summary>
        /// These offsets sit inside a wrapper element. For example,
        /// &lt;OffsetArrayList&gt;&lt;Offset&gt;5&lt;/Offset&gt;&lt;Offset&gt;10&lt;/Offset&gt;&lt;/OffsetArrayList&gt;
        /// gives {5, 10}.
        /// </summary>
        [XmlArray("OffsetArrayList")]
        [XmlArrayItem("Offset")]
        public int[] Offset { set; get; }
        
        /// <summary>
        /// This is kept as raw text, not a bool, so callers have to interpret its value themselves.
        /// </summary>
        [XmlElement(ElementName = "IsMachineLimitationAvailable")]
        public string IsMachineLimitationAvailable { set; get; }

        [XmlElement("MachineLimitationList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
           IsNullable = true)]
        public MachineLimitationList MachineLimitationList { set; get; }
    }

    public sealed class MachineLimitationList
    {
        public MachineLimitationList()
        {
            Items = new List<MachineLimitation>();
        }

        /// <summary>
        /// Like the task list, these items are repeated MachineLimitation elements with no extra
        /// wrapper.
        /// </summary>
        [XmlElement("MachineLimitation", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<MachineLimitation> Items { get; set; }
    }

    public sealed class MachineLimitation
    {
        public MachineLimitation()
        {

        }

        /// <summary>
        /// Rank is read from an attribute and must parse as an int, or deserialization fails.
        /// </summary>
        [XmlAttribute(AttributeName = "Rank")]
        public int Rank { set; get; }

        /// <summary>
        /// Include and exclude entries are string arrays, each inside its own IncludeList or
        /// ExcludeList wrapper.
        /// </summary>
        [XmlArray("IncludeList")]
        [XmlArrayItem("Include")]
        public string[] IncludeItem { set; get; }

        [XmlArray("ExcludeList")]
        [XmlArrayItem("Exclude")]
        public string[] ExcludeItem { set; get; }
    }



    [XmlType(AnonymousType = true)]
    public sealed class ContractList
    {
        public ContractList()
        {
            Items = new List<ContractRequestWrapper>();
        }

        [XmlElement("ContractRequestWrapper", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<ContractRequestWrapper> Items { get; set; }
    }

    public sealed class ContractRequestWrapper
    {
        /// <summary>
        /// With IsNullable false, a null Request is left out of the output instead of being written
        /// as nil. The constructor's default keeps it non-null after reading.
        /// </summary>
        [XmlElement("ContractRequest", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public ContractRequest Request { get; set; }

        /// <summary>
        /// The isCapable attribute is stored as a plain string and is not validated here.
        /// </summary>
        [XmlAttribute(AttributeName = "isCapable")]
        public string IsCapable { set; get; }

        public ContractRequestWrapper()
        {
            Request = new ContractRequest();
        }

    }


    [XmlType(AnonymousType = true)]
    public sealed class ProtocalList
    {
        public ProtocalList()
        {
            Items = new List<ProtocalWrapper>();
        }

        [XmlElement("ProtocalWrapper", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<ProtocalWrapper> Items { get; set; }

    }

    public sealed class ProtocalWrapper
    {
        /// <summary>
        /// This is a public field rather than a property, and XmlSerializer handles it the same
        /// way.
        /// </summary>
        [XmlElement("Protocal", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public Protocal Protocal;

        [XmlAttribute(AttributeName = "isCapable")]
        public string IsCapable { set; get; }

        public ProtocalWrapper()
        {
            Protocal = new Protocal();

        }
    }

    public sealed class Protocal
    {
        public Protocal()
        {

        }

        /// <summary>
        /// The key comes from an attribute and the value from the element text. For example,
        /// &lt;Protocal Key="a"&gt;b&lt;/Protocal&gt; gives Key "a" and Value "b".
        /// </summary>
        [XmlAttribute]
        public string Key { set; get; }

        [XmlText]
        public string Value { set; get; }
    }

    [XmlType(AnonymousType = true)]
    public sealed class AdditionalHandlerList
    {
        public AdditionalHandlerList()
        {
            Items = new List<AdditionalHandlerWrapper>();
        }

        [XmlElement("AdditionalHandlerWrapper", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
           IsNullable = true)]
        public List<AdditionalHandlerWrapper> Items { get; set; }

    }

    public sealed class AdditionalHandlerWrapper
    {
        /// <summary>
        /// This follows the same wrapper pattern as ProtocalWrapper: a public field that the
        /// constructor pre-fills, plus an isCapable string attribute.
        /// </summary>
        [XmlElement("AdditionalHandler", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
            IsNullable = true)]
        public AdditionalHandler AdditionalHandler;

        [XmlAttribute(AttributeName = "isCapable")]
        public string IsCapable { set; get; }

        public AdditionalHandlerWrapper()
        {
            AdditionalHandler = new AdditionalHandler();
        }
    }

    public sealed class AdditionalHandler
    {
        public AdditionalHandler()
        {

        }

        [XmlAttribute]
        public string Key { set; get; }

        /// <summary>
        /// As with Protocal, the element text becomes Value and the Key attribute becomes Key.
        /// </summary>
        [XmlText]
        public string Value { set; get; }
    }

    /// <summary>
    /// Constants
    /// </summary>
    static class Constants
    {
        /// <summary>
        /// DateTime Format
        /// </summary>
        internal static readonly string DateTimeFormat = "yyyy-MM-ddTHH:mm:sszzz";

        /// <summary>
        /// DateTime Format
        /// </summary>
        internal static readonly string DateFormat = "yyyy-MM-dd";
    }
}
