/*
 * Clears settlement node tables for a new init date through staged batches of requests, each
 * addressed with Param.SettNodeId in tag 46 of its outgoing ESB message. PrepareFuncList first
 * runs a configuration query synchronously and sorts the returned tables into one list to truncate
 * and one to clear batch data from; the stage delegates registered afterwards read those two
 * lists. Stage 30 resets the serial counters and truncates tables, stage 31 runs a prepare call
 * per table and then splits its index range into chunked clear requests, and stage 32 sends one
 * finishing request per table.
 */
using SettService.Flow;
using SettService.Net.T2;
using SettService.Node;
using SettService.SDK.Pub;
using SettService.Module.Pub.Sys;
using System.Collections.Generic;
using System;

namespace SettService.Module.SysInit
{
    class SubFlow_SettUFTInit : SubFlow_BatchDealFuncMultiStage
    {
        private const int MAX_THREAD_NUM_PER_NODE = 16;

        private IReadOnlyList<ISettNodeInfo> settNodeList;
        private ISettNodeInfo firstSettNode;

        /// <summary>
        /// Filled by PrepareFuncList: truncateTableConfig from rows with DeleteFlag '1' feeds stage
        /// 30, and deleteBatchTableConfig from rows with DeleteFlag '2' feeds stages 31 and 32.
        /// </summary>
        private List<SettArg_清算UFT清理配置查询_Response> truncateTableConfig;
        private List<SettArg_清算UFT清理配置查询_Response> deleteBatchTableConfig;

        public SubFlowParam Param { get; private set; }

        public SysConfig SysConfigProvider { get; private set; }
        public SysNode SysNodeProvider { get; private set; }

        public SubFlow_SettUFTInit(IFlowContext context, ISubFlowInfo subFlowInfo)
            : base(context, subFlowInfo)
        {
            settNodeList = context.SettNodeService.GetAllValidNodeList();
            // Requires at least one valid node; indexing an empty list fails here, during
            // construction.
            firstSettNode = settNodeList[0];

            truncateTableConfig = new List<SettArg_清算UFT清理配置查询_Response>();
            deleteBatchTableConfig = new List<SettArg_清算UFT清理配置查询_Response>();

            Param = context.JsonContext.Deserialize<SubFlowParam>(subFlowInfo.Param);
            SysConfigProvider = context.ObjectContainer.GetObject<SysConfig>();
            SysNodeProvider = context.ObjectContainer.GetObject<SysNode>();

            ShowStageLog = false;
        }

