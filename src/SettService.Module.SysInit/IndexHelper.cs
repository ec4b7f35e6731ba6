/*
 * Supports splitting a system table into index chunks. GetSystemTableMaxIndex asks the service for
 * the table's largest index, and PrepareIndexList turns such a maximum into a list of chunk
 * boundaries.
 */
using System.Collections.Generic;

using SettService.Serialization;
using SettService.Flow;
using SettService.Node;
using SettService.Module.Pub.Sys;
using SettService.Net.T2;
using SettService.SDK.Pub;

namespace SettService.Module.SysInit
{
    /// <summary>
    /// 系统表序号处理
    /// </summary>
    internal class IndexHelper
    {
        /// <summary>
        /// 只用来检查ESB返回值，不用于判断业务逻辑
        /// </summary>
        public static bool GetSystemTableMaxIndex(ISubFlow subFlow, string tableName, int settNodeId, out int maxIndex)
        {
            SettUft_TableMaxIndexGetFunc func = new SettUft_TableMaxIndexGetFunc();
            // subFlow is used without a null check for the owner, the T2 context and PubInfo.
            func.Owner = subFlow.Info;
            func.TimeOut = 30000;
            func.Request.TableName = tableName;
            // The node id goes into tag 46 of the outgoing message before Execute, so it is sent
            // with the request.
            func.GetSendESB(subFlow.FlowContext.T2Context).GetTag(46).SetInt(settNodeId);
            func.Execute(subFlow.FlowContext.T2Context, subFlow.FlowContext.PubInfo);
            if (func.ReturnCode == 0)
            {
                maxIndex = func.Response.MaxIndex;
                return true;
            }
            // A failed call reports 0 as the maximum.
            maxIndex = 0;
            return false;
        }

        /// <summary>
        /// Builds ascending boundaries from 0 in steps of span, with the last one clamped to
        /// maxIndex. For example, maxIndex 2500 with span 1000 gives 0, 1000, 2000, 2500.
        /// </summary>
        public static void PrepareIndexList(List<int> indexList, int maxIndex, int span = 1000)
        {
            indexList.Clear();
            indexList.Add(0);
            // A maxIndex of zero or less leaves the list as just 0.
            if (maxIndex > 0)
            {
                for (int start = 0; start < maxIndex; )
                {
                    start += span;
                    // Stopping here keeps boundaries from passing maxIndex, and an exact multiple
                    // adds maxIndex once: 2000 gives 0, 1000, 2000.
                    if (start >= maxIndex)
                    {
                        indexList.Add(maxIndex);
                        break;
                    }
                    indexList.Add(start);
                }
            }
        }
    }
}
