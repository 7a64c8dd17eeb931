// Stand-in for the host platform's data access: runs the code's SQL on PostgreSQL through Npgsql,
// after the rewrites that the platform's SQL translator makes.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Transactions;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS.App.Data
{
    /// <summary>
    /// 数据库访问：每次调用打开一个连接；在KDTransactionScope内使用其连接与事务
    /// </summary>
    public static class DBUtils
    {
        private static readonly Regex _topRegex = new Regex(@"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex _strSplitRegex = new Regex(@"\btable\s*\(\s*fn_StrSplit\s*\(\s*(@\w+)\s*,\s*','\s*,\s*1\s*\)\s*\)\s*(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex _countRegex = new Regex(@"\bcount\s*\(", RegexOptions.IgnoreCase);

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList)
        {
            return ExecuteReader(ctx, sql, paramList.ToList());
        }

        /// <summary>
        /// Outside a transaction scope the reader closes its connection when disposed.
        /// </summary>
        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paramList)
        {
            NpgsqlCommand cmd = CreateCommand(ctx, sql, paramList);
            return cmd.ExecuteReader(KDTransactionScope.Current == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
        }

        public static int Execute(Context ctx, string sql, params SqlParam[] paramList)
        {
            return Execute(ctx, sql, paramList.ToList());
        }

        /// <summary>
        /// 执行语句，返回受影响的行数
        /// </summary>
        public static int Execute(Context ctx, string sql, List<SqlParam> paramList, int timeout = 30)
        {
            NpgsqlCommand cmd = CreateCommand(ctx, sql, paramList);
            cmd.CommandTimeout = timeout;
            try
            {
                return cmd.ExecuteNonQuery();
            }
            finally
            {
                Release(cmd);
            }
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql)
        {
            NpgsqlCommand cmd = CreateCommand(ctx, sql, new List<SqlParam>());
            try
            {
                DataSet ds = new DataSet();
                new NpgsqlDataAdapter(cmd).Fill(ds);
                return ds;
            }
            finally
            {
                Release(cmd);
            }
        }

        /// <summary>
        /// 按顺序逐条执行
        /// </summary>
        public static void ExecuteBatch(Context ctx, List<string> sqlList, int batchSize)
        {
            // batchSize is ignored in this stub, where each statement runs as its own command. The
            // platform's ExecuteBatch groups statements into batches of that size.
            ExecuteBatchWithTime(ctx, sqlList, batchSize, 30);
        }

        public static void ExecuteBatch(Context ctx, List<SqlObject> sqlObjects)
        {
            foreach (SqlObject sqlObject in sqlObjects)
            {
                Execute(ctx, sqlObject.Sql, sqlObject.Param);
            }
        }

        public static void ExecuteBatchWithTime(Context ctx, List<string> sqlList, int batchSize, int timeout)
        {
            foreach (string sql in sqlList)
            {
                Execute(ctx, sql, new List<SqlParam>(), timeout);
            }
        }

        private static NpgsqlCommand CreateCommand(Context ctx, string sql, List<SqlParam> paramList)
        {
            KDTransactionScope scope = KDTransactionScope.Current;
            NpgsqlCommand cmd = new NpgsqlCommand(Translate(sql));
            if (scope == null)
            {
                cmd.Connection = new NpgsqlConnection(ctx.ConnectionString);
                cmd.Connection.Open();
            }
            else
            {
                scope.Enlist(ctx, cmd);
            }
            foreach (SqlParam param in paramList)
            {
                cmd.Parameters.Add(new NpgsqlParameter(param.Name.TrimStart('@'), ToNpgsqlDbType(param.DbType)) { Value = param.Value ?? DBNull.Value });
            }
            return cmd;
        }

        private static void Release(NpgsqlCommand cmd)
        {
            if (KDTransactionScope.Current == null)
            {
                cmd.Connection.Dispose();
            }
            cmd.Dispose();
        }

        private static NpgsqlDbType ToNpgsqlDbType(KDDbType dbType)
        {
            switch (dbType)
            {
                case KDDbType.Int32:
                    return NpgsqlDbType.Integer;
                case KDDbType.Int64:
                    return NpgsqlDbType.Bigint;
                case KDDbType.DateTime:
                    return NpgsqlDbType.Timestamp;
                case KDDbType.udt_inttable:
                    return NpgsqlDbType.Array | NpgsqlDbType.Integer;
                default:
                    return NpgsqlDbType.Varchar;
            }
        }

        /// <summary>
        /// The platform translator's rewrites: "select top N …" takes "limit N" at the end of its own
        /// parentheses, table(fn_StrSplit(@P,',',1)) X becomes unnest(@P) X(FID), and count(…) is
        /// cast to a 32-bit int.
        /// </summary>
        private static string Translate(string sql)
        {
            Match top;
            while ((top = _topRegex.Match(sql)).Success)
            {
                int end = FindClose(sql, top.Index + top.Length);
                sql = sql.Substring(0, top.Index) + "select " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " limit " + top.Groups[1].Value + " " + sql.Substring(end);
            }
            sql = _strSplitRegex.Replace(sql, "unnest($1) $2(FID)");
            Match count = _countRegex.Match(sql);
            while (count.Success)
            {
                int end = FindClose(sql, count.Index + count.Length) + 1;
                sql = sql.Substring(0, count.Index) + "cast(" + sql.Substring(count.Index, end - count.Index) + " as int)" + sql.Substring(end);
                count = _countRegex.Match(sql, count.Index + "cast(".Length + count.Length);
            }
            return sql;
        }

        /// <summary>
        /// Index of the first ")" from start that closes no "(" opened after start, or the length.
        /// </summary>
        private static int FindClose(string sql, int start)
        {
            int depth = 0;
            for (int i = start; i < sql.Length; i++)
            {
                if (sql[i] == '(')
                {
                    depth++;
                }
                else if (sql[i] == ')' && depth-- == 0)
                {
                    return i;
                }
            }
            return sql.Length;
        }
    }

    /// <summary>
    /// 事务范围：范围内本线程的数据库调用共用一个连接与事务，Complete后提交，否则回滚
    /// </summary>
    public class KDTransactionScope : IDisposable
    {
        [ThreadStatic]
        private static KDTransactionScope _current;

        private NpgsqlConnection _connection;

        private NpgsqlTransaction _transaction;

        private bool _completed;

        /// <summary>
        /// The option is ignored in this stub: a new scope simply replaces the thread's current
        /// one, and Dispose clears it even if an outer scope exists. The platform scope follows the
        /// option as System.Transactions.TransactionScope does.
        /// </summary>
        public KDTransactionScope(TransactionScopeOption option)
        {
            _current = this;
        }

        internal static KDTransactionScope Current
        {
            get { return _current; }
        }

        internal void Enlist(Context ctx, NpgsqlCommand cmd)
        {
            if (_connection == null)
            {
                _connection = new NpgsqlConnection(ctx.ConnectionString);
                _connection.Open();
                _transaction = _connection.BeginTransaction();
            }
            cmd.Connection = _connection;
            cmd.Transaction = _transaction;
        }

        public void Complete()
        {
            _completed = true;
        }

        public void Dispose()
        {
            _current = null;
            if (_connection == null)
            {
                return;
            }
            if (_completed)
            {
                _transaction.Commit();
            }
            else
            {
                _transaction.Rollback();
            }
            _connection.Dispose();
        }
    }
}
