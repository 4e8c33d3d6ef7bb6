/*
 * Logs Quartz scheduler events and changes no scheduler state. Covered events are jobs and
 * triggers being added, scheduled, paused, resumed, deleted, unscheduled or finalized, plus
 * scheduler start-up, standby, shutdown, errors and data clears. Each callback writes one log line
 * and returns Task.CompletedTask synchronously. Callbacks that take a key, trigger, group or
 * message first reject a null argument (or a null or empty string) with their own message and
 * return early. Only JobAdded, JobScheduled and TriggerFinalized wrap their work in try/catch,
 * because they read through nested members that the argument check does not cover. Single-job
 * events and start-up go to Trace; group-wide changes, trigger changes, unscheduling, standby,
 * shutdown and data clears go to Warning.
 */
namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
    using System;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Helper;
    using Quartz;

    /// <summary>
    /// Scheduler listener
    /// </summary>
    public class SchedulerListener : ISchedulerListener
    {
        /// <summary>
        /// Written once in the constructor and read by every callback, including the catch blocks,
        /// so it has to hold a non-null log for the listener's whole lifetime.
        /// </summary>
        private readonly ILog Log;
        /// <summary>
        /// Name of the listener
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// SchedulerListener constructor
        /// </summary>
        /// <param name="log"></param>
        public SchedulerListener(ILog log)
        {
            // The argument goes through ValidationUtils.ThrowIfArgumentNull before it is stored in
            // the field.
            ValidationUtils.ThrowIfArgumentNull(log, nameof(log));
            Log = log;
            // Default name only; the public setter lets callers replace it after construction,
            // whereas JobMonitor's Name is fixed once set.
            Name = "PowerShellJobSchedulerListener";
        }

        /// <summary>
        /// JobAdded method
        /// </summary>
        /// <param name="jobDetail">jobDetail</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns>Task</returns>
        public Task JobAdded(IJobDetail jobDetail, System.Threading.CancellationToken cancellationToken = default)
        {
            // The null check below covers jobDetail itself, but not the data map lookup after it,
            // which can still throw; the try turns that into an error log.
            try
            {
                if (jobDetail == null)
                {
                    Log.Error($"{nameof(SchedulerListener)} {nameof(JobAdded)} - Invalid quartz job detail");
                    return Task.CompletedTask;
                }

                // If the job has no RuleId entry, Get yields null and ToString throws. The catch
                // then logs the exception message in place of this trace line, so jobs added
                // without a RuleId show up as errors here.
                var ruleid = jobDetail.JobDataMap.Get("RuleId").ToString();
                Log.Trace($"{nameof(SchedulerListener)} {nameof(JobAdded)} Rule {ruleid} was added");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobAdded)} - exception occurred - {ex.Message}");
            }

            // Reached both after the trace line and after a caught exception, so the scheduler
            // gets a completed task in either case.
            return Task.CompletedTask;
        }

        /// <summary>
        /// JobDeleted method
        /// </summary>
        /// <param name="jobKey">jobKey</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns>Task</returns>
        public Task JobDeleted(JobKey jobKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // JobDeleted, JobInterrupted, JobPaused and JobResumed share this shape. Only the key
            // itself is checked and only its Name is logged, with no nested reads, so they need no
            // try/catch. Since the key's group is not logged, jobs with the same name in different
            // groups produce identical lines.
            if (jobKey == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobDeleted)} - Invalid quartz job key");
                return Task.CompletedTask;
            }

            Log.Trace($"{nameof(SchedulerListener)} {nameof(JobDeleted)} Job Key {jobKey.Name} was deleted");
            return Task.CompletedTask;
        }
        /// <summary>
        /// JobInterrupted method
        /// </summary>
        /// <param name="jobKey">jobKey</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task JobInterrupted(JobKey jobKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // Same check and message shape as JobDeleted; only the verb in the trace line differs.
            if (jobKey == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobInterrupted)} - Invalid quartz job key");
                return Task.CompletedTask;
            }

            Log.Trace($"{nameof(SchedulerListener)} {nameof(JobInterrupted)} Job Key {jobKey.Name} was interrupted");
            return Task.CompletedTask;
        }

        /// <summary>
        /// JobPaused method
        /// </summary>
        /// <param name="jobKey">jobKey</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task JobPaused(JobKey jobKey, System.Threading.CancellationToken cancellationToken = default)
        {
            if (jobKey == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobPaused)} - Invalid quartz job key");
                return Task.CompletedTask;
            }

            Log.Trace($"{nameof(SchedulerListener)} {nameof(JobPaused)} Job Key {jobKey.Name} was paused");
            return Task.CompletedTask;
        }
        /// <summary>
        /// JobResumed method
        /// </summary>
        /// <param name="jobKey">jobKey</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task JobResumed(JobKey jobKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // A single job's resume is logged at Trace, whereas whole-group resumes in JobsResumed
            // go to Warning.
            if (jobKey == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobResumed)} - Invalid quartz job key");
                return Task.CompletedTask;
            }

            Log.Trace($"{nameof(SchedulerListener)} {nameof(JobResumed)} Job Key {jobKey.Name} has been un-paused");
            return Task.CompletedTask;
        }
        /// <summary>
        /// JobScheduled method
        /// </summary>
        /// <param name="trigger">trigger</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task JobScheduled(ITrigger trigger, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                // Only the trigger reference is checked here; the read of its JobKey below is
                // covered by the surrounding try.
                if (trigger == null)
                {
                    Log.Error($"{nameof(SchedulerListener)} {nameof(JobScheduled)} - Invalid quartz trigger");
                    return Task.CompletedTask;
                }

                // Only the name of the job the trigger fires is logged, not the trigger's own key.
                // Several triggers scheduled for one job therefore produce identical lines.
                var jobKey = trigger.JobKey.Name;
                Log.Trace($"{nameof(SchedulerListener)} {nameof(JobScheduled)} - Job {jobKey} was scheduled");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobScheduled)} - exception occurred - {ex.Message}");
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// JobsPaused method
        /// </summary>
        /// <param name="jobGroup">jobGroup</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task JobsPaused(string jobGroup, System.Threading.CancellationToken cancellationToken = default)
        {
            // IsNullOrEmpty rejects both null and an empty group name. A group name made only of
            // spaces passes and is logged as is.
            if (string.IsNullOrEmpty(jobGroup))
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobsPaused)} - Invalid quartz job group");
                return Task.CompletedTask;
            }

            // Whole-group pauses go to Warning while a single JobPaused goes to Trace, so
            // group-wide stops appear at a higher level.
            Log.Warning($"{nameof(SchedulerListener)} {nameof(JobsPaused)} - The job group {jobGroup} has been paused");
            return Task.CompletedTask;
        }
        /// <summary>
        /// JobsResumed method
        /// </summary>
        /// <param name="jobGroup">jobGroup</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task JobsResumed(string jobGroup, System.Threading.CancellationToken cancellationToken = default)
        {
            // Same null-or-empty rule as JobsPaused; a rejected group is logged at Error.
            if (string.IsNullOrEmpty(jobGroup))
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobsResumed)} - Invalid quartz job group");
                return Task.CompletedTask;
            }

            Log.Warning($"{nameof(SchedulerListener)} {nameof(JobsResumed)} - The job group {jobGroup} has been resumed");
            return Task.CompletedTask;
        }
        /// <summary>
        /// JobUnscheduled method
        /// </summary>
        /// <param name="triggerKey">triggerKey</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task JobUnscheduled(TriggerKey triggerKey, System.Threading.CancellationToken cancellationToken = default)
        {
            // A TriggerKey carries only a name and a group, so this line cannot name the job the
            // trigger belonged to; only the trigger's name is logged below.
            if (triggerKey == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(JobUnscheduled)} - Invalid quartz trigger key");
                return Task.CompletedTask;
            }

            Log.Warning($"{nameof(SchedulerListener)} {nameof(JobUnscheduled)} - Trigger key - {triggerKey.Name} has been unscheduled.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// SchedulerError method
        /// </summary>
        /// <param name="msg">msg</param>
        /// <param name="cause">cause</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task SchedulerError(string msg, SchedulerException cause, System.Threading.CancellationToken cancellationToken = default)
        {
            // msg and cause are checked one after the other but log the same text, so the log does
            // not show which one was missing. For example, msg "x" with a null cause and an empty
            // msg with a real cause both write "Invalid quartz scheduler exception message".
            if (string.IsNullOrEmpty(msg))
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(SchedulerError)} - Invalid quartz scheduler exception message");
                return Task.CompletedTask;
            }

            if (cause == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(SchedulerError)} - Invalid quartz scheduler exception message");
                return Task.CompletedTask;
            }

            // Only cause.Message is written; the msg text, stack trace and any inner exception are
            // not logged.
            Log.Error($"{nameof(SchedulerListener)} {nameof(SchedulerError)} - {cause.Message} occured within the scheduler.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// SchedulerInStandbyMode method
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task SchedulerInStandbyMode(System.Threading.CancellationToken cancellationToken = default)
        {
            // The callbacks without parameters have nothing to validate; each logs a fixed message
            // and returns.
            Log.Warning($"{nameof(SchedulerListener)} {nameof(SchedulerInStandbyMode)} Scheduler is currently in standby mode.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// SchedulerShutdown method
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task SchedulerShutdown(System.Threading.CancellationToken cancellationToken = default)
        {
            Log.Warning($"{nameof(SchedulerListener)} {nameof(SchedulerShutdown)} Scheduler has shutdown.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// SchedulerShuttingdown method
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task SchedulerShuttingdown(System.Threading.CancellationToken cancellationToken = default)
        {
            // Logged at Warning like SchedulerShutdown, so both stages of a shutdown appear at the
            // same level.
            Log.Warning($"{nameof(SchedulerListener)} {nameof(SchedulerShuttingdown)} Scheduler has begun to shutdown.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// SchedulerStarted method
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task SchedulerStarted(System.Threading.CancellationToken cancellationToken = default)
        {
            // Start-up events go to Trace, while standby and shutdown go to Warning.
            Log.Trace($"{nameof(SchedulerListener)} {nameof(SchedulerStarted)} Scheduler has started.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// SchedulerStarting method
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task SchedulerStarting(System.Threading.CancellationToken cancellationToken = default)
        {
            Log.Trace($"{nameof(SchedulerListener)} {nameof(SchedulerStarting)} Scheduler is starting.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// SchedulingDataCleared method
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task SchedulingDataCleared(System.Threading.CancellationToken cancellationToken = default)
        {
            // The message is fixed and names no jobs, triggers or calendars, because the callback
            // receives nothing but the cancellation token.
            Log.Warning($"{nameof(SchedulerListener)} {nameof(SchedulingDataCleared)} All jobs, triggers, and calendars have been deleted.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// TriggerFinalized method
        /// </summary>
        /// <param name="trigger">trigger</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task TriggerFinalized(ITrigger trigger, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                // As in JobScheduled, only the trigger reference is checked here, and the try
                // covers the JobKey read below.
                if (trigger == null)
                {
                    Log.Error($"{nameof(SchedulerListener)} {nameof(TriggerFinalized)} - Invalid quartz trigger");
                    return Task.CompletedTask;
                }

                // Only the job's name is logged, so a finalized trigger cannot be told apart from
                // other triggers of the same job in this line.
                var jobKey = trigger.JobKey.Name;
                Log.Trace($"{nameof(SchedulerListener)} {nameof(TriggerFinalized)} - Job {jobKey} was triggered as expected.");
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(TriggerFinalized)} - exception occurred - {ex.Message}");
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// TriggerPaused method
        /// </summary>
        /// <param name="triggerKey">triggerKey</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task TriggerPaused(TriggerKey triggerKey, System.Threading.CancellationToken cancellationToken = default)
        {
            if (triggerKey == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(TriggerPaused)} - Invalid quartz trigger key");
                return Task.CompletedTask;
            }

            // A single trigger's pause goes to Warning, unlike a single job's pause in JobPaused,
            // which goes to Trace.
            Log.Warning($"{nameof(SchedulerListener)} {nameof(TriggerPaused)} - Trigger key - {triggerKey.Name} has been paused.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// TriggerResumed method
        /// </summary>
        /// <param name="triggerKey">triggerKey</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task TriggerResumed(TriggerKey triggerKey, System.Threading.CancellationToken cancellationToken = default)
        {
            if (triggerKey == null)
            {
                Log.Error($"{nameof(SchedulerListener)} {nameof(TriggerResumed)} - Invalid quartz trigger key");
                return Task.CompletedTask;
            }

            // Same level and message shape as TriggerPaused, so a trigger's pause and resume lines
            // differ only in the final verb.
            Log.Warning($"{nameof(SchedulerListener)} {nameof(TriggerResumed)} - Trigger key - {triggerKey.Name} has been resumed.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// TriggersPaused method
        /// </summary>
        /// <param name="triggerGroup">triggerGroup</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task TriggersPaused(string triggerGroup, System.Threading.CancellationToken cancellationToken = default)
        {
            // Unlike the other argument checks, an empty or null trigger group is logged at
            // Warning rather than Error.
            if (string.IsNullOrEmpty(triggerGroup))
            {
                Log.Warning($"{nameof(SchedulerListener)} {nameof(TriggersPaused)} - Invalid quartz trigger group");
                return Task.CompletedTask;
            }

            Log.Warning($"{nameof(SchedulerListener)} {nameof(TriggersPaused)} - Trigger group  - {triggerGroup} has been paused.");
            return Task.CompletedTask;
        }
        /// <summary>
        /// TriggersResumed method
        /// </summary>
        /// <param name="triggerGroup">triggerGroup</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public Task TriggersResumed(string triggerGroup, System.Threading.CancellationToken cancellationToken = default)
        {
            // Same check as TriggersPaused, but the message says the group is not defined instead
            // of invalid, so a search for one wording misses the other.
            if (string.IsNullOrEmpty(triggerGroup))
            {
                Log.Warning($"{nameof(SchedulerListener)} {nameof(TriggersResumed)} - Quartz trigger group not defined.");
                return Task.CompletedTask;
            }

            Log.Warning($"{nameof(SchedulerListener)} {nameof(TriggersResumed)} - Trigger group  - {triggerGroup} has been resumed.");
            return Task.CompletedTask;
        }
    }
}
