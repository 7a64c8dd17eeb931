/*
 * Writes result rows into T_BAS_DETAILENTITY by wrapping a caller's select in an insert-select
 * that gives each row an entry ID and a sequence number continuing from the table's current
 * maxima. Each instance is tied to one report ID and one start time. Every insert binds that start
 * time as @FSTARTDATETIME, and EndReport later matches on it to stamp the end time on this run's
 * rows. All Report overloads build their insert through GetReportString while holding a static
 * lock shared by every instance. ReportCount counts the report's rows once and keeps that number.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Transactions;
using Kingdee.BOS.App.Data;

using Kingdee.BOS.ClearAndInitData;
using Kingdee.BOS.ClearAndInitData.Business;
using Kingdee.BOS.ClearAndInitData.Metadata;
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Filter;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using System.Linq;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Report
{
    /// <summary>
    /// 操作报告器
    /// </summary>
    internal class Reporter
    {
        /// <summary>
        /// Static, so one lock covers every Reporter in the process; C# locks are reentrant, so the
        /// nested lock in GetReportString does not block its own caller.
        /// </summary>
        static object lockObj = new object();
        private long _reporterId;
        private Context _ctx;
        /// <summary>
        /// -1 means the report has not been counted yet; ReportCount replaces it with the first
        /// count it reads.
        /// </summary>
        private int _reportCount = -1;
        private DateTime _startTime;
        /// <summary>
        /// Built once and bound to every insert and to EndReport's update, so both compare against
        /// the same start time.
        /// </summary>
        private SqlParam _startTimesqlPara;


        public Reporter(Context ctx, long reporterId,DateTime startTime)
        {
            _ctx = ctx;
            _reporterId = reporterId;
            _startTime = startTime;
            _startTimesqlPara = new SqlParam("@FSTARTDATETIME", KDDbType.DateTime, _startTime);
        }

        /// <summary>
        /// Runs the wrapped select with the SqlObject's own parameters, so a select that uses
        /// parameters should come through this overload.
        /// </summary>
        public void Report(SqlObject sql)
        {
            lock (lockObj)
            {
                string newSQL = GetReportString(sql.Sql);
                // This changes the caller's parameter list: the start-time parameter is appended
                // to it.
                sql.Param.Add(_startTimesqlPara);
                // A null or blank select gives an empty string, and then nothing is written.
                if (newSQL == string.Empty) return;
                DBUtils.Execute(_ctx, newSQL, sql.Param);
            }
        }

        /// <summary>
        /// Returns the insert-select text, or an empty string for a null or blank select;
        /// recordSuccessInfo keeps only rows whose FENTITYSTATUS is '0'.
        /// </summary>
        private string GetReportString(string sql, bool recordSuccessInfo = false)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return string.Empty;
            }

            // The lock is static, and the callers hold it until their insert has run, so all
            // reporters in this process take the next entry ID and sequence one at a time.
            lock (lockObj)
            {
                long maxEntryId = 0;
                string maxEntryIdSql = "select max(FEntryID) from T_BAS_DETAILENTITY";
                using (var entryIdReader = DBUtils.ExecuteReader(_ctx, maxEntryIdSql))
                {
                    if (entryIdReader.Read())
                    {
                        // max() returns DBNull on an empty table, which leaves 0, so the first
                        // entry ID becomes 1; the cast needs the column to come back as a 64-bit
                        // integer.
                        if (!(entryIdReader[0] is DBNull)) maxEntryId = (long)entryIdReader[0];
                    }
                }
                int maxSeq = 0;
                // The sequence is counted per report ID, while the entry ID is counted across the
                // whole table.
                string maxSeqSql = "select max(FSEQ) from T_BAS_DETAILENTITY where FReportId = @FReportId ";
                using (var seqReader = DBUtils.ExecuteReader(_ctx, maxSeqSql, new SqlParam("@FReportId", KDDbType.Int64, _reporterId)))
                {
                    if (seqReader.Read())
                    {
                        if (!(seqReader[0] is DBNull)) maxSeq = (int)seqReader[0];
                    }
                }
                string recordSuccessFilter = string.Empty;
                if (recordSuccessInfo)
                {
                    recordSuccessFilter = " where T0.FENTITYSTATUS = '0' ";
                }
                // Entry IDs and sequence numbers continue from the current maxima by row number in
                // FBillID order; for example, with maxEntryId = 500, maxSeq = 7 and three rows,
                // entries 501 to 503 get sequence numbers 8 to 10.
                return string.Format("insert into T_BAS_DETAILENTITY (FENTITYORG, FBILLNUMBER, FENTITYSTATUS, FENTITYINFO, FBillID, FEntryID, FSEQ, FReportId, FDATETIME, FSTARTDATETIME) \r\n                                                SELECT FENTITYORG, FBILLNUMBER, FENTITYSTATUS, FENTITYINFO, FBillID, (row_number() over (order by FBillID)) + {2},(row_number() over (order by FBillID)) + {3}, {1}, now(), @FSTARTDATETIME from (\r\n                                                {0}\r\n                                                ) T0 {4}", sql, _reporterId, maxEntryId, maxSeq, recordSuccessFilter);
            }
        }

        /// <summary>
        /// Binds only the start-time parameter, so the select given here must not use any other
        /// parameters.
        /// </summary>
        public void Report(string sql, bool recordSuccessInfo = false)
        {
            lock (lockObj)
            {
                string newSql = GetReportString(sql, recordSuccessInfo);
                if (newSql == string.Empty) return;
                try
                {
                    DBUtils.Execute(_ctx, newSql, _startTimesqlPara);
                }
                catch (Exception ex)
                {
                    // The new exception's message is the database error followed by the full
                    // insert text, so the failing statement can be read from it.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(ex.Message);
                    sb.AppendLine(newSql);
                    throw new Exception(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Each string takes the lock separately, so rows from another reporter can land between
        /// two strings of the same list.
        /// </summary>
        public void Report(List<string> sqls, bool recordSuccessInfo = false)
        {
            if (sqls.Count == 0) return;
            foreach (string sql in sqls)
            {
                this.Report(sql, recordSuccessInfo);
            }
        }

        /// <summary>
        /// Rewrites each SqlObject in place and runs it before the next is rewritten, so each one
        /// reads the maxima left by the one before.
        /// </summary>
        public void Report(List<SqlObject> sqls, bool recordSuccessInfo = false)
        {
            lock (lockObj)
            {
                try
                {
                    foreach (SqlObject s in sqls)
                    {
                        s.Sql = GetReportString(s.Sql, recordSuccessInfo);
                        s.Param.Add(_startTimesqlPara);
                        DBUtils.ExecuteBatch(_ctx, new List<SqlObject> { s });
                    }
                }
                catch (Exception ex)
                {
                    // If item k fails, items before k have been rewritten, so the message shows
                    // the insert text for those and the original select for the rest.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(ex.Message);
                    foreach (SqlObject s in sqls)
                    {
                        sb.AppendLine(s.Sql);
                    }
                    throw new Exception(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Stamps the current time on every row of this report ID that carries this instance's
        /// start time; rows from runs with other start times keep their values.
        /// </summary>
        public void EndReport()
        {
            string sql = "update T_BAS_DETAILENTITY set FENDDATETIME = @FENDDATETIME where FSTARTDATETIME = @FSTARTDATETIME and FReportId = @FReportId ";
            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@FENDDATETIME", KDDbType.DateTime, DateTime.Now));
            paras.Add(_startTimesqlPara); 
            paras.Add(new SqlParam("@FReportId", KDDbType.Int64, _reporterId));
            DBUtils.Execute(_ctx, sql, paras);
        }

        /// <summary>
        /// Counts every row with this report ID, whatever its start time. Once the count is read it
        /// is kept, and later Report calls do not change it.
        /// </summary>
        public int ReportCount
        {
            get
            {
                if (_reportCount > -1)
                {
                    return _reportCount;
                }
                string sql = "select count(*) from T_BAS_DETAILENTITY where FReportId = @FReportId ";
                using (var dr = DBUtils.ExecuteReader(_ctx, sql, new SqlParam("@FReportId", KDDbType.Int64, _reporterId)))
                {
                    if (dr.Read())
                    {
                        _reportCount = (int)dr[0];
                    }
                }
                return _reportCount;
            }
        }
    }
}
