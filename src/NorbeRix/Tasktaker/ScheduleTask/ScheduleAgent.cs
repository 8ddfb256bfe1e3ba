/*
 * Runs a signed schedule of toast and contract-sending tasks, deciding for each task whether it is
 * due. A task is due by day offsets measured from a stored first wake-up time and by the history
 * of its past operations. Execute first confirms that the record folder is writable and that the
 * schedule, string and callback XML files pass certificate validation. It then loads or creates
 * TaskStartTime.xml, reads WakeUpSchedule.xml and ScheduleRecord.xml, and passes each task through
 * time, history, machine-brand, toast-interval and handler checks. Each attempt appends an
 * operation with its outcome to the task's record, and the collected records replace
 * ScheduleRecord.xml only when something changed. The flags hasToasted,
 * hasLastToastDatetimeBeenSet and hasRecordChanged carry state across loop iterations and are
 * never reset, so a second Execute on the same instance starts with the flags and write list of
 * the first.
 */
using Evritra.Modern.Contracts.EvritraSettingsApp;
using Evritra.Modern.Plugins.NorbeRix.Tasktaker.Toast;
using Evritra.Modern.Plugins.NorbeRix.Tools;
using Evritra.Modern.Plugins.NorbeRix.Utilities.Models;
using Evritra.Modern.Utilities.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Evritra.Modern.Plugins.NorbeRix.Tasktaker.ScheduleTask
{
    using Evritra.Modern.ImController.ImClient.Models;
    using Evritra.Modern.ImController.ImClient.Services;
    using Evritra.Modern.Utilities.Services.Logging;
    using Evritra.Modern.Utilities.Services.Validation;
    using System.IO;
    public class ScheduleAgent
    {
        /// <summary>
        /// Deserialized WakeUpSchedule.xml; its List drives the main loop, and Execute stops when
        /// the model or its list is null or empty.
        /// </summary>
        private TaskScheduleModel _scheduledtask;
        /// <summary>
        /// Records as read at the start of the run, or null when ScheduleRecord.xml does not exist;
        /// its LastToastDatetime is the time the two-hour toast gap is measured from, and its
        /// records are looked up by FriendlyName for each task.
        /// </summary>
        private ScheduleRecordList _scheduledRecordRead;
        /// <summary>
        /// Records collected during this run and written back to ScheduleRecord.xml at the end;
        /// only tasks that reach the record step add an entry here, so the saved file holds just
        /// what this run collected.
        /// </summary>
        private ScheduleRecordList _scheduledRecordWrite;

        // at most only one toast can be sent within the same execution
        private bool hasToasted;

        // when a toast is sent, the LastToastDatetime of _scheduledRecordWrite must be set to prevent the wrong setting
        private bool hasLastToastDatetimeBeenSet;

        // if there is no toast sending or other actions made, there is no need to update the record file
        private bool hasRecordChanged;
        /// <summary>
        /// Signed schedule configuration in the plugin file folder; it is validated once up front
        /// and its signature is checked again while it is read.
        /// </summary>
        private string scheduledTaskModelXmlFile;
        /// <summary>
        /// Per-user data folder for the record and start-time files; Execute stops at once if it
        /// cannot be created, read and written.
        /// </summary>
        private string scheduledRecordListFolder;
        private string scheduledRecordListXmlFile;

        /// <summary>
        /// Keeps the first wake-up time across runs, so every task's Offset[0] wait counts from the
        /// first run rather than from the current one.
        /// </summary>
        private string ScheduledTaskStartTimeXmlFile;

        // the datetime for the first time of excuting the scheduled task
        private DateTimeOffset firstWakeupDatetime;

        /// <summary>
        /// Only sets paths and defaults; no file is touched until Execute. firstWakeupDatetime
        /// starts as the construction time and is kept only when TaskStartTime.xml does not exist
        /// yet.
        /// </summary>
        public ScheduleAgent()
        {
            this._scheduledRecordWrite = new ScheduleRecordList();
            this.firstWakeupDatetime = DateTimeOffset.Now;
            this.scheduledTaskModelXmlFile = PathConfig.FileFolder + "\\WakeUpSchedule.xml";
            this.scheduledRecordListFolder = PathConfig.LocalAppData + "\\Evritra\\ImController\\PluginData\\ScheduledTask\\";
            this.scheduledRecordListXmlFile = Path.Combine(this.scheduledRecordListFolder, "ScheduleRecord.xml");
            this.ScheduledTaskStartTimeXmlFile = Path.Combine(this.scheduledRecordListFolder, "TaskStartTime.xml");
        }

        private BrokerRequestAgent _brokerRequestAgent;
        /// <summary>
        /// Passed with every contract request in StartTaskWithoutToast; it returns false for each
        /// response it is given.
        /// </summary>
        private Func<BrokerResponseTask, bool> ResponseFunction = (response => false);

        /// <summary>
        /// Validates every file in the Strings folder, then every file in the CallBack folder,
        /// stopping at the first failure. When neither folder exists there is nothing to check and
        /// it returns true; when only CallBack exists, listing the missing Strings folder throws
        /// and the catch turns that into false. Any validator exception also yields false.
        /// </summary>
        private bool CheckSignatureOfToast()
        {
            var result = true;
            var validator = new CertificateValidator();
            string strings = Path.Combine(PathConfig.FileFolder, "Strings");
            string callback = Path.Combine(PathConfig.FileFolder, "CallBack");
            if (!Directory.Exists(strings) && !Directory.Exists(callback))
            {
                return true;
            }

            try
            {
                foreach (string file in Directory.GetFiles(strings))
                {
                    if (!validator.IsXmlValid(file))
                    {
                        result = false;
                        return result;
                    }
                }

                if (Directory.Exists(callback))
                {
                    foreach (string file in Directory.GetFiles(callback))
                    {
                        if (!validator.IsXmlValid(file))
                        {
                            result = false;
                            return result;
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns default(T) when the file is absent, which Execute treats as no record file;
        /// otherwise it reads the text, optionally verifies its XML signature, and deserializes.
        /// Every failure, a signature mismatch included, is logged and rethrown as a plain
        /// Exception, so callers must catch it.
        /// </summary>
        private T ReadXmlFileAndDeserialize<T>(string xmlFilePath, bool checkSignature = false)
        {
            var callbackXml = default(T);
            try
            {
                IFileReader fileReader = new FileReader();
                if (File.Exists(xmlFilePath))
                {
                    string objString = fileReader.ReadFile(xmlFilePath, true);

                    if (checkSignature)
                    {
                        XmlDocument doc = new XmlDocument();
                        // Whitespace is kept so the validated document matches the text exactly as
                        // stored; any change to the signed text would change what the signature is
                        // checked against.
                        doc.PreserveWhitespace = true;
                        doc.LoadXml(objString);
                        if (!new CertificateValidator().IsXmlValid(doc))
                        {
                            Logger.Log(Logger.LogSeverity.Info, "ScheduledTaskAgent.ReadXmlFileAndDeserialize: Failed when checking the signature for callback xml file: " + xmlFilePath);
                            throw new Exception("ScheduledTaskAgent.ReadXmlFileAndDeserialize: Failed when checking the signature for callback xml file: " + xmlFilePath);
                        }
                    }

                    callbackXml = Serializer.Deserialize<T>(objString);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.ReadXmlFileAndDeserialize()===> Exception caught when try to get the xml object, path: " + xmlFilePath);
                throw new Exception("ScheduleAgent.ReadXmlFileAndDeserialize: Exception caught when get the xml object.");
            }
            return callbackXml;
        }

        /// <summary>
        /// Errors are logged and swallowed, so the caller is never told whether the file was
        /// written and simply carries on.
        /// </summary>
        private void SerializeAndWriteObjectToXmlFile<T>(T model, string filePath)
        {
            try
            {
                IFileWriter fileWriter = new FileWriter();
                string modelXmlString = Serializer.Serialize(model);
                // Adjusts the declaration the serializer put in the string so the saved text names
                // utf-8; see Replace16To8.
                modelXmlString = this.Replace16To8(modelXmlString);
                fileWriter.Write(modelXmlString, filePath);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.SerializeAndWriteObjectToXmlFile()===> Exception caught when write the xml object, path: " + filePath);
            }
        }

        /// <summary>
        /// Plain text substitution of the exact lowercase attribute: encoding="utf-16" becomes
        /// encoding="utf-8". Any other spelling, such as UTF-16, is left unchanged.
        /// </summary>
        private string Replace16To8(string source)
        {
            string strForReplace = "encoding=\"utf-16\"";
            string replaceBy = "encoding=\"utf-8\"";
            return source.Replace(strForReplace, replaceBy);
        }

        /// <summary>
        /// Proves the folder can be created, read and written by reading and then rewriting a small
        /// probe file with the current time; any exception along the way makes it return false.
        /// </summary>
        private bool CheckAccessForReadAndWrite(string dir)
        {
            bool result = false;
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Invariant culture keeps the probe text in the same format whatever the user's
                // regional settings are.
                string testString = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                string recordTestPath = Path.Combine(dir, "testAccessForTaskRecord.txt");
                // When the probe already exists, it is read to the end first, so a file that can
                // be written but not read also fails the check.
                if (File.Exists(recordTestPath))
                {
                    StreamReader sr = new StreamReader(recordTestPath, true);
                    sr.ReadToEnd();
                    sr.Close();
                    FileStream fs = new FileStream(recordTestPath, FileMode.OpenOrCreate);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(testString);
                    sw.Flush();
                    sw.Close();
                    fs.Close();
                }
                else
                {
                    FileStream fs = new FileStream(recordTestPath, FileMode.OpenOrCreate);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(testString);
                    sw.Flush();
                    sw.Close();
                    fs.Close();
                }

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// when only contract is sent for a scheduled task, executed it here
        /// </summary>
        /// <param name="contractList"></param>
        /// <returns></returns>
        private async Task StartTaskWithoutToast(ContractList contractList)
        {
            // Sends each contract in list order, one at a time, and each send waits for its
            // response before the next begins. A failure on one request is logged and skipped so
            // the rest are still sent, and the outer catch covers a null list, so the returned
            // task does not fault.
            try
            {
                foreach (ContractRequestWrapper request in contractList.Items)
                {
                    try
                    {
                        // Each request gets a fresh source, so a slow request does not use up the
                        // next request's 30 seconds.
                        using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        {
                            var task = await BrokerRequestAgent.MakeRequestAsync(
                                request.Request,
                                ResponseFunction,
                                cts.Token);

                            // Waits for the response itself, not only the send, before logging
                            // success.
                            await task.ResponseRetreivalTask;
                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask.StartTaskWithoutToast==send contract successfully for ===" + request.Request.Name + "." + request.Request.Command.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask.StartTaskWithoutToast==Exception caught when sending contract successfully for ===" + request.Request.Name + "." + request.Request.Command.Name);
                        continue;
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Delegates to the shared ToastTask with UserLoginEvent as the trigger; exceptions are
        /// logged and swallowed, so the caller sees success either way.
        /// </summary>
        private async Task StartTaskwithToastNewVersion(ContractRequest request)
        {
            try
            {
                await ToastTask.GetInstance().DoTask(request, TriggerType.UserLoginEvent);
            }
            catch (Exception ex)
            {
                Evritra.Modern.Utilities.Services.Logging.Logger.Log(Logger.LogSeverity.Error, "StartTaskwithToastNewVersion: Exception caught when show a toast.");
            }
        }

        /// <summary>
        /// Returns null when the string does not deserialize into EvritraSettingsAppRequest; the
        /// error is swallowed.
        /// </summary>
        private EvritraSettingsAppRequest GetRequestList(string requestString)
        {
            EvritraSettingsAppRequest requestModel = null;
            try
            {
                requestModel = Serializer.Deserialize<EvritraSettingsAppRequest>(requestString);
            }
            catch (Exception ex)
            {
            }

            return requestModel;
        }

        /// <summary>
        /// the main work for schedule task
        /// </summary>
        public void Execute()
        {
           
            // Stops before reading any configuration when the record folder cannot be written,
            // since the outcome of this run could not be saved.
            if (!this.CheckAccessForReadAndWrite(this.scheduledRecordListFolder))
            {
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask=====>ScheduleAgent.Excute() no access to record in LocalAppData folder, terminate scheduledTask");
                return;
            }

            // step 1: check validation of the xml file
            if (!new CertificateValidator().IsXmlValid(this.scheduledTaskModelXmlFile))
            {
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask=====>ScheduleAgent.Excute() Evritra Signature checked unsuccessfully: WakeupSchedule.xml");
                return;
            }

            // Toast string and callback files are checked up front, so one bad file stops every
            // task in this run, contract tasks included.
            if (!this.CheckSignatureOfToast())
            {
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask=====>ScheduleAgent.Excute() Evritra Signature checked unsuccessfully: strings and callback");
                return;
            }

            Logger.Log(Logger.LogSeverity.Info, "======ScheduleAgent: enter CheckAccessForReadAndWrite pass, CertificateValidation pass=========>");

            // step 2: get the start point for all scheduled task's tart time
            try
            {
                // The first run stores its construction time as the fixed start point; later runs
                // read it back, so the Offset[0] wait counts from that first run.
                if (File.Exists(this.ScheduledTaskStartTimeXmlFile))
                {
                    // If the file exists but yields no object, reading FirstWakeupDatetime throws
                    // and the catch ends the run.
                    ScheduledTaskStartTimeModel startTimeModel = this.ReadXmlFileAndDeserialize<ScheduledTaskStartTimeModel>(this.ScheduledTaskStartTimeXmlFile);
                    this.firstWakeupDatetime = startTimeModel.FirstWakeupDatetime;
                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask: ScheduleAgent.Excute()=====>Successfully got the start point time: " + this.firstWakeupDatetime.ToString("yyyy-MM-dd hh:mm:ss"));
                }
                else
                {
                    ScheduledTaskStartTimeModel startTimeModel = new ScheduledTaskStartTimeModel();
                    startTimeModel.FirstWakeupDatetime = this.firstWakeupDatetime;
                    this.SerializeAndWriteObjectToXmlFile<ScheduledTaskStartTimeModel>(startTimeModel, this.ScheduledTaskStartTimeXmlFile);
                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask: ScheduleAgent.Excute()=====>It's the first time the program running, start point time: " + this.firstWakeupDatetime.ToString("yyyy-MM-dd hh:mm:ss"));
                }

                // Default LastToastDatetime for the written list; at step 4.3 it is replaced by
                // the stored value when a record file exists, and by the current time when a toast
                // is sent.
                this._scheduledRecordWrite.LastToastDatetime = this.firstWakeupDatetime;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> Exception caught when get or set the start point time.");
                return;
            }

            // step 3:get data
            try
            {
                // The schedule is signature-checked as it is read, but the record file is not; a
                // missing record file gives null, which the later steps treat as no history.
                this._scheduledtask = this.ReadXmlFileAndDeserialize<TaskScheduleModel>(this.scheduledTaskModelXmlFile, true);
                this._scheduledRecordRead = this.ReadXmlFileAndDeserialize<ScheduleRecordList>(this.scheduledRecordListXmlFile);
                // An exception here or an empty task list ends the run without writing anything.
                if (this._scheduledtask == null || this._scheduledtask.List == null || !this._scheduledtask.List.Any())
                {
                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> Scheduled task configuration object is null, return.");
                    return;
                }

                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>Scheduled task list and record list have been successfully initialized.");
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> Exception caught when get the scheduled task list and record list.");
                return;
            }

            Logger.Log(Logger.LogSeverity.Info, "\n\n\n");
            Logger.Log(Logger.LogSeverity.Info, "######################begin the loop of scheduled task##################################### ");

            // step 4: begin the loop
            foreach (TaskObject taskObject in this._scheduledtask.List)
            {
                Logger.Log(Logger.LogSeverity.Info, "\n\n");
                Logger.Log(Logger.LogSeverity.Info, "**************************start  a task*********************************************************** ");
                try
                {
                    // recordFit is this task's decision flag: true keeps the existing record
                    // untouched, while false means the task is due and goes on to the machine and
                    // run checks.
                    var recordFit = true;
                    var exceptionTriggered = false;
                    // mostExecutionTimes comes from the Offset count; operationNumberForExecution
                    // is how many operations the stored record already holds.
                    var mostExecutionTimes = 0;
                    var operationNumberForExecution = 0;
                    // Stays true unless the machine-brand check runs and reports otherwise.
                    var machineIsAvailableForExecution = true;
                    ScheduleRecord record = null;
                    

                    // step 4.1 check the task for computions errors
                    if (taskObject == null || taskObject.Property == null || string.IsNullOrWhiteSpace(taskObject.Property.FriendlyName))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> task object or its property is null, continue next.");
                        continue;
                    }

                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>  Start to handle the task: " + taskObject.Property.FriendlyName);

                    // Offset holds one wait in days per allowed execution, so its length caps how
                    // many times the task runs; a missing or empty list skips the task.
                    if (taskObject.Property.Offset != null && taskObject.Property.Offset.Any())
                    {
                        mostExecutionTimes = taskObject.Property.Offset.Count();
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> The most execute times is " + mostExecutionTimes + " for the task " + taskObject.Property.FriendlyName);

                        if (mostExecutionTimes <= 0)
                        {
                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> The most execute times is " + mostExecutionTimes + " , the task " + taskObject.Property.FriendlyName + " will not be executed. continue!");
                            continue;
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> Executing schedule has not been set correctly, Cotinue next.");
                        continue;
                    }

                    // step 4.2 check the time since the programm has been installed     
                    var now = DateTimeOffset.Now;
                    // Example with Offset {3, 7}: the first run is allowed once three days have
                    // passed since the first wake-up; the test is less-than, so exactly 3.0 days
                    // passes.
                    var intervalTime = now.Subtract(this.firstWakeupDatetime);
                    // Offset[0] is measured from the stored first wake-up, not from any record,
                    // and it gates every execution, not only the first.
                    if (intervalTime.TotalDays < taskObject.Property.Offset[0])
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask=====>ScheduleAgent.Excute() start time is " + this.firstWakeupDatetime + ", it hasn't reach the first time point to excute.");
                        continue;
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>  It has passed the minimize requirement of interval for the first time to start the task: " + taskObject.Property.FriendlyName);
                    }

                    // step 4.3 check new record
                    try
                    {
                        // if there is no record file
                        if (this._scheduledRecordRead == null)
                        {
                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> there is no  ScheduleRecord.xml, i.e. this is the firt time that there is a task reach the time requirement");
                            // No record file means no task has a history yet, so each task that
                            // passed its first offset is treated as due.
                            recordFit = false;
                        }
                        else
                        {
                            // add old LastToastDatetime for there will increasing only when there is new toast sent during new loop.
                            if (!hasLastToastDatetimeBeenSet)
                            {
                                this._scheduledRecordWrite.LastToastDatetime = this._scheduledRecordRead.LastToastDatetime;
                            }

                            // check if there is any record in ScheduleRecord.xml
                            if (this._scheduledRecordRead.List.Any())
                            {
                                // Records are matched to tasks by FriendlyName, trimmed and
                                // case-insensitive, and the first match wins.
                                ScheduleRecord recordToFind = this._scheduledRecordRead.List.Find(s => s.FriendlyName.Trim().Equals(taskObject.Property.FriendlyName.Trim(), StringComparison.OrdinalIgnoreCase));
                              
                                // check if there the executed times of the task is less than the max executed times
                                if (recordToFind != null && recordToFind.OperationList != null && recordToFind.OperationList.Items != null && recordToFind.OperationList.Items.Any())
                                {
                                    record = recordToFind;
                                    // The count of stored operations is both how many runs have
                                    // happened and the RangeNumber of the latest one, because each
                                    // new operation is numbered with the count plus one.
                                    operationNumberForExecution = recordToFind.OperationList.Items.Count();
                                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>The task " + taskObject.Property.FriendlyName + " has been executed for " + operationNumberForExecution + " times.");

                                    // 1.no need to do it any more
                                    if (operationNumberForExecution >= mostExecutionTimes)
                                    {
                                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>The task " + taskObject.Property.FriendlyName + " has been executed for " + operationNumberForExecution + " times. Its most executed times that can be executed is " + mostExecutionTimes + ", remain the record and continue!");
                                        recordFit = true;
                                        this._scheduledRecordWrite.List.Add(record);
                                        continue;
                                    }
                                    else
                                    {
                                        // 2.check if the task could be executed this time
                                        bool actionCheck = false;
                                        bool timeOffsetCheck = false;

                                        // if the type is toast, then check the last timeout or notavailable
                                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>Begin checking if the task " + taskObject.Property.FriendlyName + " need more execution, if so, check if it has met the time interval requirement.");

                                        // begin to check 
                                        OperationObj operationObj = recordToFind.OperationList.Items.Find(s => s.RangeNumber == operationNumberForExecution);

                                        if (operationObj != null)
                                        {
                                            // get the action check result
                                            if (taskObject.Property.TaskType == TaskTypeEnum.SendToast)
                                            {
                                                actionCheck = operationObj.UserAction == UserActionEnum.Timeout || operationObj.UserAction == UserActionEnum.BrandNotAvailable;
                                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>Toast action check result: " + actionCheck.ToString() + ", previous action is " + operationObj.UserAction);
                                            }
                                            else if (taskObject.Property.TaskType == TaskTypeEnum.SendContract)
                                            {
                                                actionCheck = operationObj.UserAction == UserActionEnum.BrandNotAvailable;
                                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>Contract sending action check result: " + actionCheck.ToString() + ", previous action is " + operationObj.UserAction);
                                            }
                                            else
                                            {
                                                actionCheck = false;
                                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>Other type action check result: " + actionCheck.ToString());
                                            }
                                            // get the time check result
                                            DateTimeOffset lastExecutedTime = operationObj.OperateDatetime;
                                            DateTimeOffset nowTime = DateTimeOffset.Now;
                                            TimeSpan span = nowTime.Subtract(lastExecutedTime);
                                            // The comparison is strictly greater than, unlike the
                                            // Offset[0] test, so exactly 7.0 days is not enough
                                            // for an offset of 7. The index is in range because
                                            // this branch requires fewer operations than offsets.
                                            if (span.TotalDays > taskObject.Property.Offset[operationNumberForExecution])
                                            {
                                                timeOffsetCheck = true;
                                            }

                                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> action check is " + actionCheck.ToString() + " timeCheck is " + timeOffsetCheck.ToString());

                                            // if the action and time check has passed, set recordFit = false so that the task is started.
                                            // if not, the old record is kept
                                            if ((actionCheck && timeOffsetCheck))
                                            {
                                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>The task could be excuted this time.");
                                                record = recordToFind;
                                                recordFit = false;
                                            }
                                            else
                                            {
                                                recordFit = true;
                                            }
                                        }
                                        else
                                        {
                                            // there is a record for the task but no operation with the expected number,
                                            // so the record file may be wrong or modified
                                            // in this occasion, the task is marked as failed
                                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====>There is record for task " + taskObject.Property.FriendlyName + ", but no operation recorded, usually meaning the the record is wrong or been modified, if so, set failure for this task! ");
                                            recordFit = true;
                                            // The rebuilt record holds a single Failure operation
                                            // numbered with the old count, and it replaces the
                                            // stored record in the written list; Failure never
                                            // passes the action check above.
                                            record = new ScheduleRecord();
                                            record.FriendlyName = taskObject.Property.FriendlyName;
                                            record.TaskType = taskObject.Property.TaskType;
                                            OperationObj failedOperation = new OperationObj();
                                            failedOperation.UserAction = UserActionEnum.Failure;
                                            failedOperation.OperateDatetime = DateTime.Now;
                                            failedOperation.RangeNumber = operationNumberForExecution;
                                            record.OperationList.Items.Add(failedOperation);
                                            // The continue skips the shared add at the end of the
                                            // loop, so only this new record is written for the
                                            // task.
                                            this._scheduledRecordWrite.List.Add(record);
                                            hasRecordChanged = true;
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> there is no record in ScheduleRecord.xml for " + taskObject.Property.FriendlyName + ", i.e. this is the firt time that this task reach the time requirement");
                                    recordFit = false;
                                }
                            }
                            else
                            {
                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> Record in ScheduleRecord.xml is empty when try to look for " + taskObject.Property.FriendlyName + ", i.e. this is the firt time that this task reach the time requirement");
                                // An empty stored list is handled like a missing file, so the task
                                // is due.
                                recordFit = false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while inspecting history marks the task as not due and sets
                        // exceptionTriggered, so a Failure record is written for the task instead
                        // of running it.
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> exception when check if the task can be executed in AAA! ");
                        recordFit = true;
                        exceptionTriggered = true;
                    }

                    // step 4.4 check the brand of the machine
                    if (recordFit == false)
                    {
                        try
                        {
                            // The brand check runs only when IsMachineLimitationAvailable holds
                            // the text true in any letter case; any other value, empty included,
                            // skips it and leaves the machine available.
                            if (!string.IsNullOrWhiteSpace(taskObject.Property.IsMachineLimitationAvailable) && taskObject.Property.IsMachineLimitationAvailable.Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                MachineCheckAgent agent = new MachineCheckAgent();
                                // Passes the 1-based number of the execution about to happen: a
                                // record holding 2 operations asks about execution 3.
                                machineIsAvailableForExecution = agent.GetAvailabilityOfMachine(operationNumberForExecution + 1, taskObject.Property.MachineLimitationList);
                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()====> Machine brand check is " + machineIsAvailableForExecution.ToString() + ", executing number: " + (operationNumberForExecution + 1) + " for " + taskObject.Property.FriendlyName);
                            }
                            else
                            {
                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()====> No need to check the machine type.");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduleAgent: ScheduleAgent.Excute()=====> exception when check if the task can be executed in EEE! ");
                            // A failing brand check falls back to the Failure record path below,
                            // in the same way as an error in the history check.
                            recordFit = true;
                            exceptionTriggered = true;
                        }
                    }

                    if (recordFit == false)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() action  and time check is ok for " + taskObject.Property.FriendlyName + ", start the task.");

                        // On a first execution nothing is stored, so a fresh record is started; a
                        // retry keeps adding to the stored record object.
                        if (record == null)
                        {
                            record = new ScheduleRecord();
                            record.FriendlyName = taskObject.Property.FriendlyName;
                            record.TaskType = taskObject.Property.TaskType;
                        }

                        var canTaskBeExecuted = true;

                        // step 4.5  start a task
                        // 4.5.1 check the interval between toasts when the task is toast task
                        if (taskObject.Property.TaskType == TaskTypeEnum.SendToast)
                        {
                            // Two toast gates apply: at most one toast per Execute call through
                            // hasToasted, and at least two hours since the stored last toast. The
                            // stored time comes from _scheduledRecordRead, so a toast sent earlier
                            // in this run is caught only by hasToasted.
                            bool timeInterval = this.IsTimeIntervalOkBetweenTwoToasts();
                            if (this.hasToasted || !timeInterval)
                            {
                                canTaskBeExecuted = false;
                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()  there is toast sent within 2 hours or there is a toast sent in this call" + taskObject.Property.FriendlyName ?? "");

                                // set record for the current operation
                                if (_scheduledRecordRead != null)
                                {
                                    // A blocked toast falls back to the stored record, so nothing
                                    // new is saved for it. If no record was stored, record ends up
                                    // null, nothing is added for the task, and it is tried again
                                    // on a later run.
                                    record = _scheduledRecordRead.List.Find(s => s.FriendlyName.Trim().Equals(taskObject.Property.FriendlyName.Trim(), StringComparison.OrdinalIgnoreCase));
                                }
                            }
                        }

                        // 4.5.2 create action information
                        if (canTaskBeExecuted)
                        {
                            OperationObj operation = new OperationObj();
                            // An unavailable machine still counts as an execution: a
                            // BrandNotAvailable operation is stored, and that outcome later passes
                            // the action check, so the task can be retried after its next offset.
                            if (machineIsAvailableForExecution)
                            {
                                // check if the vm supports all the handlers
                                bool isHandlersSupported = IsFeatureSupported(taskObject);

                                if (isHandlersSupported)
                                {
                                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : everything goes well, begin the task for " + taskObject.Property.FriendlyName ?? "");

                                    // 4.5.2.1 it it's toast, send toast
                                    try
                                    {
                                        if (taskObject.Property.TaskType == TaskTypeEnum.SendToast)
                                        {
                                            // Blocks for up to five seconds for the toast. The
                                            // bool returned by Wait is not checked, and
                                            // StartTaskwithToastNewVersion swallows its own
                                            // errors, so ToastSent is stored whether or not the
                                            // toast finished. If the task has no contracts,
                                            // FirstOrDefault returns null, and the resulting
                                            // exception is recorded as Failure.
                                            this.StartTaskwithToastNewVersion(taskObject.ContractList.Items.FirstOrDefault().Request).Wait(TimeSpan.FromSeconds(5));
                                            operation.UserAction = UserActionEnum.ToastSent;
                                            // Records the toast time for the written file and sets
                                            // hasLastToastDatetimeBeenSet, so step 4.3 for later
                                            // tasks does not overwrite it with the stored value.
                                            this._scheduledRecordWrite.LastToastDatetime = DateTime.Now;
                                            hasLastToastDatetimeBeenSet = true;
                                            hasToasted = true;
                                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : Toast task has been executed successfully for: " + taskObject.Property.FriendlyName + ". OOOOOOOOOOOOOOOOOOOOO");
                                        }

                                        // 4.5.2.2 if there are contracts, send contract silently
                                        else if (taskObject.Property.TaskType == TaskTypeEnum.SendContract)
                                        {
                                            // Also waits at most five seconds, while each contract
                                            // inside may take up to 30; ContractSent is stored
                                            // whatever the individual requests returned.
                                            this.StartTaskWithoutToast(taskObject.ContractList).Wait(TimeSpan.FromSeconds(5));
                                            operation.UserAction = UserActionEnum.ContractSent;
                                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : Contract sending task has been executed successfully for: " + taskObject.Property.FriendlyName + ". OOOOOOOOOOOOOOOOOOOOO");
                                        }
                                        else
                                        {
                                            // A task type other than toast or contract is recorded
                                            // as Failure without any action being taken.
                                            operation.UserAction = UserActionEnum.Failure;
                                            Evritra.Modern.Utilities.Services.Logging.Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : Unknown task failed to execute, set failure for: " + taskObject.Property.FriendlyName + ". OOOOOOOOOOOOOOOOOOOOO");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask===ScheduleAgent.Excute()  exception thrown when sending toast: " + taskObject.Property.FriendlyName + " ");
                                        operation.UserAction = UserActionEnum.Failure;
                                    }
                                }
                                else
                                {
                                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : the feature is not supported : " + taskObject.Property.FriendlyName ?? "");
                                    // The record still gains an operation, and NotSupport does not
                                    // pass the later action check, so the task is not retried.
                                    operation.UserAction = UserActionEnum.NotSupport;
                                }
                            }
                            else
                            {
                                operation.UserAction = UserActionEnum.BrandNotAvailable;
                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : The machine brand is not available for this time, task: " + taskObject.Property.FriendlyName);
                            }

                            // set record for the current operation
                            hasRecordChanged = true;
                            operation.OperateDatetime = DateTime.Now;
                            // The new operation's RangeNumber is the old count plus one, which
                            // equals the new count, so the next run finds it by looking up
                            // RangeNumber equal to the count. Example: a record with 0 stored
                            // operations gives RangeNumber 1.
                            operationNumberForExecution += 1;
                            operation.RangeNumber = operationNumberForExecution;
                            record.OperationList.Items.Add(operation);
                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : The executing times for task : " + taskObject.Property.FriendlyName + "has increased, it's now " + operationNumberForExecution);
                        }
                        
                    }
                    else
                    {
                        // Reached only when recordFit is true, meaning either an exception in the
                        // checks or a task that is not due.
                        if (exceptionTriggered)
                        {
                            Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()  there is an exception thrown when chceck the condition AAA for " + taskObject.Property.FriendlyName + " so a record will be created and the task will never be executed again");
                            record = new ScheduleRecord();
                            record.FriendlyName = taskObject.Property.FriendlyName;
                            record.TaskType = taskObject.Property.TaskType;
                            OperationObj operation = new OperationObj();
                            operation.UserAction = UserActionEnum.Failure;
                            operation.OperateDatetime = DateTime.Now;
                            // The operation is numbered with the maximum count rather than 1, and
                            // this new record takes the place of any stored one for the task in
                            // the written list.
                            operation.RangeNumber = mostExecutionTimes;
                            record.OperationList.Items.Add(operation);
                            hasRecordChanged = true;
                        }
                        else
                        {
                            // The task is not due and no error occurred, so the stored record, if
                            // any, is carried forward unchanged and survives the rewrite of the
                            // file.
                            if (_scheduledRecordRead != null)
                            {
                                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()  no record updated, old record added for " + taskObject.Property.FriendlyName + " BBB");
                                record = _scheduledRecordRead.List.Find(s => s.FriendlyName.Trim().Equals(taskObject.Property.FriendlyName.Trim(), StringComparison.OrdinalIgnoreCase));
                            }
                        }
                    }

                    // Shared add for every path that did not continue earlier; a null record means
                    // nothing is carried forward for this task.
                    if (record != null)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()  add record for " + taskObject.Property.FriendlyName + " CCC");
                        this._scheduledRecordWrite.List.Add(record);
                    }

                    // step 4.5.3 the step for the end of a  loop
                    continue;
                }
                catch (Exception ex)
                {
                    // An unexpected error drops this task's record from the written list but does
                    // not stop the remaining tasks.
                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()====> Exeption caught when handle a scheduled task");
                    continue;
                }
                finally
                {
                    Logger.Log(Logger.LogSeverity.Info, "**************************end  a task*********************************************************** ");
                }
            }

            Logger.Log(Logger.LogSeverity.Info, "######################end the loop of scheduled task##################################### ");
            // the part for the end of the whole task
            if (hasRecordChanged)
            {
                // The file is rewritten from _scheduledRecordWrite alone. A stored record whose
                // task was skipped before step 4.3 in this run, for example one still waiting for
                // Offset[0] or one with no offsets, is not carried over. When nothing changed, the
                // file is left as it was.
                Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute()  record file updated");
                this.SerializeAndWriteObjectToXmlFile(this._scheduledRecordWrite, this.scheduledRecordListXmlFile);
            }
        }
        /// <summary>
        /// Created on first use, so a run without contract tasks never builds one; the same
        /// instance serves every contract sent by this agent.
        /// </summary>
        private BrokerRequestAgent BrokerRequestAgent => _brokerRequestAgent ?? (_brokerRequestAgent = new BrokerRequestAgent());

        /// <summary>
        /// Returns true when the task lists no additional handlers; otherwise it asks an
        /// AdditionalHandlerAgent built from the first handler's value. Any exception, including
        /// one from a null handler list, yields false, which stores NotSupport.
        /// </summary>
        private bool IsFeatureSupported(TaskObject taskObject)
        {
            var supported = false;
            try
            {
                if (taskObject.AdditionalHandlerList.Items.Any())
                {
                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask===ScheduleAgent.Excute()==>  Begin check additional handler for scheduledTask: " + taskObject.Property.FriendlyName + " ");
                    AdditionalHandlerAgent handlerAgent = new AdditionalHandlerAgent(null, taskObject.AdditionalHandlerList.Items.FirstOrDefault().AdditionalHandler.Value);
                    supported = handlerAgent.GetCapability();
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask===ScheduleAgent.Excute()===>  No need to check the support handler for the task: " + taskObject.Property.FriendlyName);
                    supported = true;
                }
            }
            catch (Exception ex)
            {
                supported = false;
            }
            return supported;
        }

        /// <summary>
        /// Measures from the stored LastToastDatetime, not the one updated during this run. With no
        /// record file every toast is allowed, and an error while reading the time blocks the
        /// toast. Example: a toast stored at 10:00 still blocks at 11:54 and is allowed from 12:00.
        /// </summary>
        private bool IsTimeIntervalOkBetweenTwoToasts()
        {
            bool toastTimeInterval = true;
            if (this._scheduledRecordRead != null)
            {
                try
                {
                    DateTimeOffset lastToastTime = this._scheduledRecordRead.LastToastDatetime;
                    TimeSpan span = DateTimeOffset.Now.Subtract(lastToastTime);

                    // 2 hours
                    if (span.TotalHours < 2)
                    {
                        Evritra.Modern.Utilities.Services.Logging.Logger.Log(Logger.LogSeverity.Info, "=====ScheduledTask====ScheduleAgent.Excute() : Last toast is sent within 2 hours, so the task will not be executed this time!");
                        toastTimeInterval = false;
                    }
                }
                catch (Exception ex)
                {
                    toastTimeInterval = false;
                }
            }
            return toastTimeInterval;
        }
    }
}
