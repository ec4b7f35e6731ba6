// 替身：结算公共功能 SDK（SettService.SDK.Pub）的请求与应答类型；功能由清算后台替身 SettBackEnd 应答，SettUft_* 发往 ESB 标签 46 指定的节点。
using SettService.Flow;
using SettService.Net.T2;

namespace SettService.SDK.Pub
{
    public class SettArg_FlowStatusQueryRequest
    {
        public int InitDate { get; set; }
        public string FlowId { get; set; }
    }

    public class SettArg_FlowStatusQueryResponse
    {
        public FlowStatus Status { get; set; }
    }

    /// <summary>
    /// 清算流程状态查询
    /// </summary>
    public class SettArg_FlowStatusQueryFunc : T2Func<SettArg_FlowStatusQueryRequest, SettArg_FlowStatusQueryResponse>
    {
    }

    public class SettArg_UFT空数据检查_Request
    {
        public int InitDate { get; set; }
        public int BatchNo { get; set; }
        public char SettSystemMode { get; set; }
    }

    public class SettArg_UFT空数据检查_Response
    {
        public char CheckFlag { get; set; }
    }

    /// <summary>
    /// UFT 空数据检查（CheckFlag '1'：各节点均无数据）
    /// </summary>
    public class SettArg_UFT空数据检查_Func : T2Func<SettArg_UFT空数据检查_Request, SettArg_UFT空数据检查_Response>
    {
    }

    public class SettArg_清算批次业务控制查询_Request
    {
        public int BatchNo { get; set; }
        public string FlowBusinKind { get; set; }
    }

    /// <summary>
    /// 清算批次业务控制查询（结果在 RecvUnpacker）
    /// </summary>
    public class SettArg_清算批次业务控制查询_Func : T2Func<SettArg_清算批次业务控制查询_Request, object>
    {
    }

    public class SettArg_清算UFT清理配置查询_Request
    {
        public string FlowId { get; set; }
        public int SettBatchNo { get; set; }
    }

    public class SettArg_清算UFT清理配置查询_Response
    {
        public string TableName { get; set; }
        public char DeleteFlag { get; set; }
    }

    /// <summary>
    /// 清算 UFT 清理配置查询（DeleteFlag '1'：清空表，'2'：清除本批次数据）
    /// </summary>
    public class SettArg_清算UFT清理配置查询_Func : T2Func<SettArg_清算UFT清理配置查询_Request, SettArg_清算UFT清理配置查询_Response>
    {
    }

    public class SettUft_SysInitSerialCounterResetRequest
    {
        public int InitDate { get; set; }
        public char SettSystemType { get; set; }
        public char SettSystemMode { get; set; }
    }

    /// <summary>
    /// 节点序号计数器清零
    /// </summary>
    public class SettUft_SysInitSerialCounterResetFunc : T2Func<SettUft_SysInitSerialCounterResetRequest, object>
    {
    }

    public class SettUft_TableRequest
    {
        public string TableName { get; set; }
    }

    /// <summary>
    /// 清空节点表
    /// </summary>
    public class SettUft_TableTruncateFunc : T2Func<SettUft_TableRequest, object>
    {
    }

    public class SettUft_TableMaxIndexGetResponse
    {
        public int MaxIndex { get; set; }
    }

    /// <summary>
    /// 节点表最大序号
    /// </summary>
    public class SettUft_TableMaxIndexGetFunc : T2Func<SettUft_TableRequest, SettUft_TableMaxIndexGetResponse>
    {
    }

    public class SettUft_清除当前批次数据_Request
    {
        public int InitDate { get; set; }
        public int BatchNo { get; set; }
        public string TableName { get; set; }
        public int RequestNum { get; set; }
        public int IndexNo { get; set; }
        public int BeginIndex { get; set; }
        public int EndIndex { get; set; }
    }

    /// <summary>
    /// 清除当前批次数据预处理
    /// </summary>
    public class SettUft_系统管理_清除当前批次数据预处理_Func : T2Func<SettUft_清除当前批次数据_Request, object>
    {
    }

    /// <summary>
    /// 清除当前批次数据（BeginIndex 之后至 EndIndex 的序号段）
    /// </summary>
    public class SettUft_系统管理_清除当前批次数据_Func : T2Func<SettUft_清除当前批次数据_Request, object>
    {
    }

    /// <summary>
    /// 清除当前批次数据结束处理
    /// </summary>
    public class SettUft_系统管理_清除当前批次数据结束处理_Func : T2Func<SettUft_清除当前批次数据_Request, object>
    {
    }

    public class SettArg_SysInitRequest
    {
        public int InitDate { get; set; }
        public int PrevDate { get; set; }
        public int BatchNo { get; set; }
        public int Pos { get; set; }
        public string FlowVersionName { get; set; }
        public char SettSystemType { get; set; }
        public char SettSystemMode { get; set; }
    }

    /// <summary>
    /// 清算参数初始化（第 Pos 部分）
    /// </summary>
    public class SettArg_SysInitFunc : T2Func<SettArg_SysInitRequest, object>
    {
    }

    public class SettArg_清算日期更新_Request
    {
        public int InitDate { get; set; }
        public int BatchNo { get; set; }
        public int TargetInitDate { get; set; }
    }

    /// <summary>
    /// 清算日期更新
    /// </summary>
    public class SettArg_清算日期更新_Func : T2Func<SettArg_清算日期更新_Request, object>
    {
    }

    public class SettArg_SettLicenseInfoGetResponse
    {
        public bool IsExist { get; set; }
        public int ValidDate { get; set; }
        public int SettNodeCount { get; set; }
    }

    /// <summary>
    /// 内存清算增值许可信息查询
    /// </summary>
    public class SettArg_SettLicenseInfoGetFunc : T2Func<object, SettArg_SettLicenseInfoGetResponse>
    {
    }
}
