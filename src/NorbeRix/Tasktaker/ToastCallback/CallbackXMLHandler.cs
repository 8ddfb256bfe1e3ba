/*
 * Reacts to a toast button press by reading a callback XML file, checking its signature and
 * sending the contract requests mapped to that button. HandleCallBack gets the parsed mapping
 * through GetToastMappingList, which loads and validates the file and returns null when the check
 * fails. It then takes the first mapping only. For each command whose name matches the user
 * command, it sends that command's contract requests in order through a single
 * ContractRequestSender.
 */
using Evritra.Modern.Plugins.NorbeRix.Tools;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Validation;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Runtime.InteropServices;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback
{
    public class CallbackXMLHandler
    {


        [DllImport("shell32.dll")]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);



        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }
        public async Task HandleCallBack(String filePath, String userCommandName)
        {
            // An empty or blank path ends the call quietly, before any file is read.
            if (String.IsNullOrWhiteSpace(filePath))
            {
                return;
            }
            var toastCallbackMappingList = GetToastMappingList(filePath);
            // Null means the signature check failed, and an empty list means the file maps
            // nothing. Either way no request is sent.
            if (toastCallbackMappingList == null || !toastCallbackMappingList.ToastMappingList.Any())
            {
                return;
            }

            ContractRequestSender sender = new ContractRequestSender();

            // Only the first mapping in the file is consulted. Any later mappings are never read.
            var toastCallbackMapping = toastCallbackMappingList.ToastMappingList.FirstOrDefault();
            if (!toastCallbackMapping.CmdList.List.Any())
            {
                return;
            }
            foreach (var cmd in toastCallbackMapping.CmdList.List)
            {
                // The comparison ignores case and surrounding spaces, so " Button1" matches
                // "button1". If several commands share the same name, each of them sends its
                // requests.
                if (cmd.Name.ToLower().Trim() == userCommandName.ToLower().Trim())
                {
                    // A failing request ends the remaining requests for that command, and the
                    // exception is logged.
                    try
                    {
                        foreach (var contractRequestWrapper in cmd.Callback.ContractList.Items)
                        {
                            Logger.Log(Logger.LogSeverity.Info, "CallbackXMLHandler: Contract has been sent to IMC. ");
                            // Each request is awaited before the next is sent, so requests go out
                            // one at a time in file order.
                            await sender.PutRequest(contractRequestWrapper.Request);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.LogSeverity.Error, "CallbackXMLHandler: Exception caught when send the contracts for " + userCommandName + ": " + ex.Message);
                    }
                }
            }
        }

        private ToastCallbackMappingList GetToastMappingList(String filePath)
        {
            IFileReader reader = new FileReader();
            var xmlStr = reader.ReadFile(filePath, true);
            // Whitespace is kept so the text being validated is exactly the text in the file. A
            // null XmlResolver stops the document from fetching external resources such as DTDs.
            var xmlDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            xmlDoc.LoadXml(xmlStr);
            IXmlValidator validator = new CertificateValidator();
            if (!validator.IsXmlValid(xmlDoc))
            {
                Logger.Log(Logger.LogSeverity.Info, "CallbackXMLHandler.GetToastMappingList: Failed when checking the signature for callback xml file.");
                return null;
            }
            // The mapping is parsed from the same string that passed validation, not from a fresh
            // read of the file.
            return ToastMappingModelHelper.GetInstance().GetToastMapping(xmlStr);
        }
    } 
}
