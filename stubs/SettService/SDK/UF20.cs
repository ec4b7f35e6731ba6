// 替身：UF20 功能 SDK（SettService.SDK.UF20）的请求与应答类型；功能由清算后台替身 SettBackEnd 应答。
using SettService.Net.T2;

namespace SettService.SDK.UF20
{
    public class NextInitDateGetRequest
    {
        public int InitDate { get; set; }
        public string ExchangeType { get; set; }
    }

    public class NextInitDateGetResponse
    {
        public int NextTradeDate { get; set; }
    }

    /// <summary>
    /// 【交易日、结算日状态查询】交易日推算
    /// </summary>
    public class NextInitDateGetFunc : T2Func<NextInitDateGetRequest, NextInitDateGetResponse>
    {
    }

    public class ExchDateStatusUpdateRequest
    {
        public int InitDate { get; set; }
        public char FinanceType { get; set; }
        public string ExchangeType { get; set; }
        public char TreatFlag { get; set; }
    }

    /// <summary>
    /// 【交易日、结算日状态修改】
    /// </summary>
    public class ExchDateStatusUpdateFunc : T2Func<ExchDateStatusUpdateRequest, object>
    {
    }

    public class SysInitStatusCheckRequest
    {
        public int InitDate { get; set; }
    }

    /// <summary>
    /// 系统初始化状态检查
    /// </summary>
    public class SysInitStatusCheckFunc : T2Func<SysInitStatusCheckRequest, object>
    {
    }

    public class SystemLicenseCheckRequest
    {
        public int InitDate { get; set; }
    }

    public class SystemLicenseCheckResponse
    {
        public char WarnType { get; set; }
        public string Remark { get; set; }
        public int ValidDays { get; set; }
    }

    /// <summary>
    /// 集中交易系统许可证检查
    /// </summary>
    public class SystemLicenseCheckFunc : T2Func<SystemLicenseCheckRequest, SystemLicenseCheckResponse>
    {
    }
}
