// 替身：T2 背后的清算后台服务器，不重建，只做本模块各 T2 功能所需的最少工作：
// 状态在内存中（读自设置文件的 BackEnd 段），每个功能依请求与状态作答并改变状态；许可证功能总是拒绝。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using SettService.Flow;
using SettService.Node;
using SettService.SDK.Pub;
using SettService.SDK.UF20;
using Secu = SettService.SDK.Secu;

namespace SettService.Net.T2
{
    /// <summary>
    /// 清算流程状态记录
    /// </summary>
    public class FlowStatusRecord
    {
        public int InitDate { get; set; }
        public string FlowId { get; set; }
        public FlowStatus Status { get; set; }
    }

    /// <summary>
    /// UFT 清理配置（DeleteFlag '1'：清空表，'2'：清除本批次数据）
    /// </summary>
    public class UftCleanConfig
    {
        public string FlowId { get; set; }
        public string TableName { get; set; }
        public char DeleteFlag { get; set; }
    }

    /// <summary>
    /// 清算节点的 UFT 内存：表（每行为其批次号，行序号为其在文件中的位置，从 1 起，不变；已删除的行为 null）与序号计数器
    /// </summary>
    public class UftNode
    {
        public Dictionary<string, List<int?>> Tables { get; set; } = new Dictionary<string, List<int?>>();
        public Dictionary<string, long> SerialCounters { get; set; } = new Dictionary<string, long>();
    }

    /// <summary>
    /// 在途数据记录
    /// </summary>
    public class InTransitRecord
    {
        public int Pos { get; set; }
        public int BatchNo { get; set; }
    }

    /// <summary>
    /// 清算后台
    /// </summary>
    public class SettBackEnd
    {
        public int CurrentDate { get; set; }
        public List<int> Holidays { get; set; } = new List<int>();
        public List<FlowStatusRecord> FlowStatusRecords { get; set; } = new List<FlowStatusRecord>();
        public List<int> InitedDates { get; set; } = new List<int>();
        public List<UftCleanConfig> UftCleanConfig { get; set; } = new List<UftCleanConfig>();
        public Dictionary<int, UftNode> Nodes { get; set; } = new Dictionary<int, UftNode>();
        /// <summary>
        /// 清算批次业务控制行：batch_no、flow_kind、filter_value、en_client_type、param_data
        /// </summary>
        public List<Dictionary<string, string>> BatchControl { get; set; } = new List<Dictionary<string, string>>();
        public List<InTransitRecord> InTransit { get; set; } = new List<InTransitRecord>();

        /// <summary>
        /// 已初始化的清算参数部分（日期 → 部分号）
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, SortedSet<int>> SettArgInitedParts { get; } = new Dictionary<int, SortedSet<int>>();
        /// <summary>
        /// 已初始化的证券清算参数部分（日期 → 部分号）
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, SortedSet<int>> SecuArgInitedParts { get; } = new Dictionary<int, SortedSet<int>>();
        /// <summary>
        /// 交易日、结算日状态：（日期, 金融分类, 交易所类型）→ 处理标志
        /// </summary>
        [JsonIgnore]
        public Dictionary<(int, char, string), char> TradeDateStatus { get; } = new Dictionary<(int, char, string), char>();
        [JsonIgnore]
        public Dictionary<SettBusinSystem, List<int>> RefreshedNodes { get; } = new Dictionary<SettBusinSystem, List<int>>();
        [JsonIgnore]
        public Dictionary<SettBusinSystem, List<int>> RefreshedNodeRules { get; } = new Dictionary<SettBusinSystem, List<int>>();

        /// <summary>
        /// 进行中的批次数据清除：（节点, 表）→ 批次号
        /// </summary>
        readonly Dictionary<(int, string), int> openClears = new Dictionary<(int, string), int>();

