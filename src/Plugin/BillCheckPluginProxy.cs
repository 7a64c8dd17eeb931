/*
 * Runs bill-check plugins for one bill form. InitSpecial hands each plugin the bill metadata and
 * deadline, FireCheck calls every plugin's Check with one shared BillCheckArgs, and
 * FirePrepareFilt lets plugins adjust the arguments RuleFilter uses to select bills.
 */
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Log;
using System;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin
{
    class BillCheckPluginProxy : AbstactPluginProxy<AbstractBillCheck>,IProxyFiltable
    {

        public void FireCheck(BillCheckArgs billCheckArgs)
        {
            // flag makes a failure sticky across plugins. Once any plugin leaves IsPass false, it
            // is forced back to false after each later plugin, even if that plugin set it true.
            Boolean flag = true;
            RecordProcess(
                billCheck =>
                {
                    billCheck.Check(_ctx, billCheckArgs);
                    Logger.Info("单据" + billCheck.BillMetadata.BusinessInfo.GetForm().Name + "检查", billCheck.PlugName + ":" + billCheckArgs.IsPass);
                    if (!billCheckArgs.IsPass)
                    {
                        flag = false;
                    }
                    if (!flag)
                    {
                        billCheckArgs.IsPass = false;
                    }
                    return "";
                },
                "检查事件");
        }

        protected override void InitSpecial(FormMetadata metadata, DateTime deadline)
        {
            foreach (AbstractBillCheck billCheck in plugins)
            {
                billCheck.BillMetadata = metadata;
                billCheck.DeadLine = deadline;
            }
        }

        public void FirePrepareFilt(PrepareFiltArgs prepareFiltArgs)
        {
            // Zero weight makes filter preparation add no progress, and the weight stays 0 for any
            // later event on this instance.
            Weight = 0;
            RecordProcess(
                billCheck =>
                {
                    billCheck.PrepareFilt(_ctx, prepareFiltArgs);
                    return "";
                },
                "准备检查数据");
        }

        protected override string PlugInName
        {
            get
            {
                return "单据检查插件";
            }
        }
    }
}
