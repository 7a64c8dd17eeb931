using System.Collections.Generic;
using System.Linq;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.ClearContent;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Relation;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
using Kingdee.BOS.App.Data;
using Xunit;

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 清理内容的表树，及清理方案各规则间的关系图
    /// </summary>
    public class RelationTests
    {
        private static Digraph Graph(Context ctx, params long[] ruleIds)
        {
            AbstractSolution solution = AbstractSolution.GetInstance<ClearSolution>(ctx, ExampleHost.ClearPlanId, ExampleHost.ReportInfos(2000, ruleIds), ExampleHost.Deadline, true);
            return new Digraph(ctx, (ClearSolution)solution);
        }

        [Fact]
        public void TableRelation_MainTableIsTheRowWithBlankParent_AndChildSetsArePerParent()
        {
            Context ctx = TestHost.ExampleDatabase();

            TableRelation relation = new TableRelation(ctx, 202);

            Assert.Equal("T_SAL_OUTSTOCK", relation.MainTable.TableName);
            ClearTable entry = Assert.Single(relation.MainTable.ChildTables);
            Assert.Equal(("T_SAL_OUTSTOCKENTRY", "FENTRYID"), (entry.TableName, entry.Primarykey));
            Assert.Same(relation.MainTable, entry.ParentTable);
            ClearTable link = Assert.Single(entry.ChildTables);
            Assert.Equal("T_SAL_OUTSTOCKENTRY_LK", link.TableName);
            Assert.Null(link.ChildTables);
        }

        [Fact]
        public void TableRelation_RowNamingParentWithoutRowOfItsOwn_Throws()
        {
            Context ctx = TestHost.NewDatabase();
            DBUtils.Execute(ctx, "insert into T_BAS_CLEARRULECONTENT values (300, 1, 'T_A', 'FID', null), (300, 2, 'T_B', 'FENTRYID', 'T_MISSING')");

            Assert.Throws<KeyNotFoundException>(() => new TableRelation(ctx, 300));
        }

        [Fact]
        public void Digraph_HeadsAndTailsComeFromUpAndDownRows()
        {
            Context ctx = TestHost.ExampleDatabase();

            Digraph graph = Graph(ctx, 201, 202);

            DigraphNode order = graph.FormNode["SAL_SaleOrder"];
            DigraphNode outStock = graph.FormNode["SAL_OUTSTOCK"];
            Assert.Equal(new[] { order }, graph.GetHeadNodes());
            Assert.Equal(new[] { outStock }, graph.GetTailNodes());
            Assert.Equal(new[] { outStock }, order.ChildNodes);
            Assert.Equal(new[] { order }, outStock.ParentNodes);
        }

        [Fact]
        public void Digraph_DropsLinksToFormsWithoutRule_AndFlagsSelfLoopWithoutEdge()
        {
            Context ctx = TestHost.ExampleDatabase();
            DBUtils.Execute(ctx, "insert into T_BAS_CLEARRULEENTITYDOWN values (201, 'SAL_SaleOrder', 1)");

            // The outstock rule is not in the plan, so the order's link to SAL_OUTSTOCK is dropped.
            DigraphNode order = Graph(ctx, 201).FormNode.Values.Single();

            Assert.True(order.IsSelfLoop);
            Assert.True(order.IsHead && order.IsTail);
            Assert.Null(order.ChildNodes);
            Assert.Null(order.ParentNodes);
        }
    }
}
