using SettService.Flow;

namespace SettService.Module.SysInit
{
    /// <summary>
    /// 业务系统初始化流程 流程启动信息
    /// </summary>
    public class FlowStartInfo_SysInit : FlowStartInfoBase
    {
        /// <summary>
        /// 系统目标初始化时间（0：取下一交易日）
        /// </summary>
        public int TargetInitDate { get; set; }
    }
}
