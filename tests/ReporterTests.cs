/*
 * Checks how Reporter numbers rows written to T_BAS_DETAILENTITY: FEntryID keeps rising over the
 * whole table, while FSEQ counts separately for each report id, also when reporters write at the
 * same time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Kingdee.BOS;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Report;
using Xunit;

namespace ClearAndInitDataPlugIn.Tests
{
    public class ReporterTests
    {
        [Fact]
        public void Report_ContinuesEntryIdFromTableMaximumAndSeqFromItsReportMaximum()
        {
            Context ctx = TestHost.NewDatabase();
            // One report row as a select; {0} is the bill number and {1} the bill id.
            const string row = "select 1 as FENTITYORG, '{0}' as FBILLNUMBER, '0' as FENTITYSTATUS, '' as FENTITYINFO, {1} as FBillID";
            Reporter first = new Reporter(ctx, 7, DateTime.Now);
            Reporter second = new Reporter(ctx, 8, DateTime.Now);

            first.Report(string.Format(row, "A", 1) + " union all " + string.Format(row, "B", 2));
            second.Report(string.Format(row, "C", 3));
            first.Report(string.Format(row, "D", 4));

            // Entry ids run 1 to 4 across both reporters, while report 7's sequence goes 1, 2,
            // then 3 for D, after report 8 took its own 1 for C.
            Assert.Equal(new[] { "A 1 1 7", "B 2 2 7", "C 3 1 8", "D 4 3 7" },
                TestHost.Column(ctx, "select FBILLNUMBER || ' ' || FEntryID || ' ' || FSEQ || ' ' || FReportId from T_BAS_DETAILENTITY order by FEntryID"));
        }

        [Fact]
        public void Report_BatchOfSelectsAndReportsFromTwoThreads_NeverRepeatEntryIdOrSeq()
        {
            Context ctx = TestHost.NewDatabase();
            const string row = "select 1 as FENTITYORG, 'A' as FBILLNUMBER, '0' as FENTITYSTATUS, '' as FENTITYINFO, 1 as FBillID";
            // A batch of two selects for report 7 comes first, so two rows exist before the
            // parallel part.
            new Reporter(ctx, 7, DateTime.Now).Report(new List<SqlObject> { new SqlObject(row, new List<SqlParam>()), new SqlObject(row, new List<SqlParam>()) }, true);
            // The upper bound of Parallel.For is exclusive, so report ids 8 and 9 each write 20
            // rows through their own Reporter.
            Parallel.For(8, 10, reportId =>
            {
                Reporter reporter = new Reporter(ctx, reportId, DateTime.Now);
                for (int i = 0; i < 20; i++)
                {
                    reporter.Report(row);
                }
            });

            // 2 + 2 × 20 = 42 rows; FReportId * 100 + FSEQ differs for each report and sequence
            // pair while sequences stay below 100, so 42 distinct values means no sequence repeats
            // within a report.
            Assert.Equal(new[] { "42 42" }, TestHost.Column(ctx, "select count(distinct FEntryID) || ' ' || count(distinct FReportId * 100 + FSEQ) from T_BAS_DETAILENTITY"));
        }
    }
}
