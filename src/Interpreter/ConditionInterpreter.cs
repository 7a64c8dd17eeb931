/*
 * Turns a stored data rule into SQL pieces for a bill form. GetFilterCondition loads the rule's
 * filter string through the permission service. It then has the query service build a query object
 * for the bill that selects only the header primary key, and keeps that object's FROM clause,
 * select list and the alias given to the root table. It returns the WHERE text, and GetTables and
 * RootAlias are filled only after GetFilterCondition has run.
 */
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using System.Collections.Generic;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Interpreter
{
    public class ConditionInterpreter
    {
        private Context _ctx;

        private string _fxml;

        private string _ruleId;

        private string _ruleFormId;

        private string _ruleTable;

        private FormMetadata _billMetadata;

        private BusinessInfo _billBussinessInfo;

        /// <summary>
        /// Set only by GetFilterCondition and null before that call.
        /// </summary>
        private string tables;

        private string fields;

        public string RootAlias { get; private set; }

        public ConditionInterpreter(Context ctx, FormMetadata billMetadata,string fxml,string ruleId,string ruleFormId,string ruleTable)
        {
            _ctx = ctx;
            _ruleTable = ruleTable;
            _fxml = fxml;
            _ruleFormId = ruleFormId;
            _ruleId = ruleId;
            _billMetadata = billMetadata;
            _billBussinessInfo = _billMetadata.BusinessInfo;
        }

        public string GetTables()
        {
            return tables;
        }

        public string RootTable
        {
            get
            {
                return _billBussinessInfo.RootTable.Entity.TableName;
            }
        }

        public string GetFields()
        {
            // Returns the fixed t0.* regardless of the select list stored in fields.
            return "t0.*";
        }

        public string GetFilterCondition()
        {
            string condition = string.Empty;
            DataRule dataRule = new DataRule();
            dataRule.Id = _ruleId;
            dataRule.DataRuleTable = _ruleTable;
            dataRule.DataRuleFormId = _ruleFormId;
            var permissionService = ServiceHelper.GetService<IPermissionService>();
            //获取过滤条件表达式及条件过滤表达式
            dataRule = permissionService.GetDataRule(_ctx, dataRule);
            var selectItems = new List<SelectorItemInfo>();
            selectItems.Add(new SelectorItemInfo(_billBussinessInfo.RootTable.Entity.EntryPkFieldName));
            var queryService = ServiceHelper.GetService<IQueryService>();
            QueryBuilderParemeter queryBuilderParameter = new QueryBuilderParemeter();
            queryBuilderParameter.BusinessInfo = _billBussinessInfo;
            queryBuilderParameter.FormId = _billMetadata.Id;
            queryBuilderParameter.FilterClauseWihtKey = dataRule.FilterString;
            queryBuilderParameter.SelectItems = selectItems;
            var queryObject = queryService.GetQueryObject(_ctx, queryBuilderParameter);
            tables = queryObject.SQLFrom;
            fields = queryObject.SQLSelect;
            // Throws KeyNotFoundException if the query object has no alias for the root table
            // name.
            RootAlias = queryObject.DicTableAlias[RootTable];
            // An empty rule condition yields an empty string, which RuleFilter treats as no
            // condition.
            if (!string.IsNullOrWhiteSpace(queryObject.SQLWhere))
            {
                condition += queryObject.SQLWhere;
            }
            return condition;
        }
    }
}
