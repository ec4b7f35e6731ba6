// 替身：公共系统模块 "Pub.Sys"（SettService.Module.Pub.Sys）的系统对象与清算账号管理，只含本模块调用的成员。
using SettService.Flow;
using SettService.Net.T2;
using SettService.Serialization;

namespace SettService.Module.Pub.Sys
{
    /// <summary>
    /// 系统参数：初始化日期取自流程全局信息
    /// </summary>
    public class SysArg
    {
        public int InitDate { get; private set; }

        public void UpdateData(IFlowConfigInfo configInfo)
        {
            InitDate = configInfo.FlowConfigProvider.GlobalInfo.InitDate;
        }
    }

    /// <summary>
    /// 系统配置：保存给定的配置与上下文
    /// </summary>
    public class SysConfig
    {
        public IFlowConfigInfo ConfigInfo { get; private set; }
        public IT2Context T2Context { get; private set; }
        public IT2FunctionPubInfo PubInfo { get; private set; }

        public void UpdateData(IFlowConfigInfo configInfo, IT2Context t2Context, IT2FunctionPubInfo pubInfo)
        {
            ConfigInfo = configInfo;
            T2Context = t2Context;
            PubInfo = pubInfo;
        }
    }

    /// <summary>
    /// 系统节点：保存给定的流程与上下文
    /// </summary>
    public class SysNode
    {
        public string FlowId { get; private set; }
        public IT2Context T2Context { get; private set; }
        public IT2FunctionPubInfo PubInfo { get; private set; }

        public void UpdateData(string flowId, IT2Context t2Context, IT2FunctionPubInfo pubInfo)
        {
            FlowId = flowId;
            T2Context = t2Context;
            PubInfo = pubInfo;
        }
    }

    /// <summary>
    /// 清算账号管理：保存自定义配置与账号类别
    /// </summary>
    public class SettAcctController
    {
        public SettAcctController(IJsonObject customConfig, char[] acctKinds)
        {
            CustomConfig = customConfig;
            AcctKinds = acctKinds;
        }

        public IJsonObject CustomConfig { get; private set; }
        public char[] AcctKinds { get; private set; }

        public bool LoadAcctToDB(IFlowContext flow, IFlowConfigInfo flowConfig)
        {
            return true;
        }
    }
}
