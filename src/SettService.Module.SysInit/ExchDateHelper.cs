/*
 * Wraps two remote trade-date service calls made over a T2 context. GetNextTradeDate asks for the
 * next trade date after a reference date and exchange type, and UpdateStatus sets the treatment
 * flag for a date, finance type and exchange type. Both build a request, set a 60-second timeout,
 * execute it and count only a ReturnCode of 0 as success.
 */
using System.Data;

using SettService.Serialization;
using SettService.Log;
using SettService.Flow;
using SettService.Node;
using SettService.Module.Pub.Sys;
using SettService.Net.T2;
using SettService.SDK.Pub;
using SettService.SDK.UF20;

namespace SettService.Module.SysInit
{
    /// <summary>
    /// 交易日期管理
    /// </summary>
    internal static class ExchDateHelper
    {
        /// <summary>
        /// 【交易日、结算日状态查询】交易日推算
        /// </summary>
        public static bool GetNextTradeDate(IT2Context t2Context, IFlowContext flow, int initDate, string exchType, out int targetDate)
        {
            // targetDate is zeroed first so the out value is defined even when the call fails.
            targetDate = 0;
            // 【交易日、结算日状态查询】交易日推算
            NextInitDateGetFunc func = new NextInitDateGetFunc();
            func.Owner = flow;
            func.TimeOut = 60000;								// 超时时间
            func.Request.InitDate = initDate;			            // 开始参考日期
            func.Request.ExchangeType = exchType;			// 交换类型
            // The second argument is null here, while UpdateStatus passes the sub-flow's PubInfo.
            func.Execute(t2Context, null);
            if (func.ReturnCode == 0)
            {
                targetDate = func.Response.NextTradeDate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 【交易日、结算日状态修改】
        /// </summary>
        public static bool UpdateStatus(IT2Context t2Context, ISubFlow subFlow, int initDate, char financeType, string exchType, char treatFlag)
        {
            // 【交易日、结算日状态修改】
            ExchDateStatusUpdateFunc func = new ExchDateStatusUpdateFunc();
            // subFlow may be null; the owner and the PubInfo argument to Execute are then both
            // null.
            func.Owner = subFlow == null ? null : subFlow.Info;
            func.TimeOut = 60000;								//超时时间
            func.Request.InitDate = initDate;						// 初始化日期
            func.Request.FinanceType = financeType;					//金融分类
            func.Request.ExchangeType = exchType;					//交易所类型
            func.Request.TreatFlag = treatFlag;					//处理标志
            func.Execute(t2Context, subFlow == null ? null : subFlow.FlowContext.PubInfo);
            // Only the return code is checked; no response field is read.
            return (func.ReturnCode == 0);
        }
    }
}
