// 替身：结算服务平台流程 SDK（SettService.Flow）的流程、子流程信息与检查结果类型，只含本模块调用的成员。
using System.Collections.Generic;
using SettService.Log;
using SettService.Net.T2;
using SettService.Node;
using SettService.Serialization;

namespace SettService.Flow
{
    /// <summary>
    /// 流程状态
    /// </summary>
    public enum FlowStatus
    {
        INIT,
        Running,
        IsRunningPubMethod,
        SuccessStopped,
        Error
    }

    /// <summary>
    /// 流程状态判断
    /// </summary>
    public static class FlowStatusHelper
    {
        public static bool IsSucceedStatus(FlowStatus status)
        {
            return status == FlowStatus.SuccessStopped;
        }
    }

    /// <summary>
    /// 清算系统模式：'0'、'1'、'2' 为标准模式
    /// </summary>
    public static class SettSystemMode
    {
        public static bool IsStandard(char mode)
        {
            return mode == '0' || mode == '1' || mode == '2';
        }
    }

    /// <summary>
    /// 流程相关信息（流程上下文、流程配置、子流程信息）
    /// </summary>
    public interface IFlowInfo
    {
        string FlowId { get; }
    }

    /// <summary>
    /// 流程全局信息
    /// </summary>
    public interface IFlowGlobalInfo
    {
        int InitDate { get; }
        char SettSystemMode { get; }
    }

    /// <summary>
    /// 清算批次信息
    /// </summary>
    public interface ISettBatchInfo
    {
        int BatchNo { get; }
    }

    /// <summary>
    /// 流程配置提供者
    /// </summary>
    public interface IFlowConfigProvider
    {
        IFlowGlobalInfo GlobalInfo { get; }
        IReadOnlyList<IFlowConfigInfo> GetAllFlowConfigInfoList();
        IReadOnlyList<IFlowConfigInfo> GetFlowConfigInfoList(string flowId);
    }

    /// <summary>
    /// 流程配置信息
    /// </summary>
    public interface IFlowConfigInfo : IFlowInfo
    {
        string FlowKind { get; }
        ISettBatchInfo SettBatchInfo { get; }
        IFlowConfigProvider FlowConfigProvider { get; }
    }

    /// <summary>
    /// 流程对象容器
    /// </summary>
    public interface IObjectContainer
    {
        void AddObject(object value);
        T GetObject<T>() where T : class;
    }

    /// <summary>
    /// 流程启动信息基类
    /// </summary>
    public abstract class FlowStartInfoBase
    {
    }

    /// <summary>
    /// 流程上下文
    /// </summary>
    public interface IFlowContext : IFlowInfo
    {
        int InitDate { get; }
        int ExecuteDate { get; }
        int BatchNo { get; }
        char SettSystemMode { get; }
        char SettSystemType { get; }
        string VersionName { get; }
        int SubFlowSinglePieceSize { get; }
        FlowStatus Status { get; }
        FlowStartInfoBase StartInfo { get; }
        IFlowConfigInfo ConfigInfo { get; }
        IObjectContainer ObjectContainer { get; }
        Dictionary<string, object> CustomConfigCollection { get; }
        IT2Context T2Context { get; }
        IT2FunctionPubInfo PubInfo { get; }
        ILogContext LogContext { get; }
        IJsonContext JsonContext { get; }
        ISettNodeService SettNodeService { get; }
        void ChangeStatus(FlowStatus status);
    }

    /// <summary>
    /// 子流程信息
    /// </summary>
    public interface ISubFlowInfo : IFlowInfo
    {
        string SubFlowId { get; }
        string Caption { get; }
        string Param { get; }
        IReadOnlyList<string> DependSubFlowId { get; }
        void AddDependSubFlow(IEnumerable<string> subFlowIds);
        void ClearDependSubFlow();
    }

    /// <summary>
    /// 子流程信息
    /// </summary>
    public class SubFlowInfo : ISubFlowInfo
    {
        readonly List<string> dependSubFlowId = new List<string>();

        public string FlowId { get; set; }
        public string SubFlowId { get; set; }
        public string Caption { get; set; }
        public string GroupName { get; set; }
        public string Param { get; set; }

        public IReadOnlyList<string> DependSubFlowId
        {
            get { return dependSubFlowId; }
        }

        public void AddDependSubFlow(string subFlowId)
        {
            dependSubFlowId.Add(subFlowId);
        }

        /// <summary>
        /// 调用时即复制编号（调用者可能传入基于本流程子流程列表的延迟查询）
        /// </summary>
        public void AddDependSubFlow(IEnumerable<string> subFlowIds)
        {
            dependSubFlowId.AddRange(new List<string>(subFlowIds));
        }

        public void ClearDependSubFlow()
        {
            dependSubFlowId.Clear();
        }
    }

    /// <summary>
    /// 流程检查结果
    /// </summary>
    public interface IFlowCheckResult
    {
        string FlowId { get; }
        string SubFlowId { get; }
        string SubFlowCaption { get; }
        int ErrorNo { get; }
        string ErrorInfo { get; }
    }

    /// <summary>
    /// 流程检查结果
    /// </summary>
    public class FlowCheckResult : IFlowCheckResult
    {
        public string FlowId { get; set; }
        public string SubFlowId { get; set; }
        public string SubFlowCaption { get; set; }
        public int ErrorNo { get; set; }
        public string ErrorInfo { get; set; }
    }
}
