// Stand-in for the host platform: the context of a data centre and the SQL value types.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS
{
    /// <summary>
    /// 数据中心上下文：标识、数据库类型及其PostgreSQL连接串
    /// </summary>
    public class Context
    {
        public string ContextId { get; set; } = Guid.NewGuid().ToString("N");

        public DatabaseType DatabaseType { get; set; } = DatabaseType.PostgreSQL;

        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// 数据库类型；PostgreSQL为替身所加
    /// </summary>
    public enum DatabaseType
    {
        MS_SQL_Server,
        Oracle,
        MySql,
        KingBase,
        PostgreSQL
    }

    /// <summary>
    /// 多语言文本，这里只保存一种语言
    /// </summary>
    public class LocaleValue
    {
        private readonly string _value;

        public LocaleValue(string value)
        {
            _value = value;
        }

        public static implicit operator string(LocaleValue value)
        {
            return value?._value;
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public enum KDDbType
    {
        Int32,
        Int64,
        String,
        AnsiString,
        DateTime,
        udt_inttable
    }

    /// <summary>
    /// SQL参数，名称带@前缀
    /// </summary>
    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            DbType = dbType;
            Value = value;
        }

        public string Name { get; }

        public KDDbType DbType { get; }

        public object Value { get; }
    }

    /// <summary>
    /// SQL语句及其参数
    /// </summary>
    public class SqlObject
    {
        public SqlObject(string sql, List<SqlParam> param)
        {
            Sql = sql;
            Param = param;
        }

        public string Sql { get; set; }

        public List<SqlParam> Param { get; }
    }
}
