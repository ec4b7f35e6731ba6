/*
 * Registers a single stage-10 request that moves the settlement date from Param.InitDate to
 * Param.TargetInitDate, after first updating the exchange date status when the system mode and the
 * configured flows call for it.
 */
using SettService.Flow;
using SettService.Node;
using SettService.SDK.Pub;
using SettService.Module.Pub.Sys;

namespace SettService.Module.SysInit
{
    class SubFlow_SettDateUpdate : SubFlow_BatchDealFuncMultiStage
    {
        public SysInitSubFlowParam Param { get; private set; }

        public SubFlow_SettDateUpdate(IFlowContext context, ISubFlowInfo subFlowInfo)
            : base(context, subFlowInfo)
        {
            Param = context.JsonContext.Deserialize<SysInitSubFlowParam>(subFlowInfo.Param);
        }

        protected override void PrepareFuncList()
        {
            // Only modes '0' and '1' run the status update; the && short-circuits, so UpdateStatus
            // is called only when HaveFlow_Sysclear returns true, and a false result raises an
            // error and returns before stage 10 is registered.
            if (FlowContext.SettSystemMode == '0' || FlowContext.SettSystemMode == '1')
            {
                if (ModuleEntry.HaveFlow_Sysclear(FlowContext.ConfigInfo)
                    && !ExchDateHelper.UpdateStatus(FlowContext.T2Context, this, Param.TargetInitDate, '0', "0", '1'))
                {
                    RaiseError();
                    return;
                }
            }
            AddFuncAction(10, "清算日期更新", delegate(int stage)
                {
                    var dateUpdateFunc = new SettArg_清算日期更新_Func();
                    dateUpdateFunc.TimeOut = 60000;
                    dateUpdateFunc.Request.InitDate = Param.InitDate;
                    dateUpdateFunc.Request.BatchNo = FlowContext.BatchNo;
                    dateUpdateFunc.Request.TargetInitDate = Param.TargetInitDate;
                    AddFunc(stage, dateUpdateFunc);
                }
           );
        }
    }
}
