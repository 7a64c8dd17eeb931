/*
 * Builds TableRelation from one rule's rows in T_BAS_CLEARRULECONTENT, Digraph from the clear
 * rules of a solution, and RelationAnalyzer from a solution, and checks what they yield. Solution
 * creates the clear solution for the example plan with report id 2000 and the given rule ids, and
 * Graph builds the digraph over it. Each graph test first adds upstream or downstream rows to the
 * database and then reads nodes by form id. Tests that need more forms register them and their
 * rules in the static metadata and view registries first.
 */
using System.Collections.Generic;
using System.Linq;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.ClearContent;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Relation;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 清理内容的表树，及清理方案各规则间的关系图
    /// </summary>
    public class RelationTests
    {
        private static ClearSolution Solution(Context ctx, params long[] ruleIds)
        {
            // GetInstance is declared to return AbstractSolution, hence the cast to ClearSolution.
            return (ClearSolution)AbstractSolution.GetInstance<ClearSolution>(ctx, ExampleHost.ClearPlanId, ExampleHost.ReportInfos(2000, ruleIds), ExampleHost.Deadline, true, new List<int> { 1 });
        }

        private static Digraph Graph(Context ctx, params long[] ruleIds)
        {
            return new Digraph(ctx, Solution(ctx, ruleIds));
        }

        [Fact]
        public void TableRelation_MainTableIsTheRowWithBlankParent_AndChildSetsArePerParent()
        {
            Context ctx = TestHost.ExampleDatabase();

            // Rule 202's content rows describe the outstock header, entry and link tables.
            TableRelation relation = new TableRelation(ctx, 202);

            Assert.Equal("T_SAL_OUTSTOCK", relation.MainTable.TableName);
            ClearTable entry = Assert.Single(relation.MainTable.ChildTables);
            Assert.Equal(("T_SAL_OUTSTOCKENTRY", "FENTRYID"), (entry.TableName, entry.Primarykey));
            // A child keeps a reference to the very parent object.
            Assert.Same(relation.MainTable, entry.ParentTable);
            ClearTable link = Assert.Single(entry.ChildTables);
            Assert.Equal("T_SAL_OUTSTOCKENTRY_LK", link.TableName);
            // A table without children has ChildTables null, not an empty set, so callers must
            // check for null.
            Assert.Null(link.ChildTables);
        }

        [Fact]
        public void TableRelation_RowNamingParentWithoutRowOfItsOwn_Throws()
        {
            Context ctx = TestHost.NewDatabase();
            // T_A has a blank parent and so is the main table, while T_B names T_MISSING as
            // parent, and T_MISSING has no row of its own.
            DBUtils.Execute(ctx, "insert into T_BAS_CLEARRULECONTENT values (300, 1, 'T_A', 'FID', null), (300, 2, 'T_B', 'FENTRYID', 'T_MISSING')");

            // The lookup of T_MISSING throws KeyNotFoundException rather than leaving T_B
            // unattached.
            Assert.Throws<KeyNotFoundException>(() => new TableRelation(ctx, 300));
        }

        [Fact]
        public void Digraph_HeadsAndTailsComeFromUpAndDownRows()
        {
            Context ctx = TestHost.ExampleDatabase();

            Digraph graph = Graph(ctx, 201, 202);

            DigraphNode order = graph.FormNode["SAL_SaleOrder"];
            DigraphNode outStock = graph.FormNode["SAL_OUTSTOCK"];
            // The order has no upstream form among the plan's rules, so it is the only head; the
            // outstock has nothing downstream, so it is the only tail.
            Assert.Equal(new[] { order }, graph.GetHeadNodes());
            Assert.Equal(new[] { outStock }, graph.GetTailNodes());
            Assert.Equal(new[] { outStock }, order.ChildNodes);
            Assert.Equal(new[] { order }, outStock.ParentNodes);
        }

        [Fact]
        public void Digraph_DropsLinksToFormsWithoutRule_AndFlagsSelfLoopWithoutEdge()
        {
            Context ctx = TestHost.ExampleDatabase();
            // Rule 201 lists its own form, SAL_SaleOrder, as downstream.
            DBUtils.Execute(ctx, "insert into T_BAS_CLEARRULEENTITYDOWN values (201, 'SAL_SaleOrder', 1)");

            // The outstock rule is not in the plan, so the order's link to SAL_OUTSTOCK is dropped.
            DigraphNode order = Graph(ctx, 201).FormNode.Values.Single();

            // A link to itself sets IsSelfLoop but adds no edge, so both node lists stay null and
            // the single node is head and tail at once.
            Assert.True(order.IsSelfLoop);
            Assert.True(order.IsHead && order.IsTail);
            Assert.Null(order.ChildNodes);
            Assert.Null(order.ParentNodes);
        }

        [Fact]
        public void Digraph_PureCycle_GetsHeadsAndTails_AndAncestorAndDescendantWalksEnd()
        {
            Context ctx = TestHost.ExampleDatabase();
            // The order and the outstock are each other's upstream and downstream form.
            DBUtils.Execute(ctx, "insert into T_BAS_CLEARRULEENTITYUP values (201, 'SAL_OUTSTOCK', '1'); insert into T_BAS_CLEARRULEENTITYDOWN values (202, 'SAL_SaleOrder', 1)");

            Digraph graph = Graph(ctx, 201, 202);

            DigraphNode[] both = { graph.FormNode["SAL_SaleOrder"], graph.FormNode["SAL_OUTSTOCK"] };
            // No node is free of parents or of children, so both nodes are taken as heads and as
            // tails.
            Assert.True(graph.GetHeadNodes().SetEquals(both));
            Assert.True(graph.GetTailNodes().SetEquals(both));
            // The elder set of the order and the junior set of the outstock each hold both nodes,
            // the start node included, and both calls return rather than going round the cycle
            // forever.
            Assert.True(both[0].GetElderNodes().SetEquals(both));
            Assert.True(both[1].GetJuniorNodes().SetEquals(both));
        }

        [Fact]
        public void Digraph_CycleBetweenHeadAndTail_GetsRootsBesideThem()
        {
            Context ctx = TestHost.ExampleDatabase();
            // The memo and invoice forms and their rules 203 and 204 are added to the registries
            // so the digraph can load them.
            MetaDataService.Register(ExampleHost.BillForm("SAL_Memo", "备忘单", "T_SAL_MEMO", "T_SAL_MEMOENTRY"));
            MetaDataService.Register(ExampleHost.BillForm("SAL_Invoice", "销售发票", "T_SAL_INVOICE", "T_SAL_INVOICEENTRY"));
            ViewService.Register(ExampleHost.Rule("BAS_CLEARRULE", 203, "清理备忘单", "SAL_Memo", ""));
            ViewService.Register(ExampleHost.Rule("BAS_CLEARRULE", 204, "清理销售发票", "SAL_Invoice", ""));
            // Order, then outstock and memo as each other's upstream and downstream form, then invoice.
            DBUtils.Execute(ctx, "insert into T_BAS_CLEARRULE values (203, 'CR003', 'SAL_Memo'), (204, 'CR004', 'SAL_Invoice');"
                + " insert into T_BAS_CLEARRULEENTITYUP values (202, 'SAL_Memo', '1'), (203, 'SAL_OUTSTOCK', '1'), (204, 'SAL_Memo', '1');"
                + " insert into T_BAS_CLEARRULEENTITYDOWN values (202, 'SAL_Memo', 1), (203, 'SAL_OUTSTOCK', 1), (203, 'SAL_Invoice', 1)");

            Digraph graph = Graph(ctx, 201, 202, 203, 204);

            Dictionary<string, DigraphNode> nodes = graph.FormNode;
            // The order is a head and the invoice a tail with no cycle involved; the outstock–memo
            // cycle adds the memo to the heads and the outstock to the tails.
            Assert.True(graph.GetHeadNodes().SetEquals(new[] { nodes["SAL_SaleOrder"], nodes["SAL_Memo"] }));
            Assert.True(graph.GetTailNodes().SetEquals(new[] { nodes["SAL_Invoice"], nodes["SAL_OUTSTOCK"] }));
        }

        [Fact]
        public void ClearBillExtract_SkipsRuleWithoutTempTable()
        {
            Context ctx = TestHost.ExampleDatabase();
            // Gives the order form a FOutStockId field so the upstream entry below can name
            // SAL_OUTSTOCK through it.
            new MetaDataService().Load(ctx, "SAL_SaleOrder", true).BusinessInfo.RootTable.Entity.Fields
                .Add(new Field { Key = "FOutStockId", FieldName = "FOUTSTOCKID", TableName = "T_SAL_ORDER" });
            DynamicObject order = new ViewService().LoadFromCache(ctx, new object[] { 201L }, new DynamicObjectType("BAS_CLEARRULE"))[0];
            ((DynamicObjectCollection)order["ClearRuleEntityUp"]).Add(ExampleHost.Entry("FEntityUp", ("FTypeUp", 1), ("FCheckUp", false),
                ("ObjectUp_Id", "SAL_OUTSTOCK"), ("FSourceTypeUp", ""), ("FiledUp", "FOutStockId"), ("FIDTYPEUP", 0)));
            ClearSolution solution = Solution(ctx, 201, 202);
            // Only the outstock rule has filtered, so only it has a temp table.
            solution.Rules.Cast<ClearRule>().Single(rule => rule.RuleDobj["FObjectTypeId_Id"] as string == "SAL_OUTSTOCK").Filt(ExampleHost.Deadline, new List<int> { 1 });

            // Record.Exception gives null when the call throws nothing, so the test passes only if
            // the order rule, which has no temp table, is passed over.
            Assert.Null(Record.Exception(() => new RelationAnalyzer(ctx, solution).ClearBillExtract()));
        }
    }
}
