/*
 * Runs the system-initialisation module end to end. Each test builds HostSettings through
 * TestHost, in some cases deploying another module or editing the seeded SettBackEnd state. It
 * then runs the whole flow or one planned sub-flow. It asserts on the plan, the check results, the
 * sub-flow status, or what the backend recorded. The plan is checked only through SubFlowId,
 * DependSubFlowId and each sub-flow's JSON Param, so these tests fix the plan's shape, not how it
 * is built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SettService.Flow;
using SettService.Module.Pub.Sys;
using SettService.Net.T2;
using SettService.Node;
using Xunit;

namespace SettService.Module.SysInit.Tests
{
    /// <summary>
    /// 每个作业一个测试：真实的 ModuleEntry 安装在引擎替身中，运行于清算后台替身之上
    /// </summary>
    public class SysInitJobTests
    {
        /// <summary>
        /// Each planned sub-flow carries its target date in its Param as SysInitSubFlowParam JSON;
        /// this reads the date back so runs can be compared.
        /// </summary>
        static int TargetOf(ISubFlowInfo info)
        {
            return JsonSerializer.Deserialize<SysInitSubFlowParam>(info.Param).TargetInitDate;
        }

        [Fact]
        public void StartInfoTargetDateReachesEveryPlannedSubFlowElseNextTradeDate()
        {
            FlowRun given = TestHost.Run(TestHost.Settings(), "{\"TargetInitDate\": 20261216}");
            // With no start info, every planned sub-flow must carry TestHost.NextTradeDate
            // instead; both runs use the same default settings, so only the start info differs.
            FlowRun nextTradeDate = TestHost.Run(TestHost.Settings());

            // Five entries match the full default plan that
            // PlanHasLicenceNodeCleanUpArgInitAndDateUpdateInOrder spells out.
            Assert.Equal(5, given.Plan.Count);
            Assert.All(given.Plan, info => Assert.Equal(20261216, TargetOf(info)));
            Assert.All(nextTradeDate.Plan, info => Assert.Equal(TestHost.NextTradeDate, TargetOf(info)));
        }

        [Fact]
        public void CheckReportsLicenceRefusalAndUnfinishedSysClearAndStopsFlow()
        {
            FlowRun run = TestHost.Run(TestHost.Settings(settings => TestHost.Deploy(settings, "SysClear")));

            // SettBackEnd fails every licence function with -210, which is why the licence check
            // result must have a nonzero ErrorNo.
            Assert.Contains(run.CheckResults, result => result.ErrorInfo.StartsWith("系统许可证检查失败") && result.ErrorNo != 0);
            Assert.Contains(run.CheckResults, result => result.ErrorInfo == "当日[20261210]清算流程检查失败：[收市处理]未执行");
            // A failing check must leave both the plan and the executed sub-flows empty, so
            // nothing at all runs.
            Assert.Empty(run.Plan);
            Assert.Empty(run.SubFlows);
        }

        [Fact]
        public void PrepareRefreshesNodesAndCachesDataDealAccountsWithBatchCustomConfig()
        {
            HostSettings settings = TestHost.Settings();
            FlowRun run = TestHost.Run(settings);

            SettAcctController acct = Assert.Single(run.Flow.ObjectContainer.GetObject<List<SettAcctController>>());
            Assert.Equal(new[] { '6' }, acct.AcctKinds);
            // ToString gives the compact ToJsonString form, so the expected text has no spaces.
            Assert.Equal("[\"t_batch\"]", acct.CustomConfig["OnlyIncludeTable"].ToString());
            Assert.Equal(4, acct.CustomConfig["ThreadCount"].ToInt32());
            // Node order matters here: Settlement must list node 1, then node 2.
            Assert.Equal(new[] { 1, 2 }, settings.BackEnd.RefreshedNodes[SettBusinSystem.Settlement]);
            Assert.True(settings.BackEnd.RefreshedNodeRules.ContainsKey(SettBusinSystem.Securities));
        }

        [Fact]
        public void PlanHasLicenceNodeCleanUpArgInitAndDateUpdateInOrder()
        {
            FlowRun run = TestHost.Run(TestHost.Settings());
            // Clearing every table makes the backend's empty-data check answer CheckFlag '1',
            // because no non-null row is left on any node; the plan then loses both per-node
            // SettUFTInit entries.
            FlowRun emptyUft = TestHost.Engine(TestHost.Settings(settings =>
            {
                foreach (UftNode node in settings.BackEnd.Nodes.Values)
                {
                    node.Tables.Clear();
                }
            }), new UftDataToDBModule()).RunFlow(ModuleEntry.CurrentFlow, "{}");

            // Each entry is "SubFlowId:dependencies". The licence check has none, and each node
            // clean-up waits for it. Arg init waits for the licence check and both clean-ups. The
            // date update waits for SettArgInit and for UFTDataToDB, which is not one of these
            // five.
            Assert.Equal(new[]
            {
                "许可证校验:",
                "SettUFTInit_<1>:许可证校验",
                "SettUFTInit_<2>:许可证校验",
                "SettArgInit:许可证校验,SettUFTInit_<1>,SettUFTInit_<2>",
                "SettDateUpdate:SettArgInit,UFTDataToDB"
            }, run.Plan.Select(info => info.SubFlowId + ":" + string.Join(",", info.DependSubFlowId)));
            Assert.Equal(new[] { "许可证校验", "SettArgInit", "SettDateUpdate" }, emptyUft.Plan.Select(info => info.SubFlowId));
        }

        [Fact]
        public void LicenceSubFlowEndsInErrorAndNothingBehindItRuns()
        {
            FlowRun run = TestHost.Run(TestHost.Settings());

            // A single entry in SubFlows shows that no sub-flow depending on the licence check was
            // ever started.
            ISubFlow licence = Assert.Single(run.SubFlows.Values);
            Assert.Equal("许可证校验", licence.Info.SubFlowId);
            Assert.Equal(FlowStatus.Error, licence.Status);
        }

        [Fact]
        public void UftCleanUpResetsCountersTruncatesAndClearsCurrentBatchOnItsNodeOnly()
        {
            HostSettings settings = TestHost.Settings();
            ISubFlow subFlow = TestHost.RunPlannedSubFlow("SettUFTInit_<2>", settings);

            // SettBackEnd picks the node from ESB tag 46. Node 1 keeps counter 5, its two
            // t_truncate rows and its 1250 batch-1 rows, which shows every call went to node 2
            // alone.
            UftNode node1 = settings.BackEnd.Nodes[1];
            UftNode node2 = settings.BackEnd.Nodes[2];
            Assert.Equal(FlowStatus.SuccessStopped, subFlow.Status);
            Assert.Equal(0, node2.SerialCounters["entrust_no"]);
            Assert.Empty(node2.Tables["t_truncate"]);
            // Cleared rows are set to null in place, not removed, so node 2 keeps its 1250 batch-2
            // rows and has no batch-1 row left.
            Assert.Equal(1250, node2.Tables["t_batch"].Count(row => row == 2));
            Assert.DoesNotContain(1, node2.Tables["t_batch"]);
            Assert.Equal(5, node1.SerialCounters["entrust_no"]);
            Assert.Equal(2, node1.Tables["t_truncate"].Count);
            Assert.Equal(1250, node1.Tables["t_batch"].Count(row => row == 1));
        }

        [Fact]
        public void ArgInitMarksTargetInitialisedAndClearsBatchInTransitWithSecuDataSync()
        {
            HostSettings settings = TestHost.Settings(secu => TestHost.Deploy(secu, "SecuDataSync"));
            ISubFlow subFlow = TestHost.RunPlannedSubFlow(ModuleEntry.SubFlowId_SettArgInit, settings);

            SettBackEnd backEnd = settings.BackEnd;
            Assert.Equal(FlowStatus.SuccessStopped, subFlow.Status);
            Assert.Contains(TestHost.NextTradeDate, backEnd.InitedDates);
            // The parts are SortedSets, so Equal compares ascending part numbers whatever order
            // the Pos calls came in, and a repeated part would count once.
            Assert.Equal(Enumerable.Range(1, 20), backEnd.SettArgInitedParts[TestHost.NextTradeDate]);
            Assert.Equal(Enumerable.Range(1, 100), backEnd.SecuArgInitedParts[TestHost.NextTradeDate]);
            // The backend removes only in-transit records that match both Pos and BatchNo, so the
            // one batch-2 record left shows that only the current batch was cleared.
            InTransitRecord left = Assert.Single(backEnd.InTransit);
            Assert.Equal(2, left.BatchNo);
            // The key must be absent once the sub-flow has finished.
            Assert.False(subFlow.FlowContext.CustomConfigCollection.ContainsKey("SysInit_TargetInitDate"));
        }

        [Fact]
        public void DateUpdateMovesSettlementDateAndSetsTradeDateStatusWithSysClear()
        {
            HostSettings settings = TestHost.Settings(sysClear => TestHost.Deploy(sysClear, "SysClear"));
            ISubFlow subFlow = TestHost.RunPlannedSubFlow("SettDateUpdate", settings);

            Assert.Equal(FlowStatus.SuccessStopped, subFlow.Status);
            // The date update moves CurrentDate only when the request's InitDate equals the
            // current date, so reaching NextTradeDate shows the request matched.
            Assert.Equal(TestHost.NextTradeDate, settings.BackEnd.CurrentDate);
            // The key is (date, finance type, exchange type), and the value is the TreatFlag that
            // ExchDateStatusUpdateFunc stored.
            Assert.Equal('1', settings.BackEnd.TradeDateStatus[(TestHost.NextTradeDate, '0', "0")]);
        }
    }
}
