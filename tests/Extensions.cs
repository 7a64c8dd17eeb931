/*
 * Check and global extensions with fixed outcomes that the tests attach by assembly-qualified
 * class name: one throws, two fail their check, one cancels the clear at its start and one counts
 * the begin and end events.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 检查时抛出异常的单据检查扩展
    /// </summary>
    public class ThrowingBillCheck : AbstractBillCheck
    {
        public override void Check(Context ctx, BillCheckArgs e)
        {
            // The exception leaves Check unhandled; PluginProxyTests expects the run to end with a
            // fatal error whose message carries this text.
            throw new InvalidOperationException("检查出错");
        }
    }

    /// <summary>
    /// 判定不通过的单据检查扩展
    /// </summary>
    public class RejectingBillCheck : AbstractBillCheck
    {
        public override void Check(Context ctx, BillCheckArgs e)
        {
            // Only IsPass is set and no result text is given.
            e.IsPass = false;
        }
    }

    /// <summary>
    /// 判定不通过并给出结果文本的公共检查扩展
    /// </summary>
    public class FailingGeneralCheck : AbstractGeneralCheck
    {
        public override void Check(Context ctx, GeneralCheckArgs e)
        {
            e.IsPass = false;
            e.CheckResult = "公共检查未通过";
        }
    }

    /// <summary>
    /// 开始清理时取消的全局扩展
    /// </summary>
    public class CancelingGlobalData : AbstractClearAndInitGlobalData
    {
        public override void BeginClearAndInitData(Context ctx, ClearAndInitArgs e)
        {
            // The test expects this message in the result and every order still in place.
            e.Cancel = true;
            e.Message = "禁止清理";
        }
    }

    /// <summary>
    /// 记录开始与结束清理次数的全局扩展
    /// </summary>
    public class RecordingGlobalData : AbstractClearAndInitGlobalData
    {
        /// <summary>
        /// Static so the counts do not depend on which instance the run creates; the tests zero
        /// them before use.
        /// </summary>
        public static int BeginCount;

        public static int EndCount;

        public override void BeginClearAndInitData(Context ctx, ClearAndInitArgs e)
        {
            BeginCount++;
        }

        public override void EndClearAndInitData(Context ctx, ClearAndInitArgs e)
        {
            EndCount++;
        }
    }
}
