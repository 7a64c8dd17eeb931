/*
 * Runs the general check plugins, which receive only the deadline, over one shared
 * GeneralCheckArgs. A failure stays sticky, and each plugin's CheckResult text is passed to the
 * progress log.
 */
using System;
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.Log;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin
{
    class GeneralCheckPluginProxy : AbstactPluginProxy<AbstractGeneralCheck>
    {
        private const int rate = 10;

        public void FireCheck(GeneralCheckArgs generalCheckArgs)
        {
            // Once any plugin leaves IsPass false, flag forces it back to false after every later
            // plugin, so the final value is false if any check failed.
            Boolean flag = true;
            RecordProcess(
                generalCheckPlugin =>
                {
                    generalCheckPlugin.Check(_ctx, generalCheckArgs);
                    Logger.Info("公共检查", generalCheckPlugin.PlugName + ":" + generalCheckArgs.IsPass);
                    if (!generalCheckArgs.IsPass)
                    {
                        flag = false;
                    }
                    if (!flag)
                    {
                        generalCheckArgs.IsPass = false;
                    }
                    // Because the args are shared, a CheckResult left by an earlier plugin is
                    // returned again for a later one unless that plugin overwrites it. Non-empty
                    // text is recorded together with the plugin name.
                    return generalCheckArgs.CheckResult;
                },
                "检查事件");
        }

        protected override string PlugInName
        {
            get
            {
                return "检查公共插件";
            }
        }

        protected override void InitSpecial(FormMetadata metadata, DateTime deadline)
        {
            foreach (AbstractGeneralCheck generalCheck in plugins)
            {
                generalCheck.DeadLine = deadline;
            }
        }
    }
}
