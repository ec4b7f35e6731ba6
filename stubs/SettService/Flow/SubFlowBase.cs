// 替身：结算服务平台流程 SDK 的子流程基类（SettService.Flow），由流程引擎替身创建并启动。
using SettService.Log;

namespace SettService.Flow
{
    /// <summary>
    /// 子流程
    /// </summary>
    public interface ISubFlow
    {
        ISubFlowInfo Info { get; }
        IFlowContext FlowContext { get; }
        FlowStatus Status { get; }
        double Progress { get; }
        string CustomFormattedData { get; }
        void Start();
    }

    /// <summary>
    /// 子流程基类：Start 置运行状态，执行 StartInternal，未置其他状态则成功结束，最后调用 StartFinished
    /// </summary>
    public abstract class SubFlowBase : ISubFlow
    {
        protected SubFlowBase(IFlowContext context, ISubFlowInfo subFlowInfo)
        {
            FlowContext = context;
            Info = subFlowInfo;
            Status = FlowStatus.INIT;
        }

        public ISubFlowInfo Info { get; private set; }

        public IFlowContext FlowContext { get; private set; }

        public FlowStatus Status { get; protected set; }

        public virtual double Progress
        {
            get { return Status == FlowStatus.SuccessStopped ? 1.00 : 0.00; }
        }

        public virtual string CustomData
        {
            get { return "{}"; }
        }

        public virtual string CustomFormattedData
        {
            get { return string.Empty; }
        }

        public void Start()
        {
            Status = FlowStatus.Running;
            StartInternal();
            if (Status == FlowStatus.Running)
            {
                Status = FlowStatus.SuccessStopped;
            }
            StartFinished();
        }

        protected abstract void StartInternal();

        protected virtual void StartFinished()
        {
        }

        /// <summary>
        /// 写入流程日志
        /// </summary>
        protected void WriteLog(int level, char category, string stage, string content)
        {
            ILogObject log = LogFactory.CreateNewLog(LogId.System);
            log.Level = level;
            log.Category = category;
            log.Provider = Info.SubFlowId;
            log.Stage = stage;
            log.FlowInfo = Info;
            log.Content = content;
            FlowContext.LogContext.WriteLog(log);
        }
    }
}
