/*
 * Base for rules that are loaded from rule records and run against one bill form. GetRuleList
 * loads the rule form's metadata and the rule objects by ID. For each object it picks CheckRule or
 * ClearRule by form key and attaches the solution, a Reporter for the report ID mapped from the
 * rule's ID, and progress info. Init then loads the target bill's metadata, builds the RuleFilter
 * from the rule's XML and deadline field, registers the progress info with the solution, and
 * passes the plugin names to the subclass. Excute runs the subclass logic, and EndReport stamps
 * the end time.
 */
using System;
using System.Collections.Generic;

using Kingdee.BOS.ClearAndInitData;
using Kingdee.BOS.ClearAndInitData.Business;
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Filter;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Report;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule
{
    /// <summary>
    /// 规则基类
    /// </summary>
    internal abstract class AbstractRule
    {
        #region Fields
        /// <summary>
        /// Each rule has its own instance; GetRuleList sets its result and bill IDs, and Init adds
        /// it to the solution's list so the solution can follow this rule's progress.
        /// </summary>
        protected ProcessInfo _processInfo = new ProcessInfo();
        /// <summary>
        /// 对应规则筛选器
        /// </summary>
        protected RuleFilter _filter;
        /// <summary>
        /// 操作上下文
        /// </summary>
        protected Context _ctx;
        /// <summary>
        /// 规则对象
        /// </summary>
        protected DynamicObject _ruleDobj;
        /// <summary>
        /// 操作解决方案
        /// </summary>
        protected AbstractSolution _solution;
        /// <summary>
        /// 操作报告器
        /// </summary>
        protected Reporter _reporter;
        /// <summary>
        /// 单据元数据
        /// </summary>
        private FormMetadata _billMetaData;
        /// <summary>
        /// 单据类型
        /// </summary>
        protected string _ruleType;
        /// <summary>
        /// 实体表
        /// </summary>
        protected string _ruleTable;

        #endregion

        #region Properties

        /// <summary>
        /// 当前规则浏览
        /// </summary>
        public DynamicObject RuleDobj
        {
            get { return _ruleDobj; }
        }
        /// <summary>
        /// 单据元数据
        /// </summary>
        public FormMetadata BillMetaData
        {
            get { return _billMetaData; }
        }
        #endregion

        #region Abstract Methods
        /// <summary>
        /// 规则对应的业务处理插件
        /// </summary>
        protected abstract IProxyFiltable _proxy { get; }
        /// <summary>
        /// 初始化插件
        /// </summary>
        /// <param name="pluginStr"></param>
        protected abstract void InitPlugin(List<string> pluginStr, Dictionary<string,string> pluginDic);
        /// <summary>
        /// 执行规则
        /// </summary>
        protected abstract void InnerExcute();
        #endregion

        #region Public Methods
        /// <summary>
        /// 最后统计数据
        /// </summary>
        public void EndReport()
        {
            // Only sets the end time on this run's rows; it relies on the reporter that
            // GetRuleList created.
            this._reporter.EndReport();
        }
        /// <summary>
        /// 依据规则类型获得规则对象
        /// </summary>
        /// <param name="ruleKey"></param>
        /// <returns></returns>
        private static AbstractRule GetInstance(string ruleKey)
        {
            // Only these two keys are mapped, and any other key throws NotImplementedException;
            // each instance is given its rule type and rule table here.
            switch (ruleKey)
            {
                case "BAS_CHECKRULE":
                    return new CheckRule() { _ruleType = ruleKey,_ruleTable="T_BAS_CHECKRULE" };
                case "BAS_CLEARRULE":
                    return new ClearRule() { _ruleType = ruleKey, _ruleTable = "T_BAS_CLEARRULE" };
            }
            throw new NotImplementedException();
        }
        /// <summary>
        /// 初始化规则抽象类
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public static List<AbstractRule> GetRuleList(Context ctx, string ruleKey,Dictionary<long,long> ruleIDDic,List<object> ruleIds, AbstractSolution solution)
        {
            // ruleKey is used twice: as the form ID whose metadata gives the rule object type, and
            // again in GetInstance to choose the subclass.
            IMetaDataService metaSvc = ServiceHelper.GetService<IMetaDataService>();
            var form = metaSvc.Load(ctx, ruleKey, true) as FormMetadata;
            IViewService viewSvc = ServiceHelper.GetService<IViewService>();
            DynamicObject[] ruleDobjs = viewSvc.LoadFromCache(ctx, ruleIds.ToArray(), form.BusinessInfo.GetDynamicObjectType());
            List<AbstractRule> ruleList = new List<AbstractRule>();
            foreach (var ruleDobj in ruleDobjs)
            {
                AbstractRule curRule = GetInstance(ruleKey);
                curRule._solution = solution;
                long objId = (long)ruleDobj["Id"];
                // The indexer throws KeyNotFoundException if a loaded rule's ID has no entry in
                // ruleIDDic.
                long reportId = ruleIDDic[objId];
                // Every reporter gets the solution's StartTime, so all rules of one run write the
                // same start time and EndReport can find their rows.
                curRule._reporter = new Reporter(ctx,reportId,solution.StartTime);
                curRule._processInfo.ResultID = reportId;
                curRule._processInfo.CurBillID = objId;
                // Init comes last because it reads _solution and _processInfo, and the subclass's
                // InitPlugin reads them as well.
                curRule.Init(ruleDobj, ctx);
                ruleList.Add(curRule);
            }
            return ruleList;
        }
        /// <summary>
        /// 初始化规则
        /// </summary>
        /// <param name="curDobj"></param>
        /// <param name="ctx"></param>
        private void Init(DynamicObject curDobj, Context ctx)
        {
            // The rule's filter definition, passed to RuleFilter as text.
            string ruleStr = curDobj["FXML"] as string;
            string billFormID = curDobj["FObjectTypeId_Id"] as string;
            // FDATETIME holds the deadline column, written as <root table>.<column>.
            string deadLineField = curDobj["FDATETIME"] as string;
            string ruleId = curDobj["Id"] .ToString();
            this._ctx = ctx;
            IMetaDataService metaSvc = ServiceHelper.GetService<IMetaDataService>();
            // Metadata of the bill form that the rule targets; the filter and the plugins work on
            // this form.
            this._billMetaData = metaSvc.Load(this._ctx, billFormID, true) as FormMetadata;
            // Reads the subclass's _proxy, which therefore has to exist before Init runs; in
            // CheckRule it is a field initializer.
            this._filter = new RuleFilter(ctx, this._billMetaData, ruleStr,deadLineField, this._proxy, ruleId, this._ruleType, this._ruleTable);
            this._ruleDobj = curDobj;
            // Registered before plugins are set up, so the solution lists the rule even if plugin
            // setup throws.
            _solution.SolutionProcessInfo.Add(_processInfo);
            #region 加载插件
            List<string> pluginStr = new List<string>();
            Dictionary<string,string> pluginDic = new Dictionary<string, string>();
            // A missing plugin collection gives null here, and the foreach then throws.
            var pluginRules = curDobj["CLEARRULECustomizePlugin"] as DynamicObjectCollection;
            foreach (DynamicObject pluginRule in pluginRules)
            {
                pluginStr.Add(pluginRule["FileNamePlugin"] as string);
                // Dictionary.Add throws ArgumentException on a repeated file name, so each plugin
                // file may be listed only once per rule; pluginStr keeps the listed order.
                pluginDic.Add(pluginRule["FileNamePlugin"] as string, pluginRule["FPLUGINDESCRIPTION"] as string);
            }
            InitPlugin(pluginStr,pluginDic);
            #endregion
        }
        /// <summary>
        /// 执行规则
        /// </summary>
        public void Excute()
        {
            // Whether a second call does anything depends on the subclass; CheckRule ignores
            // repeats.
            InnerExcute();
        }
        #endregion
    }
}
