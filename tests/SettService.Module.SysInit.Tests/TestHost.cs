/*
 * Builds the test fixture: default host settings with a fixed calendar, two clearing nodes,
 * clean-up rules, table rows, a batch-control row and in-transit records. Each call can be
 * adjusted through a callback. Every run uses a new engine with the real ModuleEntry installed, so
 * state is not shared between runs unless a HostSettings object is reused. RunPlannedSubFlow takes
 * a sub flow's info from a default run and executes it on other settings. UftDataToDBModule is a
 * second installer that plans per-node sub flows behind the licence check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SettService.Flow;
using SettService.Net.T2;
using SettService.Node;

namespace SettService.Module.SysInit.Tests
{
    /// <summary>
    /// 测试用的小设置与宿主：当前清算日期 20261210（周四），20261211 为节假日，下一交易日 20261214
    /// </summary>
    static class TestHost
    {
        public const int CurrentDate = 20261210;
        /// <summary>
        /// 20261210 is a Thursday and 20261211 is a holiday, so the search skips Friday and the
        /// weekend to reach Monday 20261214.
        /// </summary>
        public const int NextTradeDate = 20261214;

        /// <summary>
        /// 模式 '1'，流程 SysInit 与 DataDeal，两个节点；表 t_truncate 清空、t_batch 清除本批次（2500 行，批次 1、2 交替）
        /// </summary>
        public static HostSettings Settings(Action<HostSettings> change = null)
        {
            var settings = new HostSettings { SettSystemMode = '1', SettSystemType = '1', BatchNo = 1, VersionName = "V1" };
            // DataDeal has kind "3", matching flow_kind in the batch-control row below.
            settings.Flows.Add(new FlowConfigInfo { FlowId = ModuleEntry.CurrentFlow, FlowKind = "0" });
            settings.Flows.Add(new FlowConfigInfo { FlowId = "DataDeal", FlowKind = "3" });
            settings.Nodes.Add(new SettNodeInfo { NodeId = 1, NodeName = "节点1" });
            settings.Nodes.Add(new SettNodeInfo { NodeId = 2, NodeName = "节点2" });

            SettBackEnd backEnd = settings.BackEnd;
            backEnd.CurrentDate = CurrentDate;
            backEnd.Holidays.Add(20261211);
            backEnd.UftCleanConfig.Add(new UftCleanConfig { FlowId = ModuleEntry.CurrentFlow, TableName = "t_truncate", DeleteFlag = '1' });
            backEnd.UftCleanConfig.Add(new UftCleanConfig { FlowId = ModuleEntry.CurrentFlow, TableName = "t_batch", DeleteFlag = '2' });
            foreach (SettNodeInfo node in settings.Nodes)
            {
                var uftNode = new UftNode();
                uftNode.Tables["t_truncate"] = new List<int?> { 1, 2 };
                // i % 2 + 1 alternates 1, 2, 1, 2…, giving 1250 rows for each batch on every node.
                uftNode.Tables["t_batch"] = Enumerable.Range(0, 2500).Select(i => (int?)(i % 2 + 1)).ToList();
                // Every node's entrust_no counter starts at 5.
                uftNode.SerialCounters["entrust_no"] = 5;
                // Each node gets its own UftNode instance keyed by NodeId, so changes to one node
                // do not touch the other.
                backEnd.Nodes[node.NodeId] = uftNode;
            }
            // This is the only batch-control row; tests reach it as BatchControl[0]. Here
            // en_client_type is a JSON array, while one test overrides it with plain text.
            backEnd.BatchControl.Add(new Dictionary<string, string>
            {
                { "batch_no", "1" },
                { "flow_kind", "3" },
                { "en_client_type", "[\"t_batch\"]" },
                { "param_data", "{\"ThreadCount\": 4}" }
            });
            // Two in-transit records belong to batch 1 and one to batch 2, the batch that is not
            // current.
            backEnd.InTransit.Add(new InTransitRecord { Pos = 1, BatchNo = 1 });
            backEnd.InTransit.Add(new InTransitRecord { Pos = 2, BatchNo = 1 });
            backEnd.InTransit.Add(new InTransitRecord { Pos = 1, BatchNo = 2 });

            // The callback runs last, so it can override any default set above.
            if (change != null)
            {
                change(settings);
            }
            return settings;
        }

        public static void Deploy(HostSettings settings, string flowId)
        {
            settings.Flows.Add(new FlowConfigInfo { FlowId = flowId, FlowKind = "0" });
        }

        /// <summary>
        /// 引擎安装真实的 ModuleEntry 后运行 SysInit
        /// </summary>
        public static FlowRun Run(HostSettings settings, string startData = "{}")
        {
            // Each call builds a new engine, so runs share state only through the same
            // HostSettings object.
            return Engine(settings).RunFlow(ModuleEntry.CurrentFlow, startData);
        }

        /// <summary>
        /// 许可证校验之后的子流程：从默认设置运行所得的计划中取子流程信息，
        /// 在给定设置上（其流程检查可能被许可证拒绝）直接运行它
        /// </summary>
        public static ISubFlow RunPlannedSubFlow(string subFlowId, HostSettings settings)
        {
            // Single throws unless the default plan contains exactly one sub flow with this id.
            ISubFlowInfo info = Run(Settings()).Plan.Single(item => item.SubFlowId == subFlowId);
            FlowEngine engine = Engine(settings);
            // SysInit is first run on the given settings to obtain a flow instance, and the sub
            // flow is then executed against that instance.
            return engine.RunSubFlow(engine.RunFlow(ModuleEntry.CurrentFlow, "{}").Flow, info);
        }

        /// <summary>
        /// 引擎安装真实的 ModuleEntry，再安装同一流程上的其他模块
        /// </summary>
        public static FlowEngine Engine(HostSettings settings, params FlowBusinModuleInstallerBase[] otherModules)
        {
            // TextWriter.Null discards all engine output.
            var engine = new FlowEngine(settings, TextWriter.Null);
            // ModuleEntry is installed before the extra modules, which follow in argument order.
            engine.Install(new ModuleEntry());
            foreach (FlowBusinModuleInstallerBase module in otherModules)
            {
                engine.Install(module);
            }
            return engine;
        }
    }

    /// <summary>
    /// SysInit 流程上的另一模块：每个清算节点计划一个 UFTDataToDB 子流程
    /// </summary>
    class UftDataToDBModule : FlowBusinModuleInstallerBase
    {
        /// <summary>
        /// Registers no objects; this module only adds sub-flow plans.
        /// </summary>
        protected override void Init(IObjectInstallContext installContext)
        {
        }

        protected override IReadOnlyList<IGetSubFlowInfoMethodObject> GetGetSubFlowInfoMethodList()
        {
            var methodInfo = new GetSubFlowInfoMethodObject();
            methodInfo.FlowId = ModuleEntry.CurrentFlow;
            // Produces one sub flow per valid node; the two default nodes give UFTDataToDB_<1> and
            // UFTDataToDB_<2>.
            methodInfo.Method = param => param.SettNodeService.GetAllValidNodeList().Select(node =>
            {
                var subFlow = new SubFlowInfo { FlowId = ModuleEntry.CurrentFlow, SubFlowId = "UFTDataToDB_<" + node.NodeId + ">" };
                // Each sub flow waits for the 许可证校验 sub flow.
                subFlow.AddDependSubFlow("许可证校验");
                return (ISubFlowInfo)subFlow;
            }).ToList();
            return new[] { methodInfo };
        }

        protected override IReadOnlyList<ICreateFlowStartInfoMethodObject> GetCreateFlowStartInfoMethodList()
        {
            // Every other hook returns an empty list, so the module adds no start info, checks,
            // preparation or sub-flow creation.
            return Array.Empty<ICreateFlowStartInfoMethodObject>();
        }

        protected override IReadOnlyList<ICheckFlowMethodObject> GetCheckFlowMethodList()
        {
            return Array.Empty<ICheckFlowMethodObject>();
        }

        protected override IReadOnlyList<IPrepareFlowMethodObject> GetPrepareFlowMethodList()
        {
            return Array.Empty<IPrepareFlowMethodObject>();
        }

        protected override IReadOnlyList<IGetSubFlowInfoFinishedMethodObject> GetGetSubFlowInfoFinishedMethodList()
        {
            return Array.Empty<IGetSubFlowInfoFinishedMethodObject>();
        }

        protected override IReadOnlyList<ICreateSubFlowMethodObject> GetCreateSubFlowMethodList()
        {
            return Array.Empty<ICreateSubFlowMethodObject>();
        }
    }
}
