/*
 * Base class for the check and clear solutions. It keeps one cached solution object per context
 * and solution id, made by cloning a template of the requested type. GetInstance either returns
 * that cached object or builds one, and building runs Init, which loads the solution record,
 * registers its plugins, creates the solution reporter and loads the rules. Excute queues a single
 * background run: Process, then each rule in order, then Process again. A completion callback then
 * ends all reports and records any fatal error.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Kingdee.BOS.ClearAndInitData;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Report;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution
{
    internal abstract class AbstractSolution
    {
        protected List<AbstractRule> _rules;
        protected Context _ctx;
        protected long _solutionId;
        protected DateTime _deadLine;
        /// <summary>
        /// Templates are keyed by the concrete type's assembly-qualified name, which
        /// GetInstance&lt;T&gt; looks up with typeof(T).
        /// </summary>
        protected static Dictionary<string, AbstractSolution> _solutionTemplateDic;
        /// <summary>
        /// Shared across contexts and keyed as "ContextId_solutionId". It is read and written only
        /// while instanceObj is locked.
        /// </summary>
        private static Dictionary<string, AbstractSolution> _instanceDic;
        /// <summary>
        /// _hasRun is set once Excute has queued the work, and _isEnded is set by the completion
        /// callback. GetInstance replaces an instance only after it has ended.
        /// </summary>
        private bool _hasRun;
        private bool _isEnded;

        public List<AbstractRule> Rules
        {
            get
            {
                return this._rules;
            }
        }

        /// <summary>
        /// 存放进程处理信息的集合（有子项）
        /// </summary>
        protected List<ProcessInfo> _processInfo = new List<ProcessInfo>();
        /// <summary>
        /// 存放进程处理信息的变量（没有子项）
        /// </summary>
        protected ProcessInfo _solutionProcessInfo = new ProcessInfo();

        public List<ProcessInfo> SolutionProcessInfo
        {
            get { return this._processInfo; }
        }

        /// <summary>
        /// 指明解决方案发生了严重错误，无法正常运行，需要停止执行并发送警告通知
        /// </summary>
        public bool HasFatalError { get; private set; }
        /// <summary>
        /// 指明解决方案发生错误的原因
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// 本次执行的截止日期
        /// </summary>
        public DateTime DeadLine { get { return this._deadLine; } }

        static AbstractSolution()
        {
            _solutionTemplateDic = new Dictionary<string, AbstractSolution>();
            _instanceDic = new Dictionary<string, AbstractSolution>();

            _solutionTemplateDic.Add(typeof(CheckSolution).AssemblyQualifiedName, new CheckSolution());
            _solutionTemplateDic.Add(typeof(ClearSolution).AssemblyQualifiedName, new ClearSolution());

        }
        private static object instanceObj = new object();

        protected AbstractSolution()
        {
            // Also used as the reporter's start time in Init.
            this.StartTime = DateTime.Now;
        }

        private static string GetKey(Context ctx, long solutionId)
        {
            return string.Format("{0}_{1}", ctx.ContextId, solutionId);
        }

        public static AbstractSolution GetInstance<T>(Context ctx, long solutionId, List<ReportInfo> reportInfo, DateTime deadLine, bool isNew = false, List<int> filtOrgs = null, List<int> filtAccount = null)
        {
            string key = GetKey(ctx, solutionId);
            // Cases: a running instance is returned even when isNew is set. An ended instance is
            // returned unless isNew is set, in which case it is dropped and rebuilt. With no
            // cached instance, a new one is built whatever isNew says. A T with no template
            // returns null and caches nothing.
            AbstractSolution ret = null;

            // The read lets callers reuse a running instance. A new instance is built only when
            // isNew is set and the cached one has ended.
            lock (instanceObj)
            {
                if (_instanceDic.TryGetValue(key, out ret))
                {
                    if (!ret._isEnded || !isNew)
                    {
                        return ret;
                    }
                }
            }

            lock (instanceObj)
            {
                // Checked again under the lock so two callers don't both create one, and a
                // still-running instance is never replaced.
                if (_instanceDic.TryGetValue(key, out ret) && (!ret._isEnded || !isNew))
                {
                    return ret;
                }
                if (isNew)
                {
                    // Removing the ended instance first keeps the Add below from throwing on the
                    // same key.
                    _instanceDic.Remove(key);
                }

                string type = typeof(T).AssemblyQualifiedName;

                AbstractSolution template;
                if (_solutionTemplateDic.TryGetValue(type, out template))
                {
                    ret = template.Clone();
                    ret._ctx = ctx;
                    ret._deadLine = deadLine;
                    ret._solutionId = solutionId;

                    // Init and InitOrgs run before the instance is cached, so an exception in
                    // either leaves nothing stored under the key.
                    ret.Init(reportInfo);
                    ret.InitOrgs(filtOrgs, filtAccount);
                    _instanceDic.Add(key, ret);
                }
                return ret;
            }
        }


        protected virtual void InitOrgs(List<int> filtOrgs, List<int> filtAccounts)
        {
            //防止方案创建时，没有提供数据
        }

        protected abstract string SolutionKey { get; }
        protected abstract string RuleKey { get; }

        protected abstract AbstractSolution Clone();

        protected abstract void InitPlugin(List<string> pluginStr, Dictionary<string, string> pluginDic);

        private void Init(List<ReportInfo> reportInfo)
        {
            IMetaDataService metaDataService = ServiceHelper.GetService<IMetaDataService>();
            FormMetadata meta = metaDataService.Load(_ctx, this.SolutionKey, true) as FormMetadata;
            IViewService viewService = ServiceHelper.GetService<IViewService>();
            DynamicObject[] dobj = viewService.LoadFromCache(_ctx, new object[] { _solutionId }, meta.BusinessInfo.GetDynamicObjectType());
            // Loading more than one object stops initialisation before the plugins and rules are
            // set up.
            if (dobj.Length > 1) return;

            List<string> pluginStr = new List<string>();
            Dictionary<string, string> pluginDic = new Dictionary<string, string>();

            DynamicObjectCollection plugins = dobj[0]["CommonRule"] as DynamicObjectCollection;
            foreach (DynamicObject item in plugins)
            {
                string str = item["PluginName"] as string;
                DynamicObject d = item["Domain"] as DynamicObject;
                string domain = string.Empty;
                if (d != null)
                {
                    domain = d["Name"] as LocaleValue;
                }
                pluginStr.Add(str);
                if (pluginDic.ContainsKey(str))
                {
                    throw new Exception("插件重复：" + str);
                }
                // Each plugin's description is prefixed with its domain name, or with nothing when
                // no domain is set.
                pluginDic.Add(str, domain + item["FPLUGINDESCRIPTION"]);
            }
            //初始化插件
            this.InitPlugin(pluginStr, pluginDic);

            //初始化规则
            Dictionary<long, long> ruleReportDic = new Dictionary<long, long>();
            List<object> ids = new List<object>();//用于加载规则

            foreach (ReportInfo report in reportInfo)
            {
                // The entry with RuleID 0 is the solution-level report. It creates the reporter
                // and adds the solution's own process info to the list. Every entry, including
                // that one, goes into the rule map, and a repeated RuleID makes Add throw.
                if (report.RuleID == 0)
                {
                    this._reporter = new Reporter(_ctx, report.ReporterId, this.StartTime);//this._reporter初始化
                    this._solutionProcessInfo.ResultID = report.ReporterId;
                    this._processInfo.Add(this._solutionProcessInfo);
                }
                ruleReportDic.Add(report.RuleID, report.ReporterId);
                ids.Add(report.RuleID);
            }

            this._rules = AbstractRule.GetRuleList(this._ctx, this.RuleKey, ruleReportDic, ids, this);
        }


        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime { get; set; }


        protected Reporter _reporter;

        public void Excute()
        {
            if (this._hasRun)
            {
                return;
            }

            // The check is repeated under the lock, so only the first caller queues the work.
            // Later calls return even after the run has ended.
            lock (runObj)
            {
                if (this._hasRun)
                {
                    return;
                }
                this._hasRun = true;
            }

            MainWorker.QuequeTask(_ctx, () =>
            {
                //仅仅执行公共插件的过滤功能
                Logger.Info("清理工具", "开始执行Process");
                this.Process();
                //依次执行过滤方案规则的数据
                foreach (AbstractRule rule in this._rules)
                {
                    Logger.Info("清理工具", "开始执行rule" + rule.RuleDobj["Name"]);
                    rule.Excute();
                    Logger.Info("清理工具", "开始执行rule" + rule.RuleDobj["Name"]);
                }
                // Process runs both before and after the rules, so subclasses must allow a second
                // call.
                this.Process();
            }, new Action<AsynResult>((result) =>
            {
                // _isEnded is set before the reports are ended, and from then on GetInstance with
                // isNew builds a fresh instance.
                this._isEnded = true;
                Logger.Info("清理工具", "结束执行Process");
                this.EndReport();
                if (!result.Success && result.Exception != null)
                {
                    StringBuilder sb = new StringBuilder();
                    MainWorker.BuildExceptionMessage(result.Exception, sb);
                    this.HasFatalError = true;
                    this.ErrorMessage = sb.ToString();
                    Logger.Error("清理工具", "异常", result.Exception);
                }
            }));
        }

        private void EndReport()
        {
            // The solution reporter is ended first, then each rule's reporter in rule order.
            this._reporter.EndReport();

            foreach (AbstractRule rule in this.Rules)
            {
                rule.EndReport();
            }
        }


        protected abstract void Process();

        private object runObj = new object();

    }
}