        protected override void PrepareFuncList()
        {
            var uftArgFunc = new SettArg_清算UFT清理配置查询_Func();
            uftArgFunc.Owner = Info;
            uftArgFunc.TimeOut = 120000;
            uftArgFunc.Request.FlowId = FlowContext.FlowId;
            uftArgFunc.Request.SettBatchNo = FlowContext.BatchNo;
            // Runs immediately rather than as a staged request, because the table lists must be
            // known before the stage delegates use them; a nonzero ReturnCode raises an error and
            // no stage is registered.
            uftArgFunc.Execute(FlowContext.T2Context, FlowContext.PubInfo);
            if (uftArgFunc.ReturnCode != 0)
            {
                RaiseError();
                return;
            }

            // A null response collection leaves both lists empty, so the truncate, clear and
            // finish stages queue no requests; rows with any DeleteFlag other than '1' or '2' are
            // ignored.
            if (uftArgFunc.ResponseCollection != null)
            {
                foreach (var item in uftArgFunc.ResponseCollection)
                {
                    if (item.DeleteFlag == '1')
                    {
                        truncateTableConfig.Add(item);
                    }
                    else if (item.DeleteFlag == '2')
                    {
                        deleteBatchTableConfig.Add(item);
                    }
                }
            }


            // Stage 30 is registered twice, once for the serial counter reset and once for
            // truncation, and each delegate adds its own list.
            AddFuncAction(30, "第3阶段功能", delegate(int stage)
                {
                    List<T2FuncBase> funcList = new List<T2FuncBase>();
                    var serialCounterResetFunc = new SettUft_SysInitSerialCounterResetFunc();
                    serialCounterResetFunc.Owner = Info;
                    serialCounterResetFunc.TimeOut = 300000;
                    serialCounterResetFunc.Request.InitDate = Param.TargetInitDate;
                    serialCounterResetFunc.Request.SettSystemType = FlowContext.SettSystemType;
                    serialCounterResetFunc.Request.SettSystemMode = FlowContext.SettSystemMode;
                    serialCounterResetFunc.GetSendESB(FlowContext.T2Context).GetTag(46).SetInt(Param.SettNodeId, 0);
                    funcList.Add(serialCounterResetFunc);

                    AddFuncList(stage, funcList);
                }
            );

            AddFuncAction(30, "清空表", delegate(int stage)
                {
                    List<T2FuncBase> funcList = new List<T2FuncBase>();
                    foreach (var item in truncateTableConfig)
                    {
                        var truncateTableFunc = new SettUft_TableTruncateFunc();
                        truncateTableFunc.Owner = Info;
                        truncateTableFunc.TimeOut = 120000;
                        truncateTableFunc.Request.TableName = item.TableName;
                        truncateTableFunc.GetSendESB(FlowContext.T2Context).GetTag(46).SetInt(Param.SettNodeId, 0);
                        funcList.Add(truncateTableFunc);
                    }

                    AddFuncList(stage, funcList);
                });

            AddFuncAction(31, "清除本批次数据", delegate(int stage)
                {
                    // Chunk size is at least 2000: a piece size of 500 gives 2000, while 5000
                    // stays 5000.
                    int requestNum = Math.Max(FlowContext.SubFlowSinglePieceSize, 2000);
                    List<T2FuncBase> funcList = new List<T2FuncBase>();
                    foreach (var item in deleteBatchTableConfig)
                    {
                        var prepareFunc = new SettUft_系统管理_清除当前批次数据预处理_Func();
                        prepareFunc.Owner = Info;
                        prepareFunc.TimeOut = 120000;
                        prepareFunc.Request.InitDate = FlowContext.InitDate;
                        prepareFunc.Request.BatchNo = FlowContext.BatchNo;
                        prepareFunc.Request.TableName = item.TableName;
                        prepareFunc.Request.RequestNum = requestNum;
                        prepareFunc.GetSendESB(FlowContext.T2Context).GetTag(46).SetInt(Param.SettNodeId, 0);
                        // The prepare call executes synchronously per table before its chunk
                        // requests are built; on failure the delegate returns before AddFuncList,
                        // so none of the requests already built in this stage are queued.
                        prepareFunc.Execute(FlowContext.T2Context, FlowContext.PubInfo);
                        if (prepareFunc.ReturnCode != 0)
                        {
                            RaiseError();
                            return;
                        }

                        List<int> IndexList = new List<int>();
                        int maxIndex = 0;
                        // The table's maximum index on Param.SettNodeId is what PrepareIndexList
                        // turns, together with requestNum, into the list of boundaries used below.
                        if (!IndexHelper.GetSystemTableMaxIndex(this, item.TableName, Param.SettNodeId, out maxIndex))
                        {
                            RaiseError();
                            return;
                        }
                        IndexHelper.PrepareIndexList(IndexList, maxIndex, requestNum);

                        // One request per adjacent pair of boundaries: boundaries 0, 2000, 4000
                        // give two requests, IndexNo 0 covering 0 to 2000 and IndexNo 1 covering
                        // 2000 to 4000; a list with fewer than two entries gives none.
                        for (int i = 0; i < IndexList.Count - 1; i++)
                        {
                            var clearBatchDataFunc = new SettUft_系统管理_清除当前批次数据_Func();
                            clearBatchDataFunc.Owner = Info;
                            clearBatchDataFunc.FlowId = Info.FlowId;
                            clearBatchDataFunc.SubFlowId = Info.SubFlowId;
                            clearBatchDataFunc.TimeOut = 120000;
                            // These requests use FlowContext.InitDate, not the
                            // Param.TargetInitDate that the stage-30 counter reset sends.
                            clearBatchDataFunc.Request.InitDate = FlowContext.InitDate;
                            clearBatchDataFunc.Request.BatchNo = FlowContext.BatchNo;
                            clearBatchDataFunc.Request.TableName = item.TableName;
                            clearBatchDataFunc.Request.IndexNo = i;
                            clearBatchDataFunc.Request.BeginIndex = IndexList[i];
                            clearBatchDataFunc.Request.EndIndex = IndexList[i+1];
                            clearBatchDataFunc.GetSendESB(FlowContext.T2Context).GetTag(46).SetInt(Param.SettNodeId, 0);
                            funcList.Add(clearBatchDataFunc);
                        }
                    }

                    AddFuncList(stage, funcList);
                });

            AddFuncAction(32, "清除本批次数据结束处理", delegate(int stage)
            {
                List<T2FuncBase> funcList = new List<T2FuncBase>();
                // One finishing request per table in deleteBatchTableConfig, however many chunk
                // requests stage 31 built for it.
                foreach (var item in deleteBatchTableConfig)
                {
                    var clearBatchDataFinishFunc = new SettUft_系统管理_清除当前批次数据结束处理_Func();
                    clearBatchDataFinishFunc.Owner = Info;
                    clearBatchDataFinishFunc.TimeOut = 120000;
                    clearBatchDataFinishFunc.Request.InitDate = FlowContext.InitDate;
                    clearBatchDataFinishFunc.Request.BatchNo = FlowContext.BatchNo;
                    clearBatchDataFinishFunc.Request.TableName = item.TableName;
                    clearBatchDataFinishFunc.GetSendESB(FlowContext.T2Context).GetTag(46).SetInt(Param.SettNodeId, 0);
                    funcList.Add(clearBatchDataFinishFunc);
                }

                AddFuncList(stage, funcList);
            });
        }

        /// <summary>
        /// Extends the shared parameters with the node id that every request in this subflow writes
        /// into tag 46.
        /// </summary>
        public class SubFlowParam : SysInitSubFlowParam
        {
            public int SettNodeId { get; set; }

            /// <summary>
            /// Copies the three inherited fields only; SettNodeId keeps whatever value it already
            /// had.
            /// </summary>
            public void CopyFrom(SysInitSubFlowParam param)
            {
                InitDate = param.InitDate;
                TargetInitDate = param.TargetInitDate;
                IsInited = param.IsInited;
            }
        }
    }
}
