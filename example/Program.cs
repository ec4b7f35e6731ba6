// 示例宿主：读设置文件，建清算后台与流程引擎替身，安装 ModuleEntry，运行 SysInit 流程，再打印清算后台摘要。
// 用法：dotnet run --project example -- example/sysinit.json [TargetInitDate]
using System;
using System.Collections.Generic;
using System.Linq;
using SettService.Flow;
using SettService.Module.Pub.Sys;
using SettService.Net.T2;

namespace SettService.Module.SysInit.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("用法：example <设置文件> [TargetInitDate]");
                return 2;
            }
            // The back end is taken from the same settings object that is handed to the engine,
            // and the summary printed at the end reads from it.
            HostSettings settings = HostSettings.Load(args[0]);
            SettBackEnd backEnd = settings.BackEnd;
            var engine = new FlowEngine(settings, Console.Out);
            engine.Install(new ModuleEntry());

            // The optional second argument goes through int.Parse, so "5" becomes
            // {"TargetInitDate": 5}. A non-numeric value throws before the flow runs, and with no
            // second argument the flow gets "{}".
            string startData = args.Length > 1 ? "{\"TargetInitDate\": " + int.Parse(args[1]) + "}" : "{}";
            FlowRun run = engine.RunFlow(ModuleEntry.CurrentFlow, startData);

            // A null result means the container holds no list of this type, so the cache line is
            // skipped.
            var acctCache = run.Flow.ObjectContainer.GetObject<List<SettAcctController>>();
            if (acctCache != null)
            {
                Console.WriteLine("== 清算账号缓存：{0}", string.Join("; ", acctCache.Select(acct => "自定义配置 " + acct.CustomConfig)));
            }

            Console.WriteLine("== 清算后台");
            Console.WriteLine("  当前清算日期：{0}", backEnd.CurrentDate);
            Console.WriteLine("  已初始化日期：{0}", string.Join(", ", backEnd.InitedDates));
            foreach (var node in backEnd.Nodes)
            {
                // Each table counts only its non-null rows, and serial counters print as key=value
                // pairs.
                Console.WriteLine("  节点 {0}：表 {1}；计数器 {2}", node.Key,
                    string.Join(", ", node.Value.Tables.Select(table => table.Key + " " + table.Value.Count(row => row != null) + " 行")),
                    string.Join(", ", node.Value.SerialCounters.Select(counter => counter.Key + "=" + counter.Value)));
            }
            Console.WriteLine("  在途数据：{0} 条", backEnd.InTransit.Count);
            Console.WriteLine("  交易日状态：{0}", string.Join(", ", backEnd.TradeDateStatus.Select(status => status.Key + "=" + status.Value)));
            // The flow's result is not checked, so the exit code is 0 after any completed run and
            // 2 only for missing arguments.
            return 0;
        }
    }
}
