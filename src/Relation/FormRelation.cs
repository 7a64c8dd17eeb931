/*
 * Reads from the database which forms come before and after the form of one clearing rule. Either
 * constructor resolves the rule's Id, directly or from its number, then the form the rule applies
 * to, then the sets of upstream and downstream forms. The BAS_CLEARRULE metadata supplies the
 * table names of the rule's root table and of its FEntityUp and FEntityDown entries. Digraph
 * builds one object per rule and reads FormId, ParentForms and ChildForms to link its nodes.
 */
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.Configuration;
using Kingdee.BOS.App.Core.OperationFlow.BusinessOpSrv;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.BusinessRule.ControlRule;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Relation
{
    /// <summary>
    /// 单据关系
    /// </summary>
    internal class FormRelation
    {
        /// <summary>
        /// 规则Id
        /// </summary>
        private int _ruleId;
        public int RuleId
        {
            get => _ruleId;
            set { _ruleId = value; }
        }

        /// <summary>
        /// 规则对应的单据Id
        /// </summary>
        private string _formId;
        public string  FormId
        {
            get => _formId;
            set { _formId = value; }
        }

        /// <summary>
        /// 上级单据
        /// </summary>
        private HashSet<string> _parentForms;
        public HashSet<string> ParentForms
        {
            get { return _parentForms; }
            set { _parentForms = value; }
        }

        /// <summary>
        /// 下级单据
        /// </summary>
        private HashSet<string> _childForms;
        public HashSet<string> ChildForms
        {
            get { return _childForms; }
            set { _childForms = value; }
        }

        /// <summary>
        /// Initialized before either constructor body runs, so both can load metadata through it.
        /// </summary>
        private IMetaDataService _mdService = ServiceHelper.GetService<IMetaDataService>(); 

        public FormRelation(Context ctx, int clearRuleId)
        {
            _ruleId = clearRuleId;
            // The metadata is used only to map entity keys to table names for the queries below.
            FormMetadata formMetadata = _mdService.Load(ctx, "BAS_CLEARRULE", true) as FormMetadata;
            _formId = GetFormIdByRuleId(ctx, clearRuleId);
            _parentForms = GetUpperFormIds(ctx, clearRuleId, formMetadata);
            _childForms = GetLowerFormIds(ctx, clearRuleId, formMetadata);
        }

        public FormRelation(Context ctx, string clearRuleNumber)
        {
            FormMetadata formMetadata = _mdService.Load(ctx, "BAS_CLEARRULE", true) as FormMetadata;
            // Gives 0 when no rule has this number, and the lookups that follow then run with Id
            // 0.
            int curId = GetIdByNumber(ctx, clearRuleNumber, formMetadata);
            _ruleId = curId;
            _formId = GetFormIdByRuleId(ctx, curId);
            _parentForms = GetUpperFormIds(ctx, curId, formMetadata);
            _childForms = GetLowerFormIds(ctx, curId, formMetadata);
        }


        /// <summary>
        /// 通过规则Id获取单据Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private string GetFormIdByRuleId(Context ctx, int id)
        {
            // Stays empty when no row matches; with several rows the last one read wins, and a
            // database null becomes null through the as cast.
            string formId = string.Empty;
            string selectSql = " select FOBJECTTYPEID from T_BAS_CLEARRULE where FITEMID=@FID ";
            List<SqlParam> ps = new List<SqlParam>() {
                new SqlParam("@FID",KDDbType.Int32,id)
            };
            IDataReader idr = Kingdee.BOS.App.Data.DBUtils.ExecuteReader(ctx, selectSql, ps);
            using (idr)
            {
                while (idr.Read())
                {
                    formId = idr["FOBJECTTYPEID"] as string;
                }
            }
            return formId;
        }

        /// <summary>
        /// 通过编码获取Id
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="clearRuleNumber"></param>
        /// <returns></returns>
        private int GetIdByNumber(Context ctx,string clearRuleNumber, FormMetadata meta)
        {
            string mainTable = meta.BusinessInfo.RootTable.Entity.TableName;
            // The table name comes from metadata and is formatted into the SQL, while the rule
            // number is passed as a parameter.
            string selectSql = string.Format(" select FID from {0} where FNUMBER=@FNUMBER ", mainTable);
            List<SqlParam> ps = new List<SqlParam>() {
                new SqlParam("@FNUMBER",KDDbType.String, clearRuleNumber),
            };
            // Stays 0 when no row matches; if several rows share the number, the last one read is
            // kept.
            int ruleId = 0;
            IDataReader idr = DBUtils.ExecuteReader(ctx, selectSql, ps);
            using (idr)
            {
                while (idr.Read())
                {
                    ruleId = Convert.ToInt32(idr["FID"]);
                }
            }
            return ruleId;
        }

        /// <summary>
        /// 获取规则的上级单据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private HashSet<string> GetUpperFormIds(Context ctx, int id, FormMetadata meta)
        {
            HashSet<string> hashSet = new HashSet<string>();
            string tableName = meta.BusinessInfo.GetEntity("FEntityUp").TableName;
            // Only rows with FCHECKUP equal to '1' count, so unchecked upstream forms never enter
            // the graph.
            string selectSql = string.Format(" select FOBJECTUP from {0} where FITEMID=@FID and FCHECKUP='1' ", tableName);
            List<SqlParam> ps = new List<SqlParam>() {
                new SqlParam("@FID",KDDbType.Int32,id)
            };
            IDataReader idr = Kingdee.BOS.App.Data.DBUtils.ExecuteReader(ctx, selectSql, ps);
            using (idr)
            {
                while (idr.Read())
                {
                    // A form listed twice is kept once; a null column value becomes a null entry.
                    hashSet.Add(idr["FOBJECTUP"] as string);
                }
            }
            return hashSet;
        }

        /// <summary>
        /// 获取规则的下级单据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private HashSet<string> GetLowerFormIds(Context ctx, int id, FormMetadata meta)
        {
            HashSet<string> hashSet = new HashSet<string>();
            string tableName = meta.BusinessInfo.GetEntity("FEntityDown").TableName;
            // Only rows whose FDEALDOWN is 1 count; they become ChildForms, which Digraph uses to
            // clear the rule's tail flag.
            string selectSql = string.Format(" select FOBJECTDOWN from {0} where FITEMID=@FID and FDEALDOWN=1 ", tableName);
            List<SqlParam> ps = new List<SqlParam>() {
                new SqlParam("@FID",KDDbType.Int32,id)
            };
            IDataReader idr = Kingdee.BOS.App.Data.DBUtils.ExecuteReader(ctx, selectSql, ps);
            using (idr)
            {
                while (idr.Read())
                {
                    hashSet.Add(idr["FOBJECTDOWN"] as string);
                }
            }
            return hashSet;
        }
    }
}
