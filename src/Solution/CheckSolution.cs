/*
 * Check-plan solution. The plan is loaded from BAS_CHECKPLAN, its rules from BAS_CHECKRULE, and a
 * shared check plugin proxy is set up. On its first Process call it fires the check plugins,
 * reports the SQL the plugins collected, and records success only when the plugins pass and
 * nothing was reported.
 */
using System.Collections.Generic;

using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution
{
    internal class CheckSolution : AbstractSolution
    {
        static CheckSolution()
        {
        }
        protected override string SolutionKey
        {
            get { return "BAS_CHECKPLAN"; }
        }

        protected override AbstractSolution Clone()
        {
            return new CheckSolution();
        }

        GeneralCheckPluginProxy proxy = new GeneralCheckPluginProxy();
        protected override void InitPlugin(List<string> pluginStr, Dictionary<string, string> pluginDic)
        {
            proxy.InitPluginProxy(_ctx, pluginStr, pluginDic, _solutionProcessInfo, null, _deadLine);
        }


        protected override string RuleKey
        {
            get { return "BAS_CHECKRULE"; }
        }

        /// <summary>
        /// AbstractSolution.Excute calls Process both before and after the rules. This flag makes
        /// the second call do nothing.
        /// </summary>
        private bool hasChecked = false;

        protected override void Process()
        {
            if (hasChecked) return;
            hasChecked = true;

            //清理前插件
            GeneralCheckArgs args = new GeneralCheckArgs();
            proxy.Weight = 99;
            proxy.FireCheck(args);
            _reporter.Report(args.CheckDataSQL, true);
            _reporter.Report(args.CheckSqlObjects, true);

            // Both conditions are needed: a plugin passing the check still fails if its SQL
            // produced any report rows. A message already set by a plugin is kept, and a default
            // is used only when it is blank.
            if (args.IsPass && _reporter.ReportCount == 0)
            {//检查通过
                proxy.PluginProcessInfo.ResultType = BOS.BusinessEntity.ClearAndInitData.ResultType.Success;
                if (string.IsNullOrWhiteSpace(proxy.PluginProcessInfo.ResultMessage))
                {
                    proxy.PluginProcessInfo.ResultMessage = "公共插件执行成功";
                }
            }
            else
            {//检查不通过
                proxy.PluginProcessInfo.ResultType = BOS.BusinessEntity.ClearAndInitData.ResultType.Failed;
                if (string.IsNullOrWhiteSpace(proxy.PluginProcessInfo.ResultMessage))
                {
                    proxy.PluginProcessInfo.ResultMessage = "公共插件执行失败";
                }
            }
            // Progress is set to 100 whether the check passed or failed.
            proxy.PluginProcessInfo.Process = 100;
        }
    }
}
