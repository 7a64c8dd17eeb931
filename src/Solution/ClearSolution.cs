/*
 * Runs a business-data clear plan as a resumable chain of steps: filter, relation analysis,
 * registration of clearable content, end plugins and temp-table cleanup. The current step is
 * stored as a user parameter, and a stage runs only when the stored value matches it. Process
 * calls ExecuteByStep once per step, in order. Each matching step first saves the next step, then
 * updates progress in _processInfo and does its work through the rules, a RelationAnalyzer or the
 * plugin proxy. The organization list set by InitOrgs is shared by filtering, the relation
 * analyzer and the begin/end plugin arguments.
 */
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Relation;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.Contracts;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution
{
    /// <summary>
    /// 业务数据清理步骤
    /// 1.过滤
    /// 2.关联业务对象分析
    /// 3.清理数据收集
    /// 4.执行结束插件
    /// 5.清除临时表
    /// </summary>
    internal class ClearSolution : AbstractSolution
    {
        #region Props
        protected override string SolutionKey => "BAS_CLEARPLAN";
        /// <summary>
        /// Plugin proxy shared by InitPlugin and the begin and end events; its Weight is set to 50
        /// just before each event is fired.
        /// </summary>
        GlobeExcutePluginProxy proxy = new GlobeExcutePluginProxy();
        private List<int> _filtOrgs;
        private List<int> _filtAccounts;
        private RelationAnalyzer _relationAnalyzer;
        /// <summary>
        /// Set at the end of Process, so a later Process call on the same instance jumps straight
        /// to the delete step.
        /// </summary>
        private bool _registered = false;
        public List<int> FiltOrgs
        {
            get
            {
                return _filtOrgs;
            }
        }
        public List<int> FiltAccounts
        {
            get
            {
                return _filtAccounts;
            }
        }
        #endregion
        #region Override
        /// <summary>
        /// Returns a fresh instance, so the org lists, proxy plugins and registered flag do not
        /// carry over.
        /// </summary>
        protected override AbstractSolution Clone()
        {
            return new ClearSolution();
        }

        protected override void InitOrgs(List<int> filtOrgs, List<int> filtAccounts)
        {
            _filtOrgs = filtOrgs;
            _filtAccounts = filtAccounts;
            // FiltAccounts here returns the field just assigned, so the base receives the same two
            // lists that were passed in.
            base.InitOrgs(filtOrgs, FiltAccounts);
        }

        /// <summary>
        /// 初始化插件代理
        /// </summary>
        /// <param name="pluginStr"></param>
        /// <param name="pluginDic"></param>
        protected override void InitPlugin(List<string> pluginStr, Dictionary<string, string> pluginDic)
        {
            this.proxy.InitPluginProxy(this._ctx, pluginStr, pluginDic, this._solutionProcessInfo, null, this._deadLine);
        }
        protected override string RuleKey => "BAS_CLEARRULE";
        /// <summary>
        /// Starting from Filting or an empty value, the first call moves the stored step Filting,
        /// then Relationing, then Registering, then FormatDataing. No later ExecuteByStep call
        /// matches FormatDataing, so deleting and unregistering do not run then. A second call on
        /// the same instance saves Step_Deleting first, so only the delete and unregister steps
        /// run, ending with Filting stored again.
        /// </summary>
        protected override void Process()
        {
            var userPara = ServiceHelper.GetService<IUserParameterService>();
            if (_registered)
            {
                userPara.Save(_ctx, "ClearAndInitClearStep", -1L,
                    ClearStep.Step_Deleting.ToString());
            }

            ExecuteByStep(userPara, ClearStep.Step_Filting);
            ExecuteByStep(userPara, ClearStep.Step_Relationing);
            ExecuteByStep(userPara, ClearStep.Step_Registering);
            ExecuteByStep(userPara, ClearStep.Step_Deleting);
            ExecuteByStep(userPara, ClearStep.Step_UnRegistering);
            _registered = true;
        }

        /// <summary>
        /// Runs curStep only when it equals the stored step; a missing or unparsable value counts
        /// as Step_Filting. For example, with Step_Relationing stored, the call for Step_Filting
        /// returns at once and the call for Step_Relationing runs.
        /// </summary>
        private void ExecuteByStep(IUserParameterService userPara, ClearStep curStep)
        {
            var param = userPara.Load(_ctx, "ClearAndInitClearStep", -1L);
            if (!Enum.TryParse<ClearStep>(param, out var step))
            {
                step = ClearStep.Step_Filting;
            }

            if (step != curStep) return;

            switch (step)
            {
                case ClearStep.Step_Filting:
                    // Empties both register tables before filtering, so rows from an earlier run
                    // are not carried into this one.
                    LogOffTempTable();
                    // The next step is saved before this step's work, so the following
                    // ExecuteByStep call in Process finds its match.
                    userPara.Save(_ctx, "ClearAndInitClearStep", -1L,
                        ClearStep.Step_Relationing.ToString());
                    this.proxy.Weight = 50;
                    ClearAndInitArgs beginRuleArgs = new ClearAndInitArgs();
                    beginRuleArgs.SelectedOrgs = _filtOrgs;
                    this.proxy.FireBeginClearAndInitData(beginRuleArgs);

                    SetProcessValue(0, step);
                    Filt();
                    break;
                case ClearStep.Step_Relationing:
                    userPara.Save(_ctx, "ClearAndInitClearStep", -1L,
                        ClearStep.Step_Registering.ToString());

                    SetProcessValue(20, step);
                    RelationAnalyze();
                    break;
                case ClearStep.Step_Registering:
                    userPara.Save(_ctx, "ClearAndInitClearStep", -1L,
                        ClearStep.Step_FormatDataing.ToString());

                    SetProcessValue(50, step);
                    RegisterClearContent();
                    break;
                case ClearStep.Step_Deleting:
                    userPara.Save(_ctx, "ClearAndInitClearStep", -1L,
                        ClearStep.Step_UnRegistering.ToString());

                    SetProcessValue(90, step);
                    this.proxy.Weight = 50;
                    ClearAndInitArgs endRuleArgs = new ClearAndInitArgs();
                    endRuleArgs.SelectedOrgs = _filtOrgs;
                    this.proxy.FireEndClearAndInitData(endRuleArgs);
                    if (endRuleArgs.Cancel)
                    {
                        return;
                    }
                    break;
                // No work or progress update is done for these steps here.
                case ClearStep.Step_FormatDataing:
                case ClearStep.Step_FormatFilting:
                    break;
                case ClearStep.Step_UnRegistering:
                    // Resets the stored step so the next run begins with filtering.
                    userPara.Save(_ctx, "ClearAndInitClearStep", -1L,
                        ClearStep.Step_Filting.ToString());

                    LogOffTempTable();
                    // Stores the deadline in long-date form once the run reaches its final step.
                    userPara.Save(_ctx, "ClearAndInitDeadLine", -1L, _deadLine.ToLongDateString());
                    SetProcessValue(100, step);
                    break;
            }
        }

        /// <summary>
        /// Each rule filters by the deadline and the organizations given to InitOrgs.
        /// </summary>
        private void Filt()
        {
            foreach (Rule.ClearRule rule in _rules)
            {
                rule.Filt(_deadLine, _filtOrgs);
            }
        }

        /// <summary>
        /// 清除临时表中的数据
        /// </summary>
        private void LogOffTempTable()
        {
            // Both tables are truncated in one batch; the same call runs at the start of filtering
            // and at the final step.
            List<string> sqlList = new List<string>();
            sqlList.Add(" truncate table T_BAS_CLEARTABLEREGISTER ");
            sqlList.Add(" truncate table T_BAS_CLEARENTRYREGISTER ");

            App.Data.DBUtils.ExecuteBatch(_ctx, sqlList, 2);
        }

        private void RelationAnalyze()
        {
            // A new analyzer is built on each run and receives this solution, whose public
            // FiltOrgs and FiltAccounts expose the filter lists.
            _relationAnalyzer = new RelationAnalyzer(_ctx,this);
            _relationAnalyzer.ClearBillExtract();
        }

        private void RegisterClearContent()
        {
            foreach (Rule.ClearRule rule in _rules)
            {
                rule.RegisterClearContent();
            }
        }

        /// <summary>
        /// Writes the same percentage and message to every progress entry with a nonzero CurBillID;
        /// entries with 0 are left unchanged. Filting gives 0, Relationing 20, Registering 50,
        /// Deleting 90, and UnRegistering 100 with the row counts, e.g. TotalRows 120 and
        /// DeletedRows 118 give "结束，需清理120条，成功118条". Any other step changes nothing.
        /// </summary>
        private void SetProcessValue(int processValue, ClearStep step)
        {
            foreach (var info in _processInfo)
            {
                if (info.CurBillID == 0) continue;
                switch (step)
                {
                    case ClearStep.Step_Filting:
                        info.Process = processValue;
                        info.Message = "正在执行过滤操作（1）...";
                        info.ResultMessage = "正在执行过滤操作（1）...";
                        break;
                    case ClearStep.Step_Relationing:
                        info.Process = processValue;
                        info.Message = "过滤完成，正在分析业务对象关系（2）...";
                        info.ResultMessage = "过滤完成，正在分析业务对象关系（2）...";
                        break;
                    case ClearStep.Step_Registering:
                        info.Process = processValue;
                        info.Message = "关系分析完成，正在收集可清理数据（3）...";
                        info.ResultMessage = "关系分析完成，正在收集可清理数据（3）...";
                        break;
                    case ClearStep.Step_Deleting:
                        info.Process = processValue;
                        info.Message = "报告生成完成，正在清理临时表(6)...";
                        info.ResultMessage = "报告生成完成，正在清理临时表(6)...";
                        break;
                    case ClearStep.Step_UnRegistering:
                        info.Process = processValue;
                        info.Message = $"结束，需清理{info.TotalRows}条，成功{info.DeletedRows}条";
                        info.ResultMessage = $"结束，需清理{info.TotalRows}条，成功{info.DeletedRows}条";
                        break;
                }
            }
        }
        #endregion
    }
}
