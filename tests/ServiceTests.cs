/*
 * Runs whole jobs through ClearAndInitDataService the way a host would, each test on a new
 * database with a new context. The tests cover auth code checks, a check run that logs an
 * unaudited bill, and a clear run that deletes bills free of downstream links. Results are read
 * back from report rows, from table contents and from the ProcessInfo entries found by report id.
 */
using System.Collections.Generic;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Xunit;

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 每个作业一个测试，经ClearAndInitDataService如宿主般调用，每个测试一个新数据库和新ContextId
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void VerifyAuthCode_RefusesWrongCodeAndEveryCodeWhenNothingSaved()
        {
            Context ctx = TestHost.NewDatabase();
            // A new database has no saved code, so even the empty string is refused.
            Assert.False(TestHost.Service.VerifyAuthCode(ctx, "123456"));
            Assert.False(TestHost.Service.VerifyAuthCode(ctx, ""));

            // The saved value is compared with the salted hash, so the code in plain text is refused.
            new UserParameterService().Save(ctx, "ClearAndInitDataAuthCode", -1L, "123456");
            Assert.False(TestHost.Service.VerifyAuthCode(ctx, "123456"));
        }

        [Fact]
        public void Check_LogsUnauditedBillBeforeDeadlineUnderItsRule()
        {
            Context ctx = TestHost.ExampleDatabase();
            CheckResult result = ExampleHost.RunCheck(TestHost.Service, ctx);

            Assert.False(result.HasFatalError, result.ResultMessage);
            // Report 1001 holds a single row, for SO003 with status 0, and its job counts as a
            // failure.
            Assert.Equal(new[] { "SO003 0 " }, ExampleHost.ReportRows(ctx, 1001));
            Assert.Equal(ResultType.Failure, TestHost.Info(result.ProcessInfo, 1001).ResultType);
            // Report 1002 has no rows, so its job succeeds.
            Assert.Empty(ExampleHost.ReportRows(ctx, 1002));
            Assert.Equal(ResultType.Sucess, TestHost.Info(result.ProcessInfo, 1002).ResultType);
        }

        [Fact]
        public void Clear_DeletesFreeBillsWithTheirRowsAndKeepsBillsWhoseDownstreamStays()
        {
            Context ctx = TestHost.ExampleDatabase();
            // Only org 1 is selected for clearing.
            ExcuteResult result = ExampleHost.RunClear(TestHost.Service, ctx, new List<int> { 1 }, 201, 202);

            Assert.False(result.HasFatalError, result.ResultMessage);
            // SO002 stays because its downstream data remains, which gives report 2001 a partial
            // result.
            Assert.Equal(new[] { "SO001 1 清理成功", "SO002 0 上下游关联数据不可清理" }, ExampleHost.ReportRows(ctx, 2001));
            Assert.Equal(new[] { "OS001 1 清理成功" }, ExampleHost.ReportRows(ctx, 2002));
            // SO005 belongs to org 2, outside FiltOrgs.
            Assert.Equal(new[] { "SO002", "SO003", "SO004", "SO005" }, TestHost.Column(ctx, "select FBILLNO from T_SAL_ORDER order by FBILLNO"));
            // The entry rows of the deleted SO001 go with it, while the other orders keep theirs.
            Assert.Equal(new[] { "21", "31", "41", "51" }, TestHost.Column(ctx, "select FENTRYID from T_SAL_ORDERENTRY order by FENTRYID"));
            Assert.Equal(new[] { "OS002" }, TestHost.Column(ctx, "select FBILLNO from T_SAL_OUTSTOCK"));
            Assert.Equal(new[] { "201" }, TestHost.Column(ctx, "select FENTRYID from T_SAL_OUTSTOCKENTRY"));
            // Only one row remains in the outstock link table.
            Assert.Equal(new[] { "2001" }, TestHost.Column(ctx, "select FLINKID from T_SAL_OUTSTOCKENTRY_LK"));
            ProcessInfo order = TestHost.Info(result.ProcessInfo, 2001);
            // The tuple compares result type, total rows and deleted rows in one assertion: two
            // orders counted, one deleted.
            Assert.Equal((ResultType.PartSuccess, 2L, 1L), (order.ResultType, order.TotalRows, order.DeletedRows));
            Assert.Equal(ResultType.Success, TestHost.Info(result.ProcessInfo, 2002).ResultType);
        }
    }
}
