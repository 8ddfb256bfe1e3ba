/*
 * Reads a signed XML resource file of toast messages and returns the title, text and button label
 * for the color temperature notification in the current UI language. GetString calls GetMessages,
 * which accepts the file only when CertificateValidator passes its signature. GetMessages then
 * deserializes the file into the Messages, Message and Description classes below. GetString picks
 * the Description whose lang attribute fits the UI culture, falling back to Portuguese or English.
 * The helper is a single shared instance held by a nested class.
 */
using Evritra.Modern.Plugins.NorbeRix.Tools;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Validation;
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast
{
    public class MessageReadHelper
    {
        private MessageReadHelper() { }

        public static MessageReadHelper GetInstance()
        {
            return SingletonNested.instance;
        }

        /// <summary>
        /// Deserializes only when the signature check passes. Otherwise it returns default and
        /// leaves isSignedByEvritra false. Read or parse failures are logged and also give
        /// default.
        /// </summary>
        private T GetMessages<T>(string filePath, out bool isSignedByEvritra)
        {
            T messages = default(T);
            isSignedByEvritra = false;
            try
            {
                IFileReader reader = new FileReader();
                // FileReader returns an empty string for a missing or unreadable file. LoadXml
                // then throws on that empty string, and the catch below turns it into default.
                var str = reader.ReadFile(filePath, true);

                XmlDocument xDoc = new XmlDocument();
                // With no resolver, external DTDs and entities named in the file are not fetched
                // while it is loaded.
                xDoc.XmlResolver = null;
                // Signature checks run over the exact text that was signed. Without preserved
                // whitespace, a correctly signed file would fail validation.
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(str);
                if (new CertificateValidator().IsXmlValid(xDoc))
                {
                    isSignedByEvritra = true;
                    // Deserializes from the original string, not from xDoc, once the signature has
                    // passed.
                    messages = Evritra.Modern.Utilities.Services.Serializer.Deserialize<T>(str);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "------MessageReadHelper.GetMessages()---------->Exception when try to get the Messages object from xml file. File path: " + filePath);
            }
            return messages;
        }

        public string[] GetString(string resourceFilePath)
        {
            // These three empty strings are returned when no usable description is found. That
            // differs from the null returned below for a file that is unsigned or unreadable.
            string[] strs = new string[3] { "", "", "" };

            var culture = Thread.CurrentThread.CurrentUICulture;
            var lang = culture.Name;
            var iso = culture.TwoLetterISOLanguageName;

            Description messageFound = null;

            const string notification = "ColorTemperatureChange";
            try
            {
                bool isSignedByEvritra = false;
                var messages = GetMessages<Messages>(resourceFilePath, out isSignedByEvritra);
                // Callers must tell null (file not accepted) apart from an array of empty strings
                // (file accepted but nothing matched).
                if (!isSignedByEvritra || messages == null)
                {
                    return null;
                }
                var message = messages.Message.Where(p => p.Notification == notification).FirstOrDefault();

                if (message != null)
                {
                    // Matches by substring of the two-letter ISO code. Take a UI culture of pt-BR,
                    // with descriptions for pt and pt-BR: both match, so the exact pt-BR is
                    // chosen. With pt-AO there is no exact match, so the plain pt entry is used.
                    var results = message.Descriptions.ToList().FindAll(x => x.Lang.IndexOf(iso, StringComparison.OrdinalIgnoreCase) != -1);
                    if (results != null && results.Count > 0)
                    {
                        if (results.Count > 1)
                        {
                            messageFound = results.Find(x => x.Lang.Equals(lang, StringComparison.OrdinalIgnoreCase));
                            if (messageFound == null)
                            {
                                if (iso.ToLower() == "pt")
                                {
                                    messageFound = message.Descriptions.ToList().Find(x => x.Lang.Equals("pt", StringComparison.OrdinalIgnoreCase));
                                }
                                else
                                {
                                    messageFound = message.Descriptions.ToList().Find(x => x.Lang.Equals("en", StringComparison.OrdinalIgnoreCase));
                                }
                            }
                        }
                        else
                        {
                            messageFound = results[0];
                        }
                    }
                    else
                    {
                        // No description contains the ISO code, so English is used. If the
                        // notification itself is missing, messageFound stays null and the empty
                        // array is returned.
                        messageFound = message.Descriptions.ToList().Find(x => x.Lang.Equals("en", StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "------MessageReadHelper.GetString()---------->Exception caught when get localized string");
                // GetMessages handles its own errors, so what reaches this catch comes from the
                // selection above. An example is a null Descriptions array or a null lang
                // attribute. Such errors are replaced by a general Exception.
                throw new Exception("MultiLanguagueAgent.GetString(): Exception caught when get strings");
            }

            // A description is only used when both its text and its button label are non-blank.
            // Otherwise all three strings stay empty.
            if (messageFound != null && !string.IsNullOrWhiteSpace(messageFound.Button) && !string.IsNullOrWhiteSpace(messageFound.Text))
            {
                //Title can not be localized, since xml file is not located in package
                if (lang.Equals("zh-cn", StringComparison.OrdinalIgnoreCase))
                {
                    // The title depends on the full culture name. Only zh-CN gets the Chinese
                    // title; every other culture gets the English one.
                    strs[0] = "联想设置中心";
                }
                else
                {
                    strs[0] = "Evritra Settings";
                }

                strs[1] = messageFound.Text;
                strs[2] = messageFound.Button;
                Logger.Log(Logger.LogSeverity.Info, "------MessageReadHelper.GetString()---------->Successfully got the strings, title: " + strs[0] + ", text: " + strs[1] + ",text: " + strs[2]);
            }

            return strs;
        }

        /// <summary>
        /// The CLR runs a type's initializer only once, so every GetInstance call returns the same
        /// object, even across threads.
        /// </summary>
        private class SingletonNested { internal static readonly MessageReadHelper instance = new MessageReadHelper(); }
    }

    /// <summary>
    /// Matches a ToastMessages root holding repeated Message elements, none of them in an XML
    /// namespace.
    /// </summary>
    [XmlRoot(ElementName = "ToastMessages", Namespace = null)]
    public sealed class Messages
    {
        [XmlElement("Message")]
        public Message[] Message { get; set; }
    }

    [XmlRoot(ElementName = "Message", Namespace = null)]
    public sealed class Message
    {
        [XmlElement("Notification")]
        public string Notification { get; set; }

        /// <summary>
        /// Descriptions is a wrapper element whose child elements each become one Description.
        /// </summary>
        [XmlArray("Descriptions")]
        public Description[] Descriptions { get; set; }
    }

    [XmlRoot(ElementName = "Description", Namespace = null)]
    public sealed class Description
    {
        /// <summary>
        /// lang and button are read from attributes. The element's own text content becomes Text.
        /// </summary>
        [XmlAttribute("lang")]
        public string Lang { get; set; }

        [XmlAttribute("button")]
        public string Button { get; set; }

        [XmlText]
        public string Text { get; set; }
    }
}
