/*
 * Receives policy and remediation rules, keeps the rules in a SQLite cache, and turns each enabled
 * PowerShell rule into a Quartz cron job whose start minute may be pushed forward at random.
 * OnStartupComplete must run first: it creates the folders, opens or recovers the cache database,
 * hands shared dependencies to BaseJob statics and starts the scheduler that later calls rely on.
 * ApplyNewPolicy only sets the randomize interval, and OnNewRulesReceived then saves the rules,
 * replaces every job in the group and schedules them. After scheduling, and again when the machine
 * resumes from suspend, the missed-run checks compare each rule's randomized cron time and cached
 * last run with the clock, then fire the job now, give it a new one-shot trigger or create an ad
 * hoc job. Database access is serialized through one lock object that the plugin shares with the
 * jobs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Interfaces;
using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.Remediation.Agent.Plugin.ProblemIdentification.Jobs;
using Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel;
using Torritix.Remediation.SQLiteWrapper.Implementations;
using Torritix.Remediation.SQLiteWrapper.Interfaces;
using Newtonsoft.Json;
using NJsonSchema;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Listener;
using Quartz.Util;
using SQLite;
using IScheduler = Quartz.IScheduler;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
    /// <summary>
    /// Carries the same GUID, name and version as AgentPluginInfo below, so a change to one belongs
    /// in both.
    /// </summary>
    [Plugin("{9AB786EE-04FD-40C6-8E78-BC28F9D2F0E1}", PluginName, Version = PluginVersion)]
    public sealed class ProblemIdentificationPlugin : IAgentPlugin, IProcessRemediationRules, IAwaitStartup, IReceivesPolicy, INotifyInstallKeyChange, IReceivesPowerStateNotifications
    {
        /// <summary>
        /// Static, so it is built once and returned unchanged by GetAgentPluginInfo for every
        /// instance.
        /// </summary>
        private static readonly AgentPluginInfo AgentPluginInfo = new AgentPluginInfo
        {
            PluginGuid = new Guid("{9AB786EE-04FD-40C6-8E78-BC28F9D2F0E1}"),
            PluginName = PluginName,
            PluginDescription = Resources.ProblemIdentificationPluginDescription,
            PluginVersion = PluginVersion
        };

        private const string PluginName = "Problem Identification Plugin";
        private const string PluginVersion = "1.0";
        /// <summary>
        /// Used as the logger id when the public constructor asks the agent for a logger.
        /// </summary>
        public const string PluginLogId = "PRBIDEN";
        /// <summary>
        /// Name of the folder under the agent data directory that holds the SQLite cache and its
        /// backups.
        /// </summary>
        public const string PluginDataStoreName = "ProblemIdentification";
        /// <summary>
        /// PowershellRulesToJobData keeps only rules whose type equals this exactly, while
        /// ScheduleJobs compares it ignoring case.
        /// </summary>
        private const string PowerShellRuleType = "PowerShell";
        /// <summary>
        /// Every job and trigger is created in this Quartz group; DeleteJobs removes all jobs in it
        /// and the job listener only watches it.
        /// </summary>
        private const string QuartzGroup = "group1";
        /// <summary>
        /// Minutes of random delay taken from the policy; it stays 0 until a policy is applied.
        /// Values below 3 turn off randomization in RandomizeSchedule and make missed runs fire at
        /// once instead of getting a randomized one-shot trigger.
        /// </summary>
        private int _randomizeInterval;
        private readonly IJSONSchemaValidator _policySchemaValidator;
        private readonly IAgent _agent;
        private readonly ILog _log;
        private readonly CancellationTokenSource _tokenSource;
        private PluginPolicy _pluginPolicy;
        private ProblemIdentificationPolicy _problemIdentificationPolicy;
        /// <summary>
        /// Rebuilt empty on each ScheduleJobs call; PrepareScheduleJob appends each prepared job
        /// together with the randomized schedule it was given.
        /// </summary>
        private List<JobData> _randomizedJobs;
        /// <summary>
        /// The last non-empty rule list received. PrepareScheduleJob and CreateAdhocJob look rules
        /// up here by id and write RandomizedSchedule onto them, and the missed-run checks read
        /// that value back.
        /// </summary>
        private List<RemediationRule> _powershellRules;
        private IScheduler _scheduler;
        /// <summary>
        /// Kept so DeleteJobs can remove it before a new scheduling round adds a fresh one.
        /// </summary>
        private ISchedulerListener schedulerListener;
        private IBackupAndRecovery _backupAndRecovery;

        #region Work unit processors

        /// <summary>
        /// The three work unit processors are handed to jobs through BaseJob statics and emptied
        /// when the plugin stops.
        /// </summary>
        private readonly IWorkUnitProcessor ScriptDownloadProcessor;
        private readonly IWorkUnitProcessor ProblemCreationProcessor;
        private readonly IWorkUnitProcessor RuleDetailsUploadProcessor;
        private readonly IDirectoryWrapper _directoryWrapper;
        #endregion
        
        #region Cache Db

        private ISQLiteDbMgrFactory _dbMgrFactory;
        /// <summary>
        /// Opened in OnStartupComplete and replaced by a new instance when the integrity check
        /// fails.
        /// </summary>
        private ISQLiteDbMgr _problemIdentificationCacheDbMgr;
        private readonly IDirectoryWrapper DirectoryWrapper;
        private readonly string ProblemIdentificationCacheDbFolder;

        #endregion

        #region Constructors

        /// <summary>
        /// Production entry point; it casts the agent to ILogFactory to get its logger, so the
        /// agent must implement that interface.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public ProblemIdentificationPlugin(IAgent agent)
            : this(agent, ((ILogFactory)agent).CreateLogger(PluginLogId, agent.GetType()), new SQLiteDbMgrFactory(), new DirectoryWrapper()) { }

        /// <summary>
        /// Shared with BaseJob in OnStartupComplete, so the plugin and the jobs never use the cache
        /// database at the same moment.
        /// </summary>
        private readonly object _syncDBOperations = new object();
        /// <summary>
        /// Only stores dependencies and builds helpers; the database is not opened and the
        /// scheduler is not created until OnStartupComplete.
        /// </summary>
        public ProblemIdentificationPlugin(IAgent agent, ILog log, ISQLiteDbMgrFactory dbMgrFactory, IDirectoryWrapper directoryWrapper)
        {
            _agent = agent;
            _log = log;
            _dbMgrFactory = dbMgrFactory;

            DirectoryWrapper = directoryWrapper;

            _policySchemaValidator = new JSONSchemaValidator();
            ScriptDownloadProcessor = new WorkUnitProcessor(_log, "Download Scripts",0);
            ProblemCreationProcessor = new WorkUnitProcessor(_log, "Problem Creation", 0);
            RuleDetailsUploadProcessor = new WorkUnitProcessor(_log, "Rule Details Upload", 0);
            _tokenSource = new CancellationTokenSource();
            _directoryWrapper = new DirectoryWrapper();
            // Same folder that OnStartupComplete creates and opens the cache database in.
            ProblemIdentificationCacheDbFolder = Path.Combine(_agent.AgentDataDirectory, PluginDataStoreName);
            // Given the same folder and base file name as the database manager, so backup and
            // recovery work on the cache file this plugin opens.
            _backupAndRecovery = new BackupAndRecovery(ProblemIdentificationCacheDbFolder, "problemIdentification_cache", "ProblemIdentificationPlugin", _log, _dbMgrFactory, new SystemThreadingTimerFactory());
        }
        #endregion

        #region IAgentPlugin interface members

        public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo;

        /// <summary>
        /// Real initialization waits for the startup notification because it needs the REST adapter
        /// that comes with it.
        /// </summary>
        public void OnStartPlugin()
        {
            _log.Info("Starting...");
            _log.Trace("Started.");
        }

        /// <summary>
        /// Order matters: the token is canceled first so pending startup or rule handling stops,
        /// the scheduler shuts down waiting for running jobs, and only then are the queues cleared
        /// and the database closed. The database manager is null when startup never completed,
        /// hence the null check.
        /// </summary>
        public void OnStopPlugin()
        {
            _log.Info("Stopping...");
            _tokenSource?.Cancel();
            if (_tokenSource!=null)
                StopScheduler(CancellationToken.None);
            ScriptDownloadProcessor.ClearQueue();
            ProblemCreationProcessor.ClearQueue();
            RuleDetailsUploadProcessor.ClearQueue();
            _problemIdentificationCacheDbMgr?.CloseDb();
            _tokenSource.Dispose();
            _log.Info("Stopped.");
        }

        /// <summary>
        /// Being async void, an exception escaping here would not reach the caller, so every
        /// failure is caught and logged. A cast failure on the REST adapter lands in the general
        /// catch.
        /// </summary>
        public async void OnStartupComplete(object sender, StartupCompletedEventArgs e)
        {
            try
            {
                _log.Info("Received startup notification");
                var restAdapter = (IRemediationRestAdapter)e.RestAdapter;

                var powerShellFolderPath = Path.Combine(_agent.AgentDataDirectory, Resources.PowerShellDirectoryName);
                if (!DirectoryWrapper.Exists(powerShellFolderPath))
                {
                    _log.Trace($"OnStartupComplete - Creating {Resources.PowerShellDirectoryName} folder...");
                    DirectoryWrapper.CreateDirectory(powerShellFolderPath);
                }

                // The job classes get their dependencies through these statics; they are set
                // before the scheduler starts, so no job can run without them.
                BaseJob.Log = _log;
                BaseJob._agent = _agent;
                BaseJob.PowerShellFolderPath = powerShellFolderPath;
                BaseJob._problemCreationProcessor = ProblemCreationProcessor;
                BaseJob._ruleDetailsUploadProcessor = RuleDetailsUploadProcessor;
                BaseJob._scriptDownloadProcessor = ScriptDownloadProcessor;
                BaseJob._restAdapter = restAdapter;

                if (!DirectoryWrapper.Exists(ProblemIdentificationCacheDbFolder))
                {
                    _log.Trace("OnStartupComplete - Creating ProblemIdentification database folder...");
                    DirectoryWrapper.CreateDirectory(ProblemIdentificationCacheDbFolder);
                }
                
                _log.Trace("OnStartupComplete - Creating ProblemIdentification database...");
                // Opens, or creates, the cache file named problemIdentification_cache in the
                // plugin folder.
                _problemIdentificationCacheDbMgr = _dbMgrFactory.CreateInstance(ProblemIdentificationCacheDbFolder, "problemIdentification_cache");
                // On a failed check the open handle is closed first, recovery from backup is
                // tried, and when that fails the file is deleted so the next CreateInstance starts
                // an empty database. In both cases a fresh manager is created.
                if (!_problemIdentificationCacheDbMgr.IntegrityCheck())
                {
                    _problemIdentificationCacheDbMgr.CloseDb();
                    _log.Info("OnStartupComplete - Database file is corrupted starting recovery..");
                    if (_backupAndRecovery.RecoverDatabase())
                        _log.Trace("OnStartupComplete - Database file successfully recovered.");
                    else
                    {
                        _log.Trace("OnStartupComplete - Database recovery failed, deleting existing file and will create new database.");
                        // Assumes the manager stores the base name with a .sqlite extension in
                        // this folder.
                        File.Delete(Path.Combine(ProblemIdentificationCacheDbFolder, "problemIdentification_cache.sqlite"));
                    }
                    _problemIdentificationCacheDbMgr = _dbMgrFactory.CreateInstance(ProblemIdentificationCacheDbFolder, "problemIdentification_cache");
                }

                
                _log.Trace("OnStartupComplete - Creating ProblemIdentification database tables...");
                // Ensures the rules table exists before anything reads or inserts rows.
                _problemIdentificationCacheDbMgr.CreateTable<RemediationRuleDBO>();

                // The column list is only logged, to show which schema the existing table has.
                var result = _problemIdentificationCacheDbMgr.GetTableInfo("RemediationRuleDBO");
                foreach (var colInfo in result)
                {
                    _log.Trace($"OnStartupComplete Found existing table for Problem Identification Rules, Column Name: {colInfo.Name}");
                }

                // Backups start only after the database has passed the check, or been rebuilt, and
                // has its table.
                _backupAndRecovery.InitBackup();

                // Handed to jobs after any recovery, so jobs never receive the closed instance.
                BaseJob._problemIdentificationCacheDbMgr = _problemIdentificationCacheDbMgr;

                BaseJob._syncDBOperations = _syncDBOperations;

                // If OnStopPlugin canceled meanwhile, the scheduler is not started; the filter
                // below treats only this token's cancellation as a normal stop.
                _tokenSource.Token.ThrowIfCancellationRequested();
                await StartScheduler(_tokenSource.Token);
            }
            catch (OperationCanceledException operationCanceledException) when (
                operationCanceledException.CancellationToken == _tokenSource.Token)
            {
                _log.Trace("Canceled starting the scheduler.");
            }
            catch (Exception ex)
            {
                _log.Error($"OnStartupComplete: Failed to process startup notification: {ex.Message}");
                _log.Trace(ex, null);
            }
        }

        /// <summary>
        /// Reads only Enabled and RandomizeIntervalMinutes from the policy and schedules nothing
        /// itself; a new interval affects jobs prepared afterwards. A null policy is ignored; a bad
        /// cast or malformed JSON is logged and not thrown. The linked token stops the work when
        /// either the plugin or the caller cancels.
        /// </summary>
        public async Task ApplyNewPolicy(object newPolicy, bool forceApply, CancellationToken cancellationToken)
        {
            if (newPolicy == null)
            {
                return;
            }
            using (var operationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_tokenSource.Token, cancellationToken))
            {
                _log.Info("ApplyNewPolicy - obtained new policy");
                try
                {
                    operationTokenSource.Token.ThrowIfCancellationRequested();
                    _pluginPolicy = (PluginPolicy)newPolicy;
                    _problemIdentificationPolicy = JsonConvert.DeserializeObject<ProblemIdentificationPolicy>(_pluginPolicy.Policy);
                    // A disabled or empty policy returns early, so the previous interval and any
                    // scheduled jobs stay as they are.
                    if (_problemIdentificationPolicy == null || !_problemIdentificationPolicy.Enabled)
                    {
                        _log.Info("ApplyNewPolicy - Problem identification Plugin is DISABLED.");
                        return;
                    }

                    _randomizeInterval = _problemIdentificationPolicy.RandomizeIntervalMinutes;
                    _log.Info($"{nameof(ApplyNewPolicy)} - randomize minutes obtained from policy is {_randomizeInterval}");
                }
                catch (OperationCanceledException operationCanceledException) when (
                    operationCanceledException.CancellationToken == operationTokenSource.Token)
                {
                    _log.Trace("Canceled operation to apply policy");
                }
                catch (Exception ex)
                {
                    _log.Error($"An exception occurred while attempting to apply new policies {ex.Message}");
                    _log.Trace($"{ex}");
                }
            }
        }

        /// <summary>
        /// Either returns true or throws: the schema is looked up by policy type name and the
        /// policy's Version, and an object that is not a PluginPolicy leaves isPolicyValid false,
        /// which ends in the "Invalid Policy Schema" exception.
        /// </summary>
        public bool ValidatePolicySchema(object newPolicy)
        {
            var isPolicyValid = false;
            try
            {
                if (newPolicy is PluginPolicy)
                {
                    JsonSchema jsonSchema;
                    PluginPolicy localPolicy = newPolicy as PluginPolicy;
                    _policySchemaValidator.ReadJsonSchema(nameof(ProblemIdentificationPolicy), localPolicy.Version, out jsonSchema);
                    isPolicyValid = _policySchemaValidator.ValidateSchema(localPolicy.Policy, jsonSchema, _log);
                }
            }
            catch (Exception e)
            {
                _log.Error($"ValidatePolicySchema Error: {e.Message}");
                _log.Trace(e.ToString());
                throw;
            }

            if (!isPolicyValid)
            {
                _log.Error($"Invalid Policy Schema");
                throw new Exception("Invalid Policy Schema");
            }

            return isPolicyValid;
        }

       /// <summary>
       /// Order of work: keep the list, save each rule to the cache, convert enabled PowerShell
       /// rules to job data, delete every job in the group, then schedule and run missed-run
       /// handling. A null or empty list returns before anything is touched, so existing jobs stay.
       /// Errors are logged, not thrown.
       /// </summary>
       public async Task OnNewRulesReceived(List<RemediationRule> remediationRules)
       {
            try
            {
                _tokenSource.Token.ThrowIfCancellationRequested();

               if (remediationRules==null || !remediationRules.Any())
               {
                    _log.Info($"OnNewRulesReceived - new rules are null or empty.");
                   return;
               }

                // The list is kept by reference; later steps write RandomizedSchedule onto these
                // same rule objects.
                _powershellRules = remediationRules;
                // Saved before scheduling because PrepareScheduleJob reads each rule's cached row
                // to pass LastExecutedTime to the job.
                SaveRulesToDB(remediationRules);
                var powerShellJobs = PowershellRulesToJobData(_powershellRules);

                // Clears jobs from the previous rule list so rules that are no longer sent do not
                // keep running.
                DeleteJobs();

                await ScheduleJobs(powerShellJobs);
            }
            catch (OperationCanceledException operationCanceledException) when (
                operationCanceledException.CancellationToken == _tokenSource.Token)
            {
                _log.Trace("Canceled application of new rules.");
            }
            catch (Exception e)
            {
                _log.Error($"OnNewRulesReceived - error {e.Message}");
                _log.Trace(e.ToString());
            }
        }

      
        /// <summary>
        /// Each rule is stored whole as JSON with status RuleNotRun and the current local time. A
        /// false Insert result is only logged and the loop goes on with the next rule.
        /// </summary>
        private void SaveRulesToDB(List<RemediationRule> remediationRules)
        {
            foreach (var rule in remediationRules)
            {
                var ruleDBOInput = JsonConvert.SerializeObject(rule);

                var remediationRuleDBO = new RemediationRuleDBO()
                {
                    RuleId = rule.Rule.Id,
                    SerializedRule = ruleDBOInput,
                    RuleStatus = RemediationRuleStatus.RuleNotRun,
                    CreatedOn = DateTime.Now,
                    UpdatedOn = DateTime.Now
                };

                // Locked per insert, so a running job can reach the database between rules.
                lock (_syncDBOperations)
                {
                    if (_problemIdentificationCacheDbMgr.Insert(remediationRuleDBO))
                        _log.Info($"{nameof(SaveRulesToDB)} - Rule {rule.Rule.Id} inserted into database");
                    else
                        _log.Info($"{nameof(SaveRulesToDB)} - Rule {rule.Rule.Id} already exist or failed to insert into database");
                }
            }
        }

        /// <summary>
        /// Blocks until the group's job keys are known, deletes each one and removes the scheduler
        /// listener. Does nothing before the scheduler exists; errors are logged and rethrown to
        /// OnNewRulesReceived.
        /// </summary>
        private void DeleteJobs()
        {
            try
            {
                if (_scheduler != null)
                {
                    
                    var jobKeys = _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(QuartzGroup)).GetAwaiter().GetResult();
                    foreach (var jobKey in jobKeys)
                    {
                        _scheduler.DeleteJob(jobKey);
                    }

                    if (schedulerListener != null)
                        _scheduler.ListenerManager.RemoveSchedulerListener(schedulerListener);
                }
            }
            catch
            {
                _log.Error($"DeleteJobs - Exception occurred while deleting jobs");
                throw;
            }

        }


        /// <summary>
        /// Builds the key from the given name and the plugin's group; used to drop a one-time
        /// rule's job once it has run.
        /// </summary>
        private void DeleteJob(string jobId)
        {
            try
            {
                if (_scheduler != null)
                {
                    JobKey jobKey = new JobKey(jobId, QuartzGroup);
                    _scheduler.DeleteJob(jobKey);
                    _log.Info($"DeleteJob - job " + jobId + " deleted since it is already executed");
                }
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Runs on resume: finds rules whose time passed during suspend, rebuilds their job and
        /// trigger with a newly randomized schedule, and then applies missed-run handling to those
        /// rules only. A failure for one job is logged and the loop continues.
        /// </summary>
        private async Task RescheduleHibernateJobs()
        {      
            var cancellationToken = _tokenSource.Token;
            cancellationToken.ThrowIfCancellationRequested();

            if (_powershellRules==null)
            {
                _log.Info($"RescheduleHibernateJobs - powershell rules list is empty.");
                return;
            }

            var powershellRulesMissed = new List<RemediationRule>();

            // GetMissedRules returns null on an exception, which ends the method through the check
            // below.
            powershellRulesMissed = GetMissedRules(powershellRulesMissed);

            if (powershellRulesMissed == null || !powershellRulesMissed.Any())
            {
                _log.Info($"RescheduleHibernateJobs - powershell rules missed list is empty.");
                return;
            }

            var powerShellJobs = PowershellRulesToJobData(powershellRulesMissed);

            if (powerShellJobs == null || !powerShellJobs.Any())
            {
                _log.Info($"RescheduleHibernateJobs - powershell rules missed list is empty.");
                return;
            }


            foreach (var powerShellJob in powerShellJobs)
            {
                try
                {
                    // Also re-randomizes the schedule and stores it on the cached rule, so the
                    // handling after the loop uses the new time.
                    var (jobDetail, trigger) = PrepareScheduleJob(powerShellJob);

                    if (trigger != null)
                    {
                        // Quartz refuses to schedule a job whose key already exists, so the old
                        // job, and with it its triggers, is deleted first.
                        if (_scheduler.CheckExists(jobDetail.Key, _tokenSource.Token).GetAwaiter().GetResult())
                        {
                            await _scheduler.DeleteJob(jobDetail.Key,_tokenSource.Token);
                        }
                        
                        await _scheduler.ScheduleJob(jobDetail, trigger);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"RescheduleHibernateJobs - {ex.Message}");
                }
            }
            // Runs the same missed-run decisions used after normal scheduling, now against the
            // schedules just prepared.
            HandleMissedRules(powershellRulesMissed);

        }

        /// <summary>
        /// Keeps only enabled rules whose type is exactly "PowerShell"; disabled ones are skipped
        /// silently and other types are logged. Occurrence and Frequency are stored as their enum
        /// names. A rule with a null Rule or Schedule throws, which is logged and rethrown.
        /// </summary>
        private List<JobData> PowershellRulesToJobData(List<RemediationRule> powerShellRules)
        {
            var powerShellJobs = new List<JobData>();

            try
            {
                foreach (var rule in powerShellRules)
                {
                    if (rule.Rule.Type == PowerShellRuleType)
                    {

                        if (rule.Rule.Enabled == true)
                        {
                            var powerShellJob = new JobData
                            {
                                Id = rule.Rule.Id,
                                JobInfo = rule.Rule.Text,
                                Schedule = rule.Schedule.Expression,
                                JobType = rule.Rule.ProblemType,
                                RuleType = rule.Rule.Type,
                                Occurrence = rule.Schedule.Occurrence.ToString(),
                                Frequency = rule.Schedule.Frequency.ToString()
                            };

                            powerShellJobs.Add(powerShellJob);
                        }
                    }

                    else
                    {
                        _log.Info($"{nameof(PowershellRulesToJobData)} - invalid rule type for {rule.Rule.Id} {rule.Rule.Name} and cannot proceed");
                    }
                }
            }
            catch (Exception)
            {
                _log.Error($"PowershellRulesToJobData - Exception occurred while schedulin a job");
                throw;
            }

            return powerShellJobs;
        }

            /// <summary>
            /// Decides, per enabled rule, whether its RandomizedSchedule time has passed without a
            /// recorded run. A one-time rule counts when it is not yet executed and its date is
            /// before today, or when it is dated today and the time is over, and in both cases only
            /// if its job still exists. Daily rules need no run today and a passed time; weekly
            /// rules also need today to be the scheduled weekday. Any exception yields null.
            /// </summary>
            private List<RemediationRule> GetMissedRules(List<RemediationRule> powershellRulesMissed)
        {
            try
            {
                var enabled_rules = _powershellRules.Where(x => x.Rule.Enabled == true);
                foreach (var rule in enabled_rules)
            {
                    if (rule.Schedule.Occurrence == Occurrence.Once)
                    {
                        if ((!RuleAlreadyExecuted(rule.Rule.Id.ToString(), Occurrence.Once, Frequency.None) && ExecuteOnceScheduledPastDate(rule.RandomizedSchedule)) || (ExecuteOnceScheduledToday(rule.RandomizedSchedule) && RuleExecutionTimeAlreadyOver(rule.RandomizedSchedule)))
                        {
                            // Same key text PrepareScheduleJob builds from nameof(PowerShellJob)
                            // and the rule id.
                            var jobKey = new JobKey("PowerShellJob" + rule.Rule.Id.ToString(), QuartzGroup);
                            if (_scheduler.CheckExists(jobKey).GetAwaiter().GetResult())
                        {
                                _log.Info($"{nameof(GetMissedRules)} - one time rule {rule.Rule.Id} missed running at allocated time, adding to missed rules list");
                                powershellRulesMissed.Add(rule);        
                        }
                    }
                }
                    else if (rule.Schedule.Occurrence == Occurrence.Recurring && rule.Schedule.Frequency == Frequency.Daily)
                    {
                        if (!RuleAlreadyExecuted(rule.Rule.Id.ToString(), Occurrence.Recurring, Frequency.Daily) && RuleExecutionTimeAlreadyOver(rule.RandomizedSchedule))
                        {
                            _log.Info($"{nameof(GetMissedRules)} - daily rule {rule.Rule.Id} missed running at allocated time, adding to missed rules list");
                            powershellRulesMissed.Add(rule);
                    }
                }
                    else if (rule.Schedule.Occurrence == Occurrence.Recurring && rule.Schedule.Frequency == Frequency.Weekly)
                    {
                        if (!RuleAlreadyExecuted(rule.Rule.Id.ToString(), Occurrence.Recurring, Frequency.Weekly) && ExecuteWeeklyScheduledToday(rule.RandomizedSchedule) && RuleExecutionTimeAlreadyOver(rule.RandomizedSchedule))
                        {
                            _log.Info($"{nameof(GetMissedRules)} - weekly rule {rule.Rule.Id} missed running at allocated time, adding to missed rules list");
                            powershellRulesMissed.Add(rule);
                        }
                    }
                    else
                    {
                        _log.Error($"{nameof(GetMissedRules)} - unable to determine rule {rule.Rule.Id} occurrance and/or frequency - value is missing");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error($"GetMissedRules Error handling get rules {e.Message}");
                return null;
            }

            return powershellRulesMissed;
        }

        /// <summary>
        /// Resets the randomized job record, schedules each PowerShell job, adds the listeners and
        /// then runs missed-run handling over every cached rule. One job's failure is logged and
        /// skipped; cancellation is rethrown to OnNewRulesReceived and other errors are logged.
        /// </summary>
        private async Task ScheduleJobs(List<JobData> powerShellJobs)
        {
            try
            {
                _randomizedJobs = new List<JobData>();
                var cancellationToken = _tokenSource.Token;
                cancellationToken.ThrowIfCancellationRequested();

                if (powerShellJobs.Count > 0)
                {
                    // Iterates a snapshot of the list.
                    foreach (var job in powerShellJobs.ToArray())
                    {
                        try
                        {
                            if (job.RuleType.ToLower() != PowerShellRuleType.ToLower())
                                continue;
                            var (jobDetail, trigger) = PrepareScheduleJob(job);
                            if (trigger != null)
                                await _scheduler.ScheduleJob(jobDetail, trigger);
                        }
                        catch (Exception exception)
                        {
                            _log.Error($"ScheduleJobs - unable to schedule job, error {exception.Message}");
                            _log.Trace(exception.ToString());
                        }
                    }
                }

                // Added after each round; DeleteJobs removes the previous scheduler listener
                // before a new round starts.
                AddListenerToQuartzScheduler();

                // Runs over all cached rules, so rules whose time already passed today are handled
                // right after scheduling.
                HandleMissedRules(_powershellRules);
            }
            catch (OperationCanceledException operationCanceledException) when (
                operationCanceledException.CancellationToken == _tokenSource.Token)
            {
                _log.Trace("Canceled job scheduling...");
                throw;
            }
            catch (Exception exception)
            {
                _log.Error($"ScheduleJobs - failed to schedule jobs, error {exception.Message}");
                _log.Trace(exception.ToString());
            }
        }

        /// <summary>
        /// Builds job "PowerShellJob{id}" and trigger "trigger{id}" in the plugin's group. The
        /// schedule is randomized, falling back to the rule's own expression when RandomizeSchedule
        /// returns null (interval below 3, fewer than 6 fields, or a non-numeric minute or hour).
        /// The result is stored on the cached rule and in the job data, together with the last run
        /// time from the cache. Failures are logged and rethrown.
        /// </summary>
        private (IJobDetail, ITrigger) PrepareScheduleJob(JobData powerShellJob)
        {
            IJobDetail powerShellJobDetail = null;
            ITrigger trigger = null;

            ITableQueryWrapper<RemediationRuleDBO> ruleResult = null;
            try
            {
                powerShellJobDetail = JobBuilder.Create<PowerShellJob>()
                    .WithIdentity($"{nameof(PowerShellJob)}{powerShellJob.Id}", QuartzGroup)
                    .Build();

                var randomizedSchedule = RandomizeSchedule(powerShellJob.Schedule, _randomizeInterval);
                if (string.IsNullOrEmpty(randomizedSchedule))
                {
                    randomizedSchedule = powerShellJob.Schedule;
                }

                var powerShellRule = _powershellRules.Find(x => x.Rule.Id == powerShellJob.Id);
                // Stored so the missed-run checks compare the clock with the time actually
                // scheduled rather than the policy's time.
                powerShellRule.RandomizedSchedule = randomizedSchedule;

                powerShellJobDetail.JobDataMap.Put("Text", powerShellJob.JobInfo);
                powerShellJobDetail.JobDataMap.Put("RuleId", powerShellJob.Id);
                powerShellJobDetail.JobDataMap.Put("ProblemType", powerShellJob.JobType);
                powerShellJobDetail.JobDataMap.Put("Schedule", randomizedSchedule);
                powerShellJobDetail.JobDataMap.Put("Type", powerShellJob.RuleType);
                powerShellJobDetail.JobDataMap.Put("Occurrence", powerShellJob.Occurrence);
                powerShellJobDetail.JobDataMap.Put("Frequency", powerShellJob.Frequency);
                powerShellJobDetail.JobDataMap.Put("randomizeInterval", _randomizeInterval);

                powerShellJobDetail.JobDataMap.Put("Continue", true);

               
                var ruleId = powerShellJob.Id;
                lock (_syncDBOperations)
                {
                    ruleResult = _problemIdentificationCacheDbMgr.Table<RemediationRuleDBO>().Where(x => x.RuleId == ruleId);
                }

                // Passes the cached last run time to the job, or an empty string when none is
                // recorded.
                if (ruleResult != null)
                {
                    RemediationRuleDBO rule = ruleResult.ToList().FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(rule.LastExecutedTime))
                    {
                        powerShellJobDetail.JobDataMap.Put("LastExecutedTime", rule.LastExecutedTime);
                    }
                    else
                    {
                        powerShellJobDetail.JobDataMap.Put("LastExecutedTime", string.Empty);
                    }
                }
                else
                {
                    powerShellJobDetail.JobDataMap.Put("LastExecutedTime", string.Empty);
                }

                // With fire-and-proceed, Quartz fires a misfired trigger once as soon as it can
                // and then keeps to the cron schedule.
                trigger = TriggerBuilder.Create()
                    .WithIdentity($"trigger{powerShellJob.Id}", QuartzGroup)
                    .WithCronSchedule(randomizedSchedule, x => { x.WithMisfireHandlingInstructionFireAndProceed(); })
                    .StartNow()
                    .Build();

                _randomizedJobs.Add(new JobData
                {
                    Id = powerShellJob.Id,
                    JobInfo = powerShellJob.JobInfo,
                    Schedule = randomizedSchedule,
                    JobType = powerShellJob.JobType,
                    RuleType=powerShellJob.RuleType,
                    Occurrence = powerShellJob.Occurrence,
                    Frequency = powerShellJob.Frequency

                });

                _log.Info($"{powerShellJobDetail?.Key} has been scheduled to run and repeat based on expression: {randomizedSchedule}");
            }

            catch
            {
                _log.Error($"PrepareScheduleJob - Exception occurred while schedulin a job");
                throw;
            }
            return (powerShellJobDetail, trigger);
        }

        /// <summary>
        /// Uses StdSchedulerFactory's default configuration and starts the scheduler; only this
        /// token's cancellation is rethrown here, and other exceptions propagate to
        /// OnStartupComplete.
        /// </summary>
        private async Task StartScheduler(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var schedulerFactory = new StdSchedulerFactory();
                _scheduler = await schedulerFactory.GetScheduler(cancellationToken);
                await _scheduler.Start(cancellationToken);
            }
            catch (OperationCanceledException operationCanceledException) when (
                operationCanceledException.CancellationToken == cancellationToken)
            {
                throw;
            }
        }

        /// <summary>
        /// Blocks the calling thread until shutdown finishes and does nothing when startup never
        /// created the scheduler.
        /// </summary>
        private void StopScheduler(CancellationToken cancellationToken)
        {
            // Waits for running jobs, since the database is closed after the scheduler stops.
            _scheduler?.Shutdown(true, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The job listener only sees jobs of the plugin's group, while the scheduler listener
        /// receives all scheduler events; its reference is kept for removal in DeleteJobs.
        /// </summary>
        private void AddListenerToQuartzScheduler()
        {
            IJobListener jobListener = new JobMonitor(_log);
            _scheduler.ListenerManager.AddJobListener(jobListener, GroupMatcher<JobKey>.GroupEquals(QuartzGroup));
            _log.Info("AddListenerToQuartzScheduler - job listener has been added to quartz scheduler for group1 jobs");

            schedulerListener = new SchedulerListener(_log);
            _scheduler.ListenerManager.AddSchedulerListener(schedulerListener);
            _log.Info("AddListenerToQuartzScheduler - scheduler listener has been added to quartz scheduler for group1 scheduler ");
        }

        /// <summary>
        /// Cron fields here are second, minute, hour, day, month, weekday and year. A random number
        /// of minutes is added to the minute, with the carry going into the hour and possibly the
        /// next day. Example: "0 30 23 ? * 3 *" with a random value of 50 gives 80 minutes, so
        /// minute 20, hour 24; the overflow makes it hour 0 on weekday 4, giving "0 20 0 ? * 4 *".
        /// Null means no randomization, and callers fall back.
        /// </summary>
        private string RandomizeSchedule(string expression, int randomizeMin)
        {
            string randomized_expression = null;
            // Split on single spaces, so fields keep their cron positions only when separated by
            // exactly one space.
            string[] fields = expression.Split(" ".ToCharArray());

            // Intervals under 3 minutes turn randomization off; callers read null as "keep the
            // original expression".
            if (randomizeMin < 3) //Safety Net
            {
                return null;
            }

            if (fields.Length < 6)
            {
                _log.Error($"RandomizeSchedule - invalid CRON expression {expression} - insufficient fields");
                return null;
            }

            try
            {
                int newMinValue;
                int newHourValue;

                bool parsedMinute = int.TryParse(fields[1], out newMinValue);
                bool parsedHour = int.TryParse(fields[2], out newHourValue);

                if ((!parsedMinute) || (!parsedHour))
                {
                    _log.Error($"RandomizeSchedule - cannot randomize CRON expression {expression} - minute or hour field is not numeric");
                    return null;
                }

                var randomizeInc = RandomNumGenerator.GetRandomNumber(randomizeMin) + newMinValue;
                // Carry into hours; in the example 80 minutes gives one hour and 20 minutes.
                var deltaHour = randomizeInc / 60;
                var newMin = randomizeInc % 60;

                newHourValue = newHourValue + deltaHour;
                // An hour past 23 rolls into the next calendar day: the next date for a numeric
                // day, month and year, else the next day of the week.
                if (newHourValue > 23)
                {
                    newHourValue = HandleRandomizedOverflowDays(newHourValue, fields);
                }

                // The fields are written back in place, including any day or weekday
                // HandleRandomizedOverflowDays changed.
                fields[1] = newMin.ToString();
                fields[2] = newHourValue.ToString();

                randomized_expression = string.Join(" ", fields);
            }

            catch
            {
                throw;
            }

            return randomized_expression;
        }
        /// <summary>
        /// Sends each enabled rule to the handler for its occurrence and frequency; other
        /// combinations are logged. Any exception is rethrown and stops the remaining rules. Called
        /// with all rules after scheduling and with only the missed ones after resume.
        /// </summary>
        private void HandleMissedRules(List<RemediationRule> powerShellRules)
        {
            var enabled_rules = powerShellRules.Where(x => x.Rule.Enabled == true);
            foreach (var rule in enabled_rules)
            {
                try
                {
                    if (rule.Schedule.Occurrence == Occurrence.Once)
                        HandleExecuteOnceRule(rule);
                    else if (rule.Schedule.Occurrence == Occurrence.Recurring && rule.Schedule.Frequency == Frequency.Daily)
                        HandleDailyRule(rule);
                    else if (rule.Schedule.Occurrence == Occurrence.Recurring && rule.Schedule.Frequency == Frequency.Weekly)
                        HandleWeeklyRule(rule);
                    else
                        _log.Error($"{nameof(HandleMissedRules)} - unable to determine rule {rule.Rule.Id} occurrance and/or frequency - value is missing");
                }
                catch (Exception)
                {
                    _log.Error($"HandleMissedRules - Exception occurred while handling missed rules");
                    throw;
                }
            }
        }

        /// <summary>
        /// Gives a missed run a one-shot trigger named "triggerNew{id}" on the existing job. The
        /// time starts from the next minute on today's date and is then randomized forward; for
        /// example at 14:59 the expression is "0 0 15 D M ? Y", and a random value of 7 makes it "0
        /// 7 15 D M ? Y". Callers use this only when the interval is at least 3.
        /// </summary>
        private void RandomizeMissedRule(RemediationRule powerShellRule)
        {
            try
            {
                // The current minute at second 0 is already gone, so the run starts from the next
                // minute.
                var nextMinute = DateTime.Now.AddMinutes(1);
                // Template cron expression "second minute hour day month ? year" for a one-shot
                // run. It is filled with the next minute and then randomized forward.
                string[] fields = "0 0 0 * * ? *".Split(" ".ToCharArray());
                fields[1] = nextMinute.Minute.ToString();
                fields[2] = nextMinute.Hour.ToString();
                fields[3] = nextMinute.Day.ToString();
                fields[4] = nextMinute.Month.ToString();
                fields[6] = nextMinute.Year.ToString();

                var cronExpressionNow = string.Join(" ", fields);
                _log.Trace($"For rule{powerShellRule.Rule.Id} cron expression with current date and time before Randomize {cronExpressionNow}");
                var cronExpressionRandomized = RandomizeSchedule(cronExpressionNow, _randomizeInterval);
                powerShellRule.RandomizedSchedule = cronExpressionRandomized;

                JobKey jobKey = new JobKey("PowerShellJob" + powerShellRule.Rule.Id.ToString(), QuartzGroup);
                _log.Info($"{jobKey} has been scheduled to run based on expression: {cronExpressionRandomized}");

                var trigger = TriggerBuilder.Create()
                .ForJob(jobKey)
                .WithIdentity("triggerNew" + powerShellRule.Rule.Id.ToString(), QuartzGroup)
                .WithCronSchedule(cronExpressionRandomized, x =>
                {
                    // Do-nothing skips a misfire and waits for the next fire time; with the day,
                    // month and year fixed, a missed one-shot never fires.
                    x.InTimeZone(TimeZoneInfo.Local).WithMisfireHandlingInstructionDoNothing();
                })
                .StartNow()
                .Build();
                _scheduler.ScheduleJob(trigger);
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes the job of a one-time rule that has already run. When its date has passed, or it
        /// is today and the time is over, the existing job is fired now or given a randomized
        /// one-shot trigger, and a missing job is recreated as an ad hoc job. Otherwise Quartz runs
        /// it on schedule.
        /// </summary>
        private void HandleExecuteOnceRule(RemediationRule powerShellRule)
        {
            try
            {
                if (RuleAlreadyExecuted(powerShellRule.Rule.Id.ToString(), Occurrence.Once, Frequency.None))
                {
                    _log.Info($"{nameof(HandleExecuteOnceRule)} - rule {powerShellRule.Rule.Id} already executed once and the rule will be deleted by quartz job");
                    DeleteJob("PowerShellJob" + powerShellRule.Rule.Id.ToString());
                }
                
                else if (ExecuteOnceScheduledPastDate(powerShellRule.RandomizedSchedule) || (ExecuteOnceScheduledToday(powerShellRule.RandomizedSchedule) && RuleExecutionTimeAlreadyOver(powerShellRule.RandomizedSchedule)))
                {
                    JobKey jobKey = new JobKey("PowerShellJob" + powerShellRule.Rule.Id.ToString(), QuartzGroup);
                    if (_scheduler.CheckExists(jobKey).GetAwaiter().GetResult())
                    {
                        _log.Info($"{nameof(HandleExecuteOnceRule)} - rule {powerShellRule.Rule.Id} missed running at allocated time");

                        if(_randomizeInterval < 3)
                        {
                            // Fires the existing job immediately with the data stored in its
                            // JobDataMap.
                            _scheduler.TriggerJob(jobKey);
                        }
                        else
                        {
                            RandomizeMissedRule(powerShellRule);
                        }

                    }

                    else
                    {
                        _log.Info($"{nameof(HandleExecuteOnceRule)} - creating adhoc job for rule {powerShellRule.Rule.Id} since system cannot schedule job for past time");
                        CreateAdhocJob(powerShellRule);
                    }
                }
                else
                {
                    _log.Info($"{nameof(HandleExecuteOnceRule)} - rule {powerShellRule.Rule.Id} will be executed as per schedule");
                }
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// True only when the numeric day, month and year fields all equal today's date; wildcards
        /// or "?" in any of them give false.
        /// </summary>
        private bool ExecuteOnceScheduledToday(string expression)
        {
            if (string.IsNullOrEmpty(expression) || string.IsNullOrWhiteSpace(expression))
            {
                _log.Warning($"{nameof(ExecuteOnceScheduledToday)} - Invalid empty cron expression.");
                return false;
            }

            string[] fields = expression.Split(" ".ToCharArray());

            bool parsedDate = int.TryParse(fields[3], out int date);
            bool parsedMonth = int.TryParse(fields[4], out int month);
            bool parsedYear = int.TryParse(fields[6], out int year);

            if (parsedDate && parsedMonth && parsedYear)
            {
                if (DateTime.Now.Day == date)
                {
                    if (DateTime.Now.Month == month)
                    {
                        if (DateTime.Now.Year == year)
                        {
                            return true;
                        }
                    }  
                }   
            }
            
            return false;
        }

        /// <summary>
        /// True only when the numeric date is strictly before today. An impossible date such as day
        /// 31 of month 2 makes the DateTime constructor throw, which is logged and returns false.
        /// </summary>
        private bool ExecuteOnceScheduledPastDate(string expression)
        {
            if (string.IsNullOrEmpty(expression) || string.IsNullOrWhiteSpace(expression))
            {
                _log.Warning($"{nameof(ExecuteOnceScheduledPastDate)} - Invalid empty cron expression.");
                return false;
            }

            string[] fields = expression.Split(" ".ToCharArray());

            bool parsedDate = int.TryParse(fields[3], out int date);
            bool parsedMonth = int.TryParse(fields[4], out int month);
            bool parsedYear = int.TryParse(fields[6], out int year);

            if (!parsedDate || !parsedMonth || !parsedYear)
            {
                _log.Error($"{nameof(ExecuteOnceScheduledPastDate)} - {expression} did not contain expected integers");
                return false;
            }

            DateTime parsed;
            try
            {
                parsed = new DateTime(year, month, date);
            }
            catch(Exception)
            {
                _log.Error($"{nameof(ExecuteOnceScheduledPastDate)} - {expression} specifies an invalid date");
                return false;
            }

            if (DateTime.Now.Date > parsed.Date)
            {
                _log.Info($"{nameof(ExecuteOnceScheduledPastDate)} - {expression} is for past date");
                return true;
            }
            else
                _log.Trace($"{nameof(ExecuteOnceScheduledPastDate)} - {expression} is for today or future date (today {DateTime.Now.Date} <= schedule {parsed})");

            return false;
        }

        /// <summary>
        /// A daily rule already run today is left to Quartz. If today's time has passed without a
        /// run, the job fires now or gets a randomized one-shot trigger; a future time needs
        /// nothing.
        /// </summary>
        private void HandleDailyRule(RemediationRule powerShellRule)
        {
            try
            {
                if (RuleAlreadyExecuted(powerShellRule.Rule.Id.ToString(), Occurrence.Recurring, Frequency.Daily))
                {
                    _log.Info($"{nameof(HandleDailyRule)} - rule {powerShellRule.Rule.Id} already executed for today and the rule will be skipped by quartz job");
                }
                else if (RuleExecutionTimeAlreadyOver(powerShellRule.RandomizedSchedule))
                {
                    JobKey jobKey = new JobKey("PowerShellJob" + powerShellRule.Rule.Id.ToString(), QuartzGroup);
                    _log.Info($"{nameof(HandleDailyRule)} - rule {powerShellRule.Rule.Id} missed running today at allocated time");
                    
                    if (_randomizeInterval < 3)
                    {
                        _scheduler.TriggerJob(jobKey);
                    }
                    else
                    {
                        RandomizeMissedRule(powerShellRule);
                    }
                }
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Same as the daily handler, but the run is only treated as missed when this week has no
        /// run and today is the scheduled weekday.
        /// </summary>
        private void HandleWeeklyRule(RemediationRule powerShellRule)
        {
            try
            {
                if (RuleAlreadyExecuted(powerShellRule.Rule.Id.ToString(), Occurrence.Recurring, Frequency.Weekly))
                {
                    _log.Info($"{nameof(HandleWeeklyRule)} - rule {powerShellRule.Rule.Id} already executed for this week and the rule will be skipped by quartz job");
                }
                else if (ExecuteWeeklyScheduledToday(powerShellRule.RandomizedSchedule) && RuleExecutionTimeAlreadyOver(powerShellRule.RandomizedSchedule))
                {
                    JobKey jobKey = new JobKey("PowerShellJob" + powerShellRule.Rule.Id.ToString(), QuartzGroup);
                    _log.Info($"{nameof(HandleWeeklyRule)} - rule {powerShellRule.Rule.Id} missed running this week (i.e. today) at allocated time");
                    if (_randomizeInterval < 3)
                    {
                        _scheduler.TriggerJob(jobKey);
                    }
                    else
                    {
                        RandomizeMissedRule(powerShellRule);
                    }
                }
            }

            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Cron weekdays run 1 (Sunday) to 7 (Saturday) while DayOfWeek runs 0 to 6, hence the
        /// offset of one. Example: "0 20 9 ? * 3 *" has a wildcard month, so field 5 gives 3, which
        /// matches DayOfWeek 2, Tuesday. Non-numeric weekdays such as "*" or "MON" return false,
        /// and a date that cannot be parsed is logged and rethrown.
        /// </summary>
        private bool ExecuteWeeklyScheduledToday(string expression)
        {
            if (string.IsNullOrEmpty(expression) || string.IsNullOrWhiteSpace(expression))
            {
                _log.Warning($"{nameof(ExecuteWeeklyScheduledToday)} - Invalid empty cron expression.");
                return false;
            }

            bool isWeekly = false;
            var result = "";
            string[] fields = expression.Split(" ".ToCharArray());
            if (fields.Length > 6 && int.TryParse(fields[4], out _))
            {
                try
                {
                    int month = int.Parse(fields[4]);
                    // When the year field comes with a numeric month, the day-of-week is derived
                    // from the concrete date instead of read from field 5. A field 5 of "?" would
                    // otherwise fail to parse. A wildcard month and year keep field 5.
                    result = (((int)DateTime.ParseExact(fields[4] + "/" + fields[3] + "/" + fields[6], "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture).DayOfWeek) + 1).ToString();  // 1 -> Be ware that for CronDay starts from 1 (sunday) and for c# Sunday is 0
                    isWeekly = true;
                }
                catch (Exception ex)
                {
                    _log.Trace($"{nameof(ExecuteWeeklyScheduledToday)} - {ex.Message}");
                    throw;
                }
            }

            bool parsed = int.TryParse(isWeekly ? result : fields[5], out int cronDay);

            if (!parsed)
                return false;

            if ((int)DateTime.Now.DayOfWeek == (cronDay - 1))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the rule's cached row. With no recorded run the answer is false. A daily rule also
        /// needs the last run dated today. For a weekly rule both dates are moved back to the start
        /// of their week: a Wednesday run goes back 3 days and a Friday today goes back 5, and
        /// equal results mean the same week. One-time rules skip the date test. Finally only the
        /// four finished statuses count as executed.
        /// </summary>
        private bool RuleAlreadyExecuted(string ruleId, Occurrence occurrence, Frequency frequency)
        {
            // A non-numeric id throws a FormatException to the caller.
            int ruleID = Int32.Parse(ruleId);
            ITableQueryWrapper<RemediationRuleDBO> ruleResult = null;
            lock (_syncDBOperations)
            {
                ruleResult = _problemIdentificationCacheDbMgr.Table<RemediationRuleDBO>().Where(x => x.RuleId == ruleID);
            }
            try
            {
                if (ruleResult != null)
                {
                    var rule = ruleResult.ToList().FirstOrDefault();

                    if (String.IsNullOrWhiteSpace(rule.LastExecutedTime))
                        return false;

                    if (occurrence == Occurrence.Recurring)
                    {
                        if (frequency == Frequency.Daily)
                        {
                            // Convert.ToDateTime parses with the current culture, so the stored
                            // text must be in a format that culture reads.
                            if (Convert.ToDateTime(rule.LastExecutedTime).Date != DateTime.Today)
                            {
                                return false;
                            }
                        }
                        else if (frequency == Frequency.Weekly)
                        {
                            System.Globalization.Calendar cal = System.Globalization.DateTimeFormatInfo.CurrentInfo.Calendar;
                            DateTime lastExecuted = Convert.ToDateTime(rule.LastExecutedTime);
                            DateTime lastexecutedDate = lastExecuted.Date.AddDays(-1 * (int)cal.GetDayOfWeek(lastExecuted));
                            DateTime currentDate = DateTime.Now.Date.AddDays(-1 * (int)cal.GetDayOfWeek(DateTime.Now));
                               
                            if (lastexecutedDate != currentDate)
                            {
                                return false;
                            }
                        }
                    }
                    if (rule.RuleStatus == RemediationRuleStatus.RulePassed || rule.RuleStatus == RemediationRuleStatus.RuleNotifiedToServer || rule.RuleStatus == RemediationRuleStatus.RuleFailedIncidentNotCreated || rule.RuleStatus == RemediationRuleStatus.RuleFailedIncidentCreated)
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else
                    _log.Info($"{nameof(RuleAlreadyExecuted)} Can't find the status for " + ruleId);
            }

            catch
            {
                throw;
            }

            return false;

        }

        /// <summary>
        /// Compares only hour and minute with the clock, ignoring date and seconds, and counts the
        /// time as over only after its minute has ended. Example: for minute 20 and hour 9, 9:20
        /// gives false, 9:21 and 10:00 give true. A wildcard hour or minute gives false.
        /// </summary>
        private bool RuleExecutionTimeAlreadyOver(string expression)
        {
            if (string.IsNullOrEmpty(expression) || string.IsNullOrWhiteSpace(expression))
            {
                _log.Warning($"{nameof(RuleExecutionTimeAlreadyOver)} - Invalid empty cron expression.");
                return false;
            }

            string[] fields = expression.Split(" ".ToCharArray());

            bool parsedHour = int.TryParse(fields[2], out int hour);
            bool parsedMinute = int.TryParse(fields[1], out int minute);

            if (!parsedHour || !parsedMinute)
                return false;

            var currentHour = DateTime.Now.Hour;
            var currentMin = DateTime.Now.Minute;

            if (currentHour > hour)
                return true;
            else if (currentHour == hour && currentMin > minute)
                return true;
            return false;
        }

        /// <summary>
        /// Recreates a one-time job that is missing from the scheduler by taking the rule's
        /// expression and replacing minute through year with the time five minutes from now, with
        /// "?" as weekday. Example: at 10:58 this gives "S 3 11 D M ? Y" before randomization.
        /// Unlike the other helpers, failures are logged and swallowed.
        /// </summary>
        private void CreateAdhocJob(RemediationRule powerShellRule)
        {
            try
            {
                ITableQueryWrapper<RemediationRuleDBO> ruleResult = null;
                IJobDetail powerShellJob = JobBuilder.Create<PowerShellJob>()
                .WithIdentity(nameof(PowerShellJob) + powerShellRule.Rule.Id.ToString(), QuartzGroup)
                .Build();

                //the time required for the adhoc job
                var dateTimeNow = DateTime.Now.AddMinutes(5);
                // Needs at least seven fields; the seconds field is kept from the rule's own
                // expression.
                string[] fields = powerShellRule.Schedule.Expression.Split(" ".ToCharArray());
                fields[1] = dateTimeNow.Minute.ToString();
                fields[2] = dateTimeNow.Hour.ToString();
                fields[3] = dateTimeNow.Day.ToString();
                fields[4] = dateTimeNow.Month.ToString();
                fields[5] = "?";
                fields[6] = dateTimeNow.Year.ToString();


                var cronExpressionNow = string.Join(" ", fields);
                _log.Info("Cron Expression before Randomize " + cronExpressionNow);

                var randomizedCronExpression = RandomizeSchedule(cronExpressionNow, _randomizeInterval);

                if (string.IsNullOrWhiteSpace(randomizedCronExpression))
                    randomizedCronExpression = cronExpressionNow;

                // Stored on the cached rule so later missed-run checks see the ad hoc time.
                var powerShellRuleNow = _powershellRules.Find(x => x.Rule.Id == powerShellRule.Rule.Id);
                powerShellRuleNow.RandomizedSchedule = randomizedCronExpression;

                powerShellJob.JobDataMap.Put("Text", powerShellRule.Rule.Text);
                powerShellJob.JobDataMap.Put("RuleId", powerShellRule.Rule.Id);
                powerShellJob.JobDataMap.Put("ProblemType", powerShellRule.Rule.ProblemType);
                powerShellJob.JobDataMap.Put("Schedule", randomizedCronExpression);
                powerShellJob.JobDataMap.Put("Type", powerShellRule.Rule.Type);
                powerShellJob.JobDataMap.Put("Occurrence", powerShellRule.Schedule.Occurrence);
                powerShellJob.JobDataMap.Put("Frequency", powerShellRule.Schedule.Frequency);
                powerShellJob.JobDataMap.Put("randomizeInterval", _randomizeInterval);
                powerShellJob.JobDataMap.Put("Continue", true);

                var ruleId = powerShellRule.Rule.Id;
                lock (_syncDBOperations)
                {
                    ruleResult = _problemIdentificationCacheDbMgr.Table<RemediationRuleDBO>().Where(x => x.RuleId == ruleId);
                }

                if (ruleResult != null)
                {
                    RemediationRuleDBO rule = ruleResult.ToList().FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(rule.LastExecutedTime))
                        powerShellJob.JobDataMap.Put("LastExecutedTime", rule.LastExecutedTime);
                    else
                        powerShellJob.JobDataMap.Put("LastExecutedTime", string.Empty);
                }

                else
                    powerShellJob.JobDataMap.Put("LastExecutedTime", string.Empty);

                var trigger = TriggerBuilder.Create()
                    .WithIdentity($"trigger{powerShellRule.Rule.Id.ToString()}", QuartzGroup)
                    .WithCronSchedule(randomizedCronExpression, x => 
                    {
                        x.WithMisfireHandlingInstructionFireAndProceed();
                    })
                    .StartNow()
                    .Build();

                _log.Info($"{nameof(CreateAdhocJob)} - created an adhoc job for rule {powerShellRule.Rule.Id} and it will run  based on expression {randomizedCronExpression}");
                _scheduler.ScheduleJob(powerShellJob, trigger);
            }

            catch (Exception ex)
            {
                _log.Error($"{nameof(CreateAdhocJob)} - failed to create and schedule an ad hoc job for rule {powerShellRule.Rule.Id}");
                _log.Trace(ex.StackTrace);
            }
        }


        /// <summary>
        /// Handles a carry of one day: 24 hours are subtracted from the hour, and the day fields
        /// are changed in place in the array the caller joins.
        /// </summary>
        private int HandleRandomizedOverflowDays(int newHourValue, string[] cronFields)
        {
            //This handles overflow days. 
            //It can happen that previous existing events will get scheduled for tomorrow's run.
            //Go figure out the date and update the cron expression to what it should be.
            try
            {
#pragma warning disable
                DateTime day = new DateTime();
#pragma warning restore
                // Example: hour 24 becomes 0 and hour 25 becomes 1.
                newHourValue = newHourValue - 24;

                // A recurring schedule's wildcard date keeps its wildcards, and a numeric day of
                // the week moves to the next day (7, Saturday, to 1, Sunday).
                if (!int.TryParse(cronFields[3], out _))
                {
                    if (int.TryParse(cronFields[5], out int dayOfWeek))
                    {
                        cronFields[5] = (dayOfWeek % 7 + 1).ToString();
                    }
                    return newHourValue;
                }

                // Parsed as day/month/year with invariant culture, so day 31 of month 12 rolls to
                // day 1 of month 1 in the next year.
                day = DateTime.ParseExact(cronFields[3] + "/" + cronFields[4] + "/" + cronFields[6], "d/M/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                DateTime nextday = day.AddDays(1);

                cronFields[3] = nextday.Day.ToString();
                cronFields[4] = nextday.Month.ToString();
                cronFields[6] = nextday.Year.ToString();

            }
            catch (Exception)
            {
                throw;
            }
            return newHourValue;
        }

        /// <summary>
        /// Deletes every cached rule row under the shared lock and returns true; returns false when
        /// the database has not been opened. Scheduled jobs are not touched.
        /// </summary>
        public bool ReinitializeDatabase()
        {
            var result = false;

            lock (_syncDBOperations)
            {
                if (_problemIdentificationCacheDbMgr != null)
                {
                    var rowsDeleted = _problemIdentificationCacheDbMgr.DeleteAll<RemediationRuleDBO>();
                    _log.Trace($"{nameof(ReinitializeDatabase)} - {rowsDeleted} rules deleted from database");
                    result = true;
                }
                else
                {
                    _log.Info($"{nameof(ReinitializeDatabase)} - {_problemIdentificationCacheDbMgr} is null");
                    result = false;
                }
            }
            return result;
        }

        #endregion

        #region Suspend and Resume Handler

        /// <summary>
        /// Receives notification of the machine's state to know to suspend or resume the Problem Identification plugin
        /// </summary>
        /// <param name="type">Parameter received from OS Power stat event</param>
        public void ReceivePowerStateNotification(PowerStateNotificationType type)
        {
            // Only suspend and resume are handled; other power states are only logged. Nothing
            // happens before the scheduler exists.
            _log.Info($"ReceivePowerStateNotification Receiving power state change notification. Power state: {Enum.GetName(typeof(PowerStateNotificationType), type)}");
            switch (type)
            {
                case PowerStateNotificationType.Suspending:
                    if (_scheduler != null)
                    {
                           _log.Trace("ReceivePowerStateNotification In a suspended state, pausing all rules");
                            // Pauses every trigger so no rule runs while the machine sleeps.
                            _scheduler.PauseAll();
                    }
                    break;
                case PowerStateNotificationType.Resuming:
                    if (_scheduler != null)
                    {
                            _log.Trace("ReceivePowerStateNotification In a resuming state, rescheduling rules");

                            // Missed runs are rescheduled while triggers are still paused, then
                            // ResumeAll lets Quartz apply each trigger's misfire instruction. If
                            // the plugin was stopped, the canceled token makes this throw, and
                            // ResumeAll is not reached.
                            RescheduleHibernateJobs().GetAwaiter().GetResult();

                            _scheduler.ResumeAll();

                    }
                    break;
            }
        }

        #endregion
    }
}
