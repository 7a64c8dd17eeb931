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
    /// <summary>
    /// Turns a stored data rule into FROM and WHERE text for a bill through the platform query
    /// builder.
    /// </summary>
    public class ConditionInterpreter
    {
        private Context _ctx;

        private string _fxml;

        private string _ruleId;

        private string _ruleFormId;

        private string _ruleTable;

        private FormMetadata _billMetadata;

        private BusinessInfo _billBussinessInfo;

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
            // Null until GetFilterCondition has run; RuleFilter calls that first.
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
            // The inner select always takes every column of alias t0, not the builder's SQLSelect.
            return "t0.*";
        }

        public string GetFilterCondition()
        {
            string condition = string.Empty;
            DataRule _dataRule = new DataRule();
            _dataRule.Id = _ruleId;
            _dataRule.DataRuleTable = _ruleTable;
            _dataRule.DataRuleFormId = _ruleFormId;
            var _permissionService = ServiceHelper.GetService<IPermissionService>();
            //获取过滤条件表达式及条件过滤表达式
            _dataRule = _permissionService.GetDataRule(_ctx, _dataRule);
            var selectItems = new List<SelectorItemInfo>();
            // Only the entry key is selected because the builder is used for its FROM, WHERE and
            // aliases, not its columns.
            selectItems.Add(new SelectorItemInfo(_billBussinessInfo.RootTable.Entity.EntryPkFieldName));
            var _queryService = ServiceHelper.GetService<IQueryService>();
            QueryBuilderParemeter _queryBuilderParemeter = new QueryBuilderParemeter();
            _queryBuilderParemeter.BusinessInfo = _billBussinessInfo;
            _queryBuilderParemeter.FormId = _billMetadata.Id;
            _queryBuilderParemeter.FilterClauseWihtKey = _dataRule.FilterString;
            _queryBuilderParemeter.SelectItems = selectItems;
            var queryObject = _queryService.GetQueryObject(_ctx, _queryBuilderParemeter);
            tables = queryObject.SQLFrom;
            fields = queryObject.SQLSelect;
            // Sets RootAlias as a side effect; it is empty until this method has run.
            RootAlias = queryObject.DicTableAlias[RootTable];
            if (!string.IsNullOrWhiteSpace(queryObject.SQLWhere))
            {
                condition += queryObject.SQLWhere;
            }
            return condition;
        }
    }
}
