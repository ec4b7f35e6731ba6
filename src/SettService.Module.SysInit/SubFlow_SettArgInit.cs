/*
 * Builds the batches of parameter-initialisation requests for a target init date and registers
 * them as numbered stages, with stages 1 and 3 added only when a flow with id SecuDataSync is
 * configured. The constructor reads the subflow parameters and sets isBusinDeploy_Secu, which
 * PrepareFuncList later reads to decide which stages to register. Each stage delegate builds its
 * request list only when it is invoked with its stage number, then hands the list to AddFuncList.
 * StartFinished records the target init date in the flow's shared custom config unless the subflow
 * stopped successfully.
 */
using SettService.Flow;
using SettService.Net.T2;
using SettService.SDK.Pub;
using SettService.SDK.Secu;
using SettService.Module.Pub.Sys;
using System.Collections.Generic;

namespace SettService.Module.SysInit
{
    class SubFlow_SettArgInit : SubFlow_BatchDealFuncMultiStage
    {
        public SysInitSubFlowParam Param { get; private set; }

        public SubFlow_SettArgInit(IFlowContext context, ISubFlowInfo subFlowInfo)
            : base(context, subFlowInfo)
        {
            // Param supplies InitDate and TargetInitDate to every request built below, and it is
            // parsed only once, here, from the subflow's JSON parameter.
            Param = context.JsonContext.Deserialize<SysInitSubFlowParam>(subFlowInfo.Param);
            ShowStageLog = false;
            //判断业务是否布署了证券
            isBusinDeploy_Secu = false;
            // Scans every configured flow and stops at the first whose FlowId is SecuDataSync; if
            // none matches, isBusinDeploy_Secu stays false and stages 1 and 3 are never
            // registered.
            foreach (var configInfo in context.ConfigInfo.FlowConfigProvider.GetAllFlowConfigInfoList())
            {
                if (configInfo.FlowId == "SecuDataSync")
                {
                    isBusinDeploy_Secu = true;
                    break;
                }
            }
        }
        /// <summary>
        /// Set only in the constructor, so PrepareFuncList can rely on it already being computed.
        /// </summary>
        private bool isBusinDeploy_Secu;

        protected override void PrepareFuncList()
        {
            // 证券提前执行一次清空动作, 后续SysInit可以再次执行
            if (isBusinDeploy_Secu)
            {
                AddFuncAction(1, "数据库在途数据清理", delegate(int stage)
                {
                    List<T2FuncBase> funcList = new List<T2FuncBase>();
                    // Fans the stage out into 50 requests that differ only in Pos, 1 through 50;
                    // every other field is the same for all of them.
                    for (int pos = 1; pos <= 50; pos++)
                    {
                        var inTransitClearFunc = new SettArg_在途数据清理_Func();
                        inTransitClearFunc.Owner = Info;
                        inTransitClearFunc.TimeOut = 300000;
                        inTransitClearFunc.Request.InitDate = Param.TargetInitDate;
                        inTransitClearFunc.Request.BatchNo = FlowContext.BatchNo;
                        inTransitClearFunc.Request.Pos = pos;
                        inTransitClearFunc.Request.SettSystemType = FlowContext.SettSystemType;
                        inTransitClearFunc.Request.SettSystemMode = FlowContext.SettSystemMode;
                        funcList.Add(inTransitClearFunc);
                    }

                    AddFuncList(stage, funcList);
                });
            }

            AddFuncAction(2, "清算参数初始化", delegate(int stage)
            {
                List<T2FuncBase> funcList = new List<T2FuncBase>();
                // Stage 2 is always registered and fans out into 20 requests with Pos 1 through
                // 20, each sending TargetInitDate as InitDate and the current Param.InitDate as
                // PrevDate.
                for (int pos = 1; pos <= 20; pos++)
                {
                    var sysInitFunc = new SettService.SDK.Pub.SettArg_SysInitFunc();
                    sysInitFunc.Owner = Info;
                    sysInitFunc.TimeOut = 300000;
                    sysInitFunc.Request.InitDate = Param.TargetInitDate;
                    sysInitFunc.Request.PrevDate = Param.InitDate;
                    sysInitFunc.Request.BatchNo = FlowContext.BatchNo;
                    sysInitFunc.Request.Pos = pos;
                    sysInitFunc.Request.FlowVersionName = FlowContext.VersionName;
                    sysInitFunc.Request.SettSystemType = FlowContext.SettSystemType;
                    sysInitFunc.Request.SettSystemMode = FlowContext.SettSystemMode;
                    funcList.Add(sysInitFunc);
                }

                AddFuncList(stage, funcList);
            });

            if (isBusinDeploy_Secu) 
            {
                AddFuncAction(3, "证券清算参数初始化", delegate(int stage)
                {
                    List<T2FuncBase> funcList = new List<T2FuncBase>();
                    // Same shape as stage 2 but with 100 requests of the SettService.SDK.Secu
                    // request type, which is given no FlowVersionName.
                    for (int pos = 1; pos <= 100; pos++)
                    {
                        var secuInitFunc = new SettService.SDK.Secu.SettArg_SysInitFunc();
                        secuInitFunc.Owner = Info;
                        secuInitFunc.TimeOut = 300000;
                        secuInitFunc.Request.InitDate = Param.TargetInitDate;
                        secuInitFunc.Request.PrevDate = Param.InitDate;
                        secuInitFunc.Request.BatchNo = FlowContext.BatchNo;
                        secuInitFunc.Request.Pos = pos;
                        secuInitFunc.Request.SettSystemType = FlowContext.SettSystemType;
                        secuInitFunc.Request.SettSystemMode = FlowContext.SettSystemMode;
                        funcList.Add(secuInitFunc);
                    }

                    AddFuncList(stage, funcList);
                });
            }
            
        }

        protected override void StartFinished()
        {
            // Skips recording only when the status is SuccessStopped; any other final status
            // writes the key.
            if (Status != FlowStatus.SuccessStopped)
            {
                var flowCustomConfig = FlowContext.CustomConfigCollection;
                // The collection comes from the shared flow context, so the lock makes the check
                // and the add a single step against other code that locks the same object.
                lock (flowCustomConfig)
                {
                    // Keeps the first value written: if the key already exists, this subflow's
                    // TargetInitDate is not stored.
                    if (!flowCustomConfig.ContainsKey("SysInit_TargetInitDate"))
                    {
                        flowCustomConfig.Add("SysInit_TargetInitDate", Param.TargetInitDate);
                    }
                }
            }
        }
    }
}
