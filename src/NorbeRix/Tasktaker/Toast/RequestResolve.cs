/*
 * Turns a contract request into toast arguments: the request's parameter string is deserialized
 * into an EvritraSettingsAppRequest, and when it has a FriendlyName item, the file named by its
 * Resourcefile item is read from the plugins directory. That file is validated and then
 * deserialized into a ToastArgumentsModel. Each step logs a failure and throws a new plain
 * Exception, so callers get either a result tuple, null (no parameter string), or an exception
 * with a fixed message.
 */
using Evritra.Modern.Contracts.EvritraSettingsApp;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix.Tools;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Validation;
using System;
using System.Linq;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast
{
    public class RequestResolve
    {
        /// <summary>
        /// Resolve the request and get the toast arguments described by its resource file.
        /// </summary>
        /// <param name="request">The request to resolve.</param>
        /// <returns>Whether a friendly name was found, the toast arguments and the parsed request parameters; null when the request has no parameters.</returns>
        public Tuple<bool, ToastArgumentsModel, EvritraSettingsAppRequest> GetToastArgumentsModel(ContractRequest request)
        {
            try
            {
                // A null, empty or whitespace-only parameter string falls through to the final
                // return null. A null request or Command throws here and is rethrown by the catch
                // below.
                if (!String.IsNullOrWhiteSpace(request.Command.Parameter))
                {
                    var requestParameters = GetRequestList(request.Command.Parameter);
                    // Only the presence of a FriendlyName key is tested, matched without regard to
                    // case, so "friendlyname" also counts; its value is not read here.
                    if (requestParameters.List.Items.Exists(s => "FriendlyName".Equals(s.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        ToastArgumentsModel toastArguments = GetToastArguments(requestParameters);
                        return new Tuple<bool, ToastArgumentsModel, EvritraSettingsAppRequest>(true, toastArguments, requestParameters);
                    }

                    Logger.Log(Logger.LogSeverity.Info, "No friendly name specified in the request, indicating that this request is from old version of EvritraVisionProtectionPlugin.");
                    // Item1 is false and Item2 is null, but the parsed parameters are still
                    // returned so the caller can use them.
                    return new Tuple<bool, ToastArgumentsModel, EvritraSettingsAppRequest>(false, null, requestParameters);
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, "No parameters string in the contract request. The  method will return null.");
                }
            }
            catch (Exception e)
            {
                // The original exception appears only in this log text. The thrown exception has
                // no inner exception, so callers see only the fixed message.
                Logger.Log(Logger.LogSeverity.Error, "Exception caught when try to resove the contract request. " + e.Message);
                throw new Exception("Exception caught when try to resove the contract request.");
            }
            return null;
        }

        private ToastArgumentsModel GetToastArguments(EvritraSettingsAppRequest requestParameters)
        {
            ToastArgumentsModel toastArguments = new ToastArgumentsModel();
            try
            {
                // Takes the first item whose key is Resourcefile in any case. If there is none,
                // resourceInfo is null, the next line throws, and the catch reports it as a path
                // problem.
                var resourceInfo = requestParameters.List.Items.Where(s => "Resourcefile".Equals(s.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // The resource file name is taken relative to PluginsDir, e.g. "Toast\a.xml"
                // becomes PluginsDir\Toast\a.xml.
                var fileAbsolutePath = System.IO.Path.Combine(PathConfig.PluginsDir, resourceInfo.Value);

                toastArguments = ReadAndDeserializeXmlFileToObject<ToastArgumentsModel>(fileAbsolutePath);
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception caught and thrown in RequestResolve.GetToastArguments(): maybe the xml file path is invalid.");
                throw new Exception("Exception caught and thrown in RequestResolve.GetToastArguments(): maybe the xml file path is invalid.");
            }
            return toastArguments;
        }

        private EvritraSettingsAppRequest GetRequestList(string requestString)
        {
            EvritraSettingsAppRequest requestParameters = null;
            try
            {
                // Any failure to parse the string ends up as the fixed-message exception below.
                requestParameters = Serializer.Deserialize<EvritraSettingsAppRequest>(requestString);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "ReqeustResolve: Exception caught when deserialize the EvritraSettingsAppRequest object. " + e.Message);
                throw new Exception("ReqeustResolve: Exception caught when deserialize the EvritraSettingsAppRequest object.");
            }
            return requestParameters;
        }

        private T ReadAndDeserializeXmlFileToObject<T>(string xmlFilePath)
        {
            T responseParameters = default(T);
            try
            {
                IFileReader fileReader = new FileReader();
                string responseContent = fileReader.ReadFile(xmlFilePath, true);

                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                // No external resources are resolved while the document loads.
                document.XmlResolver = null;
                // Keeps the text's whitespace as read, so the validator sees the document as it is
                // in the file.
                document.PreserveWhitespace = true;
                // Malformed XML throws here and is wrapped by the catch below.
                document.LoadXml(responseContent);
                CertificateValidator certificateValidator = new CertificateValidator();
                // If the validator rejects the document, nothing is deserialized.
                if (!certificateValidator.IsXmlValid(document))
                {
                    Logger.Log(Logger.LogSeverity.Info, "RequestResolve.ReadAndDeserializeXmlFileToObject: Failed when checking the signature for callback xml file: " + xmlFilePath);
                    throw new Exception("RequestResolve.ReadAndDeserializeXmlFileToObject: Failed when checking the signature for callback xml file: " + xmlFilePath);
                }
                // Deserializes the same string that passed the check, not the XmlDocument object.
                responseParameters = Serializer.Deserialize<T>(responseContent);
            }
            catch (Exception)
            {
                // This catch also catches the validation exception thrown above. The specific file
                // path therefore survives only in the Info log, and callers get this generic
                // deserialize message.
                Logger.Log(Logger.LogSeverity.Error, "RequestResolve.ReadAndDeserializeXmlFileToObject: Exception caught when deserialize the ToastArgumentsModel.");
                throw new Exception("RequestResolve.ReadAndDeserializeXmlFileToObject: Exception caught when deserialize the ToastArgumentsModel.");
            }
            return responseParameters;
        }
    }
}
