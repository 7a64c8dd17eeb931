/*
 * Runs a check rule in two stages and records the outcome on the rule's progress info. The first
 * stage is the general check: prepare plugins may add a condition, the rule filter selects
 * matching bills, and every match is reported with status '0'. The second stage reports the SQL
 * that the check plugins return. The rule succeeds only when the plugins pass and the report has
 * no rows at all.
 */
using Kingdee.BOS.ClearAndInitData;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Filter;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System.Collections.Generic;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule
{
    /// <summary>
    /// 检查规则
    /// </summary>
    internal class CheckRule :  AbstractRule
    {
        /// <summary>
        /// Set before any work starts, so a call that throws partway through is not run again.
        /// </summary>
        bool isExcuted = false;
        BillCheckPluginProxy proxy = new BillCheckPluginProxy();
        /// <summary>
        /// 规则相关联的业务插件
        /// </summary>
        protected override Plugin.IProxyFiltable _proxy
        {
            get { return proxy; }
        }
        /// <summary>
        /// 初始化规则插件
        /// </summary>
        /// <param name="pluginStr"></param>
        protected override void InitPlugin(List<string> pluginStr, Dictionary<string,string> pluginDic)
        {
            // Called from Init, after GetRuleList has set _solution, so the solution's deadline is
            // available here.
            this.proxy.InitPluginProxy(_ctx, pluginStr, pluginDic, _processInfo, BillMetaData, _solution.DeadLine);     
        }
        /// <summary>
        /// 执行规则
        /// </summary>
        protected override void InnerExcute()
        {
            if (isExcuted)
            {
                return;
            }
            isExcuted = true;
            string formName;
            // When the rule has no name, the bill form's name is used in the progress messages.
            if(_ruleDobj["Name"]==null)
            {
                formName = BillMetaData.BusinessInfo.GetForm().Name;
            }
            else
            {
                formName = _ruleDobj["Name"].ToString();
            }  
            _processInfo.Message = "开始检查:" + formName; 
            _processInfo.ResultMessage = _processInfo.Message;
            // 筛选器筛选Sql获得基本的Sql
            // 调用插件 ；筛选规则
            PrepareFiltArgs prepareargs = new PrepareFiltArgs();
            this.proxy.FirePrepareFilt(prepareargs);
            string filterStr = string.Empty;
            if (!string.IsNullOrWhiteSpace(prepareargs.FilterStr))
            {//前置插件获得过滤字符串
                // Appended right after the filter's SQL, so that SQL must end in a condition that
                // " and " can extend.
                filterStr = string.Format(" and {0} ", prepareargs.FilterStr);
            }
            var sqlView = _filter.Filt(_solution.DeadLine, null,null);
            // Each bill returned by the general filter becomes one report row, with status '0' and
            // empty info.
            sqlView.Sql = string.Format(" select *, '0' as FENTITYSTATUS, '' as FENTITYINFO from ( {0} {1} ) T0 ", sqlView.Sql, filterStr);
            this._reporter.Report(sqlView);
            _processInfo.Message = string.Format("完成通用检查:{0}", formName);
            _processInfo.ResultMessage += _processInfo.Message + "\n";
            _processInfo.Process = 30;
            // 调用规则所关联插件
            BillCheckArgs checkArgs = new BillCheckArgs();
            // Gives the plugin stage a weight of 69, after the general stage has set progress to
            // 30.
            this.proxy.Weight = 69;
            
            this.proxy.FireCheck(checkArgs);
            this._reporter.Report(checkArgs.CheckDataSQL, false);
            // Because the general check writes a row for each bill it matches, any match makes
            // ReportCount nonzero and the rule fails. The count is first read here, after both
            // stages, and it covers every run of this report ID.
            if (checkArgs.IsPass && this._reporter.ReportCount == 0)
            {
                this._processInfo.ResultType = ResultType.Sucess;
            }
            else
            {
                this._processInfo.ResultType = ResultType.Failure;
            }
            this.proxy.PluginProcessInfo.Process = 100;
        }
    }
}
