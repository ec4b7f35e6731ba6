// 替身：公共系统模块 "Pub.Sys" 的分阶段批量功能子流程（SettService.Module.Pub.Sys），由流程引擎替身逐个、同步执行。
using System;
using System.Collections.Generic;
using SettService.Flow;
using SettService.Log;
using SettService.Net.T2;

namespace SettService.Module.Pub.Sys
{
    /// <summary>
    /// 分阶段批量功能子流程：先 PrepareFuncList，再按阶段升序执行该阶段的动作（添加功能）与功能；
    /// RaiseError 或功能返回码非 0 则置错误状态，后续阶段不再执行
    /// </summary>
    public abstract class SubFlow_BatchDealFuncMultiStage : SubFlowBase
    {
        readonly SortedDictionary<int, List<KeyValuePair<string, Action<int>>>> stageActions = new SortedDictionary<int, List<KeyValuePair<string, Action<int>>>>();
        readonly Dictionary<int, List<T2FuncBase>> stageFuncs = new Dictionary<int, List<T2FuncBase>>();

        protected SubFlow_BatchDealFuncMultiStage(IFlowContext context, ISubFlowInfo subFlowInfo)
            : base(context, subFlowInfo)
        {
            ShowStageLog = true;
        }

        /// <summary>
        /// 是否记录各阶段标题日志
        /// </summary>
        public bool ShowStageLog { get; set; }

        protected abstract void PrepareFuncList();

        protected void AddFuncAction(int stage, string caption, Action<int> action)
        {
            if (!stageActions.TryGetValue(stage, out var actions))
            {
                actions = new List<KeyValuePair<string, Action<int>>>();
                stageActions.Add(stage, actions);
            }
            actions.Add(new KeyValuePair<string, Action<int>>(caption, action));
        }

        protected void AddFunc(int stage, T2FuncBase func)
        {
            AddFuncList(stage, new T2FuncBase[] { func });
        }

        protected void AddFuncList(int stage, IEnumerable<T2FuncBase> funcList)
        {
            if (!stageFuncs.TryGetValue(stage, out var funcs))
            {
                funcs = new List<T2FuncBase>();
                stageFuncs.Add(stage, funcs);
            }
            funcs.AddRange(funcList);
        }

        protected void RaiseError()
        {
            Status = FlowStatus.Error;
        }

        protected override void StartInternal()
        {
            PrepareFuncList();
            foreach (var stage in stageActions)
            {
                foreach (var action in stage.Value)
                {
                    if (Status == FlowStatus.Error)
                    {
                        return;
                    }
                    if (ShowStageLog)
                    {
                        WriteLog(LogLevel.Info, LogCategory.FlowExec, "Stage" + stage.Key, action.Key);
                    }
                    action.Value(stage.Key);
                }
                if (Status != FlowStatus.Error && stageFuncs.TryGetValue(stage.Key, out var funcs))
                {
                    foreach (T2FuncBase func in funcs)
                    {
                        func.Execute(FlowContext.T2Context, FlowContext.PubInfo);
                        if (func.ReturnCode != 0)
                        {
                            WriteLog(LogLevel.Error, LogCategory.FlowExec, "Stage" + stage.Key, func.GetType().Name + " 失败[" + func.ReturnCode + "]：" + func.ErrorInfo);
                            Status = FlowStatus.Error;
                        }
                    }
                }
            }
        }
    }
}
