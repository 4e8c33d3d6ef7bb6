using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quartz;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel;
using Torritix.Remediation.Agent.StandIns;
using Xunit;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.Tests
{
    /// <summary>
    /// One test for each job of the plugin, through the plugin as the host joins it.
    /// </summary>
    public class JobTests
    {

        [Fact]
        public void Load_GivesThePluginInfo()
        {
            // Only OnStartPlugin is called here, with no startup-complete call, so the info is
            // read without a server, rules or scheduler.
            var plugin = new ProblemIdentificationPlugin(new StandInAgent(Path.GetTempPath(), TextWriter.Null));
            plugin.OnStartPlugin();

            var info = plugin.GetAgentPluginInfo();

            Assert.Equal(new Guid("9AB786EE-04FD-40C6-8E78-BC28F9D2F0E1"), info.PluginGuid);
            Assert.Equal("Problem Identification Plugin", info.PluginName);
            Assert.Equal(Resources.ProblemIdentificationPluginDescription, info.PluginDescription);
            Assert.Equal("1.0", info.PluginVersion);
        }

        [Fact]
        public void Startup_CreatesFoldersDatabaseAndBackupAndStartsTheScheduler()
        {
            using (var host = new PluginHost())
            {
                // The host's default constructor has already run both startup calls, so the
                // folders, the database, its backup and the scheduler must exist by now.
                Assert.True(Directory.Exists(host.PowerShellFolder));
                Assert.True(File.Exists(host.DbPath));
                Assert.True(File.Exists(host.BackupPath));
                // Rows reads the plugin's cache table through its own connection; no rules have
                // arrived, so the table holds nothing.
                Assert.Empty(host.Rows());
                Assert.True(host.Scheduler.IsStarted);
            }
        }

        [Fact]
        public void PolicyValidation_AcceptsAValidPolicyAndThrowsOnAnInvalidOne()
        {
            using (var host = new PluginHost(start: false))
            {
                // Validation needs no startup. A RandomizeIntervalMinutes of 1440 is accepted,
                // while 5000 is rejected.
                Assert.True(host.Plugin.ValidatePolicySchema(new PluginPolicy { Version = "1.0", Policy = "{\"enabled\": true, \"RandomizeIntervalMinutes\": 1440}" }));
                // Assert.Throws matches the exact type, so the plugin must throw a plain
                // Exception, not a subclass.
                var error = Assert.Throws<Exception>(() => host.Plugin.ValidatePolicySchema(new PluginPolicy { Version = "1.0", Policy = "{\"enabled\": true, \"RandomizeIntervalMinutes\": 5000}" }));
                Assert.Equal("Invalid Policy Schema", error.Message);
            }
        }

        [Fact]
        public void PolicyApplication_SetsTheRandomizeIntervalOfJobsPreparedAfterIt()
        {
            using (var host = new PluginHost())
            {
                // The policy is applied before the rules arrive, so the job prepared for rule 1 is
                // expected to carry the 7 in its data map.
                host.Policy("{\"enabled\": true, \"RandomizeIntervalMinutes\": 7}");
                // The single run is three days ahead at noon, so the job stays scheduled and never
                // runs during the test.
                host.Rules(PluginHost.Rule(1, PluginHost.Once(DateTime.Today.AddDays(3).AddHours(12))));

                Assert.Equal(7, host.Job(1).JobDataMap.GetInt("randomizeInterval"));
            }
        }

        [Fact]
        public void Rules_AreSavedAndEnabledPowerShellRulesScheduledReplacingTheGroup()
        {
            using (var host = new PluginHost())
            {
                // A row seeded before the rules arrive shows that saving a received rule keeps its
                // status and last run date instead of resetting them.
                host.Seed(1, RemediationRuleStatus.RulePassed, DateTime.Today);

                // Rule 2 is disabled and rule 3 is not PowerShell. Both are saved, but only rule 1
                // is expected to get a job.
                host.Rules(PluginHost.Rule(1, PluginHost.LateEvening), PluginHost.Rule(2, PluginHost.LateEvening, enabled: false), PluginHost.Rule(3, PluginHost.LateEvening, type: "Python"));

                Assert.Equal(new[] { 1, 2, 3 }, host.Rows().Select(r => r.RuleId).OrderBy(id => id));
                Assert.Equal(RemediationRuleStatus.RulePassed, host.Row(1).RuleStatus);
                Assert.Equal(DateTime.Today.ToShortDateString(), host.Row(1).LastExecutedTime);
                Assert.Equal(RemediationRuleStatus.RuleNotRun, host.Row(2).RuleStatus);
                Assert.NotNull(host.Job(1));
                Assert.Null(host.Job(2));
                Assert.Null(host.Job(3));
                Assert.NotNull(host.Scheduler.ListenerManager.GetJobListener("PowerShellJobListener"));
                Assert.Contains(host.Scheduler.ListenerManager.GetSchedulerListeners(), l => l is SchedulerListener);

                // A second batch that lacks rule 1 must remove its job, so each batch replaces the
                // whole group rather than adding to it.
                host.Rules(PluginHost.Rule(4, PluginHost.LateEvening));

                Assert.Null(host.Job(1));
                Assert.NotNull(host.Job(4));
            }
        }

        [Fact]
        public async Task RuleRun_DownloadsRunsRecordsAndDeletesTheScript_AndRefusesASecondRunToday()
        {
            using (var host = new PluginHost())
            {
                host.Script("Script1", "Write-Output 'all good'; exit 0");

                host.Rules(PluginHost.Rule(1, PluginHost.Midnight));

                // The status reaching RuleNotifiedToServer marks the end of the run. The next wait
                // checks that the downloaded script was deleted from the folder the PowerShell
                // skill runs from.
                PluginHost.WaitFor(() => host.Row(1).RuleStatus == RemediationRuleStatus.RuleNotifiedToServer);
                PluginHost.WaitFor(() => Directory.GetFiles(host.PowerShellFolder).Length == 0);
                Assert.Contains("script download Id=Script1 -> 200", host.ServerOutput);
                Assert.Contains("RuleStatus to RulePassed", host.Log);
                Assert.Equal(DateTime.Now.ToShortDateString(), host.Row(1).LastExecutedTime);

                // The first run's date stays in the job's data.
                await host.Scheduler.TriggerJob(new JobKey("PowerShellJob1", "group1"));
                // TriggerJob ignores the cron schedule and fires the job at once, on the same day
                // as the first run.
                PluginHost.WaitFor(() => host.Log.Contains("duplicate execution of daily job"));
            }
        }

        [Fact]
        public void OutcomeReporting_AFailedScriptCreatesAProblemAndBothOutcomesPostDetails()
        {
            using (var host = new PluginHost())
            {
                // The two exit codes lead to different outcomes: only the script that exits with 1
                // is expected to make the plugin post a problem.
                host.Script("Script1", "exit 0");
                host.Script("Script2", "Write-Output 'service stopped'; exit 1");

                host.Rules(PluginHost.Rule(1, PluginHost.Midnight), PluginHost.Rule(2, PluginHost.Midnight));

                PluginHost.WaitFor(() => host.Rows().All(r => r.RuleStatus == RemediationRuleStatus.RuleNotifiedToServer));
                // The server's counter starts at zero, so the first and only problem post gets
                // incident id 1.
                Assert.Equal("1", host.Row(2).IncidentId);
                Assert.Null(host.Row(1).IncidentId);
                Assert.Contains("problem post RuleId=2 -> IncidentId=1", host.ServerOutput);
                Assert.DoesNotContain("problem post RuleId=1", host.ServerOutput);
                // An empty IncidentId means the passing rule's details were posted without an
                // incident. The Status values are the numbers the plugin sends for each outcome.
                Assert.Contains("details post RuleId=1 IncidentId= Status=1", host.ServerOutput);
                Assert.Contains("details post RuleId=2 IncidentId=1 Status=2", host.ServerOutput);
            }
        }

        [Fact]
        public void PowerState_SuspendPausesAndResumeReplansMissedRunsThenResumes()
        {
            using (var host = new PluginHost())
            {
                // With this policy, any catch-up run is placed up to five minutes after resume.
                host.Policy(PluginHost.FiveMinutePolicy);
                host.Seed(1, RemediationRuleStatus.RulePassed, DateTime.Today);
                host.Rules(PluginHost.Rule(1, PluginHost.Midnight));
                // Today's run is already recorded, so no catch-up line is in the log yet. The
                // later non-null result therefore comes from the resume.
                Assert.Null(host.CatchUp(1));

                // Suspending is expected to pause every trigger of the rule's job.
                host.Plugin.ReceivePowerStateNotification(PowerStateNotificationType.Suspending);
                Assert.All(host.Triggers(1), t => Assert.Equal(TriggerState.Paused, host.Scheduler.GetTriggerState(t.Key).Result));

                // The machine slept past midnight: the last run is now yesterday's.
                host.Seed(1, RemediationRuleStatus.RulePassed, DateTime.Today.AddDays(-1));
                // On resume, the seeded date of yesterday makes today's midnight run count as
                // missed. A catch-up is expected to be planned and the triggers to return to
                // Normal.
                host.Plugin.ReceivePowerStateNotification(PowerStateNotificationType.Resuming);

                Assert.NotNull(host.CatchUp(1));
                Assert.All(host.Triggers(1), t => Assert.Equal(TriggerState.Normal, host.Scheduler.GetTriggerState(t.Key).Result));
            }
        }

        [Fact]
        public void InstallKeyChange_DeletesEveryRuleRowButNotBeforeStartup()
        {
            using (var host = new PluginHost(start: false))
            {
                // Before startup there is no database to reinitialize, so the call returns false.
                Assert.False(host.Plugin.ReinitializeDatabase());

                host.Start();
                host.Rules(PluginHost.Rule(1, PluginHost.LateEvening), PluginHost.Rule(2, PluginHost.LateEvening));

                // After startup the call returns true and deletes every rule row.
                Assert.True(host.Plugin.ReinitializeDatabase());
                Assert.Empty(host.Rows());
            }
        }

        [Fact]
        public void Stop_WaitsForTheRunningRuleThenShutsTheSchedulerDown_EvenBeforeStartup()
        {
            using (var unstarted = new PluginHost(start: false))
            {
                // Stopping a plugin that was never started must not throw.
                unstarted.Plugin.OnStopPlugin();
            }

            using (var host = new PluginHost())
            {
                // The three-second sleep keeps the job running while Stop is called.
                host.Script("Script1", "Start-Sleep -Seconds 3; exit 0");
                host.Rules(PluginHost.Rule(1, PluginHost.Midnight));
                PluginHost.WaitFor(() => host.Log.Contains("start of PowerShell quartz job execution"));

                // Stop is expected to wait for the running job. That is why, afterwards, the run's
                // date is recorded and the scheduler is shut down.
                host.Stop();

                Assert.True(host.Scheduler.IsShutdown);
                Assert.Equal(DateTime.Now.ToShortDateString(), host.Row(1).LastExecutedTime);
                Assert.Contains("Stopped.", host.Log);
            }
        }
    }
}
