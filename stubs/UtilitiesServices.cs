// Stand-in for the host's SDK utilities (Evritra.Modern.Utilities.Services): the XML serializer
// and the logger that every plug-in shares.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        /// <summary>
        /// XmlSerializer into a string; the declaration says utf-16, as a string writer does.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Throws on text that does not parse as T.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Debug,
            Info,
            Error
        }

        private static readonly string[] Names = new string[3];

        public static bool IsLoggingEnabled { get; set; }

        /// <summary>
        /// Names the log that messages of this severity go to.
        /// </summary>
        public static void Setup(LogSeverity severity, string name)
        {
            Names[(int)severity] = name;
        }

        /// <summary>
        /// Writes one line to standard error while logging is enabled. The message is formatted
        /// only when args are given, since many messages hold XML or braces. Never throws.
        /// </summary>
        public static void Log(LogSeverity severity, string message, params object[] args)
        {
            try
            {
                if (!IsLoggingEnabled)
                {
                    return;
                }
                var text = args != null && args.Length > 0 ? string.Format(message, args) : message;
                Console.Error.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, severity, Names[(int)severity] ?? Names[(int)LogSeverity.Info], text);
            }
            catch (Exception)
            {
            }
        }
    }
}
