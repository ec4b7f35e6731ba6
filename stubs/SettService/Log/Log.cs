// 替身：结算服务平台日志 SDK（SettService.Log），只含本模块调用的成员。
using SettService.Flow;

namespace SettService.Log
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public static class LogLevel
    {
        public const int Info = 20;
        public const int Warn = 30;
        public const int Error = 40;
    }

    /// <summary>
    /// 日志类别
    /// </summary>
    public static class LogCategory
    {
        public const char Flow = 'F';
        public const char FlowExec = 'E';
    }

    /// <summary>
    /// 日志编号
    /// </summary>
    public static class LogId
    {
        public const int System = 0;
    }

    /// <summary>
    /// 数据对象类别
    /// </summary>
    public enum DataObjCategoryDef
    {
        Log = 'L'
    }

    /// <summary>
    /// 日志对象
    /// </summary>
    public interface ILogObject
    {
        int Level { get; set; }
        char Category { get; set; }
        string Provider { get; set; }
        string Stage { get; set; }
        IFlowInfo FlowInfo { get; set; }
        string Content { get; set; }
    }

    /// <summary>
    /// 日志上下文
    /// </summary>
    public interface ILogContext
    {
        void WriteLog(ILogObject log);
    }

    /// <summary>
    /// 日志对象工厂
    /// </summary>
    public static class LogFactory
    {
        public static ILogObject CreateNewLog(int logId)
        {
            return new LogObject();
        }

        class LogObject : ILogObject
        {
            public int Level { get; set; }
            public char Category { get; set; }
            public string Provider { get; set; }
            public string Stage { get; set; }
            public IFlowInfo FlowInfo { get; set; }
            public string Content { get; set; }
        }
    }
}
