// 替身：证券清算功能 SDK（SettService.SDK.Secu）的请求类型（参数初始化与公共 SDK 同一请求）；功能由清算后台替身 SettBackEnd 应答。
using SettService.Net.T2;

namespace SettService.SDK.Secu
{
    public class SettArg_清算业务许可证检查_Request
    {
        public int InitDate { get; set; }
        public int TargetInitDate { get; set; }
        public char SettSystemMode { get; set; }
    }

    /// <summary>
    /// 内存清算业务许可证检查
    /// </summary>
    public class SettArg_清算业务许可证检查_Func : T2Func<SettArg_清算业务许可证检查_Request, object>
    {
    }

    public class SettArg_业务配置统计信息补全_Request
    {
        public int InitDate { get; set; }
        public int ExecuteDate { get; set; }
        public int BatchNo { get; set; }
        public string FlowId { get; set; }
        public char SettSystemMode { get; set; }
    }

    /// <summary>
    /// 业务配置统计信息补全
    /// </summary>
    public class SettArg_业务配置统计信息补全_Func : T2Func<SettArg_业务配置统计信息补全_Request, object>
    {
    }

    /// <summary>
    /// 证券清算参数初始化（第 Pos 部分）
    /// </summary>
    public class SettArg_SysInitFunc : T2Func<SettService.SDK.Pub.SettArg_SysInitRequest, object>
    {
    }

    public class SettArg_在途数据清理_Request
    {
        public int InitDate { get; set; }
        public int BatchNo { get; set; }
        public int Pos { get; set; }
        public char SettSystemType { get; set; }
        public char SettSystemMode { get; set; }
    }

    /// <summary>
    /// 数据库在途数据清理（第 Pos 部分）
    /// </summary>
    public class SettArg_在途数据清理_Func : T2Func<SettArg_在途数据清理_Request, object>
    {
    }
}