        /// <summary>
        /// 应答一次 T2 调用
        /// </summary>
        public void Execute(T2FuncBase func)
        {
            switch (func)
            {
                case SystemLicenseCheckFunc _:
                case Secu.SettArg_清算业务许可证检查_Func _:
                case SettArg_SettLicenseInfoGetFunc _:
                    Fail(func, -210, "许可证校验未通过：许可证服务（替身）拒绝一切许可证请求");
                    break;
                case NextInitDateGetFunc f:
                    NextInitDateGet(f);
                    break;
                case ExchDateStatusUpdateFunc f:
                    TradeDateStatus[(f.Request.InitDate, f.Request.FinanceType, f.Request.ExchangeType)] = f.Request.TreatFlag;
                    break;
                case SysInitStatusCheckFunc f:
                    if (f.Request.InitDate == CurrentDate || InitedDates.Contains(f.Request.InitDate))
                    {
                        Fail(f, 300508, "日期[" + f.Request.InitDate + "]已初始化");
                    }
                    else if (f.Request.InitDate < CurrentDate)
                    {
                        Fail(f, -1, "日期[" + f.Request.InitDate + "]早于当前清算日期[" + CurrentDate + "]");
                    }
                    break;
                case SettArg_FlowStatusQueryFunc f:
                    f.ResponseCollection.AddRange(FlowStatusRecords
                        .Where(record => record.InitDate == f.Request.InitDate && record.FlowId == f.Request.FlowId)
                        .Select(record => new SettArg_FlowStatusQueryResponse { Status = record.Status }));
                    break;
                case SettArg_UFT空数据检查_Func f:
                    bool hasRow = Nodes.Values.Any(node => node.Tables.Values.Any(rows => rows.Any(row => row != null)));
                    f.Response = new SettArg_UFT空数据检查_Response { CheckFlag = hasRow ? '0' : '1' };
                    break;
                case SettArg_清算批次业务控制查询_Func f:
                    f.RecvUnpacker = new UnPacker(BatchControl
                        .Where(row => row.GetValueOrDefault("batch_no") == f.Request.BatchNo.ToString() && row.GetValueOrDefault("flow_kind") == f.Request.FlowBusinKind)
                        .ToList());
                    break;
                case SettArg_清算UFT清理配置查询_Func f:
                    f.ResponseCollection.AddRange(UftCleanConfig
                        .Where(config => config.FlowId == f.Request.FlowId)
                        .Select(config => new SettArg_清算UFT清理配置查询_Response { TableName = config.TableName, DeleteFlag = config.DeleteFlag }));
                    break;
                case SettUft_SysInitSerialCounterResetFunc f:
                    UftNode node = FindNode(f);
                    if (node != null)
                    {
                        foreach (string counter in node.SerialCounters.Keys.ToList())
                        {
                            node.SerialCounters[counter] = 0;
                        }
                    }
                    break;
                case SettUft_TableTruncateFunc f:
                    FindTable(f, f.Request.TableName)?.Clear();
                    break;
                case SettUft_TableMaxIndexGetFunc f:
                    List<int?> table = FindTable(f, f.Request.TableName);
                    if (table != null)
                    {
                        f.Response = new SettUft_TableMaxIndexGetResponse { MaxIndex = table.FindLastIndex(row => row != null) + 1 };
                    }
                    break;
                case SettUft_系统管理_清除当前批次数据预处理_Func f:
                    if (FindTable(f, f.Request.TableName) != null)
                    {
                        openClears[(NodeIdOf(f), f.Request.TableName)] = f.Request.BatchNo;
                    }
                    break;
                case SettUft_系统管理_清除当前批次数据_Func f:
                    ClearBatchRows(f);
                    break;
                case SettUft_系统管理_清除当前批次数据结束处理_Func f:
                    openClears.Remove((NodeIdOf(f), f.Request.TableName));
                    break;
                case SettArg_SysInitFunc f:
                    if (f.Request.PrevDate != CurrentDate)
                    {
                        Fail(f, -1, "上一清算日期[" + f.Request.PrevDate + "]不是当前清算日期[" + CurrentDate + "]");
                        break;
                    }
                    MarkInited(SettArgInitedParts, f.Request.InitDate, f.Request.Pos);
                    if (!InitedDates.Contains(f.Request.InitDate))
                    {
                        InitedDates.Add(f.Request.InitDate);
                    }
                    break;
                case Secu.SettArg_SysInitFunc f:
                    MarkInited(SecuArgInitedParts, f.Request.InitDate, f.Request.Pos);
                    break;
                case Secu.SettArg_在途数据清理_Func f:
                    InTransit.RemoveAll(record => record.Pos == f.Request.Pos && record.BatchNo == f.Request.BatchNo);
                    break;
                case Secu.SettArg_业务配置统计信息补全_Func _:
                    break;
                case SettArg_清算日期更新_Func f:
                    if (f.Request.InitDate != CurrentDate)
                    {
                        Fail(f, -1, "清算日期[" + f.Request.InitDate + "]不是当前清算日期[" + CurrentDate + "]");
                        break;
                    }
                    CurrentDate = f.Request.TargetInitDate;
                    break;
                default:
                    throw new NotSupportedException("清算后台替身未提供功能 " + func.GetType().FullName);
            }
        }

