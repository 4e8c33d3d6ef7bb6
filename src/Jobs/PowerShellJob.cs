/*
 * Runs a scheduled rule script as a Quartz job and reports its outcome. Execute places a
 * TaskCompletionSource in the execution context and calls DownloadScript. DownloadScript either
 * starts a run at once when the script file is already present, or queues a download whose
 * callback, ProcessScriptDownloadResult, saves the file and then starts the run. Execute awaits
 * whichever run task gets set. ExecuteJobAsync runs the script through the skill plugin, stores a
 * PowerShellResult in context.Result and hands it to JobExecutionCompletionProcessor, which
 * records trigger details and queues either a problem upload for a non-zero exit code or a rule
 * details upload. The callbacks update the rule's row in the cache database under the shared
 * _syncDBOperations lock.
 */
namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.Jobs
{
    using Common.DataModels;
    using Common.Interfaces;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Remediation.Agent.Common;
    using Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel;
    using Torritix.Remediation.Agent.Plugin.Skills;
    using Torritix.Remediation.Skills.PowerShell;
    using Newtonsoft.Json;
    using Quartz;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;


    /// <summary>
    /// PowerShellJob executes the given powershell script as part of quartz scheduler
    /// </summary>
    [DisallowConcurrentExecution]
    [PersistJobDataAfterExecution]
    public class PowerShellJob : BaseJob
    {
        public PowerShellJob() : base()
        {
        }

        /// <summary>
        /// Key of the job execution context's entry that holds the script run that the job waits for
        /// </summary>
        private const string ScriptRunKey = "ScriptRun";

        /// <summary>
        /// PowerShellInvoker Dependency
        /// </summary>
        private IPowerShellInvoker _powerShellInvoker;

        /// <summary>
        /// PowerShellExecutor Dependency
        /// </summary>
        private IPowerShellExecutor _powerShellExecutor;

        /// <summary>
        /// This method is called upon job run for download script
        /// </summary>
        /// <param name="context">quartz job execution context</param>
        /// <returns>Task</returns>
        public override async Task Execute(IJobExecutionContext context)
        {
            // The script runs in the background once it is downloaded. The job ends with that run,
            // so the job data that the run puts is persisted and its errors reach the scheduler.
            var scriptRun = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The completion source is stored before DownloadScript runs because DownloadScript
            // and the download callback both read it back from the context under ScriptRunKey.
            // RunContinuationsAsynchronously keeps the rest of Execute from running inline on
            // whatever thread calls TrySetResult, such as the download processor's thread.
            context.Put(ScriptRunKey, scriptRun);
            // DownloadScript does not wait for the script; it only queues the download or starts
            // the run. A cancellation it rethrows, or an exception from its reads before the try,
            // leaves Execute before the await is reached.
            DownloadScript(context);
            // The outer await yields the task set on the completion source: the script run, or a
            // completed task when nothing will run. The inner await waits for that task and
            // rethrows its exception. TrySetResult keeps only the first value, so a later
            // Task.CompletedTask from ScriptRunWorkUnit cannot replace a run that is already set.
            await await scriptRun.Task;
        }

        /// <summary>
        /// Get If Rule has been executed in current week
        /// </summary>
        /// <param name="lastExecutedInString">last rule execution time</param>
        /// <returns>Boolean. True if rule executed in current week</returns>
        private bool RuleExecutedInCurrentWeek(string lastExecutedInString)
        {
            // Parses with the current culture's short date pattern, the same format ExecuteScript
            // writes with ToShortDateString. A value in any other format throws FormatException,
            // which ExecuteScript's catch turns into an Unknown result.
            DateTime lastExecutedTime = DateTime.ParseExact(lastExecutedInString, CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture);
            var calendar = DateTimeFormatInfo.CurrentInfo.Calendar;
            // Subtracting the DayOfWeek number, where Sunday is 0, moves a date back to the Sunday
            // that starts its week. A Wednesday goes back 3 days and a Saturday goes back 6.
            var lastExecutedWeekFirstday = lastExecutedTime.Date.AddDays(-1 * (int)calendar.GetDayOfWeek(lastExecutedTime));
            var todayWeekFirstDay = DateTime.Now.Date.AddDays(-1 * (int)calendar.GetDayOfWeek(DateTime.Now));

            // Equal Sundays mean the same week. For example, a last run on a Monday and a today on
            // the Friday of that week both map to the preceding Sunday and give true. A last run
            // on a Saturday and a today on the next Sunday map to Sundays 7 days apart and give
            // false.
            return lastExecutedWeekFirstday == todayWeekFirstDay;
        }

        /// <summary>
        /// This method downloads a single Powershell script and send the result to the call back function
        /// </summary>
        /// <param name="context">quartz job execution context</param>   
        public void DownloadScript(IJobExecutionContext context)
        {
            // These reads are outside the try, so a missing RuleId, Text or Type entry throws out
            // of DownloadScript and Execute instead of being logged below. The Text value serves
            // as the file id of the script.
            string ruleId = context.JobDetail.JobDataMap.Get("RuleId").ToString();
            string fileId = context.JobDetail.JobDataMap.Get("Text").ToString();
            // A Type of "powershell" in any letter case selects the PowerShell extension; every
            // other type falls back to DefaultFileType.
            string fileType = context.JobDetail.JobDataMap.Get("Type").ToString().ToLower() == "powershell" ? Common.Resources.PowerShellExtension : PowerShellJob.DefaultFileType;
            var scriptRun = (TaskCompletionSource<Task>)context.Get(ScriptRunKey);

            // Generate full path for the download destination.
            Log.Info($"JobMonitor {nameof(DownloadScript)} - job with rule Id {ruleId} is about to start");
            try
            {
                Log.Info($"JobMonitor {nameof(DownloadScript)} - start");
                string filename = $"{PowerShellFolderPath}/{fileId}.{fileType}";
                // A file already at this path means the script is on disk, so the download is
                // skipped and the run starts straight away.
                if (!FileUtility.Exists(filename))
                {
                    // The work unit carries the context and the ids, so
                    // ProcessScriptDownloadResult can start the run once the bytes are written.
                    // The job's cancellation token goes with it.
                    ScriptDownloadWorkUnit workUnit = new ScriptDownloadWorkUnit(Log, _restAdapter, context.CancellationToken, ProcessScriptDownloadResult, context, ruleId, fileId, fileType);
                    // Wrapping the download in ScriptRunWorkUnit ends the job's wait once the
                    // download work unit finishes. This holds even when the download fails or its
                    // callback never starts a run.
                    _scriptDownloadProcessor.AddWorkUnitToQueue(new ScriptRunWorkUnit(workUnit, scriptRun));
                }
                else
                {
                    // Task.Run with an async lambda returns a task that completes only when
                    // ExecuteJobAsync has finished. Execute therefore waits for the run, the
                    // queueing of the server notification and the file deletion.
                    scriptRun.TrySetResult(Task.Run(() =>
                    {
                        return ExecuteJobAsync(context, ruleId, fileId, fileType, context.CancellationToken);
                    }));
                }
            }
            catch (OperationCanceledException e) when (e.CancellationToken == context.CancellationToken)
            {
                // Only cancellation of this job's own token is rethrown to the scheduler. The
                // completion source can stay unset here because Execute never reaches its await.
                Log.Debug($"{nameof(DownloadScript)} - cancelled downloading the script ");
                throw;
            }
            catch (Exception e)
            {
                Log.Error($"JobMonitor {nameof(DownloadScript)} - {e.Message}");
                Log.Trace(e.ToString());
                // Any other failure completes the wait with an empty task, so Execute returns
                // normally and no script runs.
                scriptRun.TrySetResult(Task.CompletedTask);
            }
        }

        /// <summary>
        /// This method executes the powershell script that was downloaded
        /// </summary>
        /// <param name="agent">Active Agent</param>
        /// <param name="context">quartz job execution context</param>
        /// <returns>Task</returns>
        public Task ExecuteScript(IAgent agent, IJobExecutionContext context)
        {
            Dictionary<string, object> skillPayload = new Dictionary<string, object>();

            string ruleId = null;
            string problemType = null;
            // exitCode and scriptStarted are read in the finally block. The database row is
            // updated only once the skill has been started, and a null exit code counts as a
            // failed rule there.
            int? exitCode = null;
            bool scriptStarted = false;

            // Without a context the method returns a faulted task instead of throwing. The finally
            // below belongs to the later try, so it is not reached on this path.
            if (context == null)
            {
                Log.Error($"PowerShellJob Execute - failed to get quartz job execution context");
                return Task.FromException(new Exception("Unable to retrieve job execution context from quartz"));
            }

            try
            {
                string script = context.JobDetail.JobDataMap.Get("Text") != null ? context.JobDetail.JobDataMap.Get("Text").ToString() : string.Empty;
                ruleId = context.JobDetail.JobDataMap.Get("RuleId") != null ? context.JobDetail.JobDataMap.Get("RuleId").ToString() : string.Empty;
                problemType = context.JobDetail.JobDataMap.Get("ProblemType") != null ? context.JobDetail.JobDataMap.Get("ProblemType").ToString() : string.Empty;

                // Absent entries become empty strings, so the duplicate checks below are skipped
                // when LastExecutedTime has never been written.
                string lastExecutedInString = context.JobDetail.JobDataMap.Get("LastExecutedTime") != null ? context.JobDetail.JobDataMap.Get("LastExecutedTime").ToString() : string.Empty;
                string ruleOccurrenceType = context.JobDetail.JobDataMap.Get("Occurrence") != null ? context.JobDetail.JobDataMap.Get("Occurrence").ToString() : string.Empty;
                string ruleOccurrenceFrequency = context.JobDetail.JobDataMap.Get("Frequency") != null ? context.JobDetail.JobDataMap.Get("Frequency").ToString() : string.Empty;
                // Continue defaults to true when the entry is missing; a present value must be a
                // boxed bool for the cast to succeed.
                bool continueExecution = context.JobDetail.JobDataMap.Get("Continue") != null ? (bool)context.JobDetail.JobDataMap.Get("Continue") : true;

                if (continueExecution)
                {
                    // Duplicate checks apply only to recurring rules that have a stored
                    // LastExecutedTime. Every other occurrence type goes straight to execution.
                    if (!string.IsNullOrWhiteSpace(lastExecutedInString))
                    {
                        DateTime lastExecutedInDateTime = Convert.ToDateTime(lastExecutedInString);
                        // Daily rule: the run is a duplicate when the stored date's short date
                        // string equals today's, for example when the job fires twice on the same
                        // day. Convert.ToDateTime reads the stored value in the current culture.
                        if (ruleOccurrenceType == Occurrence.Recurring.ToString() && ruleOccurrenceFrequency == Frequency.Daily.ToString() && lastExecutedInDateTime.ToShortDateString() == DateTime.Now.ToShortDateString())
                        {
                            Log.Error($"{nameof(PowerShellJob)} {nameof(Execute)} {ruleId} - duplicate execution of daily job and so PowerShell script is not run");
                            // Throwing sends control to the catch, which records an Unknown result
                            // carrying this message. scriptStarted is still false, so the finally
                            // leaves the database row unchanged.
                            throw new Exception("Duplicate execution of a daily job");
                        }
                        else if (ruleOccurrenceType == Occurrence.Recurring.ToString() && ruleOccurrenceFrequency == Frequency.Weekly.ToString() && RuleExecutedInCurrentWeek(lastExecutedInString))
                        {
                            // Weekly rule: the same handling applies when the stored date falls in
                            // the current Sunday-to-Saturday week.
                            Log.Error($"{nameof(PowerShellJob)} {nameof(Execute)} {ruleId} - duplicate execution of weekly job and so PowerShell script is not run");
                            throw new Exception("Duplicate execution of a weekly job");
                        }
                    }

                    Log.Info($"{nameof(PowerShellJob)} {nameof(Execute)} {ruleId} - start of PowerShell quartz job execution");
                    // Set just before the skill call, so a failure from here on still makes the
                    // finally record the rule as failed.
                    scriptStarted = true;
                    // The Script entry gets the job's Text value, the same value DownloadScript
                    // uses as the file id.
                    skillPayload.Add("Script", script);

                    // The skill plugin is looked up by ISkillExecution and invoked with the job's
                    // Type as the skill name. GetAwaiter().GetResult() blocks this thread until
                    // the skill task completes and rethrows its exception into the catch.
                    var skillResult = ((ISkillExecution)agent.FindPluginByType(typeof(ISkillExecution))).ExecuteSkillAsync(context.JobDetail.JobDataMap.Get("Type").ToString(), skillPayload, context.CancellationToken).GetAwaiter().GetResult();

                    // A null skill result leaves exitCode null. An ExitCode entry that is neither
                    // null nor a boxed int throws InvalidCastException into the catch.
                    exitCode = (int?)skillResult?["ExitCode"];

                    // Status is derived as follows. A null exit code makes exitCode.ToString()
                    // empty, which gives Unknown; 0 gives Success; any other code, for example 1,
                    // gives Failure.
                    PowerShellResult powerShellResult = new PowerShellResult
                    {
                        RuleId = ruleId,
                        ProblemType = problemType,
                        Log = skillResult == null ? null : skillResult["Log"].ToString(),
                        ExitCode = exitCode,
                        Status = string.IsNullOrEmpty(exitCode.ToString()) ? ScriptExecutionStatus.Unknown : !exitCode.HasValue || exitCode == 0 ? ScriptExecutionStatus.Success : ScriptExecutionStatus.Failure,
                    };
                    // JobExecutionCompletionProcessor and ExtractRuleTriggerDetails later read
                    // this result from context.Result.
                    context.Result = powerShellResult;

                    // Written in the current culture's short date format. With
                    // PersistJobDataAfterExecution the value survives to the next firing, where
                    // the daily and weekly checks read it.
                    context.JobDetail.JobDataMap.Put("LastExecutedTime", DateTime.Now.ToShortDateString());

                    Log.Info($"{nameof(PowerShellJob)} {nameof(Execute)} {ruleId} - end of PowerShell quartz job execution");
                    return Task.CompletedTask;
                }
                else
                {
                    // Continue false leaves context.Result unset and skips the database update.
                    // JobExecutionCompletionProcessor then logs a download failure for this rule.
                    Log.Error($"{nameof(PowerShellJob)} {nameof(Execute)} Powershell script not available for execution");
                    return Task.CompletedTask;
                }


            }
            catch (Exception e)
            {
                Log.Error($"{nameof(PowerShellJob)} {nameof(Execute)} {ruleId} - exception while executing PowerShell job. {e.Message}");

                // Every exception, including the duplicate checks, produces a result with a null
                // exit code and Unknown status. The completion processor therefore still reports
                // the trigger but never creates a problem for it.
                PowerShellResult powerShellResult = new PowerShellResult
                {
                    RuleId = ruleId,
                    ProblemType = problemType,
                    Log = "Exception occurred while executing a powershell job: " + e.Message,
                    ExitCode = null,
                    Status = ScriptExecutionStatus.Unknown,
                };
                context.Result = powerShellResult;

                return Task.CompletedTask;
            }
            finally
            {
                // Updating the database with the results of the rule execution, when the script was run
                RemediationRuleDBO remediationRuleDBO = GetRuleFromDB(Int32.Parse(ruleId));
                // The finally also runs after each return above, including the one in the catch.
                // The row changes only when the skill was started; a missing row is just logged.
                if (remediationRuleDBO != null && scriptStarted)
                {
                    bool updateStatus = false;
                    // Uses the same short date format as the job data entry written above.
                    remediationRuleDBO.LastExecutedTime = DateTime.Now.ToShortDateString();

                    // A null exit code, for example from a skill that threw or returned no result,
                    // counts as a failure here, even though the stored result status is Unknown.
                    if (exitCode == null || exitCode != 0)
                    {
                        remediationRuleDBO.RuleStatus = RemediationRuleStatus.RuleFailedIncidentNotCreated;
                    }
                    else if (exitCode == 0)
                    {
                        remediationRuleDBO.RuleStatus = RemediationRuleStatus.RulePassed;
                    }

                    remediationRuleDBO.UpdatedOn = DateTime.Now;
                    // The update runs under the same lock as every read and write of the cache
                    // database in this class.
                    lock (_syncDBOperations)
                    {
                        updateStatus = _problemIdentificationCacheDbMgr.Update(remediationRuleDBO);
                    }
                    string message = $"RuleStatus to {remediationRuleDBO.RuleStatus} and LastExecutedTime to {remediationRuleDBO.LastExecutedTime}";
                    LogUpdateStatus(Int32.Parse(ruleId), updateStatus, message);
                }
                else if (remediationRuleDBO == null)
                {
                    Log.Info($"{nameof(PowerShellJob)} {nameof(Execute)} - No entry for Rule {ruleId} present in database");
                }
            }

        }

        /// <summary>
        /// Callback for process of a script download.
        /// </summary>
        /// <param name="jobExecutionContext">quartz job execution context</param>
        /// <param name="ruleId">quartz job id</param>
        /// <param name="fileId">file ID</param>
        /// <param name="fileType">File type to be downloaded - eg.Powershell</param>
        /// <param name="cancellationToken">Cancellation token - for aborting the downloads on timeout</param>
        /// <param name="restResponse">Response for processing</param>
        public void ProcessScriptDownloadResult(IJobExecutionContext jobExecutionContext, string ruleId, string fileId, string fileType,
                                                CancellationToken cancellationToken, IRestResponse restResponse)
        {
            Log.Info($"ProcessScriptDownloadResult - Script download completed for file {fileId}");
            // On cancellation nothing is written and no run is started. The job's wait then ends
            // only when ScriptRunWorkUnit completes the script run with an empty task.
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Warning($"ProcessScriptDownloadResult - Cancellation of processing has been requested. Aborting work unit processing...");
                return;
            }

            // The raw response bytes are written unchanged as the script file.
            byte[] scriptContentBytes = restResponse.RawBytes;

            string fileName = FileUtility.GenerateFilename(PowerShellFolderPath, fileId, fileType);
            try
            {
                // The run starts only after the write succeeds. A write failure goes to the catch,
                // which logs it and leaves ending the job's wait to ScriptRunWorkUnit.
                FileUtility.WriteAllBytes(fileName, scriptContentBytes);
                Log.Info($"JobMonitor {nameof(ProcessScriptDownloadResult)} - Download success for fileId::{fileId}. Script saved temporarily");
                ((TaskCompletionSource<Task>)jobExecutionContext.Get(ScriptRunKey)).TrySetResult(Task.Run(() =>
                {
                    // If this callback runs before the download work unit returns, this run is the
                    // first value set, and the completed task ScriptRunWorkUnit sets afterwards is
                    // ignored.
                    return ExecuteJobAsync(jobExecutionContext, ruleId, fileId, fileType, cancellationToken);
                }));
            }
            catch (Exception e)
            {
                Log.Error($"JobMonitor {nameof(ProcessScriptDownloadResult)} - Download failure for fileId::{fileId}. File Save Exception: {e}");
            }
        }

        /// <summary>
        /// Process Create Problem Result
        /// </summary>
        /// <param name="requestPayload">Post problem payload</param>
        /// <param name="cancellationToken">CancellationToken</param>
        /// <param name="responseContent">Response content</param>
        public void ProcessCreateProblemResult(CreateProblemRequest requestPayload, CancellationToken cancellationToken, string responseContent)
        {
            Log.Info($"{nameof(ProcessCreateProblemResult)} - Problem creation completed for rule {requestPayload.RuleId}");
            // Cancellation is only logged here. The response is still parsed and the follow-up
            // upload is still queued with the same token.
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Warning($"{nameof(ProcessCreateProblemResult)} - Cancellation of processing has been requested. Aborting work unit processing...");
            }

            try
            {
                // A response that is not valid JSON throws into the catch, which logs the raw
                // content. A null result or an empty IncidentId skips every update without
                // logging.
                var result = JsonConvert.DeserializeObject<CreateProblemResponse>(responseContent);
                if (result != null && !string.IsNullOrEmpty(result.IncidentId))
                {
                    // Convert.ToInt32 throws for a non-numeric IncidentId, which also ends in the
                    // catch before the row is updated or the upload is queued.
                    Log.Info($"JobMonitor {nameof(ProcessCreateProblemResult)} - problem created for the rule {requestPayload.RuleId} " +
                                $"and the incident id is {Convert.ToInt32(result.IncidentId)}");
                    // The incident id is copied into the trigger details so that the later rule
                    // details upload carries it.
                    requestPayload.Details.IncidentId = result.IncidentId;


                    RemediationRuleDBO remediationRuleDBO = GetRuleFromDB(requestPayload.RuleId);
                    if (remediationRuleDBO != null)
                    {
                        bool updateStatus = false;
                        remediationRuleDBO.IncidentId = requestPayload.Details.IncidentId;
                        // Status 3 marks a rule that failed and now has an incident on the server.
                        remediationRuleDBO.RuleStatus = RemediationRuleStatus.RuleFailedIncidentCreated;
                        remediationRuleDBO.UpdatedOn = DateTime.Now;

                        lock (_syncDBOperations)
                        {
                            updateStatus = _problemIdentificationCacheDbMgr.Update(remediationRuleDBO);
                        }
                        string message = "RuleStatus to RuleFailedIncidentCreated and IncidentId to " + requestPayload.Details.IncidentId;
                        LogUpdateStatus(requestPayload.RuleId, updateStatus, message);
                    }
                    else
                    {
                        Log.Info($"JobMonitor {nameof(ProcessCreateProblemResult)} No entry for Rule {requestPayload.RuleId} present in database");
                    }


                    // After problem is created upload the execution details of the powershell script
                    RuleDetailsUploadWorkUnit workUnit = new RuleDetailsUploadWorkUnit(Log, _restAdapter, cancellationToken, ProcessUploadRuleDetailsResult, requestPayload.Details);
                    // The upload is queued even when the rule has no database row. Its callback,
                    // ProcessUploadRuleDetailsResult, then sets the row to RuleNotifiedToServer.
                    _ruleDetailsUploadProcessor.AddWorkUnitToQueue(workUnit);
                }
            }
            catch (Exception)
            {
                Log.Error($"JobMonitor Unable to parse content of the response for rule {requestPayload.RuleId}: {responseContent}");
            }
        }

        /// <summary>
        /// Process Rule Details Upload Result
        /// </summary>
        /// <param name="requestPayload">Post problem payload</param>
        /// <param name="cancellationToken">CancellationToken</param>
        /// <param name="responseContent">Response content</param>
        public void ProcessUploadRuleDetailsResult(RuleTriggerDetails requestPayload, CancellationToken cancellationToken, string responseContent)
        {
            // responseContent is not examined; reaching this callback is enough to move the row to
            // RuleNotifiedToServer. Int32.Parse requires RuleId to be a decimal integer string.
            RemediationRuleDBO remediationRuleDBO = GetRuleFromDB(Int32.Parse(requestPayload.RuleId));
            if (remediationRuleDBO != null)
            {
                bool updateStatus = false;
                remediationRuleDBO.RuleStatus = RemediationRuleStatus.RuleNotifiedToServer;
                remediationRuleDBO.UpdatedOn = DateTime.Now;

                lock (_syncDBOperations)
                {
                    updateStatus = _problemIdentificationCacheDbMgr.Update(remediationRuleDBO);
                }
                string message = "RuleStatus to RuleNotifiedToServer";
                LogUpdateStatus(Int32.Parse(requestPayload.RuleId), updateStatus, message);
            }
            else
            {
                Log.Info("ProcessUploadRuleDetailsResult No entry for Rule " + requestPayload.RuleId + " present in database");
            }

            Log.Info("ProcessUploadRuleDetailsResult - Rule details upload completed for rule " + requestPayload.RuleId);
        }

        /// <summary>
        /// Background task to execute the downloaded script
        /// </summary>
        /// <param name="context">quartz job execution context</param>
        /// <param name="ruleId">quartz job id</param>
        /// <param name="fileId">file ID</param>
        /// <param name="fileType">File type to be downloaded - eg.Powershell</param>
        /// <param name="cancellationToken">Cancellation token - for aborting the downloads on timeout</param>
        /// <returns>Task</returns>
        private async Task ExecuteJobAsync(IJobExecutionContext context, string ruleId, string fileId, string fileType, CancellationToken cancellationToken)
        {
            // ExecuteScript must finish first because it fills context.Result, which the
            // completion processor reads.
            await ExecuteScript(_agent, context);

            // after the job is executed post processing
            JobExecutionCompletionProcessor(context, cancellationToken);

            // The file is also deleted here. This covers the cases where the completion processor
            // skipped its own deletion, because Continue was false or it threw first.
            string scriptName = fileId + "." + fileType;
            string filepath = Path.Combine(PowerShellFolderPath, scriptName);

            // Delete the file after script is executed
            if (FileUtility.Exists(filepath))
            {
                FileUtility.Delete(filepath);
            }
        }

        /// <summary>
        /// Job execution completion post processing
        /// </summary>
        /// <param name="context">Job execution context</param>
        /// <param name="cancellationToken">cancel the background task if checkin is requested</param>
        private void JobExecutionCompletionProcessor(IJobExecutionContext context, CancellationToken cancellationToken)
        {
            try
            {
                if (context == null)
                {
                    Log.Error($"JobMonitor {nameof(JobExecutionCompletionProcessor)} - failed to get quartz job execution context");
                    return;
                }
                // A missing Continue entry makes this unboxing throw; the catch logs the exception
                // and nothing is reported.
                bool @continue = (bool)context.JobDetail.JobDataMap.Get("Continue");
                string fileId = context.JobDetail.JobDataMap.Get("Text").ToString();
                string ruleId = context.JobDetail.JobDataMap.Get("RuleId").ToString();
                string fileType = context.JobDetail.JobDataMap.Get("Type").ToString().ToLower() == "powershell" ? Common.Resources.PowerShellExtension : PowerShellJob.DefaultFileType;
                string scriptName = fileId + "." + fileType;
                string filepath = Path.Combine(PowerShellFolderPath, scriptName);
                // Continue true means ExecuteScript went through its run path, with or without an
                // exception. False means it skipped the script and left no result to report.
                if (@continue)
                {
                    // Job execution is completed
                    if (context.Result != null)
                    {
                        PowerShellResult powerShellResult = (PowerShellResult)context.Result;
                        // A null exit code skips only this log line; the result is still passed on
                        // to NotifyServerOfJobOutcome.
                        if (powerShellResult.ExitCode != null)
                        {
                            Log.Info($"JobMonitor {nameof(JobExecutionCompletionProcessor)} - job with rule Id {ruleId} and file name {scriptName} is executed");
                        }

                        // Initial Problem and if failed then Initial Rule Result
                        NotifyServerOfJobOutcome(context, powerShellResult.RuleId, powerShellResult.ProblemType, powerShellResult.Log, powerShellResult.ExitCode, cancellationToken);
                    }

                    // Remove the script if still exists
                    if (FileUtility.Exists(filepath))
                    {
                        FileUtility.Delete(filepath);
                        Log.Info($"JobMonitor {nameof(JobExecutionCompletionProcessor)}-file {scriptName} for rule {ruleId} deleted");
                    }
                    else
                    {
                        Log.Info($"JobMonitor {nameof(JobExecutionCompletionProcessor)}-file {scriptName} for rule {ruleId} does not exist for deletion");
                    }
                }
                else
                {
                    // Script download failed
                    Log.Error($"JobMonitor {nameof(JobExecutionCompletionProcessor)} - job with rule Id {ruleId} and file name {scriptName} could not be executed, as script failed to download.");
                }

            }
            catch (Exception e)
            {
                Log.Error($"JobMonitor {nameof(JobExecutionCompletionProcessor)} - exception occurred - {e.Message}");
            }
        }

        /// <summary>
        /// Notify server about job outcome
        /// </summary>
        /// <param name="context">Job execution context</param>
        /// <param name="ruleId">quartz job id</param>
        /// <param name="problemType">Problem type</param>
        /// <param name="log">script output log</param>
        /// <param name="exitCode">script exit code</param>
        /// <param name="cancellationToken">cancellationToken</param>
        private void NotifyServerOfJobOutcome(IJobExecutionContext context, string ruleId, string problemType, string log, int? exitCode, CancellationToken cancellationToken)
        {
            try
            {
                // Trigger details are built first because both the stored row and the server
                // request carry them.
                RuleTriggerDetails ruleTriggerDetails = ExtractRuleTriggerDetails(context);
                RemediationRuleDBO remediationRuleDBO = GetRuleFromDB(Int32.Parse(ruleId));

                if (remediationRuleDBO != null)
                {
                    bool updateStatus = false;
                    // The serialized details are saved on the row before any upload is queued.
                    remediationRuleDBO.SerializedRuleTriggerDetails = JsonConvert.SerializeObject(ruleTriggerDetails);
                    remediationRuleDBO.UpdatedOn = DateTime.Now;
                    lock (_syncDBOperations)
                    {
                        updateStatus = _problemIdentificationCacheDbMgr.Update(remediationRuleDBO);
                    }
                    string updateMessage = "SerializedRuleTriggerDetails";
                    LogUpdateStatus(Int32.Parse(ruleId), updateStatus, updateMessage);
                }
                else
                {
                    Log.Info($"JobMonitor {nameof(NotifyServerOfJobOutcome)} - No entry for Rule {ruleId} present in database");
                }


                // Only a non-null, non-zero exit code creates a problem. For example, exit code 1
                // queues a problem upload, while 0 or null queues just the rule details.
                if (exitCode != null && exitCode != 0)
                {
                    Log.Info($"JobMonitor {nameof(NotifyServerOfJobOutcome)} - creating problem for rule {ruleId}");
                    var metadata = new Dictionary<string, object>
                                        {
                                            { "Log", log },
                                            { "ExitCode", exitCode }
                                        };
                    QueueProblemRequestForUpload(context, Convert.ToInt32(ruleId), problemType, ruleTriggerDetails, metadata, cancellationToken);
                }
                else
                {
                    Log.Info($"JobMonitor {nameof(NotifyServerOfJobOutcome)} - no problem is created for {ruleId}");
                    // Queue the rule execution details only if Problem/Incident is not created
                    RuleDetailsUploadWorkUnit workUnit = new RuleDetailsUploadWorkUnit(Log, _restAdapter, cancellationToken, ProcessUploadRuleDetailsResult, ruleTriggerDetails);
                    // The callback ProcessUploadRuleDetailsResult then sets the row to
                    // RuleNotifiedToServer.
                    _ruleDetailsUploadProcessor.AddWorkUnitToQueue(workUnit);
                }
            }
            catch (Exception e)
            {
                Log.Error($"JobMonitor {nameof(NotifyServerOfJobOutcome)} - Exception occurred - {e.Message}");
                // JobExecutionCompletionProcessor catches and logs the rethrown exception again,
                // so it does not reach ExecuteJobAsync.
                throw;
            }
        }

        /// <summary>
        /// Method to Queue problem request for upload
        /// </summary>
        /// <param name="context">Job execution context</param>
        /// <param name="ruleId">rule id</param>
        /// <param name="problemType">problem type</param>
        /// <param name="ruleDetails">rule trigger details</param>
        /// <param name="metadata">metadata object</param>
        /// <param name="cancellationToken">cancel the background task if checkin is requested</param>
        public void QueueProblemRequestForUpload(IJobExecutionContext context, int ruleId, string problemType, RuleTriggerDetails ruleDetails, Dictionary<string, object> metadata, CancellationToken cancellationToken)
        {
            try
            {
                Log.Trace($"JobMonitor {nameof(QueueProblemRequestForUpload)} - start");
                // RuleType is fixed to PowerShell. Details carries the trigger details whose
                // IncidentId ProcessCreateProblemResult fills in once the queued upload returns;
                // that callback also queues the rule details upload.
                CreateProblemRequest data = new CreateProblemRequest()
                {
                    RuleId = ruleId,
                    Metadata = metadata,
                    Type = problemType,
                    RuleType = "PowerShell",
                    Details = ruleDetails
                };
                //Prepare the Workunit
                ProblemUploadWorkUnit workUnit = new ProblemUploadWorkUnit(Log, _restAdapter, cancellationToken, ProcessCreateProblemResult, data);
                //Start the task
                _problemCreationProcessor.AddWorkUnitToQueue(workUnit);
            }
            catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
            {
                // Only cancellation of the passed token is rethrown. Other errors are logged, and
                // in that case no problem upload is queued.
                Log.Trace($"{nameof(QueueProblemRequestForUpload)} - cancelled creating the problem at server");
                throw;
            }
            catch (Exception e)
            {
                Log.Error($"JobMonitor {nameof(QueueProblemRequestForUpload)} - {e.Message}");
                Log.Trace(e.ToString());
            }
        }

        /// <summary>
        /// This method extract the powershell script to be executed
        /// </summary>
        /// <param name="context">quartz job execution context</param>   
        /// <returns>RuleTrigger details</returns>
        private RuleTriggerDetails ExtractRuleTriggerDetails(IJobExecutionContext context)
        {
            if (context == null)
            {
                Log.Error($"JobMonitor {nameof(ExtractRuleTriggerDetails)} - Invalid job execution context");
                return null;
            }

            // Called only after context.Result was checked for null; the cast expects the
            // PowerShellResult that ExecuteScript stores.
            PowerShellResult powerShellResult = (PowerShellResult)context.Result;
            // Each call creates a new TriggerId. Both times use a fixed invariant format with
            // seven fractional digits. ExecutionLength truncates, so 2.9 seconds becomes 2. An
            // empty log becomes null.
            return new RuleTriggerDetails()
            {
                RuleId = powerShellResult.RuleId,
                TriggerId = Guid.NewGuid().ToString(),
                AssetId = _dcfStore.GetServiceTag(_agent, Log),
                TriggerTimeInLocal = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                TriggerTimeInUTC = DateTime.UtcNow.ToString("MM/dd/yyyy HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                ExecutionLength = (int)context.JobRunTime.TotalSeconds,
                OutputText = string.IsNullOrEmpty(powerShellResult.Log) ? null : powerShellResult.Log,
                Status = powerShellResult.Status
            };
        }

        /// <summary>
        /// Get Remediation Rule object from database
        /// </summary>
        /// <param name="ruleId">Remediation Rule Id</param>
        /// <returns>Remediation Rule Object</returns>
        private RemediationRuleDBO GetRuleFromDB(int ruleId)
        {
            try
            {
                lock (_syncDBOperations)
                {
                    //Rule exist query
                    return _problemIdentificationCacheDbMgr.Table<RemediationRuleDBO>().Where(x => x.RuleId == ruleId).ToList().FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                Log.Error($"JobMonitor {nameof(GetRuleFromDB)} - exception occurred while reading  {ruleId} from SQLIte - {e.Message}");
                return null;
            }
        }

        /// <summary>
        ///  Logs the status of Update method of RuleDBO
        /// </summary>
        /// <param name="ruleID">Remediation Rule Id</param>
        /// <param name="updateStatus">Status of the update operation</param>
        /// <param name="message">Content to be logged</param>
        private void LogUpdateStatus(int ruleID, bool updateStatus, string message)
        {
            // Both outcomes log at Trace level; a failed update is not raised any further.
            if (updateStatus)
            {
                Log.Trace($"{nameof(LogUpdateStatus)} - Updated {message} for rule {ruleID} in database");
                return;
            }
            Log.Trace($"{nameof(LogUpdateStatus)} - Failed to update {message} for rule {ruleID} in database");
            return;
        }

        /// <summary>
        /// Script download that ends the job's wait when it ends without starting the script run
        /// </summary>
        private sealed class ScriptRunWorkUnit : IWorkUnit
        {
            private readonly IWorkUnit _scriptDownload;
            private readonly TaskCompletionSource<Task> _scriptRun;

            /// <summary>
            /// Wraps the script download of a job
            /// </summary>
            /// <param name="scriptDownload">script download work unit</param>
            /// <param name="scriptRun">script run that the job waits for</param>
            public ScriptRunWorkUnit(IWorkUnit scriptDownload, TaskCompletionSource<Task> scriptRun)
            {
                _scriptDownload = scriptDownload;
                _scriptRun = scriptRun;
            }

            /// <summary>
            /// Downloads the script; a failed download, or one whose script is not run, ends the job's wait
            /// </summary>
            /// <returns>Boolean. True if the download succeeded</returns>
            public bool PerformProcessing()
            {
                try
                {
                    // An exception from the download still propagates to the processor once the
                    // finally has run.
                    return _scriptDownload.PerformProcessing();
                }
                finally
                {
                    // Runs for every outcome. When the download callback has already set the run
                    // task, this TrySetResult has no effect; otherwise it releases Execute with an
                    // empty task.
                    _scriptRun.TrySetResult(Task.CompletedTask);
                }
            }
        }
    }
}
