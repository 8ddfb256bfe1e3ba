/*
 * Handles a toast callback request by reading key/value items from the command parameter. The
 * "isscheduled" key picks one of two paths. The other-plugin path resolves "path" under the
 * plugins directory, refuses anything outside it, and starts CallbackXMLHandler in the background
 * without awaiting it. The scheduled path reads ScheduleRecord.xml and rebuilds the record list
 * with the matching plugin's newest operation given the user's action. It writes the file back
 * only when a record matched.
 */
using Evritra.Modern.Contracts.EvritraSettingsApp;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask;
using Evritra.Modern.Plugins.NorbeRix.Tools;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ToastCallback
{
    public class ToastCallbackAgent
    {
        public void Execute(ContractRequest request)
        {
            var param = request.Command.Parameter;
            Logger.Log(Logger.LogSeverity.Info, "=======ToastCallbackAgent.Execute=====>response parameter :" + param);
            if (String.IsNullOrWhiteSpace(param))
            {
                return;
            }
            // If the parameter does not deserialize, GetRequestList throws, so execution past this
            // line always has a parsed request.
            var requestList = GetRequestList(request.Command.Parameter);
            if (!requestList.List.Items.Any())
            {
                return;
            }

            // A missing "isscheduled" key counts as false; a value other than "true" or "false"
            // throws in Convert.ToBoolean.
            var isScheduled = Convert.ToBoolean(requestList.List.Items.Where(s => s.Key.Equals("isscheduled", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value);  //the param has already been validate for empty.

            if (!isScheduled)
            {
                ExecuteCallbackFromOtherPlugin(requestList);
            }
            else
            {
                ExecuteScheduledTaskCallback(requestList);
            }
        }
        /// <summary>
        /// Acts only when "iscallback" is "true", in any case. A missing key or any other value
        /// returns without doing anything.
        /// </summary>
        private void ExecuteCallbackFromOtherPlugin(EvritraSettingsAppRequest requestList)
        {
            var isCallback = requestList.List.Items.Where(s => s.Key.Equals("iscallback", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Value;
            if ("true".Equals(isCallback, StringComparison.OrdinalIgnoreCase))
            {
                // A missing "path" key makes FirstOrDefault return null, and reading Value then
                // throws a NullReferenceException.
                var xmlFilePath = requestList.List.Items.Where(s => s.Key.Equals("path", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value;
                // GetFullPath collapses ".." segments, so a value such as "..\x.xml" resolves to a
                // file beside the plugins folder, which the check below then rejects.
                string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(PathConfig.PluginsDir, xmlFilePath));
                if (!IsInsideFolder(PathConfig.PluginsDir, filePath))
                {
                    Logger.Log(Logger.LogSeverity.Info, "ToastCallbackAgent.ExecuteCallbackFromOtherPlugin: callback file path is outside the plugins directory.");
                    return;
                }
                // The "button" value is passed on unchanged. CallbackXMLHandler compares it to
                // command names ignoring case and surrounding spaces.
                var userCommand = requestList.List.Items.Where(s => s.Key.Equals("button", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value;
                var callbackXMLHandler = new CallbackXMLHandler();
                
                 // This task is not awaited, so Execute returns before the callback runs to
                 // completion, and nothing here observes the task's outcome.
                 Task.Run(async () =>
                 {
                     await callbackXMLHandler.HandleCallBack(filePath, userCommand);
                 });
            }
        }

        /// <summary>
        /// Appending a trailing separator stops a sibling folder from matching by prefix. With base
        /// "C:\P", "C:\P\a.xml" matches but "C:\P2\a.xml" does not. An empty base is treated as the
        /// current directory. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string fullPath)
        {
            var baseFull = System.IO.Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += System.IO.Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a new record list instead of editing the one it read. Records for other plugins
        /// are copied through, and the record whose FriendlyName matches the "name" key gets a
        /// rebuilt operation list.
        /// </summary>
        private void ExecuteScheduledTaskCallback(EvritraSettingsAppRequest requestList)
        {
            
            Logger.Log(Logger.LogSeverity.Info, "ToastCallback: enter ExecuteScheduledTaskCallback.");
            // A missing "name" or "button" key throws a NullReferenceException when Value is read.
            var pluginUniqueName = requestList.List.Items.Where(s => s.Key.Equals("name", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value;
            var userActionStr = requestList.List.Items.Where(s => s.Key.Equals("button", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value;
            var userAction = this.UserActionMapping(userActionStr);

            var recordFilePath = System.IO.Path.Combine(PathConfig.LocalAppData + @"\Evritra\ImController\PluginData\ScheduledTask\", "ScheduleRecord.xml");
            var scheduleRecordList = new ScheduleRecordList();
            ScheduleRecordList originalRecordList = this.ReadXmlFileAndDeserialize<ScheduleRecordList>(recordFilePath);

            // With no records there is nothing to update, and the file is left as it was.
            if (null == originalRecordList || !originalRecordList.List.Any())
            {
                return;
            }

            // The old timestamp is carried over so it survives when no record matches. It is set
            // to now whenever an operation is updated or added.
            scheduleRecordList.LastToastDatetime = originalRecordList.LastToastDatetime;

            bool isUpdated = false;
            // An exception in one record is logged and that record is kept unchanged in the
            // rebuilt list.
            foreach (var record in originalRecordList.List)
            {
                try
                {
                    if (record.FriendlyName.Equals(pluginUniqueName, StringComparison.OrdinalIgnoreCase))
                    {
                        var newScheduleRecord = new ScheduleRecord();
                        newScheduleRecord.FriendlyName = record.FriendlyName;
                        newScheduleRecord.TaskType = record.TaskType;
                        if (record.OperationList.Items.Any())
                        {
                            List<int> rangeNumberList = new List<int>();
                            foreach (var operationTemp in record.OperationList.Items)
                            {
                                rangeNumberList.Add(operationTemp.RangeNumber);
                            }
                            // The highest RangeNumber marks the latest toast. For operations
                            // numbered 0, 1 and 2 the target is 2, so only operation 2 receives
                            // the new user action.
                            int targetRangeNumber = rangeNumberList.Max();
                            foreach (var operation in record.OperationList.Items)
                            {
                                //Copy all the toast records, the latest one will be udpated.
                                if (operation.RangeNumber != targetRangeNumber)
                                {
                                    newScheduleRecord.OperationList.Items.Add(operation);
                                }
                                else
                                {
                                    OperationObj newOperation = new OperationObj();
                                    newOperation.UserAction = userAction;
                                    newOperation.RangeNumber = targetRangeNumber;
                                    // The latest operation keeps its original OperateDatetime.
                                    // Only its user action is replaced.
                                    newOperation.OperateDatetime = operation.OperateDatetime;
                                    newScheduleRecord.OperationList.Items.Add(newOperation);
                                    isUpdated = true;
                                    scheduleRecordList.LastToastDatetime = DateTime.Now;
                                    // If several operations share the highest range number, this
                                    // record is still added only once.
                                    if (!scheduleRecordList.List.Contains(newScheduleRecord))
                                    {
                                        scheduleRecordList.List.Add(newScheduleRecord);
                                    }
                                    Logger.Log(Logger.LogSeverity.Info, "=======ToastCallbackAgent.Execute=====>record and operation updated for : " + pluginUniqueName + ", user action  is " + userAction + ", current range number is " + targetRangeNumber);
                                }
                            }
                        }
                        else
                        {
                            // The matching record has no operations yet, so its first one is
                            // created with range number 0 and the current time.
                            OperationObj newOperation = new OperationObj();
                            newOperation.UserAction = userAction;
                            newOperation.OperateDatetime = DateTime.Now;
                            newOperation.RangeNumber = 0;
                            newScheduleRecord.OperationList.Items.Add(newOperation);
                            isUpdated = true;
                            scheduleRecordList.LastToastDatetime = DateTime.Now;
                            scheduleRecordList.List.Add(newScheduleRecord);
                            Logger.Log(Logger.LogSeverity.Info, "=======ToastCallbackAgent.Execute=====>record and operation has not been updated for : " + pluginUniqueName + ", user action  is" + userAction + ", current range number is " + 0);
                        }
                    }

                    else
                    {
                        // A record for another plugin passes through unchanged, keeping its place
                        // in the list.
                        scheduleRecordList.List.Add(record);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Exception caught in ExecuteScheduledTaskCallback: " + ex.Message);
                    scheduleRecordList.List.Add(record);
                }
            }

            // The file is rewritten only when the matching plugin's record was found. Otherwise it
            // stays exactly as read.
            if (isUpdated)
            {
                this.SerializeAndWriteObjectToXmlFile<ScheduleRecordList>(scheduleRecordList, recordFilePath);
            }
        }
        /// <summary>
        /// Reads the whole file as text and deserializes it. Read and parse errors are not caught
        /// here and propagate to the caller.
        /// </summary>
        private T ReadXmlFileAndDeserialize<T>(string xmlFilePath)
        {
            IFileReader reader = new FileReader();
            var xml = reader.ReadFile(xmlFilePath, true);
            return Serializer.Deserialize<T>(xml);
        }

        /// <summary>
        /// Serialization and write errors are logged and swallowed, so the caller cannot tell
        /// whether the record file was actually updated.
        /// </summary>
        private void SerializeAndWriteObjectToXmlFile<T>(T model, String filePath)
        {
            IFileWriter writer = new FileWriter();
            try
            {
                var scheduleRecordXml = Serializer.Serialize<T>(model);
                scheduleRecordXml = this.Replace16To8(scheduleRecordXml);
                writer.Write(scheduleRecordXml, filePath);

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "ToastCallbackAgent.SerializeAndWriteObjectToXmlFile: Exception caught when try to update the record file: " + ex.Message);
            }
        }
        /// <summary>
        /// Only the exact lowercase text encoding="utf-16" is replaced. Any other spelling of the
        /// declaration is left as it is.
        /// </summary>
        private string Replace16To8(string source)
        {
            var replaceKey = "encoding=\"utf-16\"";
            var newKey = "encoding=\"utf-8\"";
            return source.Replace(replaceKey, newKey);
        }
        /// <summary>
        /// On any parse failure, the raw request string is logged and a new generic Exception is
        /// thrown that does not carry the original exception.
        /// </summary>
        private EvritraSettingsAppRequest GetRequestList(string requestString)
        {
            EvritraSettingsAppRequest result = null;

            try
            {
                result = Serializer.Deserialize<EvritraSettingsAppRequest>(requestString);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception caught and thown when try to deseirialize the xml string. \n" + requestString);
                throw new Exception("Exception caught and thown when try to deseirialize the EvritraSettingsAppRequest object from string back from Evritra Settings.");
            }
            return result;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " Button2 " maps to Button2 and
        /// "usercanceled" maps to Dismiss. Any value not listed maps to Unknown, which means the
        /// ToastSent starting value is never returned. A null input throws at Trim.
        /// </summary>
        private UserActionEnum UserActionMapping(string userAction)
        {
            UserActionEnum useraction = UserActionEnum.ToastSent;
            switch (userAction.Trim().ToLower())
            {
                case "timeout":
                    useraction = UserActionEnum.Timeout;
                    break;
                case "usercanceled":
                    useraction = UserActionEnum.Dismiss;
                    break;
                case "applicationhidden":
                    useraction = UserActionEnum.ApplicationHidden;
                    break;
                case "button1":
                    useraction = UserActionEnum.Button1;
                    break;
                case "button2":
                    useraction = UserActionEnum.Button2;
                    break;
                case "button3":
                    useraction = UserActionEnum.Button3;
                    break;
                case "button4":
                    useraction = UserActionEnum.Button4;
                    break;
                case "button5":
                    useraction = UserActionEnum.Button5;
                    break;
                case "app-defined-string":
                    useraction = UserActionEnum.TextClicked;
                    break;
                default:
                    useraction = UserActionEnum.Unknown;
                    break;
            }
            return useraction;
        }
    }
}
