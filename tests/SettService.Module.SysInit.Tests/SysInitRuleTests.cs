/*
 * Tests that run the SysInit flow on the small fixture settings and check the error messages and
 * plans it produces. Three helpers build the inputs: one adds the SysClear flow with status
 * records for the current clearing date, and another projects a run down to its check error
 * strings. These cover the current-date flow checks, the target-date checks, how batch-control
 * rows become custom config, and what an ArgInit failure leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SettService.Flow;
using SettService.Module.Pub.Sys;
using SettService.Net.T2;
using Xunit;

namespace SettService.Module.SysInit.Tests
{
    /// <summary>
    /// 作业所依赖的规则与分支
    /// </summary>
    public class SysInitRuleTests
    {
        /// <summary>
        /// Runs the whole SysInit flow and keeps only each check result's ErrorInfo, so the tests
        /// assert on message text alone; the start data defaults to an empty JSON object.
        /// </summary>
        static string[] CheckErrors(HostSettings settings, string startData = "{}")
        {
            return TestHost.Run(settings, startData).CheckResults.Select(result => result.ErrorInfo).ToArray();
        }

        /// <summary>
        /// Starts from the default settings, deploys SysClear as a kind "0" flow, and appends the
        /// given status records; with no arguments the back end gets no status records.
        /// </summary>
        static HostSettings WithSysClear(params FlowStatusRecord[] records)
        {
            return TestHost.Settings(settings =>
            {
                TestHost.Deploy(settings, "SysClear");
                settings.BackEnd.FlowStatusRecords.AddRange(records);
            });
        }

        /// <summary>
        /// Dates every record on CurrentDate (20261210), so the records count toward the
        /// current-date flow check.
        /// </summary>
        static FlowStatusRecord Record(string flowId, FlowStatus status)
        {
            return new FlowStatusRecord { InitDate = TestHost.CurrentDate, FlowId = flowId, Status = status };
        }

        [Fact]
        public void CheckTellsCurrentDateFlowsNotSucceededFromNotRun()
        {
            // SysClear in Error is reported against [收市处理] as not succeeded, before DataTotal is
            // looked at.
            string[] sysClearFailed = CheckErrors(WithSysClear(Record("SysClear", FlowStatus.Error)));
            string[] dataTotalNotRun = CheckErrors(WithSysClear(Record("SysClear", FlowStatus.SuccessStopped)));
            // A DataTotal record still in INIT gives the same not-run message as having no
            // DataTotal record.
            string[] dataTotalNotRunYet = CheckErrors(WithSysClear(Record("SysClear", FlowStatus.SuccessStopped), Record("DataTotal", FlowStatus.INIT)));
            string[] dataTotalFailed = CheckErrors(WithSysClear(Record("SysClear", FlowStatus.SuccessStopped), Record("DataTotal", FlowStatus.Error)));
            string[] finished = CheckErrors(WithSysClear(Record("SysClear", FlowStatus.SuccessStopped), Record("DataTotal", FlowStatus.SuccessStopped)));

            Assert.Contains("当日[20261210]清算流程检查失败：[收市处理]未执行成功", sysClearFailed);
            Assert.Contains("当日[20261210]清算流程检查失败：[数据汇总]未执行", dataTotalNotRun);
            Assert.Contains("当日[20261210]清算流程检查失败：[数据汇总]未执行", dataTotalNotRunYet);
            Assert.Contains("当日[20261210]清算流程检查失败：[数据汇总]未执行成功", dataTotalFailed);
            // Only the current-date messages must be absent; other check results may remain.
            Assert.DoesNotContain(finished, error => error.StartsWith("当日"));
        }

        [Fact]
        public void CheckReportsInitStatusFailureButNotAnInitialisedTarget()
        {
            HostSettings initialised = WithSysClear(Record("SysClear", FlowStatus.SuccessStopped), Record("DataTotal", FlowStatus.SuccessStopped));
            // Marks the next trade date 20261214 as already initialised.
            initialised.BackEnd.InitedDates.Add(TestHost.NextTradeDate);

            // Target 20261201 lies before the current date 20261210 and must produce an
            // init-status failure naming that date.
            string[] failed = CheckErrors(WithSysClear(), "{\"TargetInitDate\": 20261201}");

            Assert.Contains(failed, error => error.StartsWith("初始化状态检查失败(目标日期20261201)："));
            // With default start data and 20261214 already in InitedDates, no init-status failure
            // is reported.
            Assert.DoesNotContain(CheckErrors(initialised), error => error.StartsWith("初始化状态检查失败"));
        }

        [Fact]
        public void CheckStopsTargetBeforeCurrentDateOutsideLicenceBranch()
        {
            FlowRun run = TestHost.Run(TestHost.Settings(), "{\"TargetInitDate\": 20261201}");

            // The early target yields exactly one check result and an empty plan, so no sub flows
            // are scheduled.
            Assert.Equal("目标日期20261201小于当前清算日期20261210", Assert.Single(run.CheckResults).ErrorInfo);
            Assert.Empty(run.Plan);
        }

        [Fact]
        public void CustomConfigKeepsPlainTextAsTextAndJsonAsJsonAndUnreadableParamDataGivesNone()
        {
            SettAcctController plain = Acct(row =>
            {
                // Plain text that is not JSON comes back as a JSON string, while the JSON array in
                // filter_value stays an array.
                row["en_client_type"] = "t_batch";
                row["filter_value"] = "[\"t_truncate\"]";
            });
            // Malformed param_data leaves the controller without any custom config, not a partial
            // one.
            SettAcctController unreadable = Acct(row => row["param_data"] = "{ThreadCount");

            Assert.Equal("\"t_batch\"", plain.CustomConfig["OnlyIncludeTable"].ToString());
            Assert.Equal("[\"t_truncate\"]", plain.CustomConfig["IgnoreTable"].ToString());
            Assert.Null(unreadable.CustomConfig);
        }

        static SettAcctController Acct(Action<Dictionary<string, string>> change)
        {
            // Alters the single batch-control row built by TestHost.Settings, then takes the first
            // SettAcctController that the run registered in the flow's object container.
            HostSettings settings = TestHost.Settings(host => change(host.BackEnd.BatchControl[0]));
            return TestHost.Run(settings).Flow.ObjectContainer.GetObject<List<SettAcctController>>()[0];
        }

        [Fact]
        public void ArgInitFailureKeepsTargetDateInFlowCustomConfig()
        {
            // Moves the clearing date back one day; the ArgInit sub flow's info still comes from a
            // plan built on the default settings.
            HostSettings settings = TestHost.Settings(moved => moved.BackEnd.CurrentDate = 20261209);
            ISubFlow subFlow = TestHost.RunPlannedSubFlow(ModuleEntry.SubFlowId_SettArgInit, settings);

            Assert.Equal(FlowStatus.Error, subFlow.Status);
            // The failed sub flow still holds 20261214 as its target date under
            // SysInit_TargetInitDate.
            Assert.Equal(TestHost.NextTradeDate, subFlow.FlowContext.CustomConfigCollection["SysInit_TargetInitDate"]);
            // A failed ArgInit does not record the target as initialised.
            Assert.DoesNotContain(TestHost.NextTradeDate, settings.BackEnd.InitedDates);
        }
    }
}
