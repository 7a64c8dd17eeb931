/*
 * Runs bill-clearing plugins for one bill form. InitSpecial hands each plugin the metadata and
 * deadline, FirePrepareFilt lets plugins adjust the bill filter, and the begin and end events call
 * the matching plugin hooks with a shared ClearAndInitArgs through RecordProcess.
 */
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin
{
    class BillClearPluginProxy:AbstactPluginProxy<AbstractClearAndInitBillData>,IProxyFiltable
    {
        public void FirePrepareFilt(PrepareFiltArgs prepareFiltArgs)
        {
            // Zero weight makes filter preparation leave the progress value unchanged, and the
            // setting persists for later events on this instance.
            Weight = 0;
            RecordProcess(
                billClear =>
                {
                    billClear.PrepareFilt(_ctx, prepareFiltArgs);
                    return "";
                },
                "准备条件事件");
        }

        protected override void InitSpecial(FormMetadata metadata, System.DateTime deadline)
        {
            foreach (AbstractClearAndInitBillData billClear in plugins)
            {
                billClear.BillMetadata = metadata;
                billClear.DeadLine = deadline;
            }
        }

        public void FireBeginClearAndInitData(ClearAndInitArgs clearAndInitArgs)
        {
            RecordProcess(
                billClear =>
                {
                    // The callback always returns an empty string, so each plugin's line in
                    // ResultMessage is the progress message, and a plugin exception stops the
                    // remaining plugins.
                    billClear.BeginClearAndInitData(_ctx, clearAndInitArgs);
                    return "";
                },
                "开始清理");
        }

        public void FireEndClearAndInitData(ClearAndInitArgs clearAndInitArgs)
        {
            RecordProcess(
                billClear =>
                {
                    billClear.EndClearAndInitData(_ctx, clearAndInitArgs);
                    return "";
                },
                "结束清理");
        }

        protected override string PlugInName
        {
            get
            {
                return "单据清理插件";
            }
        }
    }
}
