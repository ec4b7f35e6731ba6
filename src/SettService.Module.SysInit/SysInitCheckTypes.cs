/*
 * Declares single-character codes for license check failures and a three-valued result enum for
 * system initialization status checks.
 */
namespace SettService.Module.SysInit
{
    /// <summary>
    /// 许可证检查错误类型
    /// </summary>
    static class SettLicenseCheckErrorType
    {
        public const char LICENSE_NOT_EXIST = '1';
        public const char LICENSE_NOT_SUPPORT_SETTPLUS = '2';
        public const char LICENSE_EXPIRE = '3';
    }

    enum SysInitStatusCheckResult
    {
        Failed = 0,
        Success = 1,
        IsInited = 2
    }
}