        /// <summary>
        /// 下一交易日：跳过周六、周日与节假日
        /// </summary>
        void NextInitDateGet(NextInitDateGetFunc f)
        {
            if (!DateTime.TryParseExact(f.Request.InitDate.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                Fail(f, -1, "日期[" + f.Request.InitDate + "]不是 yyyymmdd 格式");
                return;
            }
            int nextDate;
            do
            {
                date = date.AddDays(1);
                nextDate = date.Year * 10000 + date.Month * 100 + date.Day;
            }
            while (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday || Holidays.Contains(nextDate));
            f.Response = new NextInitDateGetResponse { NextTradeDate = nextDate };
        }

        /// <summary>
        /// 清除进行中批次在 (BeginIndex, EndIndex] 序号段内的行
        /// </summary>
        void ClearBatchRows(SettUft_系统管理_清除当前批次数据_Func f)
        {
            List<int?> rows = FindTable(f, f.Request.TableName);
            if (rows == null)
            {
                return;
            }
            if (!openClears.TryGetValue((NodeIdOf(f), f.Request.TableName), out int batchNo))
            {
                Fail(f, -1, "表[" + f.Request.TableName + "]没有进行中的批次数据清除");
                return;
            }
            for (int i = f.Request.BeginIndex; i < f.Request.EndIndex && i < rows.Count; i++)
            {
                if (rows[i] == batchNo)
                {
                    rows[i] = null;
                }
            }
        }

        static void MarkInited(Dictionary<int, SortedSet<int>> initedParts, int initDate, int pos)
        {
            if (!initedParts.TryGetValue(initDate, out SortedSet<int> parts))
            {
                parts = new SortedSet<int>();
                initedParts.Add(initDate, parts);
            }
            parts.Add(pos);
        }

        static int NodeIdOf(T2FuncBase func)
        {
            return func.GetSendESB(null).GetTag(46).Value;
        }

        UftNode FindNode(T2FuncBase func)
        {
            if (!Nodes.TryGetValue(NodeIdOf(func), out UftNode node))
            {
                Fail(func, -1, "清算节点[" + NodeIdOf(func) + "]不存在");
            }
            return node;
        }

        List<int?> FindTable(T2FuncBase func, string tableName)
        {
            UftNode node = FindNode(func);
            if (node == null)
            {
                return null;
            }
            if (!node.Tables.TryGetValue(tableName, out List<int?> rows))
            {
                Fail(func, -1, "清算节点[" + NodeIdOf(func) + "]没有表[" + tableName + "]");
            }
            return rows;
        }

        static void Fail(T2FuncBase func, int returnCode, string errorInfo)
        {
            func.ReturnCode = returnCode;
            func.ErrorInfo = errorInfo;
            func.ErrorPathInfo = "SettBackEnd." + func.GetType().Name;
        }
    }
}
