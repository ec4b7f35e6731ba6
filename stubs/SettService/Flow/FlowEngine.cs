// 替身：结算服务的流程引擎（宿主程序），不重建，只做让本模块运行所需的最少工作：
// 安装业务模块，按 FlowId 与优先级调用其扩展方法，逐个同步运行子流程并打印日志与结果。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SettService.Log;
using SettService.Net.T2;
using SettService.Node;
using SettService.Serialization;

namespace SettService.Flow
{
    /// <summary>
    /// 宿主设置：引擎设置与清算后台状态，读自同一设置文件
    /// </summary>
    public class HostSettings : ISettBatchInfo
    {
        public char SettSystemMode { get; set; }
        public char SettSystemType { get; set; }
        public int BatchNo { get; set; }
        public string VersionName { get; set; }
        public int SubFlowSinglePieceSize { get; set; }
        public List<FlowConfigInfo> Flows { get; set; } = new List<FlowConfigInfo>();
        public List<SettNodeInfo> Nodes { get; set; } = new List<SettNodeInfo>();
        public SettBackEnd BackEnd { get; set; } = new SettBackEnd();

        public static HostSettings Load(string path)
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter());
            return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), options);
        }
    }

    /// <summary>
    /// 流程配置信息
    /// </summary>
    public class FlowConfigInfo : IFlowConfigInfo
    {
        public string FlowId { get; set; }
        public string FlowKind { get; set; }

        [JsonIgnore]
        public ISettBatchInfo SettBatchInfo { get; set; }

        [JsonIgnore]
        public IFlowConfigProvider FlowConfigProvider { get; set; }
    }

    /// <summary>
    /// 流程配置提供者，兼作流程全局信息
    /// </summary>
    class FlowConfigProvider : IFlowConfigProvider, IFlowGlobalInfo
    {
        public List<FlowConfigInfo> Flows { get; set; }
        public int InitDate { get; set; }
        public char SettSystemMode { get; set; }

        public IFlowGlobalInfo GlobalInfo
        {
            get { return this; }
        }

        public IReadOnlyList<IFlowConfigInfo> GetAllFlowConfigInfoList()
        {
            return Flows;
        }

        public IReadOnlyList<IFlowConfigInfo> GetFlowConfigInfoList(string flowId)
        {
            return Flows.Where(flow => flow.FlowId == flowId).ToList();
        }
    }

    /// <summary>
    /// 流程对象容器：取最后加入的指定类型对象
    /// </summary>
    class ObjectContainer : IObjectContainer
    {
        readonly List<object> objects = new List<object>();

        public void AddObject(object value)
        {
            objects.Add(value);
        }

        public T GetObject<T>() where T : class
        {
            return objects.OfType<T>().LastOrDefault();
        }
    }

    /// <summary>
    /// 日志上下文：日志一写入即打印
    /// </summary>
    class LogContext : ILogContext
    {
        readonly TextWriter output;

        public LogContext(TextWriter output)
        {
            this.output = output;
        }

        public void WriteLog(ILogObject log)
        {
            output.WriteLine("[日志 {0}] {1} {2}：{3}", log.Level, log.Provider, log.Stage, log.Content);
        }
    }

    /// <summary>
    /// 流程上下文
    /// </summary>
    class FlowContext : IFlowContext
    {
        public string FlowId { get; set; }
        public int InitDate { get; set; }
        public int ExecuteDate { get; set; }
        public int BatchNo { get; set; }
        public char SettSystemMode { get; set; }
        public char SettSystemType { get; set; }
        public string VersionName { get; set; }
        public int SubFlowSinglePieceSize { get; set; }
        public FlowStatus Status { get; set; }
        public FlowStartInfoBase StartInfo { get; set; }
        public IFlowConfigInfo ConfigInfo { get; set; }
        public IObjectContainer ObjectContainer { get; } = new ObjectContainer();
        public Dictionary<string, object> CustomConfigCollection { get; } = new Dictionary<string, object>();
        public IT2Context T2Context { get; set; }
        public IT2FunctionPubInfo PubInfo { get; } = new T2FunctionPubInfo();
        public ILogContext LogContext { get; set; }
        public IJsonContext JsonContext { get; set; }
        public ISettNodeService SettNodeService { get; set; }

        public void ChangeStatus(FlowStatus status)
        {
            Status = status;
        }
    }

    /// <summary>
    /// 各扩展方法的参数
    /// </summary>
    class FlowMethodParam : ICreateFlowStartInfoMethodParam, ICheckFlowMethodParam, IPrepareFlowMethodParam,
        IGetSubFlowInfoMethodParam, IGetSubFlowInfoFinishedMethodParam, ICreateSubFlowMethodParam
    {
        public IJsonObject StartInfoData { get; set; }
        public IFlowContext Flow { get; set; }
        public IFlowConfigInfo FlowConfigInfo { get; set; }
        public FlowStartInfoBase FlowStartInfo { get; set; }
        public ISettNodeService SettNodeService { get; set; }
        public IT2FunctionPubInfo PubInfo { get; set; }
        public IReadOnlyList<ISubFlowInfo> SubFlowInfoCollection { get; set; }
        public IList<ISubFlowInfo> SubFlowInfoList { get; set; }
        public ISubFlowInfo SubFlowInfo { get; set; }
    }

    /// <summary>
    /// 一次流程运行的结果：检查结果、子流程计划与已运行的子流程
    /// </summary>
    public class FlowRun
    {
        public IFlowContext Flow { get; internal set; }
        public List<IFlowCheckResult> CheckResults { get; } = new List<IFlowCheckResult>();
        public List<ISubFlowInfo> Plan { get; } = new List<ISubFlowInfo>();
        public Dictionary<string, ISubFlow> SubFlows { get; } = new Dictionary<string, ISubFlow>();
    }

    /// <summary>
    /// 流程引擎
    /// </summary>
    public class FlowEngine : IObjectInstallContext
    {
        readonly HostSettings settings;
        readonly TextWriter output;
        readonly FlowConfigProvider configProvider;
        readonly IT2Context t2Context;
        readonly ILogContext logContext;
        readonly IJsonContext jsonContext = new JsonContext();
        readonly ISettNodeService settNodeService;

        readonly List<ICreateFlowStartInfoMethodObject> createFlowStartInfoMethods = new List<ICreateFlowStartInfoMethodObject>();
        readonly List<ICheckFlowMethodObject> checkFlowMethods = new List<ICheckFlowMethodObject>();
        readonly List<IPrepareFlowMethodObject> prepareFlowMethods = new List<IPrepareFlowMethodObject>();
        readonly List<IGetSubFlowInfoMethodObject> getSubFlowInfoMethods = new List<IGetSubFlowInfoMethodObject>();
        readonly List<IGetSubFlowInfoFinishedMethodObject> getSubFlowInfoFinishedMethods = new List<IGetSubFlowInfoFinishedMethodObject>();
        readonly List<ICreateSubFlowMethodObject> createSubFlowMethods = new List<ICreateSubFlowMethodObject>();

        public FlowEngine(HostSettings settings, TextWriter output)
        {
            this.settings = settings;
            this.output = output;
            t2Context = new T2Context(settings.BackEnd);
            logContext = new LogContext(output);
            settNodeService = new SettNodeService(settings.Nodes, settings.BackEnd);
            configProvider = new FlowConfigProvider { Flows = settings.Flows, SettSystemMode = settings.SettSystemMode };
            foreach (FlowConfigInfo flow in settings.Flows)
            {
                flow.SettBatchInfo = settings;
                flow.FlowConfigProvider = configProvider;
            }
        }

        /// <summary>
        /// 安装业务模块：注入上下文，调用 Init，保存其扩展方法
        /// </summary>
        public void Install(FlowBusinModuleInstallerBase module)
        {
            module.T2Context = t2Context;
            module.LogContext = logContext;
            module.JsonContext = jsonContext;
            module.ModuleInfo = new ModuleInfo { Name = module.GetType().Assembly.GetName().Name };
            module.Init(this);
            createFlowStartInfoMethods.AddRange(module.GetCreateFlowStartInfoMethodList());
            checkFlowMethods.AddRange(module.GetCheckFlowMethodList());
            prepareFlowMethods.AddRange(module.GetPrepareFlowMethodList());
            getSubFlowInfoMethods.AddRange(module.GetGetSubFlowInfoMethodList());
            getSubFlowInfoFinishedMethods.AddRange(module.GetGetSubFlowInfoFinishedMethodList());
            createSubFlowMethods.AddRange(module.GetCreateSubFlowMethodList());
        }

        /// <summary>
        /// 运行流程：启动信息、检查、前置处理、子流程计划，再按依赖逐个运行子流程；最后打印结果
        /// </summary>
        public FlowRun RunFlow(string flowId, string startData)
        {
            configProvider.InitDate = settings.BackEnd.CurrentDate;
            var flow = new FlowContext
            {
                FlowId = flowId,
                InitDate = configProvider.InitDate,
                ExecuteDate = int.Parse(DateTime.Today.ToString("yyyyMMdd")),
                BatchNo = settings.BatchNo,
                SettSystemMode = settings.SettSystemMode,
                SettSystemType = settings.SettSystemType,
                VersionName = settings.VersionName,
                SubFlowSinglePieceSize = settings.SubFlowSinglePieceSize,
                Status = FlowStatus.Running,
                ConfigInfo = configProvider.GetFlowConfigInfoList(flowId).First(),
                T2Context = t2Context,
                LogContext = logContext,
                JsonContext = jsonContext,
                SettNodeService = settNodeService
            };
            var run = new FlowRun { Flow = flow };
            var param = new FlowMethodParam
            {
                Flow = flow,
                FlowConfigInfo = flow.ConfigInfo,
                SettNodeService = settNodeService,
                PubInfo = flow.PubInfo,
                StartInfoData = jsonContext.DeserializeObject(startData),
                SubFlowInfoCollection = run.Plan,
                SubFlowInfoList = run.Plan
            };
            var createStartInfo = ForFlow(createFlowStartInfoMethods, flowId).FirstOrDefault();
            flow.StartInfo = param.FlowStartInfo = createStartInfo == null ? null : createStartInfo.Method(param);

            foreach (var method in ForFlow(checkFlowMethods, flowId))
            {
                run.CheckResults.AddRange(method.Method(param));
            }
            if (run.CheckResults.Count == 0 && ForFlow(prepareFlowMethods, flowId).All(method => method.Method(param)) && PlanSubFlows(run, param))
            {
                RunPlan(run);
            }
            WriteReport(run);
            return run;
        }

        /// <summary>
        /// 创建并启动一个计划中的子流程
        /// </summary>
        public ISubFlow RunSubFlow(IFlowContext flow, ISubFlowInfo subFlowInfo)
        {
            var param = new FlowMethodParam { Flow = flow, SubFlowInfo = subFlowInfo };
            ISubFlow subFlow = ForFlow(createSubFlowMethods, flow.FlowId).First(method => method.Selector(param)).Method(param);
            subFlow.Start();
            return subFlow;
        }

        bool PlanSubFlows(FlowRun run, FlowMethodParam param)
        {
            foreach (var method in ForFlow(getSubFlowInfoMethods, run.Flow.FlowId))
            {
                IReadOnlyList<ISubFlowInfo> subFlowList = method.Method(param);
                if (subFlowList == null)
                {
                    return false;
                }
                run.Plan.AddRange(subFlowList);
            }
            return ForFlow(getSubFlowInfoFinishedMethods, run.Flow.FlowId).All(method => method.Method(param));
        }

        /// <summary>
        /// 依赖的计划内子流程都成功后才运行；依赖失败或未运行的子流程不运行
        /// </summary>
        void RunPlan(FlowRun run)
        {
            var planned = new HashSet<string>(run.Plan.Select(info => info.SubFlowId));
            var succeeded = new Dictionary<string, bool>();
            for (bool progressed = true; progressed; )
            {
                progressed = false;
                foreach (ISubFlowInfo info in run.Plan.Where(info => !succeeded.ContainsKey(info.SubFlowId)))
                {
                    var depends = info.DependSubFlowId.Where(planned.Contains).ToList();
                    if (depends.Any(id => succeeded.TryGetValue(id, out bool ok) && !ok))
                    {
                        succeeded[info.SubFlowId] = false;
                        progressed = true;
                    }
                    else if (depends.All(id => succeeded.ContainsKey(id)))
                    {
                        ISubFlow subFlow = RunSubFlow(run.Flow, info);
                        run.SubFlows[info.SubFlowId] = subFlow;
                        succeeded[info.SubFlowId] = FlowStatusHelper.IsSucceedStatus(subFlow.Status);
                        progressed = true;
                    }
                }
            }
        }

        void WriteReport(FlowRun run)
        {
            output.WriteLine("== 流程 {0}：检查结果 {1} 条", run.Flow.FlowId, run.CheckResults.Count);
            foreach (IFlowCheckResult result in run.CheckResults)
            {
                output.WriteLine("  [{0}] {1}", result.ErrorNo, result.ErrorInfo);
            }
            output.WriteLine("== 子流程计划 {0} 个", run.Plan.Count);
            foreach (ISubFlowInfo info in run.Plan)
            {
                string status = run.SubFlows.TryGetValue(info.SubFlowId, out ISubFlow subFlow)
                    ? string.Format("{0} 进度 {1:P0} {2}", subFlow.Status, subFlow.Progress, subFlow.CustomFormattedData)
                    : "未运行";
                output.WriteLine("  {0}（{1}）依赖 [{2}]：{3}", info.SubFlowId, info.Caption, string.Join(", ", info.DependSubFlowId), status);
            }
        }

        static IEnumerable<T> ForFlow<T>(IEnumerable<T> methods, string flowId) where T : IFlowMethodObject
        {
            return methods.Where(method => method.FlowId == flowId).OrderByDescending(method => method.Priority);
        }
    }
}
