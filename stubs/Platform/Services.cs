// Stand-in for the host platform's services: metadata, cached view objects, data rules, the
// query builder, user parameters and temporary table names.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IMetaDataService
    {
        FormMetadata Load(Context ctx, string formId, bool isLoadCache);
    }

    public interface IViewService
    {
        DynamicObject[] LoadFromCache(Context ctx, object[] ids, DynamicObjectType dynamicObjectType);
    }

    public interface IPermissionService
    {
        DataRule GetDataRule(Context ctx, DataRule dataRule);
    }

    public interface IQueryService
    {
        QueryObject GetQueryObject(Context ctx, QueryBuilderParemeter parameter);
    }

    public interface IUserParameterService
    {
        string Load(Context ctx, string key, long userId, string defaultValue = null);

        void Save(Context ctx, string key, long userId, string value, string description = null, bool isSystem = false);
    }

    public interface IDBService
    {
        string CreateTemporaryTableName(Context ctx);
    }
}

namespace Kingdee.BOS.Core.Permission
{
    /// <summary>
    /// 数据规则：规则对象（表单DataRuleFormId，标识Id）的过滤条件
    /// </summary>
    public class DataRule
    {
        public string Id { get; set; }

        public string DataRuleTable { get; set; }

        public string DataRuleFormId { get; set; }

        public string FilterString { get; set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public class QueryBuilderParemeter
    {
        public BusinessInfo BusinessInfo { get; set; }

        public string FormId { get; set; }

        public string FilterClauseWihtKey { get; set; }

        public List<SelectorItemInfo> SelectItems { get; set; }
    }

    public class QueryObject
    {
        public string SQLSelect { get; set; }

        public string SQLFrom { get; set; }

        public string SQLWhere { get; set; }

        public Dictionary<string, string> DicTableAlias { get; set; }
    }
}

namespace Kingdee.BOS.App
{
    /// <summary>
    /// 服务定位：返回各服务的替身实现
    /// </summary>
    public static class ServiceHelper
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>
        {
            { typeof(IMetaDataService), new MetaDataService() },
            { typeof(IViewService), new ViewService() },
            { typeof(IPermissionService), new PermissionService() },
            { typeof(IQueryService), new QueryService() },
            { typeof(IUserParameterService), new UserParameterService() },
            { typeof(IDBService), new DBService() }
        };

        public static T GetService<T>()
        {
            return (T)_services[typeof(T)];
        }
    }

    /// <summary>
    /// 元数据服务：认识清理工具的四个表单，单据表单由宿主注册
    /// </summary>
    public class MetaDataService : IMetaDataService
    {
        private static readonly Dictionary<string, FormMetadata> _forms = new Dictionary<string, FormMetadata>();

        static MetaDataService()
        {
            foreach (string formId in new[] { "BAS_CHECKPLAN", "BAS_CHECKRULE", "BAS_CLEARPLAN" })
            {
                Register(new FormMetadata(new BusinessInfo(new Form { Id = formId }, new Entity())));
            }
            Register(new FormMetadata(new BusinessInfo(new Form { Id = "BAS_CLEARRULE" },
                new Entity { TableName = "T_BAS_CLEARRULE", EntryPkFieldName = "FITEMID" },
                new Entity { Key = "FEntityUp", TableName = "T_BAS_CLEARRULEENTITYUP" },
                new Entity { Key = "FEntityDown", TableName = "T_BAS_CLEARRULEENTITYDOWN" })));
        }

        /// <summary>
        /// 注册（或替换）一个表单的元数据
        /// </summary>
        public static void Register(FormMetadata metadata)
        {
            lock (_forms)
            {
                _forms[metadata.Id] = metadata;
            }
        }

        public FormMetadata Load(Context ctx, string formId, bool isLoadCache)
        {
            lock (_forms)
            {
                return _forms.TryGetValue(formId, out FormMetadata metadata) ? metadata : null;
            }
        }
    }

