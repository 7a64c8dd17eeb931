/*
 * Builds the SQL that selects the bills a rule applies to, up to a deadline and optionally limited
 * to chosen organizations and accounting books. The constructor reads the header table's
 * bill-number and main-organization fields from the metadata, plus the account-book field for GL
 * bills, and creates a ConditionInterpreter for the data rule. Filt first lets the plugin proxy
 * adjust a PrepareFiltArgs, then asks the interpreter for the rule condition, which also fills its
 * table list and root alias. Finally it wraps that inner query in an outer select returning bill
 * ID, bill number and organization columns.
 */
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Interpreter;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Util;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Filter
{
    class RuleFilter
    {
        private string _deadLineField;

        private ConditionInterpreter _conditionIntepriter;

        private IProxyFiltable _proxy;

        private Form _form;

        private string _headTable;

        private string _billNoField;

        /// <summary>
        /// Holds main-organization column names from the header table, normally at most one, though
        /// Filt may replace it with the plugin-supplied FiltOrgs set.
        /// </summary>
        private HashSet<string> _mainOrgField = new HashSet<string>();

        private string _accountField;

        public RuleFilter(Context ctx, FormMetadata billMetadata, string fxml, string deadLineField, IProxyFiltable proxy, string ruleId, string ruleFormId, string ruleTable)
        {
            _conditionIntepriter = new ConditionInterpreter(ctx, billMetadata, fxml,ruleId,ruleFormId,ruleTable);
            _deadLineField = deadLineField;
            _proxy = proxy;
            _form = billMetadata.BusinessInfo.GetForm();
            _headTable = billMetadata.BusinessInfo.RootTable.Entity.TableName;
            // Bill-number and main-org fields are kept only when they are stored in the header
            // table. Otherwise Filt selects an empty bill number, and 0 for the organization
            // unless plugins supply org columns.
            if (billMetadata.BusinessInfo.GetBillNoField() != null && billMetadata.BusinessInfo.GetBillNoField().TableName == billMetadata.BusinessInfo.RootTable.Entity.TableName)
            {
                _billNoField = billMetadata.BusinessInfo.GetBillNoField().FieldName;
            }
            if (billMetadata.BusinessInfo.MainOrgField != null && billMetadata.BusinessInfo.MainOrgField.TableName == billMetadata.BusinessInfo.RootTable.Entity.TableName)
            {
                _mainOrgField.Add(billMetadata.BusinessInfo.MainOrgField.FieldName);
            }
            if (billMetadata.SubSystemId == "GL")
            {
                // If several header fields look up account books, the last one found wins.
                foreach (Field field in billMetadata.BusinessInfo.RootTable.Entity.Fields)
                {
                    if (field is BaseDataField)
                    {
                        BaseDataField baseDataField = field as BaseDataField;
                        if (baseDataField.LookUpObject.FormId == "BD_AccountBook")
                        {
                            _accountField = field.FieldName;
                        }
                    }
                }
            }
        }

        public SqlObject Filt(DateTime deadLine, List<int> selectedOrgs = null, List<int> selectedAccount = null)
        {
            string acccountFilter = string.Empty;
            List<string> listCondition = new List<string>();
            PrepareFiltArgs eventArgs = new PrepareFiltArgs();
            eventArgs.SelectedOrgs = selectedOrgs;
            eventArgs.SelectedAccount = selectedAccount;
            // Plugins run before anything is built, so whatever they set on the args takes effect
            // below. That covers FiltOrgs, RootTableAlias, FilterStr, FiltTimeByPlugin,
            // IsMainOrgUsable and SqlParams, and later parameters are appended to that same
            // SqlParams list.
            _proxy.FirePrepareFilt(eventArgs);
            List<SqlParam> sqlParams = eventArgs.SqlParams;
            if (_mainOrgField == null|| _mainOrgField.Count < 1)
            {
                if (eventArgs.FiltOrgs != null && eventArgs.FiltOrgs.Count > 0)
                {
                    // Plugin-supplied org columns are used only when the metadata gave no header
                    // main-org field.
                    _mainOrgField = eventArgs.FiltOrgs;
                }
            }
            // This must run before the RootAlias and GetTables uses below, because the interpreter
            // fills its table list and root alias only inside this call.
            string intepriterFilterString = _conditionIntepriter.GetFilterCondition();
            // Requalifies the deadline column by replacing the root table name with the alias used
            // in the generated FROM clause.
            _deadLineField = _deadLineField?.Replace(_conditionIntepriter.RootTable, _conditionIntepriter.RootAlias);
            string filtHeadStr = _deadLineField + " < @deadLineField ";

            string finalAlias = eventArgs.RootTableAlias;
            string tables = _conditionIntepriter.GetTables();
            // If no plugin supplied an alias, the inner subquery is aliased with the root table
            // name.
            if (string.IsNullOrWhiteSpace(finalAlias))
            {
                finalAlias = _conditionIntepriter.RootTable;
            }
            List<string> innerSelect = new List<string>();
            innerSelect.Add(string.Format(" {0} as FBillID ", _form.PkFieldName));
            if (!string.IsNullOrWhiteSpace(_billNoField))
            {
                innerSelect.Add(string.Format(" {0} as FBILLNUMBER ", _billNoField));
            }
            else
            {
                innerSelect.Add(" '' as FBILLNUMBER ");
            }
            if (!string.IsNullOrWhiteSpace(_accountField))
            {
                if (selectedAccount != null && selectedAccount.Count > 0)
                {
                    // Matches the book column against the comma-split @AIDS values. It is built
                    // only for bills with a book field and only when accounts were selected.
                    acccountFilter = string.Format(" exists (select 1 from table(fn_StrSplit(@AIDS,',',1)) C where C.FID={0}.{1}) ", _conditionIntepriter.RootAlias ,_accountField);
                }
            }
            if (_mainOrgField != null && _mainOrgField.Count > 0)
            {
                if (selectedOrgs != null && selectedOrgs.Count > 0)
                {
                    int i = 0;
                    // Only the first org column becomes FENTITYORG, but every column adds an
                    // exists condition. These conditions are later joined with and, so a bill must
                    // match the selected orgs in each column.
                    foreach (var s in _mainOrgField)
                    {
                        if (i == 0)
                        {
                            innerSelect.Add(string.Format(" {0} as FENTITYORG ", s));
                        }
                        i++;
                        listCondition.Add(string.Format(" exists (select 1 from table(fn_StrSplit(@IDS,',',1)) B where B.FID={0}.{1}) ", _conditionIntepriter.RootAlias,s));
                    }
                }
                else
                {
                    // With no orgs selected, FENTITYORG is the constant 0 and no org condition is
                    // added.
                    innerSelect.Add(" 0 as FENTITYORG ");
                }
            }
            else
            {
                innerSelect.Add(" 0 as FENTITYORG ");
            }

            string finalFilter = string.Empty;
            if (!string.IsNullOrWhiteSpace(eventArgs.FilterStr))
            {
                // The plugin's FilterStr goes on the outer query, so it refers to the columns of
                // the inner result.
                finalFilter = string.Format(" where {0} ", eventArgs.FilterStr);
            }
            string filtStr = string.Empty;
            List<string> filterNeedConditions = new List<string>();
            if (!eventArgs.FiltTimeByPlugin && ! string.IsNullOrWhiteSpace(_deadLineField))
            {
                filterNeedConditions.Add(filtHeadStr);
                // The bound is the day after the deadline's date, used with a strict less-than, so
                // the whole deadline day is included. For example, a deadline at 15:00 on some day
                // gives a bound of 00:00 on the next day.
                sqlParams.Add(new SqlParam("@deadLineField", KDDbType.DateTime, deadLine.Date.AddDays(1)));
            }
            if (!string.IsNullOrWhiteSpace(intepriterFilterString))
            {
                filterNeedConditions.Add(intepriterFilterString);
            }

            // Org conditions apply only if IsMainOrgUsable is true after the plugins ran.
            // Otherwise FENTITYORG is still selected, but rows are not limited by organization.
            if (listCondition != null && listCondition.Count > 0 && eventArgs.IsMainOrgUsable)
            {
                filterNeedConditions.Add(string.Join(" and ", listCondition));
                sqlParams.Add(new SqlParam("@IDS", KDDbType.udt_inttable, selectedOrgs.ToArray()));
            }
            if (!string.IsNullOrWhiteSpace(acccountFilter))
            {
                filterNeedConditions.Add(acccountFilter);
                sqlParams.Add(new SqlParam("@AIDS", KDDbType.udt_inttable, selectedAccount.ToArray()));
            }
            // When the form has a form-ID column, rows are restricted to this form's Id.
            if (!string.IsNullOrWhiteSpace(_form.FormIdFieldName))
            {
                filterNeedConditions.Add(string.Format(" {0} = @FormId ", _form.FormIdFieldName));
                sqlParams.Add(new SqlParam("@FormId", KDDbType.AnsiString, _form.Id));
            }
            if (filterNeedConditions.Count > 0)
            {
                filtStr = string.Format(" where {0}", string.Join(" and ", filterNeedConditions));
            }
            // The result has the shape: select innerSelect from (select t0.* from tables where
            // conditions) alias, followed by the optional outer where.
            string sql = string.Format(" select {2} from ( select {5} from {0} {1} ) {3} {4} ", tables, filtStr, string.Join(", ", innerSelect), finalAlias, finalFilter, _conditionIntepriter .GetFields ());
            SqlObject sqlObject = new SqlObject(sql, sqlParams);
            return sqlObject;
        }
    }
}
