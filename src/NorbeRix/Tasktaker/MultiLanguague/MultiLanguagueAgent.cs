/*
 * Chooses one localized string from a list of keyed resource entries, based on the current
 * thread's UI culture. The list can come from an XML file under the plugin's Strings folder, which
 * is read through an IFileReader and deserialized into a ResourceStringModel. Lookup first matches
 * on the two-letter language code, then on the full culture name, and otherwise falls back to an
 * "en" entry. Read and deserialize failures turn into a null model, and the lookup then raises one
 * generic exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Plugins.NorbeRix.Tools;
using Evritra.Modern.Utilities.Services.Logging;
using System.Threading;
using System.Globalization;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.MultiLanguague
{
    /// <summary>
    /// Picks a localized string from a resource model according to the current thread UI
    /// culture. The only instance comes from GetInstance.
    /// </summary>
    public class MultiLanguagueAgent
    {
        /// <summary>
        /// The private constructor means the only instance is the one made by the Lazy wrapper,
        /// which builds it on first use and only once across threads.
        /// </summary>
        private MultiLanguagueAgent()
        { }

        public static MultiLanguagueAgent GetInstance()
        {
            return instanceWrapper.Value;
        }

        /// <summary>
        /// The path is the Strings folder under PathConfig.FileFolder plus the given name with
        /// ".xml". For example, "Title" becomes Strings\Title.xml. Any inner exception is replaced
        /// by this method's own exception, which hides the cause.
        /// </summary>
        [Obsolete]
        public string GetString(string resourceFileName)
        {
            string text = "";

            try
            {
                string resourceFolderPath = PathConfig.FileFolder + "\\Strings";
                string resourceFileFullName = resourceFileName + ".xml";
                string resourceFilePath = System.IO.Path.Combine(resourceFolderPath, resourceFileFullName);

                Logger.Log(Logger.LogSeverity.Debug, "===========MultiLanguagueAgent.GetString(): strings file path: " + resourceFilePath);

                ResourceStringModel resourceStringModel = ReadAndDeserializeXmlFileToObject<ResourceStringModel>(resourceFilePath);
                text = GetStringFromResource(resourceStringModel);

            }
            catch (Exception)
            {
                // A file that is missing or malformed gives a null model, which makes
                // GetStringFromResource throw. That exception arrives here and is replaced.
                throw new Exception("MultiLanguagueAgent.GetString(): Exception caught when get strings");
            }
            return text;
        }

        /// <summary>
        /// The result is the Value of the chosen entry. A null model, or a fallback that finds no
        /// "en" key, ends in the catch below and is rethrown as a generic exception.
        /// </summary>
        public string GetStringFromResource(ResourceStringModel model)
        {
            string text = "";
            try
            {
                // Get current CultureInfo
                CultureInfo info = Thread.CurrentThread.CurrentUICulture;
                string curLang = info.Name;
                string curIso = info.TwoLetterISOLanguageName;


                Logger.Log(Logger.LogSeverity.Debug, "===========MultiLanguagueAgent.GetString(): current UI cultrue is ios--> " + curIso + ", lang-->" + curLang);

                ResourceString value = new ResourceString();
                if (model != null)
                {
                    // The match is a case-insensitive substring search anywhere in the key. With
                    // the UI culture zh-CN the code is "zh", so keys such as "zh-CN" and "zh-TW"
                    // both match.
                    List<ResourceString> isoMatches = model.ResourceStringList.List.FindAll(x =>
                    {
                        if (x.Key.IndexOf(curIso, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    });


                    if (isoMatches != null && isoMatches.Count > 0)
                    {
                        // If several keys match, only an exact full-name match is accepted. If
                        // there is none, the "en" entry is used rather than the first match.
                        if (isoMatches.Count > 1)
                        {
                            Logger.Log(Logger.LogSeverity.Debug, "===========MultiLanguagueAgent.GetString(): more than one strings for iso = " + curIso + ", lang = " + curLang + " will be select");
                            // Continuing the example, with matches "zh-CN" and "zh-TW" under the
                            // culture zh-CN, this picks "zh-CN".
                            value = isoMatches.Find((s) => s.Key.Equals(curLang, StringComparison.OrdinalIgnoreCase));

                            if (value == null)
                            {
                                Logger.Log(Logger.LogSeverity.Debug, "===========MultiLanguagueAgent.GetString(): there is more than one strings for iso = " + curIso + ", but no strings for lang = " + curLang + " en will be read by default.");
                                value = model.ResourceStringList.List.Find(x => x.Key.Equals("en", StringComparison.OrdinalIgnoreCase));
                            }
                        }
                        else
                        {
                            // A single match is used even when its region differs. Under zh-CN, a
                            // list that only has "zh-TW" returns "zh-TW".
                            value = isoMatches[0];
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Debug, "===========MultiLanguagueAgent.GetString(): no strings for lang = " + curLang + " en will be read by default.");
                        value = model.ResourceStringList.List.Find(x => x.Key.Equals("en", StringComparison.OrdinalIgnoreCase));
                    }
                    // If the "en" lookup found nothing, value is null here, and reading Value
                    // throws into the catch.
                    text = value.Value;

                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Error, "MultiLanguagueAgent.GetStringFromResource(): Exception caught when get strings: no string for lang = " + curLang + "");
                    throw new Exception("MultiLanguagueAgent.GetStringFromResource(): Exception caught when get strings: no string for lang = " + curLang + "");
                }

                Logger.Log(Logger.LogSeverity.Debug, "===========MultiLanguagueAgent.GetStringFromResource(): got the string : " + text);


            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, "MultiLanguagueAgent.GetStringFromResource(): Exception caught when get strings.");
                // The original exception is dropped, so callers see only this message.
                throw new Exception("MultiLanguagueAgent.GetStringFromResource(): Exception caught when get strings.");
            }
            return text;
        }



        /// <summary>
        /// Returns default(T), which is null for classes, when the file cannot be read or does not
        /// deserialize. Either failure is logged with its cause.
        /// </summary>
        private T ReadAndDeserializeXmlFileToObject<T>(string xmlFilePath)
        {
            T result = default(T);
            try
            {
                IFileReader tempFileReader = new FileReader();
                // The file text is read in full before deserializing. A read failure skips
                // deserialization and leaves result at default(T).
                string messageText = tempFileReader.ReadFile(xmlFilePath, true);

                try
                {
                    result = Serializer.Deserialize<T>(messageText);
                }
                catch (Exception ex) { Logger.Log(Logger.LogSeverity.Error, "MultiLanguagueAgent.ReadAndDeserializeXmlFileToObject(): Exception caught when deserialize " + xmlFilePath + ": " + ex.Message); }
            }
            catch (Exception ex) { Logger.Log(Logger.LogSeverity.Error, "MultiLanguagueAgent.ReadAndDeserializeXmlFileToObject(): Exception caught when read " + xmlFilePath + ": " + ex.Message); }

            return result;
        }


        /// <summary>
        /// lazy instanceWrapper
        /// </summary>
        private static Lazy<MultiLanguagueAgent> instanceWrapper = new Lazy<MultiLanguagueAgent>(() => new MultiLanguagueAgent());


    }
}
