// 替身：结算服务平台流程 SDK 的业务模块安装基类与流程扩展方法对象（SettService.Flow），由流程引擎替身安装与调用。
using System;
using System.Collections.Generic;
using SettService.Log;
using SettService.Net.T2;
using SettService.Node;
using SettService.Serialization;

namespace SettService.Flow
{
    /// <summary>
    /// 模块安装上下文
    /// </summary>
    public interface IObjectInstallContext
    {
    }

    /// <summary>
    /// 模块信息
    /// </summary>
    public class ModuleInfo
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// 流程扩展方法对象：所属流程、优先级（高者先执行）
    /// </summary>
    public interface IFlowMethodObject
    {
        string FlowId { get; }
        int Priority { get; }
    }

    public interface IFlowMethodObject<TMethod> : IFlowMethodObject
    {
        TMethod Method { get; }
    }

    public class FlowMethodObject<TMethod> : IFlowMethodObject<TMethod>
    {
        public string FlowId { get; set; }
        public int Priority { get; set; }
        public TMethod Method { get; set; }
    }

    public interface ICreateFlowStartInfoMethodParam
    {
        IJsonObject StartInfoData { get; }
    }

    public interface ICheckFlowMethodParam
    {
        IFlowContext Flow { get; }
    }

    public interface IPrepareFlowMethodParam
    {
        IFlowContext Flow { get; }
    }

    public interface IGetSubFlowInfoMethodParam
    {
        IFlowConfigInfo FlowConfigInfo { get; }
        FlowStartInfoBase FlowStartInfo { get; }
        ISettNodeService SettNodeService { get; }
        IT2FunctionPubInfo PubInfo { get; }
    }

    public interface IGetSubFlowInfoFinishedMethodParam
    {
        IFlowConfigInfo FlowConfigInfo { get; }
        IReadOnlyList<ISubFlowInfo> SubFlowInfoCollection { get; }
        IList<ISubFlowInfo> SubFlowInfoList { get; }
    }

    public interface ICreateSubFlowMethodParam
    {
        IFlowContext Flow { get; }
        ISubFlowInfo SubFlowInfo { get; }
    }

    public interface ICreateFlowStartInfoMethodObject : IFlowMethodObject<Func<ICreateFlowStartInfoMethodParam, FlowStartInfoBase>>
    {
    }

    public interface ICheckFlowMethodObject : IFlowMethodObject<Func<ICheckFlowMethodParam, IReadOnlyList<IFlowCheckResult>>>
    {
    }

    public interface IPrepareFlowMethodObject : IFlowMethodObject<Func<IPrepareFlowMethodParam, bool>>
    {
    }

    public interface IGetSubFlowInfoMethodObject : IFlowMethodObject<Func<IGetSubFlowInfoMethodParam, IReadOnlyList<ISubFlowInfo>>>
    {
    }

    public interface IGetSubFlowInfoFinishedMethodObject : IFlowMethodObject<Func<IGetSubFlowInfoFinishedMethodParam, bool>>
    {
    }

    public interface ICreateSubFlowMethodObject : IFlowMethodObject<Func<ICreateSubFlowMethodParam, ISubFlow>>
    {
        Func<ICreateSubFlowMethodParam, bool> Selector { get; }
    }

    public class CreateFlowStartInfoMethodObject : FlowMethodObject<Func<ICreateFlowStartInfoMethodParam, FlowStartInfoBase>>, ICreateFlowStartInfoMethodObject
    {
    }

    public class CheckFlowMethodObject : FlowMethodObject<Func<ICheckFlowMethodParam, IReadOnlyList<IFlowCheckResult>>>, ICheckFlowMethodObject
    {
    }

    public class PrepareFlowMethodObject : FlowMethodObject<Func<IPrepareFlowMethodParam, bool>>, IPrepareFlowMethodObject
    {
    }

    public class GetSubFlowInfoMethodObject : FlowMethodObject<Func<IGetSubFlowInfoMethodParam, IReadOnlyList<ISubFlowInfo>>>, IGetSubFlowInfoMethodObject
    {
    }

    public class GetSubFlowInfoFinishedMethodObject : FlowMethodObject<Func<IGetSubFlowInfoFinishedMethodParam, bool>>, IGetSubFlowInfoFinishedMethodObject
    {
    }

    public class CreateSubFlowConditionMethodObject : FlowMethodObject<Func<ICreateSubFlowMethodParam, ISubFlow>>, ICreateSubFlowMethodObject
    {
        public Func<ICreateSubFlowMethodParam, bool> Selector { get; set; }
    }

    /// <summary>
    /// 流程业务模块安装基类：引擎安装时注入上下文、调用 Init，并取各扩展方法列表
    /// </summary>
    public abstract class FlowBusinModuleInstallerBase
    {
        public IT2Context T2Context { get; internal set; }
        public ILogContext LogContext { get; internal set; }
        public IJsonContext JsonContext { get; internal set; }
        public ModuleInfo ModuleInfo { get; internal set; }

        protected internal abstract void Init(IObjectInstallContext installContext);
        protected internal abstract IReadOnlyList<ICreateFlowStartInfoMethodObject> GetCreateFlowStartInfoMethodList();
        protected internal abstract IReadOnlyList<ICheckFlowMethodObject> GetCheckFlowMethodList();
        protected internal abstract IReadOnlyList<IPrepareFlowMethodObject> GetPrepareFlowMethodList();
        protected internal abstract IReadOnlyList<IGetSubFlowInfoMethodObject> GetGetSubFlowInfoMethodList();
        protected internal abstract IReadOnlyList<IGetSubFlowInfoFinishedMethodObject> GetGetSubFlowInfoFinishedMethodList();
        protected internal abstract IReadOnlyList<ICreateSubFlowMethodObject> GetCreateSubFlowMethodList();
    }
}
