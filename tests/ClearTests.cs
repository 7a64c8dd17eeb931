/*
 * Runs the clear against the example database, each test first changing the bill tables, the form
 * metadata or the rule objects and then checking the result, the report rows or the rows left
 * behind. Form metadata and rule objects come from static registries whose Load and LoadFromCache
 * hand back the stored objects themselves, so a field or entry added here is part of them when the
 * run below reads them. RecordingGlobalData keeps its counts in static fields, so the test that
 * reads them zeroes them just before its run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 清理的分支：引用范围外单据的字段、按源单类型引用的范围外单据、同时重启、从保存的步骤继续、一张也删不掉的规则
    /// </summary>
    public class ClearTests
    {
        [Fact]
        public void BillReferringByFieldToExistingBillOfFormWithoutRule_IsKept()
        {
            Context ctx = TestHost.ExampleDatabase();
            // Gives SO001 a contract id equal to the FID of the single contract row, so the order
            // points at a bill that exists in a form that has no rule in the plan.
            DBUtils.Execute(ctx, "create table T_CRM_CONTRACT (FID int, FBILLNO varchar(30)); insert into T_CRM_CONTRACT values (9, 'HT009');"
                + " alter table T_SAL_ORDER add FCONTRACTID int; update T_SAL_ORDER set FCONTRACTID = 9 where FBILLNO = 'SO001'");
            // Without this registration MetaDataService.Load returns null for CRM_Contract.
            MetaDataService.Register(ExampleHost.BillForm("CRM_Contract", "合同", "T_CRM_CONTRACT", "T_CRM_CONTRACTENTRY"));
            // Load returns the registered instance, not a copy, so the field added to its root
            // entity stays in the order form's metadata for the run below.
            new MetaDataService().Load(ctx, "SAL_SaleOrder", true).BusinessInfo.RootTable.Entity.Fields
                .Add(new Field { Key = "FContractId", FieldName = "FCONTRACTID", TableName = "T_SAL_ORDER" });
            // LoadFromCache returns the object held in the ViewService list, so the entry appended
            // to its ClearRuleEntityUp collection becomes part of rule 201; it names CRM_Contract
            // as upstream form through field FContractId, with an empty source type.
            DynamicObject order = new ViewService().LoadFromCache(ctx, new object[] { 201L }, new DynamicObjectType("BAS_CLEARRULE"))[0];
            ((DynamicObjectCollection)order["ClearRuleEntityUp"]).Add(ExampleHost.Entry("FEntityUp", ("FTypeUp", 1), ("FCheckUp", false),
                ("ObjectUp_Id", "CRM_Contract"), ("FSourceTypeUp", ""), ("FiledUp", "FContractId"), ("FIDTYPEUP", 0)));

            ExcuteResult result = ExampleHost.RunClear(TestHost.Service, ctx, new List<int> { 1 }, 201, 202);

            Assert.False(result.HasFatalError, result.ResultMessage);
            // Each held order goes to report 2001 as bill number, status 0 and the reason text;
            // SO001 is the order that points at contract HT009.
            Assert.Equal(new[] { "SO001 0 上下游关联数据不可清理", "SO002 0 上下游关联数据不可清理" }, ExampleHost.ReportRows(ctx, 2001));
            // OS001 stays with its order.
            Assert.Equal(new[] { "OS001", "OS002" }, TestHost.Column(ctx, "select FBILLNO from T_SAL_OUTSTOCK order by FBILLNO"));
        }

        [Fact]
        public void BillReferredToByOutsideBillWhoseSourceTypeNamesItsForm_IsKept()
        {
            Context ctx = TestHost.ExampleDatabase();
            // The memo row carries SAL_SaleOrder in its source type column and order id 1 in
            // FSRCID, so it points at an order from a form that has no rule in the plan.
            DBUtils.Execute(ctx, "create table T_SAL_MEMO (FID int, FBILLNO varchar(30), FSRCTYPE varchar(100), FSRCID int); insert into T_SAL_MEMO values (7, 'MO007', 'SAL_SaleOrder', 1)");
            FormMetadata memo = ExampleHost.BillForm("SAL_Memo", "备忘单", "T_SAL_MEMO", "T_SAL_MEMOENTRY");
            // The field gives the FSRCID column the key FSrcId, which the downstream entry below
            // names.
            memo.BusinessInfo.RootTable.Entity.Fields.Add(new Field { Key = "FSrcId", FieldName = "FSRCID", TableName = "T_SAL_MEMO" });
            MetaDataService.Register(memo);
            // The entry tells rule 201 to read SAL_Memo's FSRCTYPE column as the source type and
            // FSrcId as the reference.
            DynamicObject order = new ViewService().LoadFromCache(ctx, new object[] { 201L }, new DynamicObjectType("BAS_CLEARRULE"))[0];
            ((DynamicObjectCollection)order["ClearRuleEntityDown"]).Add(ExampleHost.Entry("FEntityDown", ("FTypeDown", 1), ("DealDown", 0),
                ("ObjectDown_Id", "SAL_Memo"), ("FSourceTypeDown", "FSRCTYPE"), ("FieldDown", "FSrcId"), ("FIDTYPEDOWN", 0)));

            ExcuteResult result = ExampleHost.RunClear(TestHost.Service, ctx, new List<int> { 1 }, 201, 202);

            Assert.False(result.HasFatalError, result.ResultMessage);
            // The expected list is all five orders, the same count the other tests read from
            // T_SAL_ORDER, so the run deletes none.
            Assert.Equal(new[] { "SO001", "SO002", "SO003", "SO004", "SO005" }, TestHost.Column(ctx, "select FBILLNO from T_SAL_ORDER order by FBILLNO"));
        }

        [Fact]
        public void ConcurrentRestarts_ShareOneNewInstance()
        {
            Context ctx = TestHost.ExampleDatabase();
            // Each round is a new context, so its restarts race to create the first instance.
            for (int round = 0; round < 20; round++)
            {
                Context roundCtx = new Context { ConnectionString = ctx.ConnectionString };
                AbstractSolution[] instances = new AbstractSolution[8];
                // The barrier holds each thread until all eight have arrived, so the GetInstance
                // calls start together; the using block disposes it, so the joins must stay inside
                // it.
                using (Barrier barrier = new Barrier(instances.Length))
                {
                    Thread[] threads = Enumerable.Range(0, instances.Length).Select(i => new Thread(() =>
                    {
                        barrier.SignalAndWait();
                        // Every thread passes the same plan, report infos and deadline with the
                        // restart flag true, so all eight calls ask for the same instance.
                        instances[i] = AbstractSolution.GetInstance<ClearSolution>(roundCtx, ExampleHost.ClearPlanId, ExampleHost.ReportInfos(2000, 201, 202), ExampleHost.Deadline, true);
                    })).ToArray();
                    foreach (Thread thread in threads)
                    {
                        thread.Start();
                    }
                    foreach (Thread thread in threads)
                    {
                        thread.Join();
                    }
                }
                // Distinct leaves one element only when all eight slots hold the same or equal
                // objects, so a thread that built a second instance fails the round.
                Assert.Single(instances.Distinct());
            }
        }

        [Fact]
        public void RunSavedAtStepDeleting_RunsOnlyEndExtensionsAndEmptiesWorkTables()
        {
            Context ctx = TestHost.ExampleDatabase();
            // The extension is attached to the clear plan so that its static counters show which
            // global events the resumed run fires.
            TestHost.AddPlanPlugin("BAS_CLEARPLAN", ExampleHost.ClearPlanId, typeof(RecordingGlobalData).AssemblyQualifiedName);
            // Register rows as a previous run would leave them, with SAL_SaleOrder filtered into
            // table TMPOLD.
            DBUtils.Execute(ctx, "insert into T_BAS_CLEARTABLEREGISTER values ('SAL_SaleOrder', 'TMPOLD'); insert into T_BAS_CLEARENTRYREGISTER values ('T_SAL_ORDER', 'SAL_SaleOrder', 'TMPOLD', 0)");
            UserParameterService userParameter = new UserParameterService();
            // The step saved for user id -1 makes the run resume at the deleting step instead of
            // starting from filtering.
            userParameter.Save(ctx, "ClearAndInitClearStep", -1L, "Step_Deleting");
            // The counters are static and shared by every test in the process, so they are zeroed
            // just before the run.
            RecordingGlobalData.BeginCount = RecordingGlobalData.EndCount = 0;

            ExampleHost.RunClear(TestHost.Service, ctx, new List<int> { 1 }, 201, 202);

            // Begin is not fired on a resumed run; End fires once.
            Assert.Equal((0, 1), (RecordingGlobalData.BeginCount, RecordingGlobalData.EndCount));
            // The two counts are added into one value, so 0 means both register tables were
            // emptied.
            Assert.Equal(new[] { "0" }, TestHost.Column(ctx, "select (select count(*) from T_BAS_CLEARTABLEREGISTER) + (select count(*) from T_BAS_CLEARENTRYREGISTER)"));
            Assert.Equal(new[] { "5" }, TestHost.Column(ctx, "select count(*) from T_SAL_ORDER"));
            // After the run the saved step is back at Step_Filting, so the next run starts from
            // filtering.
            Assert.Equal("Step_Filting", userParameter.Load(ctx, "ClearAndInitClearStep", -1L));
        }

        [Fact]
        public void RuleThatFindsBillsButCanDeleteNone_EndsFailed()
        {
            Context ctx = TestHost.ExampleDatabase();

            // Without the outstock rule in the plan, every order with an outstock is held by it.
            ExcuteResult result = ExampleHost.RunClear(TestHost.Service, ctx, new List<int> { 1 }, 201);

            Assert.False(result.HasFatalError, result.ResultMessage);
            // Rule 201 found two bills and deleted none; the test expects this as Failed for that
            // rule, not as a fatal error for the whole run.
            ProcessInfo order = TestHost.Info(result.ProcessInfo, 2001);
            Assert.Equal((ResultType.Failed, 2L, 0L), (order.ResultType, order.TotalRows, order.DeletedRows));
            Assert.Equal(new[] { "5" }, TestHost.Column(ctx, "select count(*) from T_SAL_ORDER"));
        }
    }
}
