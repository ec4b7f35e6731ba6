using System;

namespace SettService.Module.SysInit
{

    /// <summary>
    /// License校验结果
    /// </summary>
    class SettLicenseCheckResult : IComparable<SettLicenseCheckResult>
    {
        /// <summary>
        /// 功能编号
        /// </summary>
        public int LicenseId { get; set;}

        /// <summary>
        /// 功能名称
        /// </summary>
        public string LicenseName { get; set;}

        /// <summary>
        /// 校验状态
        /// </summary>
        public char ErrorType { get; set;}

        /// <summary>
        /// 过期天数
        /// </summary>
        public int ExpiredDays { get; set;}

        /// <summary>
        /// Orders by LicenseId only. The name, error type and days are ignored, so equal IDs
        /// compare as equal. other must not be null.
        /// </summary>
        public int CompareTo(SettLicenseCheckResult other)
        {
            return LicenseId.CompareTo(other.LicenseId);
        }
    }
}
