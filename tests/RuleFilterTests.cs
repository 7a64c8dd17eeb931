/*
 * Builds the SQL that RuleFilter produces for a sale order form and checks its text and
 * parameters. The org condition and @IDS appear only when orgs are given, and the deadline becomes
 * an exclusive midnight bound. The account-book condition applies only to GL bills that have a
 * book field, the bill number falls back to an empty string outside the header, and a form-id
 * field adds @FormId. Each test gets metadata from Order, may edit it, then calls Filt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Filter;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Xunit;

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 规则筛选器生成的SQL与参数
    /// </summary>
    public class RuleFilterTests
    {
        /// <summary>
        /// One fresh Context serves every Filt call within a test, because xUnit creates a new
        /// instance of the class for each test.
        /// </summary>
        private readonly Context _ctx = new Context();

        /// <summary>
        /// Registration sits in the constructor, so it runs again before every test.
        /// </summary>
        public RuleFilterTests()
        {
            ExampleHost.RegisterForms();
            ExampleHost.RegisterCheckPlan();
        }

        /// <summary>
        /// Initialises a BillCheckPluginProxy with the metadata and ExampleHost.Deadline, then
        /// builds a RuleFilter over T_SAL_ORDER.FDATE by default and runs it. A null deadline falls
        /// back to ExampleHost.Deadline, and null orgs or accounts pass through unchanged.
        /// </summary>
        private SqlObject Filt(FormMetadata metadata, List<int> orgs = null, List<int> accounts = null, string deadLineField = "T_SAL_ORDER.FDATE", DateTime? deadline = null)
        {
            BillCheckPluginProxy proxy = new BillCheckPluginProxy();
            proxy.InitPluginProxy(_ctx, new List<string>(), new Dictionary<string, string>(), new ProcessInfo(), metadata, ExampleHost.Deadline);
            RuleFilter filter = new RuleFilter(_ctx, metadata, "", deadLineField, proxy, "101", "BAS_CHECKRULE", "T_BAS_CHECKRULE");
            return filter.Filt(deadline ?? ExampleHost.Deadline, orgs, accounts);
        }

        /// <summary>
        /// Passing "GL" as the subsystem is how the account test marks a GL bill.
        /// </summary>
        private static FormMetadata Order(string subSystemId = null)
        {
            return ExampleHost.BillForm("SAL_SaleOrder", "销售订单", "T_SAL_ORDER", "T_SAL_ORDERENTRY", subSystemId);
        }

        [Fact]
        public void Filt_AddsOrgConditionAndIdsOnlyWhenOrgsAreSelected_AndDeadlinePlusOneDay()
        {
            SqlObject withOrgs = Filt(Order(), new List<int> { 1 });
            SqlObject withoutOrgs = Filt(Order());

            Assert.Contains("where B.FID=t0.FSALEORGID", withOrgs.Sql);
            Assert.Contains(" FSALEORGID as FENTITYORG ", withOrgs.Sql);
            // @IDS carries the selected org ids as an int array, so one org gives { 1 }.
            Assert.Equal(new[] { 1 }, (int[])withOrgs.Param.Single(p => p.Name == "@IDS").Value);
            Assert.DoesNotContain("@IDS", withoutOrgs.Sql);
            // Without orgs, the entity org column becomes the literal 0 instead of FSALEORGID.
            Assert.Contains(" 0 as FENTITYORG ", withoutOrgs.Sql);
            Assert.DoesNotContain(withoutOrgs.Param, p => p.Name == "@IDS");
            // The deadline field appears under the t0 alias with a strict less-than, so the bound
            // is exclusive.
            Assert.Contains("t0.FDATE < @deadLineField", withoutOrgs.Sql);
            // Per the test name, the default deadline is expected back one day later, at midnight.
            Assert.Equal(new DateTime(2026, 1, 1), withoutOrgs.Param.Single(p => p.Name == "@deadLineField").Value);
        }

        [Fact]
        public void Filt_DeadlineWithTimeEndsAtNextMidnight_AndNoDeadlineFieldMeansNoDateCondition()
        {
            // A deadline at 15:30 still gives the next midnight, so the time part is dropped
            // before the day is added.
            SqlObject withTime = Filt(Order(), deadline: new DateTime(2025, 12, 31, 15, 30, 0));
            // A null deadline field removes both the condition and its parameter.
            SqlObject withoutField = Filt(Order(), deadLineField: null);

            Assert.Equal(new DateTime(2026, 1, 1), withTime.Param.Single(p => p.Name == "@deadLineField").Value);
            Assert.DoesNotContain("@deadLineField", withoutField.Sql);
            Assert.DoesNotContain(withoutField.Param, p => p.Name == "@deadLineField");
        }

        [Fact]
        public void Filt_AddsAccountConditionOnlyForGlBillsWithAccountBookField()
        {
            FormMetadata gl = Order("GL");
            FormMetadata other = Order();
            // The same FBookId lookup to BD_AccountBook is added to both forms, so only the
            // subsystem differs.
            foreach (FormMetadata metadata in new[] { gl, other })
            {
                metadata.BusinessInfo.RootTable.Entity.Fields.Add(new BaseDataField { Key = "FBookId", FieldName = "FBOOKID", LookUpObject = new LookUpObject { FormId = "BD_AccountBook" } });
            }

            SqlObject glSql = Filt(gl, null, new List<int> { 7 });

            // The book condition joins on alias C, as the org condition joins on alias B.
            Assert.Contains("where C.FID=t0.FBOOKID", glSql.Sql);
            Assert.Equal(new[] { 7 }, (int[])glSql.Param.Single(p => p.Name == "@AIDS").Value);
            Assert.DoesNotContain("@AIDS", Filt(other, null, new List<int> { 7 }).Sql);
            // A fresh GL form without the book field gets no @AIDS, so the subsystem alone is not
            // enough.
            Assert.DoesNotContain("@AIDS", Filt(Order("GL"), null, new List<int> { 7 }).Sql);
        }

        [Fact]
        public void Filt_SelectsEmptyBillNumberWhenBillNoFieldIsNotInHeader()
        {
            FormMetadata metadata = Order();
            // Pointing the bill number field at the entry table takes it out of the header.
            metadata.BusinessInfo.BillNoField = new Field { Key = "FBillNo", FieldName = "FBILLNO", TableName = "T_SAL_ORDERENTRY" };

            Assert.Contains(" '' as FBILLNUMBER ", Filt(metadata).Sql);
            // With unchanged metadata, the header column FBILLNO is selected.
            Assert.Contains(" FBILLNO as FBILLNUMBER ", Filt(Order()).Sql);
        }

        [Fact]
        public void Filt_AppliesFormIdFieldCondition()
        {
            FormMetadata metadata = Order();
            // Setting FormIdFieldName on the form turns on the form-id condition.
            metadata.BusinessInfo.GetForm().FormIdFieldName = "FFORMID";

            SqlObject sql = Filt(metadata);

            Assert.Contains(" FFORMID = @FormId ", sql.Sql);
            // @FormId holds the form id that Order passed in.
            Assert.Equal("SAL_SaleOrder", sql.Param.Single(p => p.Name == "@FormId").Value);
            Assert.DoesNotContain("@FormId", Filt(Order()).Sql);
        }
    }
}