    /// <summary>
    /// 视图服务：宿主注册的方案与规则对象，按表单与"Id"取出
    /// </summary>
    public class ViewService : IViewService
    {
        private static readonly List<DynamicObject> _objects = new List<DynamicObject>();

        /// <summary>
        /// 注册一个对象，替换同表单同Id的旧对象
        /// </summary>
        public static void Register(DynamicObject dynamicObject)
        {
            lock (_objects)
            {
                _objects.RemoveAll(o => o.DynamicObjectType.Name == dynamicObject.DynamicObjectType.Name && Equals(o["Id"], dynamicObject["Id"]));
                _objects.Add(dynamicObject);
            }
        }

        public DynamicObject[] LoadFromCache(Context ctx, object[] ids, DynamicObjectType dynamicObjectType)
        {
            lock (_objects)
            {
                return ids.Select(id => _objects.FirstOrDefault(o => o.DynamicObjectType.Name == dynamicObjectType.Name && Convert.ToInt64(o["Id"]) == Convert.ToInt64(id)))
                    .Where(o => o != null).ToArray();
            }
        }
    }

    /// <summary>
    /// 权限服务：数据规则的过滤条件取自规则对象的FXML
    /// </summary>
    public class PermissionService : IPermissionService
    {
        public DataRule GetDataRule(Context ctx, DataRule dataRule)
        {
            DynamicObject rule = new ViewService().LoadFromCache(ctx, new object[] { dataRule.Id }, new DynamicObjectType(dataRule.DataRuleFormId)).FirstOrDefault();
            dataRule.FilterString = rule?["FXML"] as string;
            return dataRule;
        }
    }

    /// <summary>
    /// 查询服务：单据头表以别名t0查询，条件按原文使用
    /// </summary>
    public class QueryService : IQueryService
    {
        public QueryObject GetQueryObject(Context ctx, QueryBuilderParemeter parameter)
        {
            string rootTable = parameter.BusinessInfo.RootTable.Entity.TableName;
            return new QueryObject
            {
                SQLSelect = string.Join(",", parameter.SelectItems.Select(item => "t0." + item.Key)),
                SQLFrom = rootTable + " t0",
                SQLWhere = parameter.FilterClauseWihtKey,
                DicTableAlias = new Dictionary<string, string> { { rootTable, "t0" } }
            };
        }
    }

    /// <summary>
    /// 用户参数服务：参数保存在上下文数据库的T_BAS_USERPARAMETER中
    /// </summary>
    public class UserParameterService : IUserParameterService
    {
        public string Load(Context ctx, string key, long userId, string defaultValue = null)
        {
            string sql = "select FVALUE from T_BAS_USERPARAMETER where FUSERID = @FUSERID and FPARAMKEY = @FPARAMKEY";
            using (var reader = DBUtils.ExecuteReader(ctx, sql, new SqlParam("@FUSERID", KDDbType.Int64, userId), new SqlParam("@FPARAMKEY", KDDbType.String, key)))
            {
                return reader.Read() ? reader["FVALUE"] as string : defaultValue;
            }
        }

        public void Save(Context ctx, string key, long userId, string value, string description = null, bool isSystem = false)
        {
            string sql = "insert into T_BAS_USERPARAMETER (FUSERID, FPARAMKEY, FVALUE) values (@FUSERID, @FPARAMKEY, @FVALUE) on conflict (FUSERID, FPARAMKEY) do update set FVALUE = excluded.FVALUE";
            DBUtils.Execute(ctx, sql, new SqlParam("@FUSERID", KDDbType.Int64, userId), new SqlParam("@FPARAMKEY", KDDbType.String, key), new SqlParam("@FVALUE", KDDbType.String, value));
        }
    }

    /// <summary>
    /// 数据库服务：给出新的唯一表名，表由调用方自己创建
    /// </summary>
    public class DBService : IDBService
    {
        public string CreateTemporaryTableName(Context ctx)
        {
            return "TMP" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
