using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback
{
    /// <summary>
    /// Root of a callback file: the mappings from a toast's buttons to the contracts sent when the
    /// user picks one. Each ToastMapping element sits directly under the root.
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "ToastCallbackMappingList")]
    public class ToastCallbackMappingList
    {
        public ToastCallbackMappingList()
        {
            ToastMappingList = new List<ToastCallbackMapping>();
        }

        [XmlElement("ToastMapping", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<ToastCallbackMapping> ToastMappingList { get; set; }
    }

    [XmlType(AnonymousType = true)]
    public class ToastCallbackMapping
    {
        public ToastCallbackMapping()
        {
            CmdList = new CmdList();
        }

        [XmlElement("CmdList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public CmdList CmdList { get; set; }
    }

    [XmlType(AnonymousType = true)]
    public sealed class CmdList
    {
        public CmdList()
        {
            List = new List<Cmd>();
        }

        [XmlElement("Cmd", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public List<Cmd> List { get; set; }
    }

    /// <summary>
    /// One user answer, named as the toast reports it (button1, app-defined-string, timeout...),
    /// and the contracts it sends.
    /// </summary>
    public sealed class Cmd
    {
        public Cmd()
        {
            Callback = new Callback();
        }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlElement("Callback", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public Callback Callback { get; set; }
    }

    public sealed class Callback
    {
        public Callback()
        {
            ContractList = new ContractList();
        }

        [XmlElement("ContractList", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public ContractList ContractList { get; set; }
    }
}
