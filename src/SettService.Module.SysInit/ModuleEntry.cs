/*
 * Registers the callbacks that drive the "SysInit" flow and supplies their bodies: building the
 * start info, checking and preparing the flow, listing its sub-flows, adjusting the finished list,
 * and mapping sub-flow ids to sub-flow objects. The target init date comes from the start info, or
 * from the next trade date when that value is 0. CheckFlow and PrepareFlow each load fresh SysArg,
 * SysConfig and SysNode objects into the flow's ObjectContainer in parallel before using them.
 * GetSubFlowInfo serializes one SysInitSubFlowParam into the "许可证校验" sub-flow's Param.
 * GetSubFlowInfoFinished then reads that Param back and reuses it for the SettArgInit and
 * SettDateUpdate sub-flows it appends. Dependency lists tie the sub-flows together, and
 * GetSubFlowInfoFinished_AtLast rewires those that involve the AutoGenAtEndSubFlow, UFTDataToDB
 * and 产品内存清算初始化 sub-flows.
 */
using SettService.Flow;
using SettService.Log;
using SettService.Module.Pub.Sys;
using SettService.Net.T2;
using SettService.SDK.Pub;
using SettService.SDK.UF20;
using SettService.Serialization;
using SettService.Node;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SettService.Module.SysInit
{
    /// <summary>
    /// Each Get...List override returns descriptor objects bound to CurrentFlow, and each
    /// descriptor points at one of the private methods below.
    /// </summary>
    public class ModuleEntry : FlowBusinModuleInstallerBase
    {
        #region 常量、字段定义
        /// <summary>
        /// Flow id whose configurations PrepareFlow enumerates, building one SettAcctController for
        /// each configuration it finds.
        /// </summary>
        const string SecuDataDeal = "DataDeal";
        /// <summary>
        /// 当前流程代码<para />
        /// SysInit（系统初始化）
        /// </summary>
        public const string CurrentFlow = "SysInit";
        /// <summary>
        /// 子流程代码：清算预处理
        /// </summary>
        public const string SubFlowId_TradePrepare = "TradePrepare";
        /// <summary>
        /// 子流程代码：导入初始数据
        /// </summary>
        public const string SubFlowId_TradeInit = "TradeInit";
        /// <summary>
        /// 子流程代码：清算内存初始化（前置节点）
        /// </summary>
        public const string SubFlowId_SettUFTInit = "SettUFTInit";
        /// <summary>
        /// 子流程代码：清算参数初始化
        /// </summary>
        public const string SubFlowId_SettArgInit = "SettArgInit";
        #endregion

        #region 构造函数
        public ModuleEntry()
        {

        }
        #endregion

        #region 系统安装扩展方法
        /// <summary>
        /// Nothing is set up at install time; all hooks are supplied through the list overrides
        /// that follow.
        /// </summary>
        protected override void Init(IObjectInstallContext installContext)
        {
        }

        /// <summary>
        /// 获取流程校验方法信息列表
        /// </summary>
        /// <returns>流程校验方法信息列表</returns>
        protected override IReadOnlyList<ICheckFlowMethodObject> GetCheckFlowMethodList()
        {
            List<ICheckFlowMethodObject> methodList = new List<ICheckFlowMethodObject>();

            // A single descriptor binds CheckFlow to the SysInit flow at priority 0.
            CheckFlowMethodObject methodInfo = new CheckFlowMethodObject();
            methodInfo.FlowId = CurrentFlow;
            methodInfo.Priority = 0;
            methodInfo.Method = CheckFlow;
            methodList.Add(methodInfo);

            return methodList;
        }

        /// <summary>
        /// 获取流程前置操作方法信息列表
        /// </summary>
        /// <returns>流程前置操作方法信息列表</returns>
        protected override IReadOnlyList<IPrepareFlowMethodObject> GetPrepareFlowMethodList()
        {
            List<IPrepareFlowMethodObject> methodList = new List<IPrepareFlowMethodObject>();

            // A single descriptor binds PrepareFlow to the SysInit flow at priority 0.
            PrepareFlowMethodObject methodInfo = new PrepareFlowMethodObject();
            methodInfo.FlowId = CurrentFlow;
            methodInfo.Priority = 0;
            methodInfo.Method = PrepareFlow;
            methodList.Add(methodInfo);

            return methodList;
        }

        /// <summary>
        /// 获取结算流程获取子流程信息方法信息列表
        /// </summary>
        /// <returns>获取子流程信息方法信息列表</returns>
        protected override IReadOnlyList<IGetSubFlowInfoMethodObject> GetGetSubFlowInfoMethodList()
        {
            List<IGetSubFlowInfoMethodObject> methodList = new List<IGetSubFlowInfoMethodObject>();

            // A single descriptor binds GetSubFlowInfo to the SysInit flow at priority 0.
            GetSubFlowInfoMethodObject methodInfo = new GetSubFlowInfoMethodObject();
            methodInfo.FlowId = CurrentFlow;
            methodInfo.Priority = 0;
            methodInfo.Method = GetSubFlowInfo;
            methodList.Add(methodInfo);

            return methodList;
        }

        /// <summary>
        /// 获取流程获取子流程信息完成操作方法信息列表
        /// </summary>
        /// <returns>获取子流程信息完成操作方法信息列表</returns>
        protected override IReadOnlyList<IGetSubFlowInfoFinishedMethodObject> GetGetSubFlowInfoFinishedMethodList()
        {
            List<IGetSubFlowInfoFinishedMethodObject> methodList = new List<IGetSubFlowInfoFinishedMethodObject>();

            // Two handlers are registered for the same hook with different priorities: -500 for
            // GetSubFlowInfoFinished and -10000 for GetSubFlowInfoFinished_AtLast.
            GetSubFlowInfoFinishedMethodObject methodInfo = new GetSubFlowInfoFinishedMethodObject();
            methodInfo.FlowId = CurrentFlow;
            methodInfo.Priority = -500;
            methodInfo.Method = GetSubFlowInfoFinished;
            methodList.Add(methodInfo);

            GetSubFlowInfoFinishedMethodObject atLastMethodInfo = new GetSubFlowInfoFinishedMethodObject();
            atLastMethodInfo.FlowId = CurrentFlow;
            atLastMethodInfo.Priority = -10000;
            atLastMethodInfo.Method = GetSubFlowInfoFinished_AtLast;
            methodList.Add(atLastMethodInfo);

            return methodList;
        }

        /// <summary>
        /// 获取创建子流程方法信息列表
        /// </summary>
        /// <returns>创建子流程方法信息列表</returns>
        protected override IReadOnlyList<ICreateSubFlowMethodObject> GetCreateSubFlowMethodList()
        {
            List<ICreateSubFlowMethodObject> subFlowList = new List<ICreateSubFlowMethodObject>();

            //配置子流程创建对象：许可证校验
            CreateSubFlowConditionMethodObject subFlow = new CreateSubFlowConditionMethodObject();
            subFlow.FlowId = CurrentFlow;
            subFlow.Priority = 1;
            subFlow.Selector = param =>
              {
                  // Exact match on the id that GetSubFlowInfo always emits first.
                  return param.SubFlowInfo.SubFlowId == "许可证校验";
              };
            subFlow.Method = param =>
              {
                  return new SubFlow_许可证校验(param.Flow, param.SubFlowInfo);
              };
            subFlowList.Add(subFlow);

            subFlow = new CreateSubFlowConditionMethodObject();
            subFlow.FlowId = CurrentFlow;
            subFlow.Priority = 1;
            subFlow.Selector = param =>
            {
                // Prefix match, because GetSubFlowInfo builds one id per node in the form
                // "SettUFTInit_<nodeId>". For example, node 12 yields "SettUFTInit_<12>", and
                // IndexOf returning 0 means the id starts with the prefix.
                return param.SubFlowInfo.SubFlowId.IndexOf("SettUFTInit_") == 0;
            };
            subFlow.Method = param =>
            {
                return new SubFlow_SettUFTInit(param.Flow, param.SubFlowInfo);
            };
            subFlowList.Add(subFlow);

            subFlow = new CreateSubFlowConditionMethodObject();
            subFlow.FlowId = CurrentFlow;
            subFlow.Priority = 1;
            subFlow.Selector = param =>
              {
                  // This id is only produced by GetSubFlowInfoFinished, not by GetSubFlowInfo.
                  return param.SubFlowInfo.SubFlowId == SubFlowId_SettArgInit;
              };
            subFlow.Method = param =>
              {
                  return new SubFlow_SettArgInit(param.Flow, param.SubFlowInfo);
              };
            subFlowList.Add(subFlow);

            //配置子流程创建对象:清算日期更新
            subFlow = new CreateSubFlowConditionMethodObject();
            subFlow.FlowId = CurrentFlow;
            subFlow.Priority = 1;
            subFlow.Selector = param =>
              {
                  // "SettDateUpdate" is likewise appended in GetSubFlowInfoFinished, where it
                  // depends on SettArgInit.
                  return param.SubFlowInfo.SubFlowId == "SettDateUpdate";
              };
            subFlow.Method = param =>
              {
                  return new SubFlow_SettDateUpdate(param.Flow, param.SubFlowInfo);
              };
            subFlowList.Add(subFlow);

            return subFlowList;
        }

        /// <summary>
        /// 获取流程开始方法信息列表
        /// </summary>
        /// <returns>流程开始方法信息列表</returns>
        protected override IReadOnlyList<ICreateFlowStartInfoMethodObject> GetCreateFlowStartInfoMethodList()
        {
            List<ICreateFlowStartInfoMethodObject> methodList = new List<ICreateFlowStartInfoMethodObject>();

            // A single descriptor binds CreateFlowStartInfo to the SysInit flow at priority 0.
            CreateFlowStartInfoMethodObject methodInfo = new CreateFlowStartInfoMethodObject();
            methodInfo.FlowId = CurrentFlow;
            methodInfo.Priority = 0;
            methodInfo.Method = CreateFlowStartInfo;
            methodList.Add(methodInfo);

            return methodList;
        }

        /// <summary>
        /// 创建流程开始信息
        /// </summary>
        /// <param name="param">方法参数</param>
        /// <returns>流程开始信息</returns>
        private FlowStartInfoBase CreateFlowStartInfo(ICreateFlowStartInfoMethodParam param)
        {
            FlowStartInfo_SysInit startInfo = new FlowStartInfo_SysInit();
            // The value is converted with ToInt32. A result of 0 is later read by CheckFlow,
            // PrepareFlow and GetSubFlowInfo as "no explicit date", which makes them look up the
            // next trade date instead.
            startInfo.TargetInitDate = param.StartInfoData["TargetInitDate"].ToInt32();
            return startInfo;
        }
        #endregion

        #region 结算流程扩展方法实现
        /// <summary>
        /// 清算流程检查
        /// </summary>
        /// <param name="param">方法参数</param>
        /// <returns>检查结果集合</returns>
        private IReadOnlyList<IFlowCheckResult> CheckFlow(ICheckFlowMethodParam param)
        {
            // Collects check failures. An empty list returned from this method means no check
            // reported an error.
            List<IFlowCheckResult> errorList = new List<IFlowCheckResult>();

            List<Task> taskList = new List<Task>();

            // Each object is added to the container before its data is loaded, and the three loads
            // then run concurrently on the task pool.
            SysArg sysArg = new SysArg();
            param.Flow.ObjectContainer.AddObject(sysArg);
            taskList.Add(Task.Factory.StartNew(() => sysArg.UpdateData(param.Flow.ConfigInfo)));

            SysConfig sysConfig = new SysConfig();
            param.Flow.ObjectContainer.AddObject(sysConfig);
            taskList.Add(Task.Factory.StartNew(() => sysConfig.UpdateData(param.Flow.ConfigInfo, this.T2Context, param.Flow.PubInfo)));

            SysNode sysNode = new SysNode();
            param.Flow.ObjectContainer.AddObject(sysNode);
            taskList.Add(Task.Factory.StartNew(() => sysNode.UpdateData(CurrentFlow, this.T2Context, param.Flow.PubInfo)));

            // Blocks until all three loads end. If any load throws, WaitAll rethrows the failure
            // wrapped in an AggregateException.
            Task.WaitAll(taskList.ToArray());

            // An explicit target date in the start info wins. GetNextTradeDate is called only when
            // the date is still 0, because && short-circuits.
            int targetInitDate = 0;
            if (param.Flow.StartInfo is FlowStartInfo_SysInit startInfo)
            {
                targetInitDate = startInfo.TargetInitDate;
            }
            // In this method the fallback lookup starts from param.Flow.InitDate.
            if (targetInitDate == 0 && !ExchDateHelper.GetNextTradeDate(T2Context, param.Flow, param.Flow.InitDate, "1", out targetInitDate))
            {
                // A failed date lookup yields a flow-level error with empty sub-flow fields and
                // returns before the license check runs.
                FlowCheckResult checkError = new FlowCheckResult();
                checkError.FlowId = param.Flow.FlowId;
                checkError.SubFlowId = string.Empty;
                checkError.SubFlowCaption = string.Empty;
                checkError.ErrorInfo = "获取目标初始化日期失败";
                errorList.Add(checkError);
                return errorList;
            }

            // The license check appends its own results to the same errorList, using the resolved
            // target date.
            SubFlow_许可证校验.Check(param.Flow, errorList, targetInitDate);

            return errorList;
        }

        /// <summary>
        /// 检查当前日期清算流程是否执行完毕
        /// </summary>
        /// <param name="initDate">当前处理日期</param>
        /// <param name="flowConfigInfo">流程配置信息</param>
        /// <param name="t2Context">T2上下文</param>
        /// <param name="checkMsg">检查信息</param>
        /// <returns>true：执行完毕 false：执行未完毕</returns>
        internal static bool CheckCurrDateFlowFinished(int initDate, IFlowConfigInfo flowConfigInfo, IT2Context t2Context, IT2FunctionPubInfo pubInfo, out string checkMsg)
        {
            checkMsg = string.Empty;

            // First query: the status of the "SysClear" flow on initDate, with a 60000 ms timeout.
            SettArg_FlowStatusQueryFunc queryFunc = new SettArg_FlowStatusQueryFunc();
            queryFunc.Owner = flowConfigInfo;
            queryFunc.TimeOut = 60000;
            queryFunc.Request.InitDate = initDate;
            queryFunc.Request.FlowId = "SysClear";
            queryFunc.Execute(t2Context, pubInfo);

            FlowStatus status;
            // A failed query counts as "not finished" and records a query-failure message.
            if (queryFunc.ReturnCode != 0)
            {
                checkMsg = @"当日[" + initDate.ToString()
                    + "]清算流程检查失败：查询清算流程状态失败";
                return false;
            }
            else
            {
                // Only the first returned row's status is examined. INIT produces the "未执行"
                // message, any other non-success status produces "未执行成功", and an empty result is
                // also treated as "未执行".
                if (queryFunc.ResponseCollection.Count > 0)
                {
                    status = queryFunc.ResponseCollection[0].Status;
                    if (FlowStatusHelper.IsSucceedStatus(status) == false)
                    {
                        if (status == FlowStatus.INIT)
                        {
                            checkMsg = @"当日[" + initDate.ToString()
                                + "]清算流程检查失败：[收市处理]未执行";
                        }
                        else
                        {
                            checkMsg = @"当日[" + initDate.ToString()
                                + "]清算流程检查失败：[收市处理]未执行成功";
                        }
                        return false;
                    }
                }
                else
                {
                    checkMsg = @"当日[" + initDate.ToString()
                        + "]清算流程检查失败：[收市处理]未执行";
                    return false;
                }
            }

            // The second query, for "DataTotal", is reached only when SysClear succeeded, and it
            // uses the same three-way message logic.
            queryFunc = new SettArg_FlowStatusQueryFunc();
            queryFunc.Owner = flowConfigInfo;
            queryFunc.TimeOut = 60000;
            queryFunc.Request.InitDate = initDate;
            queryFunc.Request.FlowId = "DataTotal";
            queryFunc.Execute(t2Context, pubInfo);

            if (queryFunc.ReturnCode != 0)
            {
                checkMsg = @"当日[" + initDate.ToString()
                    + "]清算流程检查失败：查询清算流程状态失败";
                return false;
            }
            else
            {
                if (queryFunc.ResponseCollection.Count > 0)
                {
                    status = queryFunc.ResponseCollection[0].Status;
                    if (FlowStatusHelper.IsSucceedStatus(status) == false)
                    {
                        if (status == FlowStatus.INIT)
                        {
                            checkMsg = @"当日[" + initDate.ToString()
                                + "]清算流程检查失败：[数据汇总]未执行";
                        }
                        else
                        {
                            checkMsg = @"当日[" + initDate.ToString()
                                + "]清算流程检查失败：[数据汇总]未执行成功";
                        }
                        return false;
                    }
                }
                else
                {
                    checkMsg = @"当日[" + initDate.ToString()
                        + "]清算流程检查失败：[数据汇总]未执行";
                    return false;
                }
            }

            // True only when both flows returned at least one row whose first status counts as
            // succeeded.
            return true;
        }

        /// <summary>
        /// 检查系统初始化状态
        /// </summary>
        /// <param name="initDate">系统初始化日期</param>
        /// <param name="flowConfigInfo">流程配置信息</param>
        /// <param name="t2Context">T2上下文</param>
        /// <param name="checkMsg">检查信息</param>
        /// <returns>检查结果</returns>
        internal static SysInitStatusCheckResult CheckSysInitStatus(int initDate, IFlowConfigInfo flowConfigInfo, IT2Context t2Context, IT2FunctionPubInfo pubInfo, out string checkMsg)
        {
            checkMsg = string.Empty;

            // The status check runs for the given date with a 60000 ms timeout and IsShowErrorLog
            // set to false. Failures are reported to the caller through checkMsg.
            SysInitStatusCheckFunc statusCheckFunc = new SysInitStatusCheckFunc();
            statusCheckFunc.Owner = flowConfigInfo;
            statusCheckFunc.TimeOut = 60000;
            statusCheckFunc.IsShowErrorLog = false;
            statusCheckFunc.Request.InitDate = initDate;
            statusCheckFunc.Execute(t2Context, pubInfo);

            // The return code is mapped to three outcomes: 0 gives Success, 300508 gives IsInited,
            // and any other code gives Failed with ErrorInfo in checkMsg. PrepareFlow aborts only
            // on Failed, while GetSubFlowInfo turns IsInited into SysInitSubFlowParam.IsInited.
            if (statusCheckFunc.ReturnCode == 0)
            {
                return SysInitStatusCheckResult.Success;
            }
            else if (statusCheckFunc.ReturnCode == 300508)
            {
                return SysInitStatusCheckResult.IsInited;
            }
            else
            {
                checkMsg = "初始化状态检查失败(目标日期" + initDate.ToString() + ")：" + statusCheckFunc.ErrorInfo;
                return SysInitStatusCheckResult.Failed;
            }
        }

        /// <summary>
        /// 流程操作前置处理<para />
        /// </summary>
        /// <param name="param">方法参数</param>
        /// <returns>操作结果 true：成功 false：失败</returns>
        private bool PrepareFlow(IPrepareFlowMethodParam param)
        {
            // Same parallel load as in CheckFlow. New SysArg, SysConfig and SysNode instances are
            // added to the container again here. The wait must finish first, because
            // sysArg.InitDate is read further down.
            List<Task> taskList = new List<Task>();

            SysArg sysArg = new SysArg();
            param.Flow.ObjectContainer.AddObject(sysArg);
            taskList.Add(Task.Factory.StartNew(() => sysArg.UpdateData(param.Flow.ConfigInfo)));

            SysConfig sysConfig = new SysConfig();
            param.Flow.ObjectContainer.AddObject(sysConfig);
            taskList.Add(Task.Factory.StartNew(() => sysConfig.UpdateData(param.Flow.ConfigInfo, this.T2Context, param.Flow.PubInfo)));

            SysNode sysNode = new SysNode();
            param.Flow.ObjectContainer.AddObject(sysNode);
            taskList.Add(Task.Factory.StartNew(() => sysNode.UpdateData(CurrentFlow, this.T2Context, param.Flow.PubInfo)));

            Task.WaitAll(taskList.ToArray());

            // The mode and the presence of a SysClear flow configuration decide, further down,
            // whether the prior-day checks run.
            char settSystemMode = param.Flow.SettSystemMode;
            bool isStandard = SettSystemMode.IsStandard(settSystemMode);
            bool existSysClearFlow = HaveFlow_Sysclear(param.Flow.ConfigInfo);

            try
            {
                // Three refreshes run in a fixed order: node configuration, then Settlement node
                // rules, then Securities node rules. The first one that throws is logged and
                // aborts the preparation with false, so the later refreshes are skipped.
                param.Flow.SettNodeService.RefreshSettNodeToServer(param.Flow.FlowId, param.Flow.BatchNo,
                    SettBusinSystem.Settlement, param.Flow.PubInfo);
            }
            catch (Exception ex)
            {
                var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                logItem.Level = LogLevel.Error;
                logItem.Category = (char)DataObjCategoryDef.Log;
                logItem.Provider = this.ModuleInfo.Name;
                logItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                logItem.FlowInfo = param.Flow;
                logItem.Content = "清算节点配置加载失败！" + ex.Message;
                LogContext.WriteLog(logItem);
                return false;
            }

            try
            {
                param.Flow.SettNodeService.RefreshSettNodeRuleToServer(param.Flow.FlowId, param.Flow.BatchNo,
                    SettBusinSystem.Settlement, param.Flow.PubInfo);
            }
            catch (Exception ex)
            {
                var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                logItem.Level = LogLevel.Error;
                logItem.Category = (char)DataObjCategoryDef.Log;
                logItem.Provider = this.ModuleInfo.Name;
                logItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                logItem.FlowInfo = param.Flow;
                logItem.Content = "清算节点规则加载失败！" + ex.Message;
                LogContext.WriteLog(logItem);
                return false;
            }

            try
            {
                param.Flow.SettNodeService.RefreshSettNodeRuleToServer(param.Flow.FlowId, param.Flow.BatchNo,
                    SettBusinSystem.Securities, param.Flow.PubInfo);
            }
            catch (Exception ex)
            {
                var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                logItem.Level = LogLevel.Error;
                logItem.Category = (char)DataObjCategoryDef.Log;
                logItem.Provider = this.ModuleInfo.Name;
                logItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                logItem.FlowInfo = param.Flow;
                logItem.Content = "证券清算节点规则加载失败！" + ex.Message;
                LogContext.WriteLog(logItem);
                return false;
            }

            int targetInitDate = 0;
            if (param.Flow.StartInfo is FlowStartInfo_SysInit startInfo)
            {
                targetInitDate = startInfo.TargetInitDate;
            }
            // Unlike CheckFlow, the fallback here starts from sysArg.InitDate, which the tasks
            // above have just loaded.
            if (targetInitDate == 0 && !ExchDateHelper.GetNextTradeDate(T2Context, param.Flow, sysArg.InitDate, "1", out targetInitDate))
            {
                var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                logItem.Level = LogLevel.Error;
                logItem.Category = (char)DataObjCategoryDef.Log;
                logItem.Provider = this.ModuleInfo.Name;
                logItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                logItem.FlowInfo = param.Flow;
                logItem.Content = "获取目标初始化日期失败";
                LogContext.WriteLog(logItem);
                return false;
            }

            string stepStatusMsg = string.Empty;
            // The prior-day checks run only in standard mode, when the mode character is not '2',
            // and when a SysClear flow is configured.
            if (isStandard && settSystemMode != '2' && existSysClearFlow)
            {
                // Completion of the current day's flows is checked only when the target date lies
                // after sysArg.InitDate. When the target equals the current date, this check is
                // skipped.
                if (targetInitDate > sysArg.InitDate
                    && !CheckCurrDateFlowFinished(sysArg.InitDate, param.Flow.ConfigInfo, this.T2Context, param.Flow.PubInfo, out stepStatusMsg))
                {
                    var checkCurrDateFlowFinishedLogItem = LogFactory.CreateNewLog(LogCategory.Flow);
                    checkCurrDateFlowFinishedLogItem.Level = LogLevel.Error;
                    checkCurrDateFlowFinishedLogItem.Category = (char)DataObjCategoryDef.Log;
                    checkCurrDateFlowFinishedLogItem.Provider = this.ModuleInfo.Name;
                    checkCurrDateFlowFinishedLogItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                    checkCurrDateFlowFinishedLogItem.FlowInfo = param.Flow;
                    checkCurrDateFlowFinishedLogItem.Content = stepStatusMsg;
                    this.LogContext.WriteLog(checkCurrDateFlowFinishedLogItem);
                    return false;
                }

                // Only a Failed result stops the preparation, so a target date that is already
                // initialized (IsInited) still passes.
                if (CheckSysInitStatus(targetInitDate, param.Flow.ConfigInfo, this.T2Context, param.Flow.PubInfo, out stepStatusMsg) == SysInitStatusCheckResult.Failed)
                {
                    var checkSysInitStatusLogItem = LogFactory.CreateNewLog(LogCategory.Flow);
                    checkSysInitStatusLogItem.Level = LogLevel.Error;
                    checkSysInitStatusLogItem.Category = (char)DataObjCategoryDef.Log;
                    checkSysInitStatusLogItem.Provider = this.ModuleInfo.Name;
                    checkSysInitStatusLogItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                    checkSysInitStatusLogItem.FlowInfo = param.Flow;
                    checkSysInitStatusLogItem.Content = stepStatusMsg;
                    this.LogContext.WriteLog(checkSysInitStatusLogItem);
                    return false;
                }
            }

            //初始化账号缓存信息
            IReadOnlyList<IFlowConfigInfo> dataDealFlowConfigs = param.Flow.ConfigInfo.FlowConfigProvider.GetFlowConfigInfoList(SecuDataDeal);

            if (dataDealFlowConfigs.Count > 0)
            {
                // One SettAcctController is built per DataDeal configuration. Each gets that
                // configuration's custom settings (possibly null) and the character set {'6'}.
                List<SettAcctController> settAcctCollection = new List<SettAcctController>(dataDealFlowConfigs.Count);
                int count = dataDealFlowConfigs.Count;
                for (int i = 0; i < count; ++i)
                {
                    SettAcctController settAcctManager = new SettAcctController(GetFlowCustomConfig(dataDealFlowConfigs[i], param.Flow.PubInfo),
                        new char[] { '6' });
                    // The first failed account load logs the error and returns false. Controllers
                    // built before it are never registered in the container.
                    if (!settAcctManager.LoadAcctToDB(param.Flow, dataDealFlowConfigs[i]))
                    {
                        var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                        logItem.Level = LogLevel.Error;
                        logItem.Category = (char)DataObjCategoryDef.Log;
                        logItem.Provider = this.ModuleInfo.Name;
                        logItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                        logItem.FlowInfo = param.Flow;
                        logItem.Content = "清算账号加载失败！";
                        LogContext.WriteLog(logItem);
                        return false;
                    }
                    settAcctCollection.Add(settAcctManager);
                }

                // The list is added to the container only when at least one DataDeal configuration
                // exists. With none, no account list is registered at all.
                param.Flow.ObjectContainer.AddObject(settAcctCollection);
            }

            return true;
        }

        /// <summary>
        /// 获取流程配置中的自定义配置
        /// </summary>
        /// <param name="flowConfig">流程配置</param>
        /// <param name="pubInfo">公共信息</param>
        /// <returns>自定义配置</returns>
        private IJsonObject GetFlowCustomConfig(IFlowConfigInfo flowConfig, IT2FunctionPubInfo pubInfo)
        {
            // Queries the batch business control settings for this configuration's batch number
            // and flow kind, with a 120000 ms timeout.
            SettArg_清算批次业务控制查询_Func func = new SettArg_清算批次业务控制查询_Func();
            func.Owner = flowConfig;
            func.TimeOut = 120000;
            func.Request.BatchNo = flowConfig.SettBatchInfo.BatchNo;
            func.Request.FlowBusinKind = flowConfig.FlowKind;
            func.Execute(T2Context, pubInfo);

            if (func.ReturnCode == 0)
            {
                IUnPacker unpacker = func.RecvUnpacker;
                // Runs only when the call returned 0 and the unpacker holds at least one row. All
                // three columns are trimmed before they are tested.
                if (unpacker != null && unpacker.GetRowCount() > 0)
                {
                    string IgnoreTable = unpacker.GetStr("filter_value").Trim();
                    string OnlyIncludeTable = unpacker.GetStr("en_client_type").Trim();
                    string paramData = unpacker.GetStr("param_data").Trim();

                    IJsonBuilder config = JsonContext.CreateJsonBuilder();
                    // A non-empty value that starts with '[' and ends with ']', or starts with '{'
                    // and ends with '}', is parsed as JSON. Anything else is stored as a plain
                    // string, so ["A","B"] becomes an array while A stays text. An empty value
                    // leaves the key out.
                    if (OnlyIncludeTable != string.Empty)
                    {
                        if ((OnlyIncludeTable[0] == '[' && OnlyIncludeTable[OnlyIncludeTable.Length - 1] == ']') ||
                            (OnlyIncludeTable[0] == '{' && OnlyIncludeTable[OnlyIncludeTable.Length - 1] == '}'))
                        {
                            config.AddValue("OnlyIncludeTable", JsonContext.DeserializeObject(OnlyIncludeTable));
                        }
                        else
                        {
                            config.AddValue("OnlyIncludeTable", OnlyIncludeTable);
                        }
                    }

                    // IgnoreTable follows the same rule as OnlyIncludeTable: JSON when bracketed
                    // or braced, a plain string otherwise, and omitted when empty.
                    if (IgnoreTable != string.Empty)
                    {
                        if ((IgnoreTable[0] == '[' && IgnoreTable[IgnoreTable.Length - 1] == ']') ||
                            (IgnoreTable[0] == '{' && IgnoreTable[IgnoreTable.Length - 1] == '}'))
                        {
                            config.AddValue("IgnoreTable", JsonContext.DeserializeObject(IgnoreTable));
                        }
                        else
                        {
                            config.AddValue("IgnoreTable", IgnoreTable);
                        }
                    }

                    // The properties of param_data are merged into the result one by one, and only
                    // when it parses to a JSON object. Valid JSON that is not an object adds
                    // nothing.
                    if (paramData != string.Empty)
                    {
                        try
                        {
                            IJsonObject jsonObj = JsonContext.DeserializeObject(paramData);
                            if (jsonObj.IsObject == true)
                            {
                                foreach (string propName in jsonObj.GetAllPropertyNames())
                                {
                                    config.AddValue(propName, jsonObj[propName]);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A parse failure logs the raw text and returns null, which also drops
                            // the OnlyIncludeTable and IgnoreTable values already collected.
                            var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                            logItem.Level = 50;
                            logItem.Category = (char)DataObjCategoryDef.Log;
                            logItem.Provider = this.ModuleInfo.Name;
                            logItem.Stage = ModuleEntry.CurrentFlow + "_PrepareFlow";
                            logItem.FlowInfo = flowConfig;
                            logItem.Content = string.Format("解析自定义配置[{0}]失败！", paramData);
                            LogContext.WriteLog(logItem);
                            return null;
                        }
                    }

                    // Returns the builder only when it holds at least one property. Otherwise
                    // control falls through to the final null, as it also does when the call fails
                    // or returns no rows.
                    if (config.PropertyCount > 0)
                    {
                        return config;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 当前流程是否存在清算流程
        /// </summary>
        /// <param name="flowConfigInfo">流程配置信息</param>
        /// <returns>true:存在 false:不存在</returns>
        public static bool HaveFlow_Sysclear(IFlowConfigInfo flowConfigInfo)
        {
            // True when the provider knows at least one flow configuration with the id "SysClear".
            return flowConfigInfo.FlowConfigProvider.GetFlowConfigInfoList("SysClear").Count > 0;
        }

        /// <summary>
        /// 获取子流程信息<para />
        /// </summary>
        /// <param name="param">方法参数</param>
        /// <returns>子流程信息列表</returns>
        private IReadOnlyList<ISubFlowInfo> GetSubFlowInfo(IGetSubFlowInfoMethodParam param)
        {
            // Dates and mode are read from the provider's global info, because no running flow
            // exists at this stage. The trade-date lookup below is therefore passed a null flow.
            IFlowGlobalInfo flowGlobalInfo = param.FlowConfigInfo.FlowConfigProvider.GlobalInfo;
            int initDate = flowGlobalInfo.InitDate;
            char settSystemMode = flowGlobalInfo.SettSystemMode;

            bool isStandard = SettSystemMode.IsStandard(settSystemMode);
            bool existSysClearFlow = HaveFlow_Sysclear(param.FlowConfigInfo);

            int targetInitDate = 0;
            if (param.FlowStartInfo != null)
            {
                if (param.FlowStartInfo is FlowStartInfo_SysInit startInfo)
                {
                    targetInitDate = startInfo.TargetInitDate;
                }
            }
            // A failed lookup logs and returns null rather than an empty list.
            if (targetInitDate == 0 && !ExchDateHelper.GetNextTradeDate(T2Context, null, initDate, "1", out targetInitDate))
            {
                var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                logItem.Level = LogLevel.Error;
                logItem.Category = (char)DataObjCategoryDef.Log;
                logItem.Provider = this.ModuleInfo.Name;
                logItem.Stage = ModuleEntry.CurrentFlow + "_GetSubFlowInfo";
                logItem.FlowInfo = param.FlowConfigInfo;
                logItem.Content = "获取目标初始化日期失败";
                LogContext.WriteLog(logItem);
                return null;
            }

            // Clamps the target date so it is never earlier than the current init date. A
            // start-info date below InitDate is replaced by InitDate.
            if (targetInitDate < initDate)
            {
                targetInitDate = initDate;
            }

            IReadOnlyList<ISettNodeInfo> settNodeList = param.SettNodeService.GetAllValidNodeList();

            string stepStatusMsg = string.Empty;
            // Defaults to Success, so when the status check is skipped, IsInited stays false.
            SysInitStatusCheckResult sysInitStatusCheckResult = SysInitStatusCheckResult.Success;
            if (isStandard && settSystemMode != '2' && existSysClearFlow)
            {
                sysInitStatusCheckResult = CheckSysInitStatus(targetInitDate, param.FlowConfigInfo, this.T2Context, param.PubInfo, out stepStatusMsg);
            }

            SysInitSubFlowParam subFlowParam = new SysInitSubFlowParam();
            subFlowParam.InitDate = initDate;
            subFlowParam.TargetInitDate = targetInitDate;
            subFlowParam.IsInited = sysInitStatusCheckResult == SysInitStatusCheckResult.IsInited;
            // Defaults to false. It becomes true only when the check below returns 0 with a
            // non-null Response whose CheckFlag is '1'.
            subFlowParam.UFTIsEmpty = false;
            #region 判断UFT数据是否为空，为空子流程不执行
            // The empty-data check runs for the target date, the batch number and the global mode.
            // A non-zero return code logs the error and returns null.
            SettArg_UFT空数据检查_Func uft空数据检查Func = new SettArg_UFT空数据检查_Func();
            uft空数据检查Func.Owner = param.FlowConfigInfo;
            uft空数据检查Func.TimeOut = 60000;
            uft空数据检查Func.Request.InitDate = subFlowParam.TargetInitDate;
            uft空数据检查Func.Request.BatchNo = param.FlowConfigInfo.SettBatchInfo.BatchNo;
            uft空数据检查Func.Request.SettSystemMode = flowGlobalInfo.SettSystemMode;
            uft空数据检查Func.Execute(T2Context, param.PubInfo);
            if (uft空数据检查Func.ReturnCode == 0)
            {
                if ((uft空数据检查Func.Response != null) && (uft空数据检查Func.Response.CheckFlag == '1'))
                {
                    subFlowParam.UFTIsEmpty = true;
                }
            }
            else
            {
                var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                logItem.Level = LogLevel.Error;
                logItem.Category = (char)DataObjCategoryDef.Log;
                logItem.Provider = this.ModuleInfo.Name;
                logItem.Stage = ModuleEntry.CurrentFlow + "_GetSubFlowInfo";
                logItem.FlowInfo = param.FlowConfigInfo;
                logItem.Content = "UFT空数据检查失败";
                LogContext.WriteLog(logItem);
                return null;
            }
            #endregion 判断UFT数据是否为空，为空子流程不执行

            List<SubFlowInfo> subFlowList = new List<SubFlowInfo>();
            #region 许可证校验
            // The "许可证校验" sub-flow is always emitted first. Its Param carries the serialized
            // SysInitSubFlowParam, which GetSubFlowInfoFinished later reads back.
            SubFlowInfo subFlow = new SubFlowInfo();
            subFlow.FlowId = CurrentFlow;
            subFlow.SubFlowId = "许可证校验";
            subFlow.Caption = "许可证校验";
            subFlow.GroupName = subFlow.SubFlowId;
            subFlow.Param = JsonContext.Serialize(subFlowParam);
            subFlowList.Add(subFlow);
            #endregion 许可证校验

            #region 内存清算清理（节点）
            // Per-node SettUFTInit sub-flows are emitted only when the UFT data is not empty. An
            // empty result leaves just the license-check entry.
            if (!subFlowParam.UFTIsEmpty)
            {
                foreach (ISettNodeInfo nodeInfo in settNodeList)
                {
                    SubFlow_SettUFTInit.SubFlowParam uftSubflowParam = new SubFlow_SettUFTInit.SubFlowParam();
                    // Each node's parameter copies the shared dates and flags, then adds its own
                    // node id.
                    uftSubflowParam.CopyFrom(subFlowParam);
                    uftSubflowParam.SettNodeId = nodeInfo.NodeId;

                    subFlow = new SubFlowInfo();
                    subFlow.FlowId = CurrentFlow;
                    subFlow.SubFlowId = SubFlowId_SettUFTInit + "_<" + nodeInfo.NodeId.ToString() + ">";
                    subFlow.Caption = "内存清算清理（" + nodeInfo.NodeName + "）";
                    subFlow.GroupName = subFlow.SubFlowId;
                    subFlow.Param = JsonContext.Serialize(uftSubflowParam);
                    // Every node sub-flow depends on "许可证校验". It also depends on "SystemInit" when
                    // the mode is standard and a SysClear flow exists; unlike the status check
                    // above, this condition does not exclude mode '2'.
                    subFlow.AddDependSubFlow("许可证校验");
                    if (isStandard && existSysClearFlow)
                    {
                        subFlow.AddDependSubFlow("SystemInit");
                    }
                    subFlowList.Add(subFlow);
                }
            }
            #endregion 内存清算清理（节点）

            return subFlowList;
        }

        /// <summary>
        /// 获取子流程完成<para />
        /// </summary>
        /// <param name="param">方法参数</param>
        /// <returns>获取子流程完成方法的执行结果 true：成功 false：失败</returns>
        private bool GetSubFlowInfoFinished(IGetSubFlowInfoFinishedMethodParam param)
        {
            // The license-check sub-flow is the carrier of the shared parameter. If it is missing,
            // the method logs and returns false.
            ISubFlowInfo subFlow = param.SubFlowInfoCollection.Where(item => item.SubFlowId == "许可证校验").FirstOrDefault();
            if (subFlow == null)
            {
                var logItem = LogFactory.CreateNewLog(LogCategory.Flow);
                logItem.Level = LogLevel.Error;
                logItem.Category = (char)DataObjCategoryDef.Log;
                logItem.Provider = this.ModuleInfo.Name;
                logItem.Stage = ModuleEntry.CurrentFlow + "_GetSubFlowInfo";
                logItem.FlowInfo = param.FlowConfigInfo;
                logItem.Content = "子流程[许可证校验]不存在";
                LogContext.WriteLog(logItem);
                return false;
            }

            SysInitSubFlowParam sysInitSubFlowParam = JsonContext.Deserialize<SysInitSubFlowParam>(subFlow.Param);
            // When the UFT data is empty, every UFTDataToDB* entry is removed from
            // SubFlowInfoList. The i-- keeps the index on the element that shifted into the freed
            // slot, so adjacent matches such as entries 4 and 5 are both removed.
            if (sysInitSubFlowParam.UFTIsEmpty)
            {
                for (int i = 0; i < param.SubFlowInfoList.Count; i++)
                {
                    if (param.SubFlowInfoList[i].SubFlowId.StartsWith("UFTDataToDB"))
                    {
                        param.SubFlowInfoList.RemoveAt(i);
                        i--;
                    }
                }
            }

            // SettArgInit will depend on every sub-flow id in the collection except
            // AutoSettCheckAfter, AutoGenAtEndSubFlow and the UFTDataToDB* sub-flows.
            IEnumerable<string> upGroupSubFlowIdCollection = param.SubFlowInfoCollection.
                Where(item => item.SubFlowId != "AutoSettCheckAfter" &&
                      item.SubFlowId != "AutoGenAtEndSubFlow" &&
                      !item.SubFlowId.StartsWith("UFTDataToDB")).Select(item => item.SubFlowId);

            #region 清算参数初始化
            SubFlowInfo settArgInitSubFlow = new SubFlowInfo();
            settArgInitSubFlow.FlowId = CurrentFlow;
            settArgInitSubFlow.SubFlowId = SubFlowId_SettArgInit;
            settArgInitSubFlow.Caption = "清算参数初始化";
            settArgInitSubFlow.GroupName = settArgInitSubFlow.SubFlowId;
            // Both appended sub-flows reuse the license-check Param string, so they see the same
            // InitDate, TargetInitDate, IsInited and UFTIsEmpty values.
            settArgInitSubFlow.Param = subFlow.Param;
            settArgInitSubFlow.AddDependSubFlow(upGroupSubFlowIdCollection);
            param.SubFlowInfoList.Add(settArgInitSubFlow);
            #endregion 清算参数初始化

            #region 清算日期更新
            SubFlowInfo settDateUpdateSubFlow = new SubFlowInfo();
            settDateUpdateSubFlow.FlowId = CurrentFlow;
            settDateUpdateSubFlow.SubFlowId = "SettDateUpdate";
            settDateUpdateSubFlow.Caption = "清算日期更新";
            settDateUpdateSubFlow.GroupName = settDateUpdateSubFlow.SubFlowId;
            settDateUpdateSubFlow.Param = subFlow.Param;
            // SettDateUpdate depends on SettArgInit and on the literal id "UFTDataToDB". That
            // dependency is an exact id, not a prefix.
            settDateUpdateSubFlow.AddDependSubFlow(SubFlowId_SettArgInit);
            settDateUpdateSubFlow.AddDependSubFlow("UFTDataToDB");
            param.SubFlowInfoList.Add(settDateUpdateSubFlow);
            #endregion 清算日期更新

            return true;
        }

        /// <summary>
        /// 获取子流程完成<para />
        /// 最后执行
        /// </summary>
        /// <param name="param">方法参数</param>
        /// <returns>获取子流程完成方法的执行结果 true：成功 false：失败</returns>
        private bool GetSubFlowInfoFinished_AtLast(IGetSubFlowInfoFinishedMethodParam param)
        {
            // If an AutoGenAtEndSubFlow exists, it is made to depend on every other sub-flow
            // except AutoSettCheckAfter, including the UFTDataToDB* ones.
            ISubFlowInfo subFlow = param.SubFlowInfoCollection.FirstOrDefault(subFlowInfo => subFlowInfo.SubFlowId == "AutoGenAtEndSubFlow");
            if (subFlow != null)
            {
                IEnumerable<string> upGroupSubFlowIdCollection = param.SubFlowInfoCollection.
                    Where(item => item.SubFlowId != "AutoGenAtEndSubFlow" &&
                          item.SubFlowId != "AutoSettCheckAfter").Select(item => item.SubFlowId);
                subFlow.AddDependSubFlow(upGroupSubFlowIdCollection);
            }

            // Since AutoGenAtEndSubFlow now depends on each UFTDataToDB* sub-flow, any reverse
            // dependency on AutoGenAtEndSubFlow is stripped here, which avoids a cycle.
            foreach (ISubFlowInfo uftDataToDBSubFlow in param.SubFlowInfoCollection.Where(subFlowInfo => subFlowInfo.SubFlowId.StartsWith("UFTDataToDB")))
            {
                // The current dependencies are copied to a list before clearing, so the filter
                // below reads the old dependencies and not the emptied collection.
                List<string> nodeSubFlowIds = uftDataToDBSubFlow.DependSubFlowId.ToList();
                uftDataToDBSubFlow.ClearDependSubFlow();

                IEnumerable<string> upGroupSubFlowIdCollection = (from item in nodeSubFlowIds
                                                                  where item != "AutoGenAtEndSubFlow"
                                                                  select item);
                uftDataToDBSubFlow.AddDependSubFlow(upGroupSubFlowIdCollection);

                // Each UFTDataToDB* sub-flow additionally waits for every sub-flow whose id starts
                // with "产品内存清算初始化".
                IEnumerable<string> productGroupSubFlowIds = param.SubFlowInfoCollection.
                    Where(item => item.SubFlowId.StartsWith("产品内存清算初始化")).Select(item => item.SubFlowId);
                uftDataToDBSubFlow.AddDependSubFlow(productGroupSubFlowIds);
            }

            return true;
        }
        #endregion
    }
}
