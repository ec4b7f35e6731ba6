/*
 * Checks system and in-memory clearing licenses before a clearing date is initialised. When a
 * license is expired, missing or short on nodes, it holds the sub-flow for a computed number of
 * seconds before letting it continue. The static Check makes the same remote license calls but
 * only turns each finding into a FlowCheckResult. StartInternal instead writes findings to the
 * log, merges the waits into totalWaitSeconds and then sleeps. GetWaitTimeFromExpiredDays is the
 * shared rule that maps days past expiry to seconds, and Progress and CustomFormattedData read the
 * countdown fields that StartInternal updates while it waits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SettService.Flow;
using SettService.Log;
using SettService.Net.T2;
using SettService.Node;
using SettService.SDK.Pub;
using SettService.SDK.Secu;
using SettService.SDK.UF20;

namespace SettService.Module.SysInit
{
    /// <summary>
    /// 许可证校验，许可证超期或不满足要求时，等待一段时间后继续
    /// </summary>
    internal class SubFlow_许可证校验 : SubFlowBase
    {
        /// <summary>
        /// Set only after every license call in StartInternal has returned 0. Until then Progress
        /// reports 0 and CustomFormattedData is empty, so an early error return leaves both at
        /// their starting values.
        /// </summary>
        bool licenseFetched;
        /// <summary>
        /// Seconds StartInternal will sleep. It takes the larger of the system-license,
        /// in-memory-license and expiry-date waits, and gains a further 600 for a missing license
        /// or too many nodes.
        /// </summary>
        int totalWaitSeconds;
        /// <summary>
        /// Wall-clock seconds since the wait began, refreshed every two seconds by the loop at the
        /// end of StartInternal.
        /// </summary>
        int waitedSeconds;

        /// <summary>
        /// Deserialised from the sub-flow's JSON parameter in the constructor. Its TargetInitDate
        /// drives the license requests and the expiry arithmetic in StartInternal.
        /// </summary>
        public SysInitSubFlowParam Param { get; private set; }

        /// <summary>
        /// Fraction of the wait already spent: with 600 total and 150 waited it is 0.25. A run that
        /// needs no wait reports 1 as soon as the licenses have been fetched.
        /// </summary>
        public override double Progress
        {
            get
            {
                if (!this.licenseFetched)
                {
                    return 0.00;
                }

                // A zero total means there was nothing to wait for, which also keeps the division
                // below from dividing by zero.
                if (this.totalWaitSeconds > 0)
                {
                    return this.waitedSeconds * 1.00 / this.totalWaitSeconds;
                }
                else
                {
                    return 1.00;
                }
            }
        }

        /// <summary>
        /// This sub-flow has no structured data of its own, so it reports an empty JSON object.
        /// </summary>
        public override string CustomData
        {
            get
            {
                return "{}";
            }
        }

        /// <summary>
        /// Readable countdown for the wait. Example: a total of 600 and 450 waited gives 150
        /// remaining seconds.
        /// </summary>
        public override string CustomFormattedData
        {
            get
            {
                if (!this.licenseFetched)
                {
                    return string.Empty;
                }

                // The loop exits only after waitedSeconds reaches or passes the total, so the
                // remainder can turn negative and is clamped to 0 below.
                int remianSeconds = this.totalWaitSeconds - this.waitedSeconds;

                var sb = new StringBuilder();
                sb.Append("等待剩余");
                sb.Append(remianSeconds > 0 ? remianSeconds : 0);
                sb.Append("秒");

                return sb.ToString();
            }
        }

        bool isBusinDeploy_Secu;

        /// <summary>
        /// Starts with no license data and no wait, then reads the parameter and the deployment
        /// flag that StartInternal depends on.
        /// </summary>
        public SubFlow_许可证校验(IFlowContext context, ISubFlowInfo subFlowInfo)
            : base(context, subFlowInfo)
        {
            this.licenseFetched = false;
            this.totalWaitSeconds = 0;
            this.waitedSeconds = 0;

            // The sub-flow's Param string is JSON, read through the context's JSON helper into
            // SysInitSubFlowParam.
            this.Param = context.JsonContext.Deserialize<SysInitSubFlowParam>(subFlowInfo.Param);

            this.isBusinDeploy_Secu = false;
            // Scans the configured flows once and stops at the first entry whose FlowId is
            // SecuDataSync.
            foreach (IFlowConfigInfo config in context.ConfigInfo.FlowConfigProvider.GetAllFlowConfigInfoList())
            {
                //部署了SecuDataSync
                if (config.FlowId == "SecuDataSync")
                {
                    this.isBusinDeploy_Secu = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Maps days past expiry to a wait, using bands in minutes: up to 30 days waits 10; 31–50
        /// adds one minute per day beyond 30; 51–90 waits 30; 91–120 adds one minute per day beyond
        /// 90; anything above waits 60. The bands join without jumps (50 gives 30, 120 gives 60).
        /// Example: 40 days gives 20 minutes, or 1200 seconds. Zero or negative input falls in the
        /// first band, so the result is never below 600.
        /// </summary>
        private static int GetWaitTimeFromExpiredDays(int expiredDays)
        {
            int waitMinutes = 0;

            if (expiredDays <= 30)
            {
                waitMinutes = 10;
            }
            else if (expiredDays > 30 && expiredDays <= 50)
            {
                waitMinutes = 10 + expiredDays - 30;
            }
            else if (expiredDays > 50 && expiredDays <= 90)
            {
                waitMinutes = 30;
            }
            else if (expiredDays > 90 && expiredDays <= 120)
            {
                waitMinutes = 30 + expiredDays - 90;
            }
            else
            {
                waitMinutes = 60;
            }

            // The bands are in minutes, while every caller works in seconds.
            return waitMinutes * 60;
        }

        /// <summary>
        /// 清算前的检查
        /// 清算流程可以主动调用（比如批量初始化检查）
        /// </summary>
        public static void Check(
            IFlowContext flow,
            List<IFlowCheckResult> checkResultList,
            int targetInitDate)
        {
            // Fills checkResultList and never sleeps. A failed license call becomes a result
            // rather than an exception. Each result carries the flow id and empty sub-flow fields,
            // and the wait computed here only goes to the log.
            int waitTimeSeconds = 0;

            bool isStandard = SettSystemMode.IsStandard(flow.SettSystemMode);

            //有的环境没有部署清算功能，优先获取流程列表。只有标准单元才会检查许可证
            bool have勾兑 = ModuleEntry.HaveFlow_Sysclear(flow.ConfigInfo);
            // Recomputed here because Check is static and cannot read the instance field that the
            // constructor sets.
            bool isBusinDeploy_Secu = false;
            foreach (IFlowConfigInfo config in flow.ConfigInfo.FlowConfigProvider.GetAllFlowConfigInfoList())
            {
                //部署了SecuDataSync
                if (config.FlowId == "SecuDataSync")
                {
                    isBusinDeploy_Secu = true;
                    break;
                }
            }
            // License ids parsed from the system check's warning lines. The in-memory check later
            // drops expiry rows for these ids.
            var warnLimitedLicenseIdSet = new SortedSet<int>();
            string errorInfo = string.Empty;

            // The system license path runs only for standard mode, a mode other than '2' and an
            // existing clearing flow. Outside it, the only date rule checked is that the target
            // date is not earlier than the current clearing date.
            if (isStandard && flow.SettSystemMode != '2' && have勾兑)
            {
                // Default wait in minutes when the system check warns but ValidDays is not
                // negative.
                int flagTimeMinutes = 10;
                var systemLicenseCheck_func = new SystemLicenseCheckFunc();
                // Here the owner is the flow context itself, while StartInternal passes this.Info.
                systemLicenseCheck_func.Owner = flow;
                systemLicenseCheck_func.TimeOut = 5 * 60 * 1000;
                systemLicenseCheck_func.Request.InitDate = targetInitDate;
                systemLicenseCheck_func.Execute(flow.T2Context, flow.PubInfo);
                // A failed call becomes one result holding the return code, the error text and the
                // error path, and no wait is computed.
                if (systemLicenseCheck_func.ReturnCode != 0)
                {
                    //记录处理结果
                    var fcr = new FlowCheckResult();
                    fcr.FlowId = flow.FlowId;
                    fcr.SubFlowId = string.Empty;
                    fcr.SubFlowCaption = string.Empty;
                    fcr.ErrorNo = systemLicenseCheck_func.ReturnCode;
                    fcr.ErrorInfo = "系统许可证检查失败：" + systemLicenseCheck_func.ErrorInfo + " 错误路径：" + systemLicenseCheck_func.ErrorPathInfo;
                    checkResultList.Add(fcr);
                }
                else
                {
                    if (systemLicenseCheck_func.Response != null)
                    {
                        // Warn type '1' is the only response that sets a wait. Any other warn type
                        // only reports its remark lines.
                        if (systemLicenseCheck_func.Response.WarnType == '1')
                        {
                            var extractNum = -1;
                            var splitIndex = -1;
                            var licenseId = 0;
                            // Remark holds one finding per line. Empty entries are removed by the
                            // split, and blank-only lines are skipped below.
                            foreach (string remark in systemLicenseCheck_func.Response.Remark.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (!string.IsNullOrWhiteSpace(remark))
                                {
                                    // A line names a license id when it contains 超过增值编号为 followed
                                    // later by 的业务许可证到期日, and the text between the two markers is
                                    // the id. The first marker is 7 characters long, so the
                                    // Substring starts at extractNum + 7 and runs for splitIndex -
                                    // extractNum - 7 characters.
                                    extractNum = remark.IndexOf("超过增值编号为");
                                    if (extractNum > 0)
                                    {
                                        splitIndex = remark.IndexOf("的业务许可证到期日", extractNum + 8);
                                        if (splitIndex > 0)
                                        {
                                            // TryParse writes 0 when the text is not a number, and
                                            // only positive ids are added to the set.
                                            int.TryParse(remark.Substring(extractNum + 7, splitIndex - extractNum - 7), out licenseId);

                                            if (licenseId > 0)
                                            {
                                                warnLimitedLicenseIdSet.Add(licenseId);
                                            }
                                        }
                                    }

                                    //记录处理结果
                                    var fcr = new FlowCheckResult();
                                    fcr.FlowId = flow.FlowId;
                                    fcr.SubFlowId = string.Empty;
                                    fcr.SubFlowCaption = string.Empty;
                                    fcr.ErrorNo = -210;
                                    fcr.ErrorInfo = remark.Trim();
                                    checkResultList.Add(fcr);
                                }
                            }
                            // A ValidDays of 0 or more waits the 10-minute default, while a
                            // negative value counts as days past expiry. Example: -40 becomes 40
                            // days, which waits 1200 seconds.
                            if (systemLicenseCheck_func.Response.ValidDays == 0)
                            {
                                waitTimeSeconds = flagTimeMinutes * 60;
                            }
                            else if (systemLicenseCheck_func.Response.ValidDays < 0)
                            {
                                waitTimeSeconds = GetWaitTimeFromExpiredDays(Math.Abs(systemLicenseCheck_func.Response.ValidDays));
                            }
                            else
                            {
                                waitTimeSeconds = flagTimeMinutes * 60;
                            }
                        }
                        else
                        {
                            //记录处理结果
                            foreach (string remark in systemLicenseCheck_func.Response.Remark.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (!string.IsNullOrWhiteSpace(remark))
                                {
                                    var fcr = new FlowCheckResult();
                                    fcr.FlowId = flow.FlowId;
                                    fcr.SubFlowId = string.Empty;
                                    fcr.SubFlowCaption = string.Empty;
                                    fcr.ErrorNo = -210;
                                    fcr.ErrorInfo = remark.Trim();
                                    checkResultList.Add(fcr);
                                }
                            }
                        }
                    }
                }

                // The wait is only logged here, and Check leaves the waiting to the sub-flow.
                if (waitTimeSeconds > 0)
                {
                    //记录等待信息
                    ILogObject log = LogFactory.CreateNewLog(LogId.System);
                    log.Level = LogLevel.Info;
                    log.Category = LogCategory.FlowExec;
                    log.Provider = "许可证校验";
                    log.Stage = "Check";
                    log.FlowInfo = flow.ConfigInfo;
                    log.Content = "集中交易许可证检查等待时间" + waitTimeSeconds.ToString();
                    flow.LogContext.WriteLog(log);
                }

                //目标日期大于当前清算日，检查是否已完成当前清算日
                if (targetInitDate > flow.InitDate
                    && !ModuleEntry.CheckCurrDateFlowFinished(flow.InitDate, flow.ConfigInfo, flow.T2Context, flow.PubInfo, out errorInfo))
                {
                    FlowCheckResult fcr = new FlowCheckResult();
                    fcr.FlowId = flow.FlowId;
                    fcr.SubFlowId = string.Empty;
                    fcr.SubFlowCaption = string.Empty;
                    fcr.ErrorInfo = errorInfo;
                    checkResultList.Add(fcr);
                }

                // Only a Failed status from the target date's init check is reported, and any
                // other status passes.
                if (ModuleEntry.CheckSysInitStatus(
                    targetInitDate,
                    flow.ConfigInfo,
                    flow.T2Context,
                    flow.PubInfo,
                    out errorInfo) == SysInitStatusCheckResult.Failed)
                {
                    FlowCheckResult fcr = new FlowCheckResult();
                    fcr.FlowId = flow.FlowId;
                    fcr.SubFlowId = string.Empty;
                    fcr.SubFlowCaption = string.Empty;
                    fcr.ErrorInfo = errorInfo;
                    checkResultList.Add(fcr);
                }
            }
            else if (targetInitDate < flow.InitDate)
            {
                FlowCheckResult fcr = new FlowCheckResult();
                fcr.FlowId = flow.FlowId;
                fcr.SubFlowId = string.Empty;
                fcr.SubFlowCaption = string.Empty;
                fcr.ErrorInfo = "目标日期" + targetInitDate.ToString() + "小于当前清算日期" + flow.InitDate.ToString();
                checkResultList.Add(fcr);
            }

            #region 检查内存清算业务许可证
            // The in-memory clearing checks run whenever SecuDataSync is deployed, regardless of
            // the mode and of the system license path.
            if (isBusinDeploy_Secu)
            {
                // 业务配置统计作业，方便添加征费计费投资者组记录的，上线类型IPO，新券，可转股等数据
                var settlicenseinfosync_func = new SettService.SDK.Secu.SettArg_业务配置统计信息补全_Func();
                settlicenseinfosync_func.Owner = flow;
                settlicenseinfosync_func.TimeOut = 180000;
                settlicenseinfosync_func.Request.InitDate = flow.InitDate;
                settlicenseinfosync_func.Request.ExecuteDate = flow.ExecuteDate;
                settlicenseinfosync_func.Request.BatchNo = flow.BatchNo;
                settlicenseinfosync_func.Request.FlowId = flow.FlowId;
                settlicenseinfosync_func.Request.SettSystemMode = flow.SettSystemMode;
                settlicenseinfosync_func.Execute(flow.T2Context, flow.PubInfo);
            }

            // The license check sends the current and target dates and answers with rows, which
            // are read through RecvUnpacker.
            if (isBusinDeploy_Secu)
            {
                var settlicensecheck_func = new SettService.SDK.Secu.SettArg_清算业务许可证检查_Func();
                settlicensecheck_func.Owner = flow;
                settlicensecheck_func.TimeOut = 3 * 60 * 1000;
                settlicensecheck_func.Request.InitDate = flow.InitDate;
                settlicensecheck_func.Request.TargetInitDate = targetInitDate;
                settlicensecheck_func.Request.SettSystemMode = flow.SettSystemMode;
                settlicensecheck_func.Execute(flow.T2Context, flow.PubInfo);
                // As with the system check, a failed call becomes a single result with code, text
                // and error path.
                if (settlicensecheck_func.ReturnCode != 0)
                {
                    //记录处理结果
                    var fcr = new FlowCheckResult();
                    fcr.FlowId = flow.FlowId;
                    fcr.SubFlowId = string.Empty;
                    fcr.SubFlowCaption = string.Empty;
                    fcr.ErrorNo = settlicensecheck_func.ReturnCode;
                    fcr.ErrorInfo = "内存清算许可证检查失败：" + settlicensecheck_func.ErrorInfo + " 错误路径：" + settlicensecheck_func.ErrorPathInfo;
                    checkResultList.Add(fcr);
                }
                else
                {
                    IUnPacker unpacker = settlicensecheck_func.RecvUnpacker;
                    if (unpacker != null)
                    {
                        // Totals over all rows: the largest expiry in days among error type '3'
                        // rows, and the day counts from the two special negative file types.
                        int maxExpiredDays = 0;
                        int syncOrStockTradeList = 0;
                        int systemDate = 0;
                        // One builder is reused for every message and cleared before each one.
                        var sb = new StringBuilder();
                        Dictionary<int, SettLicenseCheckResult> resultList = new Dictionary<int, SettLicenseCheckResult>();
                        SettLicenseCheckResult result;
                        // Every field of a row is read and Next is called before any continue
                        // below, so skipping a row cannot stall the loop.
                        while (!unpacker.IsEOF)
                        {
                            int fileType = unpacker.GetInt("file_type");
                            int moduleId = unpacker.GetInt("module_id");
                            string moduleName = unpacker.GetStr("module_name");
                            char errorType = unpacker.GetChar("error_type");
                            int dateCount = unpacker.GetInt("date_count");
                            string remark = unpacker.GetStr("remark");
                            unpacker.Next();

                            // Rows with a date count of zero or less are ignored entirely.
                            if (dateCount > 0)
                            {
                                // File types -11 and -12 overwrite their totals, so the last such
                                // row wins. Other negative file types are dropped.
                                if (fileType < 0)
                                {
                                    //检查自然天文件错误，特殊的错误
                                    if (fileType == -11)
                                    {
                                        syncOrStockTradeList = dateCount;
                                    }
                                    else if (fileType == -12)
                                    {
                                        systemDate = dateCount;
                                    }
                                }
                                else
                                {
                                    // Expiry rows for ids already warned by the system check are
                                    // dropped here, so they add no message and do not raise
                                    // maxExpiredDays.
                                    if (errorType == '3' && warnLimitedLicenseIdSet.Contains(moduleId))
                                    {
                                        continue;
                                    }

                                    //有记录的话进行后续处理
                                    if (!resultList.TryGetValue(moduleId, out result))
                                    {
                                        result = new SettLicenseCheckResult();
                                        result.LicenseId = moduleId;
                                        result.LicenseName = moduleName;
                                        result.ErrorType = errorType;
                                        result.ExpiredDays = dateCount;
                                        resultList.Add(moduleId, result);
                                    }
                                    // Every kept expiry row counts toward the maximum, including
                                    // rows whose id already has an entry.
                                    if (errorType == '3')
                                    {
                                        maxExpiredDays = Math.Max(maxExpiredDays, dateCount);
                                    }
                                }
                            }
                        }

                        //统一合并提示信息
                        foreach (var item in resultList.Values)
                        {
                            sb.Clear();
                            switch (item.ErrorType)
                            {
                                case '1':
                                    {
                                        sb.Append("业务许可证[");
                                        sb.Append(item.LicenseId);
                                        sb.Append("][");
                                        sb.Append(item.LicenseName);
                                        sb.Append("]不存在，请联系恒生电子维护部获取！");

                                        var fcr = new FlowCheckResult();
                                        fcr.FlowId = flow.FlowId;
                                        fcr.SubFlowId = string.Empty;
                                        fcr.SubFlowCaption = string.Empty;
                                        fcr.ErrorNo = -210;
                                        fcr.ErrorInfo = sb.ToString();
                                        checkResultList.Add(fcr);
                                    }
                                    break;
                                case '2':
                                    {
                                        sb.Append("业务许可证[");
                                        sb.Append(item.LicenseId);
                                        sb.Append("][");
                                        sb.Append(item.LicenseName);
                                        sb.Append("]未支持内存清算系统，请联系恒生电子维护部获取新的许可证！");

                                        var fcr = new FlowCheckResult();
                                        fcr.FlowId = flow.FlowId;
                                        fcr.SubFlowId = string.Empty;
                                        fcr.SubFlowCaption = string.Empty;
                                        fcr.ErrorNo = -210;
                                        fcr.ErrorInfo = sb.ToString();
                                        checkResultList.Add(fcr);
                                    }
                                    break;
                                case '3':
                                    {
                                        sb.Append("业务许可证[");
                                        sb.Append(item.LicenseId);
                                        sb.Append("][");
                                        sb.Append(item.LicenseName);
                                        sb.Append("]已超期[");
                                        sb.Append(item.ExpiredDays);
                                        sb.Append("]天，请联系恒生电子维护部获取新的许可证！");

                                        var fcr = new FlowCheckResult();
                                        fcr.FlowId = flow.FlowId;
                                        fcr.SubFlowId = string.Empty;
                                        fcr.SubFlowCaption = string.Empty;
                                        fcr.ErrorNo = -210;
                                        fcr.ErrorInfo = sb.ToString();
                                        checkResultList.Add(fcr);
                                    }
                                    break;
                            }
                        }

                        // The wait is the largest of the expiry band for maxExpiredDays and the
                        // two special counts read as minutes. Example: 40 expiry days gives 1200
                        // and a -11 count of 15 gives 900, so 1200 wins.
                        int licenseWaitTime = 0;
                        if (maxExpiredDays > 0)
                        {
                            licenseWaitTime = GetWaitTimeFromExpiredDays(maxExpiredDays);
                        }
                        if (syncOrStockTradeList > 0)
                        {
                            licenseWaitTime = Math.Max(licenseWaitTime, syncOrStockTradeList * 60);
                        }
                        if (systemDate > 0)
                        {
                            licenseWaitTime = Math.Max(licenseWaitTime, systemDate * 60);
                        }
                        if (licenseWaitTime > 0)
                        {
                            // Merged with the system-license wait by taking the maximum, not by
                            // adding.
                            waitTimeSeconds = Math.Max(waitTimeSeconds, licenseWaitTime);

                            //记录等待信息
                            ILogObject log = LogFactory.CreateNewLog(LogId.System);
                            log.Level = LogLevel.Info;
                            log.Category = LogCategory.FlowExec;
                            log.Provider = "许可证校验";
                            log.Stage = "Check";
                            log.FlowInfo = flow.ConfigInfo;
                            log.Content = "内存清算业务许可证检查等待时间" + licenseWaitTime.ToString();
                            flow.LogContext.WriteLog(log);
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Makes the same remote checks as Check, but logs findings instead of collecting them and
        /// ends with Error on a failed call. It then blocks the calling thread until the combined
        /// wait has passed. It also checks the in-memory clearing license's expiry date and node
        /// count, which Check does not.
        /// </summary>
        protected override void StartInternal()
        {
            // Each run starts from no wait, and the checks below only raise this value.
            this.totalWaitSeconds = 0;
            // TargetInitDate is a yyyyMMdd integer: dividing by 10000 gives the year, %10000/100
            // the month and %100 the day. An invalid value throws here, before the flow status is
            // switched.
            DateTime current_date = new DateTime(Param.TargetInitDate / 10000, Param.TargetInitDate % 10000 / 100, Param.TargetInitDate % 100);

            bool isStandard = SettSystemMode.IsStandard(this.FlowContext.SettSystemMode);

            //有的环境没有部署清算功能，优先获取流程列表。只有标准单元才会检查许可证
            bool have勾兑 = ModuleEntry.HaveFlow_Sysclear(base.FlowContext.ConfigInfo);

            SortedSet<int> warnLimitedLicenseIdSet = new SortedSet<int>();

            // Saved so the finally block can restore it however the method exits, including the
            // early error returns.
            FlowStatus orgStatus = this.FlowContext.Status;
            //切换标志位，说明当前模块正在调用验证信息
            this.FlowContext.ChangeStatus(FlowStatus.IsRunningPubMethod);

            try
            {
                #region 检查集中交易增值许可证
                if (isStandard && this.FlowContext.SettSystemMode != '2' && have勾兑)
                {
                    int flagTimeMinutes = 10;
                    SystemLicenseCheckFunc func = new SystemLicenseCheckFunc();
                    func.Owner = this.Info;
                    func.TimeOut = 5 * 60 * 1000;
                    func.Request.InitDate = Param.TargetInitDate;
                    func.Execute(this.FlowContext.T2Context, this.FlowContext.PubInfo);
                    // Any failed call sets Error and returns. The finally block still restores the
                    // flow status, and licenseFetched stays false.
                    if (func.ReturnCode != 0)
                    {
                        //记录处理结果
                        Status = FlowStatus.Error;
                        return;
                    }

                    // Same parsing as in Check: ids from warning lines that name an expired
                    // license go into warnLimitedLicenseIdSet for the in-memory check below.
                    int extractNum = -1;
                    int splitIndex = -1;
                    int licenseId = 0;
                    if (func.Response.WarnType == '1')
                    {
                        foreach (string remark in func.Response.Remark.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!string.IsNullOrWhiteSpace(remark))
                            {
                                extractNum = remark.IndexOf("超过增值编号为");
                                if (extractNum > 0)
                                {
                                    splitIndex = remark.IndexOf("的业务许可证到期日", extractNum + 8);
                                    if (splitIndex > 0)
                                    {
                                        int.TryParse(remark.Substring(extractNum + 7, splitIndex - extractNum - 7), out licenseId);

                                        if (licenseId > 0)
                                        {
                                            warnLimitedLicenseIdSet.Add(licenseId);
                                        }
                                    }
                                }

                                //记录处理结果
                                WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", remark);
                            }
                        }
                        // Both non-negative cases wait 10 minutes, and negative days go through
                        // the expiry bands.
                        if (func.Response.ValidDays == 0)
                        {
                            this.totalWaitSeconds = flagTimeMinutes * 60;
                        }
                        else if (func.Response.ValidDays < 0)
                        {
                            this.totalWaitSeconds = GetWaitTimeFromExpiredDays(Math.Abs(func.Response.ValidDays));
                        }
                        else
                        {
                            this.totalWaitSeconds = flagTimeMinutes * 60;
                        }
                    }
                    else
                    {
                        // Warn types other than '1' log their lines but leave the wait at 0.
                        foreach (string remark in func.Response.Remark.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!string.IsNullOrWhiteSpace(remark))
                            {
                                //记录处理结果
                                WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", remark);
                            }
                        }
                    }

                    if (this.totalWaitSeconds > 0)
                    {
                        //记录等待信息
                        WriteLog(LogLevel.Info, LogCategory.FlowExec, "CheckLicense", "集中交易许可证检查等待时间" + this.totalWaitSeconds.ToString());
                    }
                }
                #endregion

                #region 检查内存清算业务许可证
                // Here a failed sync call also stops the sub-flow with Error, which Check does not
                // do.
                if (isBusinDeploy_Secu)
                {
                    // 业务配置统计作业，方便添加征费计费投资者组记录的，上线类型IPO，新券，可转股等数据
                    var settlicenseinfosync_func = new SettService.SDK.Secu.SettArg_业务配置统计信息补全_Func();
                    settlicenseinfosync_func.Owner = this.Info;
                    settlicenseinfosync_func.TimeOut = 180000;
                    settlicenseinfosync_func.Request.InitDate = this.FlowContext.InitDate;
                    settlicenseinfosync_func.Request.ExecuteDate = this.FlowContext.ExecuteDate;
                    settlicenseinfosync_func.Request.BatchNo = this.FlowContext.BatchNo;
                    settlicenseinfosync_func.Request.FlowId = this.FlowContext.FlowId;
                    settlicenseinfosync_func.Request.SettSystemMode = this.FlowContext.SettSystemMode;
                    settlicenseinfosync_func.Execute(this.FlowContext.T2Context, this.FlowContext.PubInfo);
                    if (settlicenseinfosync_func.ReturnCode != 0)
                    {
                        //记录处理结果
                        Status = FlowStatus.Error;
                        return;
                    }
                }

                if (isBusinDeploy_Secu)
                {
                    // Same request as in Check: the current clearing date, the target date and the
                    // mode.
                    var settlicensecheck_func = new SettService.SDK.Secu.SettArg_清算业务许可证检查_Func();
                    settlicensecheck_func.Owner = this.Info;
                    settlicensecheck_func.TimeOut = 3 * 60 * 1000;
                    settlicensecheck_func.Request.InitDate = this.FlowContext.InitDate;
                    settlicensecheck_func.Request.TargetInitDate = Param.TargetInitDate;
                    settlicensecheck_func.Request.SettSystemMode = this.FlowContext.SettSystemMode;
                    settlicensecheck_func.Execute(this.FlowContext.T2Context, this.FlowContext.PubInfo);
                    if (settlicensecheck_func.ReturnCode != 0)
                    {
                        //记录处理结果
                        Status = FlowStatus.Error;
                        return;
                    }
                    else
                    {
                        // Row handling matches Check: counts of 0 or less are skipped, -11 and -12
                        // feed the special totals, ids warned earlier are dropped, and the rest
                        // are grouped by module id.
                        IUnPacker unpacker = settlicensecheck_func.RecvUnpacker;
                        if (unpacker != null)
                        {
                            int maxExpiredDays = 0;
                            int syncOrStockTradeList = 0;
                            int systemDate = 0;
                            var sb = new StringBuilder();
                            Dictionary<int, SettLicenseCheckResult> resultList = new Dictionary<int, SettLicenseCheckResult>();
                            SettLicenseCheckResult result;
                            while (!unpacker.IsEOF)
                            {
                                int fileType = unpacker.GetInt("file_type");
                                int moduleId = unpacker.GetInt("module_id");
                                string moduleName = unpacker.GetStr("module_name");
                                char errorType = unpacker.GetChar("error_type");
                                int dateCount = unpacker.GetInt("date_count");
                                string remark = unpacker.GetStr("remark");
                                unpacker.Next();

                                if (dateCount > 0)
                                {
                                    if (fileType < 0)
                                    {
                                        //检查自然天文件错误，特殊的错误
                                        if (fileType == -11)
                                        {
                                            syncOrStockTradeList = dateCount;
                                        }
                                        else if (fileType == -12)
                                        {
                                            systemDate = dateCount;
                                        }
                                    }
                                    else
                                    {
                                        if (errorType == '3' && warnLimitedLicenseIdSet.Contains(moduleId))
                                        {
                                            continue;
                                        }

                                        //有记录的话进行后续处理
                                        if (!resultList.TryGetValue(moduleId, out result))
                                        {
                                            result = new SettLicenseCheckResult();
                                            result.LicenseId = moduleId;
                                            result.LicenseName = moduleName;
                                            result.ErrorType = errorType;
                                            result.ExpiredDays = dateCount;
                                            resultList.Add(moduleId, result);
                                        }
                                        if (errorType == '3')
                                        {
                                            maxExpiredDays = Math.Max(maxExpiredDays, dateCount);
                                        }
                                    }
                                }
                            }

                            // Same wait rule as in Check. Here the wait is worked out before the
                            // per-module messages are logged.
                            int licenseWaitTime = 0;
                            if (maxExpiredDays > 0)
                            {
                                licenseWaitTime = GetWaitTimeFromExpiredDays(maxExpiredDays);
                            }
                            if (syncOrStockTradeList > 0)
                            {
                                licenseWaitTime = Math.Max(licenseWaitTime, syncOrStockTradeList * 60);
                            }
                            if (systemDate > 0)
                            {
                                licenseWaitTime = Math.Max(licenseWaitTime, systemDate * 60);
                            }
                            if (licenseWaitTime > 0)
                            {
                                // Merged by maximum with the system-license wait. Example: 600
                                // from the system check and 1200 here give 1200.
                                this.totalWaitSeconds = Math.Max(this.totalWaitSeconds, licenseWaitTime);

                                WriteLog(LogLevel.Info, LogCategory.FlowExec, "CheckLicense", "内存清算业务许可证检查等待时间" + licenseWaitTime.ToString());
                            }

                            //统一合并提示信息
                            foreach (var item in resultList.Values)
                            {
                                // Each grouped module is logged once as a warning, and unknown
                                // error types are not logged.
                                sb.Clear();
                                switch (item.ErrorType)
                                {
                                    case '1':
                                        {
                                            sb.Append("业务许可证[");
                                            sb.Append(item.LicenseId);
                                            sb.Append("][");
                                            sb.Append(item.LicenseName);
                                            sb.Append("]不存在，请联系恒生电子维护部获取！");

                                            WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", sb.ToString());
                                        }
                                        break;
                                    case '2':
                                        {
                                            sb.Append("业务许可证[");
                                            sb.Append(item.LicenseId);
                                            sb.Append("][");
                                            sb.Append(item.LicenseName);
                                            sb.Append("]未支持内存清算系统，请联系恒生电子维护部获取新的许可证！");

                                            WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", sb.ToString());
                                        }
                                        break;
                                    case '3':
                                        {
                                            sb.Append("业务许可证[");
                                            sb.Append(item.LicenseId);
                                            sb.Append("][");
                                            sb.Append(item.LicenseName);
                                            sb.Append("]已超期[");
                                            sb.Append(item.ExpiredDays);
                                            sb.Append("]天，请联系恒生电子维护部获取新的许可证！");

                                            WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", sb.ToString());
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                #endregion

                // Valid nodes are counted here and compared with the license's node limit below.
                var nodeList = this.FlowContext.SettNodeService.GetAllValidNodeList();

                #region 检查内存清算增值许可的过期时间及节点数量
                {
                    // This check runs regardless of mode or SecuDataSync, and a failed call also
                    // ends the sub-flow with Error.
                    var license_check_req = new SettArg_SettLicenseInfoGetFunc();
                    license_check_req.Owner = this.Info;
                    license_check_req.TimeOut = 180000;
                    license_check_req.Execute(this.FlowContext.T2Context, this.FlowContext.PubInfo);
                    if (license_check_req.ReturnCode != 0)
                    {
                        Status = FlowStatus.Error;
                        return;
                    }
                    else
                    {
                        // A null response or IsExist false is treated as a missing license and
                        // adds 600 seconds.
                        if (license_check_req.Response != null && license_check_req.Response.IsExist)
                        {
                            //如果为内存清算证书已过期,提示等待
                            if (license_check_req.Response.ValidDate < Param.TargetInitDate)
                            {
                                // days is the span from ValidDate to the target date, with
                                // ValidDate read as yyyyMMdd in the same way as TargetInitDate.
                                var days = 0;
                                try
                                {
                                    DateTime dtValidDate = new DateTime(license_check_req.Response.ValidDate / 10000, license_check_req.Response.ValidDate % 10000 / 100, license_check_req.Response.ValidDate % 100);
                                    days = (int)(current_date - dtValidDate).TotalDays;
                                }
                                catch (Exception)
                                {
                                    //这里发生异常，如果日期格式不对.那默认延迟10分钟
                                    days = 10;
                                }
                                // Merged by maximum. Example: a license 100 days late waits 2400
                                // seconds unless an earlier check already asked for more.
                                totalWaitSeconds = Math.Max(totalWaitSeconds, GetWaitTimeFromExpiredDays(days));
                                WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", "内存清算业务许可证已超期" + days.ToString() + "天，请联系恒生电子维护部获取新的许可证！增值编号为267");
                            }
                            // Too many valid nodes adds 600 seconds on top of the wait rather than
                            // taking a maximum. An expired license with too many nodes therefore
                            // waits its band plus 10 minutes.
                            if (license_check_req.Response.SettNodeCount < nodeList.Count)
                            {
                                this.totalWaitSeconds = this.totalWaitSeconds + 10 * 60;

                                WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", "有效清算节点数量[" + nodeList.Count.ToString() + "]超过内存清算业务许可证限制[" + license_check_req.Response.SettNodeCount + "]");
                            }
                        }
                        else
                        {
                            this.totalWaitSeconds = this.totalWaitSeconds + 10 * 60;

                            WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", "内存清算业务许可证不存在，请联系恒生电子维护部获取！增值编号为267");
                        }
                    }
                }
                #endregion

                // From here on, Progress and CustomFormattedData show the countdown.
                this.licenseFetched = true;

                #region 添加系统等待时间

                if (this.totalWaitSeconds > 0)
                {
                    // Integer division truncates the minutes shown: 630 seconds is logged as 10.
                    this.WriteLog(LogLevel.Warn, LogCategory.FlowExec, "CheckLicense", "程序将在[" + totalWaitSeconds / 60 + "]分钟后继续！");
                    waitedSeconds = 0;

                    // Elapsed time comes from the clock rather than from counting sleeps, so
                    // waitedSeconds stays correct even when a sleep runs long.
                    var dt_begin = DateTime.Now;

                    while (waitedSeconds < this.totalWaitSeconds)
                    {
                        // Blocks this thread in two-second steps, and each step refreshes
                        // waitedSeconds for Progress.
                        System.Threading.Thread.Sleep(2000);

                        waitedSeconds = (int)(DateTime.Now - dt_begin).TotalSeconds;
                    }
                }
                #endregion
            }
            finally
            {
                //还原回当前的状态
                this.FlowContext.ChangeStatus(orgStatus);
            }
        }
    }
}
