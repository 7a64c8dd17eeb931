// Stand-in for the host platform's contract of the clear tool: the service interface, its
// arguments and results, and the extension base classes with their arguments.
using System;
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Contracts
{
    /// <summary>
    /// 业务数据检查与清理服务，由应用服务器调用
    /// </summary>
    public interface IClearAndInitData
    {
        CheckResult Check(CheckArgs checkArgs, Context ctx);

        ExcuteResult Excute(ExcuteArgs excuteArgs, Context ctx);

        bool VerifyAuthCode(Context ctx, string authCode);
    }
}

namespace Kingdee.BOS.BusinessEntity.ClearAndInitData
{
    public enum ResultType
    {
        Normal,
        Sucess,
        Failure,
        Success,
        PartSuccess,
        Failed
    }

    /// <summary>
    /// 一个方案或规则的执行进度与结果
    /// </summary>
    public class ProcessInfo
    {
        public long ResultID { get; set; }

        public long CurBillID { get; set; }

        public int Process { get; set; }

        public string Message { get; set; }

        public string ResultMessage { get; set; }

        public ResultType ResultType { get; set; }

        public long TotalRows { get; set; }

        public long DeletedRows { get; set; }
    }

    /// <summary>
    /// 规则与其报告的对应，RuleID为0的是方案自身的报告
    /// </summary>
    public class ReportInfo
    {
        public long RuleID { get; set; }

        public long ReporterId { get; set; }
    }

    public class CheckArgs
    {
        public long CheckSolutionID { get; set; }

        public List<ReportInfo> CheckReportInfos { get; set; }

        public DateTime Deadline { get; set; }

        public bool ReStart { get; set; }
    }

    public class ExcuteArgs
    {
        public long ClearSolutionID { get; set; }

        public List<ReportInfo> ExcuteReportInfos { get; set; }

        public DateTime Deadline { get; set; }

        public bool ReStart { get; set; }

        public List<int> FiltOrgs { get; set; }

        public List<int> FiltAccount { get; set; }
    }

    public class CheckResult
    {
        public List<ProcessInfo> ProcessInfo { get; set; }

        public bool HasFatalError { get; set; }

        public string ResultMessage { get; set; }
    }

    public class ExcuteResult
    {
        public List<ProcessInfo> ProcessInfo { get; set; }

        public bool HasFatalError { get; set; }

        public string ResultMessage { get; set; }
    }
}

namespace Kingdee.BOS.ClearAndInitData.Plugin
{
    /// <summary>
    /// 有显示名称的扩展
    /// </summary>
    public interface INameable
    {
        string PlugName { get; set; }
    }

    /// <summary>
    /// 公共检查扩展
    /// </summary>
    public abstract class AbstractGeneralCheck : INameable
    {
        public string PlugName { get; set; }

        public DateTime DeadLine { get; set; }

        public abstract void Check(Context ctx, GeneralCheckArgs e);
    }

    /// <summary>
    /// 单据检查扩展
    /// </summary>
    public abstract class AbstractBillCheck : INameable
    {
        public string PlugName { get; set; }

        public DateTime DeadLine { get; set; }

        public FormMetadata BillMetadata { get; set; }

        public virtual void PrepareFilt(Context ctx, PrepareFiltArgs e)
        {
        }

        public abstract void Check(Context ctx, BillCheckArgs e);
    }

    /// <summary>
    /// 单据清理扩展
    /// </summary>
    public abstract class AbstractClearAndInitBillData : INameable
    {
        public string PlugName { get; set; }

        public DateTime DeadLine { get; set; }

        public FormMetadata BillMetadata { get; set; }

        public virtual void PrepareFilt(Context ctx, PrepareFiltArgs e)
        {
        }

        public virtual void BeginClearAndInitData(Context ctx, ClearAndInitArgs e)
        {
        }

        public virtual void EndClearAndInitData(Context ctx, ClearAndInitArgs e)
        {
        }
    }

    /// <summary>
    /// 全局清理扩展，在整个清理的开始与结束时执行
    /// </summary>
    public abstract class AbstractClearAndInitGlobalData : INameable
    {
        public string PlugName { get; set; }

        public DateTime DeadLine { get; set; }

        public virtual void BeginClearAndInitData(Context ctx, ClearAndInitArgs e)
        {
        }

        public virtual void EndClearAndInitData(Context ctx, ClearAndInitArgs e)
        {
        }
    }
}

namespace Kingdee.BOS.ClearAndInitData.Plugin.Args
{
    public class GeneralCheckArgs
    {
        public bool IsPass { get; set; } = true;

        public string CheckResult { get; set; }

        public List<string> CheckDataSQL { get; } = new List<string>();

        public List<SqlObject> CheckSqlObjects { get; } = new List<SqlObject>();
    }

    public class BillCheckArgs
    {
        public bool IsPass { get; set; } = true;

        public List<string> CheckDataSQL { get; } = new List<string>();
    }

    /// <summary>
    /// 过滤前的参数，扩展可加条件、参数、组织字段或别名
    /// </summary>
    public class PrepareFiltArgs
    {
        public List<int> SelectedOrgs { get; set; }

        public List<int> SelectedAccount { get; set; }

        public List<SqlParam> SqlParams { get; } = new List<SqlParam>();

        public string FilterStr { get; set; }

        public HashSet<string> FiltOrgs { get; set; }

        public string RootTableAlias { get; set; }

        public bool FiltTimeByPlugin { get; set; }

        public bool IsMainOrgUsable { get; set; } = true;
    }

    public class ClearAndInitArgs
    {
        public List<int> SelectedOrgs { get; set; }

        public string RootTempTableName { get; set; }

        public bool Cancel { get; set; }

        public string Message { get; set; }
    }
}
