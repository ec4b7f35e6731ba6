// 替身：结算节点服务（SettService.Node）：列出设置文件中的节点，刷新调用记入清算后台替身。
using System.Collections.Generic;
using System.Linq;
using SettService.Net.T2;

namespace SettService.Node
{
    /// <summary>
    /// 业务系统
    /// </summary>
    public enum SettBusinSystem
    {
        Settlement,
        Securities
    }

    /// <summary>
    /// 清算节点信息
    /// </summary>
    public interface ISettNodeInfo
    {
        int NodeId { get; }
        string NodeName { get; }
    }

    public class SettNodeInfo : ISettNodeInfo
    {
        public int NodeId { get; set; }
        public string NodeName { get; set; }
    }

    /// <summary>
    /// 清算节点服务
    /// </summary>
    public interface ISettNodeService
    {
        IReadOnlyList<ISettNodeInfo> GetAllValidNodeList();
        void RefreshSettNodeToServer(string flowId, int batchNo, SettBusinSystem businSystem, IT2FunctionPubInfo pubInfo);
        void RefreshSettNodeRuleToServer(string flowId, int batchNo, SettBusinSystem businSystem, IT2FunctionPubInfo pubInfo);
    }

    public class SettNodeService : ISettNodeService
    {
        readonly IReadOnlyList<ISettNodeInfo> nodeList;
        readonly SettBackEnd backEnd;

        public SettNodeService(IReadOnlyList<ISettNodeInfo> nodeList, SettBackEnd backEnd)
        {
            this.nodeList = nodeList;
            this.backEnd = backEnd;
        }

        public IReadOnlyList<ISettNodeInfo> GetAllValidNodeList()
        {
            return nodeList;
        }

        public void RefreshSettNodeToServer(string flowId, int batchNo, SettBusinSystem businSystem, IT2FunctionPubInfo pubInfo)
        {
            backEnd.RefreshedNodes[businSystem] = nodeList.Select(node => node.NodeId).ToList();
        }

        public void RefreshSettNodeRuleToServer(string flowId, int batchNo, SettBusinSystem businSystem, IT2FunctionPubInfo pubInfo)
        {
            backEnd.RefreshedNodeRules[businSystem] = nodeList.Select(node => node.NodeId).ToList();
        }
    }
}
