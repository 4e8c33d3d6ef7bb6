/*
 * Logs each stage of a Quartz job run, naming the job by the RuleId value stored in its data map.
 * Just before a run it also writes a Continue flag of true into that same map. Every handler
 * follows the same pattern: it rejects a null context with an error log, reads RuleId, writes one
 * info line, and turns any exception thrown inside its try block into an error log.
 */
namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Quartz;

    /// <summary>
    /// Job monitor
    /// </summary>
    public class JobMonitor : IJobListener
    {
        /// <summary>
        /// The constructor does not check this for null, so callers must pass a real log: every
        /// handler writes through it, including inside its catch block.
        /// </summary>
        private readonly ILog _log;
        /// <summary>
        /// Listener name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// JobMonitor constructor
        /// </summary>
        /// <param name="log">log</param>
        public JobMonitor(ILog log)
        {
            _log = log;
            // Fixed value, so every instance reports the same listener name.
            Name = "PowerShellJobListener";
        }

        /// <summary>
        /// JobToBeExecuted method
        /// </summary>
        /// <param name="context">context</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public async Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken)
        {
            // There are no awaits, so the method runs to completion synchronously. The catch turns
            // an exception into an error log rather than a faulted task.
            try
            {
                if (context == null)
                {
                    _log.Error($"{nameof(JobMonitor)} {nameof(JobToBeExecuted)} - failed to get quartz job execution context");
                    return;
                }

                // If the map has no RuleId entry, Get yields null and ToString throws. Control
                // then jumps to the catch, so the Continue flag below is not written for that job.
                var ruleId = context.JobDetail.JobDataMap.Get("RuleId").ToString();
                _log.Info($"{nameof(JobMonitor)} {nameof(JobToBeExecuted)} - job with rule Id {ruleId} is about to start");
                // Stored in the job detail's own data map only after RuleId was read successfully,
                // so only jobs that carry a RuleId get the flag.
                context.JobDetail.JobDataMap.Put("Continue", true);
            }
            catch (Exception ex)
            {
                _log.Error($"{nameof(JobMonitor)} {nameof(JobToBeExecuted)} - exception occurred - {ex.Message}");
            }
        }

        /// <summary>
        /// JobExecutionVetoed method
        /// </summary>
        /// <param name="context">context</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public async Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken)
        {
            try
            {
                if (context == null)
                {
                    _log.Error($"{nameof(JobMonitor)} {nameof(JobExecutionVetoed)} - failed to get quartz job execution context");
                    return;
                }

                // A vetoed job only gets this info line; the handler does not set or clear the
                // Continue flag.
                var ruleId = context.JobDetail.JobDataMap.Get("RuleId").ToString();
                _log.Info($"{nameof(JobMonitor)} {nameof(JobExecutionVetoed)} - job with rule Id {ruleId} is dismissed");
            }
            catch (Exception ex)
            {
                _log.Error($"{nameof(JobMonitor)} {nameof(JobExecutionVetoed)} - exception occurred - {ex.Message}");
            }
        }
        /// <summary>
        /// JobWasExecuted method
        /// </summary>
        /// <param name="context">context</param>
        /// <param name="inException">inException</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns></returns>
        public async Task JobWasExecuted(IJobExecutionContext context, JobExecutionException inException, CancellationToken cancellationToken)
        {
            try
            {
                if (context == null)
                {
                    _log.Error($"{nameof(JobMonitor)} {nameof(JobWasExecuted)} - failed to get quartz job execution context");
                    return;
                }

                // inException is never examined, so a job that threw is logged with the same info
                // message as one that finished normally.
                var ruleId = context.JobDetail.JobDataMap.Get("RuleId").ToString();
                _log.Info($"{nameof(JobMonitor)} {nameof(JobWasExecuted)} - job with rule Id {ruleId} has been scheduled for download & execution");
            }
            catch (Exception ex)
            {
                _log.Error($"{nameof(JobMonitor)} {nameof(JobWasExecuted)} - exception occurred - {ex.Message}");
            }
        }
    }
}
