/*
 * Runs checks and clears with extensions attached to plans or rules by class name and checks how
 * their outcomes reach the result. A throwing extension ends the run with a fatal error, failing
 * checks fail only their own entries, a name that loads no class is passed over, and a cancelling
 * begin extension stops the clear before any order is removed.
 */
using System.Collections.Generic;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Xunit;

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 扩展代理：按配置的类名加载扩展，执行出错时结束整个执行
    /// </summary>
    public class PluginProxyTests
    {
        [Fact]
        public void ThrowingExtension_EndsRunWithFatalErrorNamingProxyAndExtension()
        {
            Context ctx = TestHost.ExampleDatabase();
            TestHost.AddRulePlugin("BAS_CHECKRULE", 101, typeof(ThrowingBillCheck).AssemblyQualifiedName);

            CheckResult result = ExampleHost.RunCheck(TestHost.Service, ctx);

            Assert.True(result.HasFatalError);
            // The message names the proxy, bill check plug-in at the check event, and the
            // extension's full class name, then the exception's own text.
            Assert.Contains("单据检查插件(检查事件)下的测试扩展（" + typeof(ThrowingBillCheck).FullName, result.ResultMessage);
            Assert.Contains("检查出错", result.ResultMessage);
        }

        [Fact]
        public void FailingChecks_FailTheirEntries_AndNamesThatLoadNoClassAreSkipped()
        {
            Context ctx = TestHost.ExampleDatabase();
            // No type loads for this name, so CreatePlugIn gives null and the entry is skipped
            // without a fatal error.
            TestHost.AddPlanPlugin("BAS_CHECKPLAN", ExampleHost.CheckPlanId, "No.Such.Check, NoSuchAssembly");
            TestHost.AddPlanPlugin("BAS_CHECKPLAN", ExampleHost.CheckPlanId, typeof(FailingGeneralCheck).AssemblyQualifiedName);
            TestHost.AddRulePlugin("BAS_CHECKRULE", 102, typeof(RejectingBillCheck).AssemblyQualifiedName);

            CheckResult result = ExampleHost.RunCheck(TestHost.Service, ctx);

            Assert.False(result.HasFatalError, result.ResultMessage);
            // Plan entry 1000 fails and carries the general check's result text.
            ProcessInfo plan = TestHost.Info(result.ProcessInfo, 1000);
            Assert.Equal(ResultType.Failed, plan.ResultType);
            Assert.Contains("公共检查未通过", plan.ResultMessage);
            // Rule 102 logs nothing; only the bill check's verdict fails it.
            Assert.Empty(ExampleHost.ReportRows(ctx, 1002));
            Assert.Equal(ResultType.Failure, TestHost.Info(result.ProcessInfo, 1002).ResultType);
        }

        [Fact]
        public void GlobalBeginExtensionThatCancels_StopsClearWithItsMessage()
        {
            Context ctx = TestHost.ExampleDatabase();
            TestHost.AddPlanPlugin("BAS_CLEARPLAN", ExampleHost.ClearPlanId, typeof(CancelingGlobalData).AssemblyQualifiedName);

            ExcuteResult result = ExampleHost.RunClear(TestHost.Service, ctx, new List<int> { 1 }, 201, 202);

            Assert.True(result.HasFatalError);
            Assert.Contains("禁止清理", result.ResultMessage);
            // All five orders remain, since the cancel comes at the start of the clear.
            Assert.Equal(new[] { "5" }, TestHost.Column(ctx, "select count(*) from T_SAL_ORDER"));
        }
    }
}
