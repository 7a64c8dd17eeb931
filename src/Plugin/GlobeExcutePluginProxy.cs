/*
 * Runs global clear-and-init plugins, which receive only the deadline, through begin and end
 * events on one shared ClearAndInitArgs. A cancelling plugin in the begin event stops all plugins
 * after it.
 */
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.Core.Metadata;
using System;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin
{
    class GlobeExcutePluginProxy : AbstactPluginProxy<AbstractClearAndInitGlobalData>
    {

        public void FireBeginClearAndInitData(ClearAndInitArgs clearAndInitArgs)
        {
            RecordProcess(
                clearAndInitGlobalData =>
                {
                    clearAndInitGlobalData.BeginClearAndInitData(_ctx, clearAndInitArgs);
                    // A plugin cancels by setting Cancel. RecordProcess catches this exception and
                    // rethrows its message prefixed with the proxy, event and plugin names.
                    if (clearAndInitArgs.Cancel)
                    {
                        throw new Exception(clearAndInitGlobalData.PlugName + ":" + clearAndInitArgs.Message);
                    }
                    // Message is returned so that a plugin's text lands in ResultMessage. Because
                    // the args are shared, a message left by an earlier plugin repeats unless a
                    // later plugin replaces it.
                    return clearAndInitArgs.Message;
                },
                "开始清理");
        }

        protected override void InitSpecial(FormMetadata metadata, DateTime deadline)
        {
            foreach (AbstractClearAndInitGlobalData globalData in plugins)
            {
                globalData.DeadLine = deadline;
            }
        }

        public void FireEndClearAndInitData(ClearAndInitArgs clearAndInitArgs)
        {
            RecordProcess(
                clearAndInitGlobalData =>
                {
                    clearAndInitGlobalData.EndClearAndInitData(_ctx, clearAndInitArgs);
                    return "";
                },
                "结束清理");
        }

        protected override string PlugInName
        {
            get
            {
                return "公共插件";
            }
        }
    }
}
