namespace SettService.Module.SysInit
{
    /// <summary>
    /// 业务系统初始化流程 子流程启动参数
    /// </summary>
    public class SysInitSubFlowParam
    {
        /// <summary>
        /// 业务初始化时间
        /// </summary>
        public int InitDate { get; set; }
        /// <summary>
        /// 系统目标初始化时间
        /// </summary>
        public int TargetInitDate { get; set; }
        /// <summary>
        /// 已经完成初始化
        /// </summary>
        public bool IsInited { get; set; }
        /// <summary>
        /// 基础数据查表是否为空
        /// </summary>
        public bool UFTIsEmpty { get; set; }
    }
}
