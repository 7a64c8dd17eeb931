/*
 * Runs either a check solution or a clear solution and copies its progress, fatal-error flag and
 * error message into a result object; the authorization-code check is handed to a utility. Check
 * and Excute take the same steps. Each gets a solution instance from AbstractSolution.GetInstance
 * using the request's IDs, report infos, deadline and restart flag, runs it with Excute, and then
 * reads its state.
 */
namespace Kingdee.BOS.App.ClearAndInitDataPlugIn
{
    using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
    using Kingdee.BOS.App.ClearAndInitDataPlugIn.Util;
    using Kingdee.BOS.BusinessEntity.ClearAndInitData;
    using Kingdee.BOS.Contracts;

    public class ClearAndInitDataService : IClearAndInitData
    {
        public CheckResult Check(CheckArgs checkArgs, Context ctx)
        {
            CheckResult checkResult = new CheckResult();
            // Check passes null for the organization and account arguments, which only the clear
            // path at Excute fills from FiltOrgs and FiltAccount.
            AbstractSolution instance = AbstractSolution.GetInstance<CheckSolution>(ctx, checkArgs.CheckSolutionID, checkArgs.CheckReportInfos, checkArgs.Deadline, checkArgs.ReStart, null, null);
            instance.Excute();
            // These properties are read only after Excute has returned, so the result reflects the
            // finished run.
            checkResult.ProcessInfo = instance.SolutionProcessInfo;
            checkResult.HasFatalError = instance.HasFatalError;
            checkResult.ResultMessage = instance.ErrorMessage;
            return checkResult;
        }

        public ExcuteResult Excute(ExcuteArgs excuteArgs, Context ctx)
        {
            ExcuteResult excuteResult = new ExcuteResult();
            AbstractSolution instance = AbstractSolution.GetInstance<ClearSolution>(ctx, excuteArgs.ClearSolutionID, excuteArgs.ExcuteReportInfos, excuteArgs.Deadline, excuteArgs.ReStart, excuteArgs.FiltOrgs, excuteArgs.FiltAccount);
            instance.Excute();
            excuteResult.ProcessInfo = instance.SolutionProcessInfo;
            excuteResult.HasFatalError = instance.HasFatalError;
            excuteResult.ResultMessage = instance.ErrorMessage;
            return excuteResult;
        }

        public bool VerifyAuthCode(Context ctx, string authCode)
        {
            return ValidateUtil.ValidateAuthCode(ctx, authCode);
        }
    }
}
