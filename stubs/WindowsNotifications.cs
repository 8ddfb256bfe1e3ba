// Stand-in for the Windows notification platform: the WinRT XML DOM that a toast's content is
// built with, and the toast notifier and history of the action center. Showing a toast keeps it in
// the history of its app id for this process and prints its XML to standard output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlElement : IXmlNode
    {
        internal readonly System.Xml.XmlElement Node;

        internal XmlElement(System.Xml.XmlElement node)
        {
            Node = node;
        }

        public string InnerText
        {
            get { return Node.InnerText; }
            set { Node.InnerText = value; }
        }

        public void SetAttribute(string attributeName, string attributeValue)
        {
            Node.SetAttribute(attributeName, attributeValue);
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            // A child that is not an element of this stub fails the cast here, unlike Windows,
            // whose AppendChild takes any IXmlNode, such as a text node.
            Node.AppendChild(((XmlElement)newChild).Node);
            return newChild;
        }
    }

    public class XmlDocument
    {
        private readonly System.Xml.XmlDocument _document = new System.Xml.XmlDocument();

        public void LoadXml(string xml)
        {
            _document.LoadXml(xml);
        }

        public string GetXml()
        {
            return _document.OuterXml;
        }

        public XmlElement CreateElement(string tagName)
        {
            return new XmlElement(_document.CreateElement(tagName));
        }

        /// <summary>
        /// Null when no element matches the XPath.
        /// </summary>
        public IXmlNode SelectSingleNode(string xpath)
        {
            // An XPath that matches a non-element node, such as an attribute or text, gives null
            // in this stub, unlike Windows, which returns that node.
            var node = _document.SelectSingleNode(xpath) as System.Xml.XmlElement;
            return node == null ? null : new XmlElement(node);
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
    }

    public class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId)
        {
            _applicationId = applicationId;
        }

        public void Show(ToastNotification notification)
        {
            ToastNotificationManager.History.Add(_applicationId, notification);
            Console.WriteLine("Toast for \"" + _applicationId + "\": " + notification.Content.GetXml());
        }
    }

    public class ToastNotificationHistory
    {
        private readonly ConcurrentDictionary<string, List<ToastNotification>> _toasts = new ConcurrentDictionary<string, List<ToastNotification>>();

        internal void Add(string applicationId, ToastNotification notification)
        {
            var list = _toasts.GetOrAdd(applicationId, id => new List<ToastNotification>());
            lock (list)
            {
                list.Add(notification);
            }
        }

        public IReadOnlyList<ToastNotification> GetHistory(string applicationId)
        {
            List<ToastNotification> list;
            if (!_toasts.TryGetValue(applicationId, out list))
            {
                return new List<ToastNotification>();
            }
            lock (list)
            {
                return list.ToArray();
            }
        }

        /// <summary>
        /// Removes the toasts of this app id from the action center.
        /// </summary>
        public void Clear(string applicationId)
        {
            List<ToastNotification> list;
            _toasts.TryRemove(applicationId, out list);
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new ToastNotificationHistory();

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }
}
