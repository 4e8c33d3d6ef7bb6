/*
 * Exercises the problem-identification plugin's scheduling rules and error paths through a
 * PluginHost, which each test opens in a using block so it is disposed at the end. A test sets a
 * policy, seeds stored rule rows with a status and date, then passes rules to host.Rules and
 * inspects the resulting Quartz jobs, triggers, log text or server output. Policy and seeding
 * calls come before Rules, because the assertions read what Rules built from them. Work units are
 * also driven directly against AnsweringAdapter, which answers every call with one fixed status
 * and an empty body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using RestSharp;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.Exceptions;
using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
using Torritix.Remediation.Agent.Plugin.ProblemIdentification.RestDataModel;
using Torritix.Remediation.Agent.StandIns;
using Xunit;

namespace Torritix.Remediation.Agent.Plugin.ProblemIdentification.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Randomization_CarriesMinutesAndHoursIntoTheNextDate_OrTheNextDayOfTheWeek()
        {
            using (var host = new PluginHost())
            {
                // The cron fields are seconds, minutes, hours, day-of-month, month and
                // day-of-week, so this fires at 23:59 on day 7, the last day in Quartz numbering
                // where 1 is Sunday; any positive offset must wrap the time into day 1.
                const string saturdayLate = "0 59 23 ? * 7";
                // A 1440-minute window allows an offset of up to a full day, which pushes
                // late-evening times past midnight.
                host.Policy("{\"enabled\": true, \"RandomizeIntervalMinutes\": 1440}");
                var planned = DateTime.Today.AddDays(5).AddHours(23).AddMinutes(59);

                host.Rules(PluginHost.Rule(1, PluginHost.Once(planned), Occurrence.Once, Frequency.None), PluginHost.Rule(2, PluginHost.LateEvening), PluginHost.Rule(3, saturdayLate, frequency: Frequency.Weekly));

                // The one-time run may move forward by at most the window; for example, 23:59 plus
                // a 1-minute offset gives 00:00 on the next date, 1 minute later.
                Assert.InRange((PluginHost.Time(host.Job(1).JobDataMap.GetString("Schedule")) - planned).TotalMinutes, 0, 1440);
                // From index 3 on, the daily rule's day-of-month, month and day-of-week must stay
                // '*', '*', '?', so a carry past midnight changes only the time fields.
                Assert.Equal(new[] { "*", "*", "?" }, host.Job(2).JobDataMap.GetString("Schedule").Split(' ')[3..]);
                var weekly = host.Job(3).JobDataMap.GetString("Schedule");
                // Either the offset was 0 and the expression is unchanged, or the time wrapped
                // past Saturday and the day-of-week became 1.
                Assert.Equal(weekly == saturdayLate ? "7" : "1", weekly.Split(' ')[5]);
            }
        }

        /// <summary>
        /// Rules 2 and 5 already ran in this day or week, and rule 7 is set for tomorrow, so
        /// nothing is missed for them; rule 4 (not run) and rule 6 (failed a week ago) still get a
        /// catch-up, and so does rule 8 with its extra year field.
        /// </summary>
        [Fact]
        public void MissedDailyAndWeeklyRuns_GetACatchUpAheadUnlessAlreadyExecutedThisDayOrWeek()
        {
            using (var host = new PluginHost())
            {
                // DayOfWeek counts Sunday as 0 while Quartz counts it as 1, hence the +1.
                var today = (int)DateTime.Now.DayOfWeek + 1;
                var weeklyToday = $"0 0 0 ? * {today}";
                host.Policy(PluginHost.FiveMinutePolicy);
                host.Seed(2, RemediationRuleStatus.RulePassed, DateTime.Today);
                host.Seed(3, RemediationRuleStatus.RulePassed, DateTime.Today.AddDays(-1));
                host.Seed(4, RemediationRuleStatus.RuleNotRun, DateTime.Today);
                host.Seed(5, RemediationRuleStatus.RuleNotifiedToServer, DateTime.Today);
                host.Seed(6, RemediationRuleStatus.RuleFailedIncidentCreated, DateTime.Today.AddDays(-7));
                // Taken before Rules, so any catch-up built during scheduling must come later than
                // this.
                var received = DateTime.Now;

                // Rules 9 to 28 make a random offset of 0 all but certain.
                host.Rules(new[]
                {
                    PluginHost.Rule(1, PluginHost.Midnight),
                    PluginHost.Rule(2, PluginHost.Midnight),
                    PluginHost.Rule(3, PluginHost.Midnight),
                    PluginHost.Rule(4, PluginHost.Midnight),
                    PluginHost.Rule(5, weeklyToday, frequency: Frequency.Weekly),
                    PluginHost.Rule(6, weeklyToday, frequency: Frequency.Weekly),
                    PluginHost.Rule(7, $"0 0 0 ? * {today % 7 + 1}", frequency: Frequency.Weekly),
                    PluginHost.Rule(8, weeklyToday + " *", frequency: Frequency.Weekly)
                }.Concat(Enumerable.Range(9, 20).Select(id => PluginHost.Rule(id, PluginHost.Midnight))).ToArray());

                // Each catch-up lies ahead, even with a random offset of 0.
                Assert.Equal(new[] { 1, 3, 4, 6 }.Concat(Enumerable.Range(8, 21)), Enumerable.Range(1, 28).Where(id => host.CatchUp(id) > received));
            }
        }

        [Fact]
        public void MissedOneTimeRuns_GetAnAdHocJob_AndAnExecutedOneIsDeleted()
        {
            using (var host = new PluginHost())
            {
                // Noon two days ahead, so rules 2 and 3 are not yet due.
                var later = PluginHost.Once(DateTime.Today.AddDays(2).AddHours(12));
                // Rule 2 passed yesterday, so it counts as executed and its job is removed, while
                // rule 3 keeps its cron trigger unchanged.
                host.Seed(2, RemediationRuleStatus.RulePassed, DateTime.Today.AddDays(-1));

                host.Rules(
                    PluginHost.Rule(1, PluginHost.Once(DateTime.Today.AddDays(-1).AddHours(12)), Occurrence.Once, Frequency.None),
                    PluginHost.Rule(2, later, Occurrence.Once, Frequency.None),
                    PluginHost.Rule(3, later, Occurrence.Once, Frequency.None),
                    PluginHost.Rule(4, PluginHost.Once(DateTime.Today), Occurrence.Once, Frequency.None));

                // Rule 1 was due at noon yesterday and rule 4 at today's midnight, both already
                // past, so each gets an ad hoc job that is logged by rule id.
                Assert.NotNull(host.Job(1));
                Assert.Contains("created an adhoc job for rule 1", host.Log);
                Assert.Null(host.Job(2));
                Assert.Equal(later, ((ICronTrigger)host.Triggers(3).Single()).CronExpressionString);
                Assert.NotNull(host.Job(4));
                Assert.Contains("created an adhoc job for rule 4", host.Log);
            }
        }

        [Fact]
        public async Task ASecondDailyRunOnTheSameDayOrWeeklyRunInTheSameWeek_IsRefused()
        {
            using (var host = new PluginHost())
            {
                // Both scripts exit with 1, so a run that did go ahead would report a failure
                // instead of a plain details post.
                host.Script("Script1", "exit 1");
                host.Script("Script2", "exit 1");
                host.Seed(1, RemediationRuleStatus.RulePassed, DateTime.Today);
                host.Seed(2, RemediationRuleStatus.RulePassed, DateTime.Today);
                host.Rules(PluginHost.Rule(1, PluginHost.Midnight), PluginHost.Rule(2, $"0 0 0 ? * {(int)DateTime.Now.DayOfWeek + 1}", frequency: Frequency.Weekly));

                // Firing the jobs by hand bypasses their triggers, leaving the same-day and
                // same-week checks inside the job to decide.
                await host.Scheduler.TriggerJob(new JobKey("PowerShellJob1", "group1"));
                await host.Scheduler.TriggerJob(new JobKey("PowerShellJob2", "group1"));

                PluginHost.WaitFor(() => host.ServerOutput.Contains("details post RuleId=1") && host.ServerOutput.Contains("details post RuleId=2"));
                // An empty IncidentId with Status=0 is the details post each refused run is
                // expected to send.
                Assert.Contains("details post RuleId=1 IncidentId= Status=0", host.ServerOutput);
                Assert.Contains("details post RuleId=2 IncidentId= Status=0", host.ServerOutput);
                Assert.DoesNotContain("problem post", host.ServerOutput);
            }
        }

        [Fact]
        public void ADisabledOrEmptyPolicy_ChangesNothing()
        {
            using (var host = new PluginHost())
            {
                // The policies are applied in turn, and the later disabled one and the empty one
                // must both be ignored, so the 5-minute randomize interval from the first one
                // survives into the job data.
                host.Policy(PluginHost.FiveMinutePolicy);
                host.Policy("{\"enabled\": false, \"RandomizeIntervalMinutes\": 60}");
                host.Policy(string.Empty);

                host.Rules(PluginHost.Rule(1, PluginHost.Once(DateTime.Today.AddDays(3).AddHours(12)), Occurrence.Once, Frequency.None));

                Assert.Equal(5, host.Job(1).JobDataMap.GetInt("randomizeInterval"));
            }
        }

        [Fact]
        public void WorkUnits_ReturnFalseOnAFailedCallAndAbortOnAnEmptyBody()
        {
            using (var host = new PluginHost())
            {
                // Script2 answers with an empty body, which aborts its download work unit; Script1
                // is never registered, so its download fails.
                host.Script("Script2", string.Empty);

                host.Rules(PluginHost.Rule(1, PluginHost.Midnight), PluginHost.Rule(2, PluginHost.Midnight));

                PluginHost.WaitFor(() => host.Log.Contains("ScriptRunWorkUnit failed") && host.Log.Contains("ScriptRunWorkUnit aborted"));
                Assert.Contains("Unable to download script from server for rule 1", host.Log);
                // Neither rule ran, so every stored row stays RuleNotRun.
                Assert.All(host.Rows(), r => Assert.Equal(RemediationRuleStatus.RuleNotRun, r.RuleStatus));
            }

            // TextWriter.Null discards the log output, so only return values and exceptions are
            // checked below.
            var log = new StandInLog("test", TextWriter.Null);
            var failing = new AnsweringAdapter(HttpStatusCode.InternalServerError);
            var empty = new AnsweringAdapter(HttpStatusCode.OK);
            var problem = new CreateProblemRequest { RuleId = 1, Details = new RuleTriggerDetails { RuleId = "1" } };
            // For both upload work units, a 500 answer makes PerformProcessing return false, while
            // a 200 with an empty body throws AbortWorkUnitException.
            Assert.False(new ProblemUploadWorkUnit(log, failing, CancellationToken.None, null, problem).PerformProcessing());
            Assert.Throws<AbortWorkUnitException>(() => new ProblemUploadWorkUnit(log, empty, CancellationToken.None, null, problem).PerformProcessing());
            Assert.False(new RuleDetailsUploadWorkUnit(log, failing, CancellationToken.None, null, problem.Details).PerformProcessing());
            Assert.Throws<AbortWorkUnitException>(() => new RuleDetailsUploadWorkUnit(log, empty, CancellationToken.None, null, problem.Details).PerformProcessing());
        }

        [Fact]
        public async Task Listeners_LogAJobWithoutARuleIdAndLetItRun()
        {
            using (var host = new PluginHost())
            {
                host.Rules(PluginHost.Rule(1, PluginHost.LateEvening));

                // The extra job has no rule id in its data, so each listener logs an exception
                // while reading it but still lets the job run.
                await host.Scheduler.ScheduleJob(JobBuilder.Create<NoRuleIdJob>().WithIdentity("NoRuleId", "group1").Build(), TriggerBuilder.Create().StartNow().Build());

                // Runs is static and so is shared across the process, which is why only a value
                // above 0 is checked.
                PluginHost.WaitFor(() => NoRuleIdJob.Runs > 0 && host.Log.Contains("JobMonitor JobWasExecuted - exception occurred"));
                Assert.Contains("SchedulerListener JobAdded - exception occurred", host.Log);
                Assert.Contains("JobMonitor JobToBeExecuted - exception occurred", host.Log);
            }
        }

        [Fact]
        public void Startup_RestoresACorruptDatabaseFromItsBackup_ElseMakesItAnew()
        {
            using (var first = new PluginHost())
            {
                // The host is stopped before the copy so the file can be read, and then the live
                // database is overwritten with text to corrupt it.
                var backup = first.BackupPath;
                first.Seed(1, RemediationRuleStatus.RulePassed, DateTime.Today);
                first.Stop();
                File.Copy(first.DbPath, backup, true);
                File.WriteAllText(first.DbPath, "not a database");

                // Reopening on the same data directory must restore from the backup and bring back
                // rule 1's seeded row.
                using (var restored = new PluginHost(first.DataDirectory))
                {
                    Assert.Equal(RemediationRuleStatus.RulePassed, restored.Row(1).RuleStatus);
                }

                // With no backup left, startup has to create a new, empty database.
                File.Delete(backup);
                File.WriteAllText(first.DbPath, "not a database");

                using (var remade = new PluginHost(first.DataDirectory))
                {
                    Assert.Empty(remade.Rows());
                }
            }
        }

        /// <summary>A job that carries no rule id.</summary>
        public class NoRuleIdJob : IJob
        {
            /// <summary>
            /// Incremented with Interlocked because the scheduler may run the job on another thread
            /// while the test thread reads the count.
            /// </summary>
            public static int Runs;

            public Task Execute(IJobExecutionContext context)
            {
                Interlocked.Increment(ref Runs);
                return Task.CompletedTask;
            }
        }

        /// <summary>An adapter whose every call gets the given status and an empty body.</summary>
        private sealed class AnsweringAdapter : IRemediationRestAdapter
        {
            private readonly HttpStatusCode _status;

            public AnsweringAdapter(HttpStatusCode status)
            {
                _status = status;
            }

            /// <summary>
            /// Path, method, query, body and token are all ignored, and every call completes with
            /// the stored status and an empty Content.
            /// </summary>
            public IRestResponse Execute(string path, Method method, System.Collections.Generic.List<Tuple<string, string>> query, string body, CancellationToken cancellationToken) =>
                new RestResponse { StatusCode = _status, ResponseStatus = ResponseStatus.Completed, Content = string.Empty };
        }
    }
}
