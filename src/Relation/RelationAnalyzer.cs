/*
 * Narrows the set of bills a clearing solution may delete by pushing "keep" marks across per-form
 * temporary tables along a directed graph of form relations. The constructor loads the
 * form-to-temp-table registry and builds the Digraph. ClearBillExtract then alternates
 * DownwardExtract from head nodes and UpwardExtract from tail nodes. Each extract walks the graph
 * recursively, queues UPDATE statements that set FDOWNWARD or FUPPERWARD to 0 on temp-table rows
 * (keyed by FBILLID) whose bill is tied to data outside the range or already marked kept, and runs
 * them as one batch. ReComputeHeadAndTail cross-copies the flags and picks the next start nodes,
 * until a round changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.ClearContent;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Relation
{
    /// <summary>
    /// 表关系分析器
    /// </summary>
    class RelationAnalyzer
    {
        /// <summary>
        /// Form ids already handled in the current recursive walk. A node reached through several
        /// paths, or through a cycle, is processed once per walk. Each extract call recreates the
        /// set, and it is cleared whenever a walk starts at a head or tail node (index 0).
        /// </summary>
        private HashSet<string> _executedRules;//执行过的清理规则FormID       
        /// <summary>
        /// Fetched once per analyzer. It loads FormMetadata by form id for the related forms named
        /// in clearing rules.
        /// </summary>
        private IMetaDataService _mdService = ServiceHelper.GetService<IMetaDataService>(); //缓存元数据服务
        private Context _ctx;//上下文
        /// <summary>
        /// Built from the solution in the constructor. It supplies head and tail nodes, lookup of
        /// nodes by form id, and the ChildNodes/ParentNodes links that the recursive walks follow.
        /// </summary>
        private Digraph _digraph; //表关系分析有向图
        /// <summary>
        /// Filled from T_BAS_CLEARTABLEREGISTER. A form found here has a temp table of bill ids
        /// (FBILLID) with FDOWNWARD/FUPPERWARD flags. For a form not found here, the generated SQL
        /// tests its business tables directly instead.
        /// </summary>
        private Dictionary<string, string> _formTempTable;//表单id与其临时表的映射集合
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="solution"></param>
        public RelationAnalyzer(Context ctx, ClearSolution solution)
        {
            // Must be set before GetFormTempTable runs, because that query executes through _ctx.
            _ctx = ctx;
            //获取每个表单对应的临时表
            GetFormTempTable();
          
            //构建关系图
           _digraph = new Digraph(ctx, solution);
        }

        /// <summary>
        /// 清理表提取
        /// </summary>
        public void ClearBillExtract()
        {
            //根据当前关系图中入度为0的结点来进行范围提取
            HashSet<DigraphNode> heads = _digraph.GetHeadNodes();
            //根据当前关系图中出度为0的结点来进行范围提取(需要叶子结点是清除范围内的才进行出度提取)  
            HashSet<DigraphNode> tails = _digraph.GetTailNodes();
            // Each round propagates kept marks down from the heads and up from the tails, then
            // recomputes both sets from the rows that changed. The loop ends only when a round
            // changes no temp-table row, so both sets come back empty. Example: if upward
            // extraction keeps bill 100 of form X, the next recompute makes X a head so downward
            // extraction runs from X.
            while (heads.Count > 0 || tails.Count > 0)
            {
                //下游提取
                DownwardExtract(heads);
                //上游提取
                UpwardExtract(tails);
                //重新计算入度为0或出度为0的结点
                ReComputeHeadAndTail(ref heads,ref tails);
            }
        }
        /// <summary>
        /// 重新计算入度为0或出度为0的结点
        /// </summary>
        /// <param name="headNodes"></param>
        /// <param name="tailNodes"></param>
        private void ReComputeHeadAndTail(ref HashSet<DigraphNode> headNodes, ref HashSet<DigraphNode> tailNodes)
        {
            // Both sets are reused through ref. Emptying them first means only nodes whose temp
            // tables changed in this round are returned.
            headNodes.Clear();
            tailNodes.Clear();
            //临时表的FDOWNWARD
            string sql;
            // Walks every registered form, not only the ones reached in the last extract.
            foreach (string formId in _formTempTable.Keys)
            {
                // A row still FDOWNWARD=1 but already FUPPERWARD=0 is made fully kept. If any row
                // changed, the form becomes a head, so its new kept bills are propagated downward
                // next round. Example: a row (1,0) becomes (0,0) and the form is added to
                // headNodes.
                sql = string.Format(" update {0} set FDOWNWARD=0  where FDOWNWARD=1 and FUPPERWARD=0 ", _formTempTable[formId]);
                if (DBUtils.Execute(_ctx, sql) > 0)
                {
                    // The registered form id must exist as a key of the graph's FormNode lookup.
                    headNodes.Add(_digraph.FormNode[formId]);
                }
                // Mirror of the step above. A row kept by downward extraction but still
                // FUPPERWARD=1 is made fully kept, and the form becomes a tail. Rows just changed
                // above are already (0,0), so they do not match here and do not make the form a
                // tail.
                sql = string.Format(" update {0} set FUPPERWARD=0 where FDOWNWARD=0 and FUPPERWARD=1 ", _formTempTable[formId]);
                if (DBUtils.Execute(_ctx, sql) > 0)
                {
                    tailNodes.Add(_digraph.FormNode[formId]);
                }
            }
        }
        /// <summary>
        /// 获取当前解决方案涉及到的表单与临时表的映射关系
        /// </summary>
        private void GetFormTempTable()
        {
            // Rebuilt from scratch, so each analyzer sees the registry as it was at construction.
            _formTempTable = new Dictionary<string, string>();
            string sql = " select FFormId,FTABLENAME from T_BAS_CLEARTABLEREGISTER ";
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx,sql))
            {
                while (reader.Read())
                {
                    // Dictionary.Add throws if the same FFormId appears twice or the form id is
                    // null, so the registry must hold one row per form.
                    _formTempTable.Add(reader["FFormId"] as string, reader["FTABLENAME"] as string);
                }
            }
        }
        

        /// <summary>
        /// 获取单据头的主表信息
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        private ClearTable GetMainTable(ClearRule rule)
        {
            // Returns the bill's root-entity table and its entry primary key as a ClearTable with
            // no parent.
            Entity rootTable = rule.BillMetaData.BusinessInfo.RootTable.Entity;
            string tableName = rootTable.TableName;
            string fentryId = rootTable.EntryPkFieldName;
            return new ClearTable(tableName, fentryId, null, null);
        }
        /// <summary>
        /// 新的单据范围提取
        /// </summary>
        private void NewBillExtract()
        {            
            ClearRule rule; //清理规则
            string formId;  //表单ID
            string tempTable;//表单对应的临时表
            string relationTable;//关联表信息
            Entity linkEntity; //关联关系结构体
            string link_Tablename;//关系表名
            string head_pkname;//表头ID
            string link_ENtryPkName;//关系实体中的ID
            foreach(DigraphNode node in _digraph.FormNodeDic.Values)
            {
                rule = node.Rule;
                formId = rule.RuleDobj["FObjectTypeId_Id"] as string;
                tempTable = GetClearTempTable(formId);
                //没有临时表就跳过
                if (string.IsNullOrWhiteSpace(tempTable))
                {
                    continue;
                }
                relationTable = rule.RuleDobj["RelationTable"] as string;
                linkEntity = GetLinkEntity(rule);
                link_Tablename = linkEntity.TableName;
                head_pkname = rule.BillMetaData.BusinessInfo.RootTable.Entity.EntryPkFieldName;
                link_ENtryPkName = linkEntity.EntryPkFieldName;
                string sql = string.Format(@"update {0} set FDOWNWARD=1 where
                             not exists(select 1 from {1} where {1}.{2}={0}.FBILLID and 
                             exists(select 1 from {3} where {3}.FENTRYID={1}.{4}
                                ))", tempTable, link_Tablename, head_pkname, relationTable, link_ENtryPkName);
                DBUtils.Execute(_ctx,sql);
            }
            
        }
        /// <summary>
        /// 获取单据清理临时表名
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        private string GetClearTempTable(string formId)
        {
            // Empty string is returned when the form has no registry row. Callers test with
            // IsNullOrWhiteSpace to mean "no temp table".
            string tempTable = string.Empty;
            string sql = "select FTABLENAME from T_BAS_CLEARTABLEREGISTER where FFORMID = @FormId ";
            // A null form id is sent as an empty string, which matches no row and yields the empty
            // result.
            List<SqlParam> paramList = new List<SqlParam> { new SqlParam("@FormId", KDDbType.String, formId ?? string.Empty) };
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, sql, paramList))
            {
                // Only the first matching row is read.
                if (reader.Read())
                {
                    tempTable = reader["FTABLENAME"] as string;
                }
            }
            return tempTable;
        }
        /// <summary>
        /// 下游范围提取A <- B <-C <-D
        ///当A表被清除掉时，B的单据范围的表(如果接着是D1,D2，那么一并而下) 需要进行下游提取
        /// 实际需要清除的B表范围是B表符合条件的且它的子单据外部没有引用的
        /// </summary>
        /// <param name="headNodes"></param>
        public void DownwardExtract(HashSet<DigraphNode> headNodes)
        {
            // A new visited set for this pass. It is still cleared again at each head node, so two
            // heads can both reach the same descendant.
            _executedRules = new HashSet<string>();
            List<string> listSQL = new List<string>();
            foreach (DigraphNode node in headNodes)
            {
                // Index 0 marks the walk's starting node, which makes GoOnDownwardExtract reset
                // the visited set.
                int index=0;//序号
                GoOnDownwardExtract(node,index,ref listSQL);
            }
           // Statements are collected during the whole walk and executed together afterwards, in
           // visit order. Later statements therefore see flags set by earlier ones in the same
           // batch.
           DBUtils.ExecuteBatchWithTime(_ctx, listSQL, 1, 300);
        }
        /// <summary>
        /// 获取表单单据头的关联实体
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        private Entity GetLinkEntity(ClearRule rule)
        {
            //若在单据头上建关系只会出现一个关联实体
            if (rule.BillMetaData.BusinessInfo.GetForm().LinkSet.LinkEntitys.Count>0)
            {
                // Only the first link entity is used. The entity returned is the one named by its
                // ParentEntityKey, i.e. the entity whose rows carry the link records.
                return rule.BillMetaData.BusinessInfo.GetEntity(rule.BillMetaData.BusinessInfo.GetForm().LinkSet.LinkEntitys[0].ParentEntityKey);
            }
            // Null when the form defines no link entity. GoOnDownwardExtract checks for this and
            // stops descending.
            return null;
        }
        /// <summary>
        /// 下游范围提取入口
        /// </summary>
        /// <param name="digraphNode"></param>
        /// <param name="index"></param>
        /// <param name="listSQL"></param>
        private void GoOnDownwardExtract(DigraphNode digraphNode,int index,ref List<string> listSQL)
        {
            //index 等于0 表示是头部节点
            if (index++ == 0)
            {               
                // The post-increment means the start node sees 0 and clears the visited set. Its
                // children then receive 1 and never clear it, so the set spans the whole walk from
                // one head.
                _executedRules.Clear();
            }
            //已经执行过的规则需要跳过
            if (_executedRules.Contains(digraphNode.Rule.RuleDobj["FObjectTypeId_Id"] as string))
            {
                // Stops revisiting, which bounds recursion when the graph has cycles or shared
                // descendants.
                return;
            }

            //当前规则设置为已执行过的
            _executedRules.Add(digraphNode.Rule.RuleDobj["FObjectTypeId_Id"] as string);

            ClearRule rule = digraphNode.Rule; //解析的清理规则
            string formId = rule.RuleDobj["FObjectTypeId_Id"] as string;//清理规则的单据标识
            string tempTable = GetClearTempTable(formId);//清理规则单据的临时表名
            // Built from the rule's Id. DicClearTable maps table names to ClearTable entries with
            // a MainTable and ParentTable chain, which GetConSQL uses to join a field's table back
            // to the bill header.
            TableRelation clearTableRelation = new TableRelation(_ctx,Convert.ToInt32(rule.RuleDobj["Id"]));//清理表关系信息类

            //字段名称-表单标识 的映射集合 
            //存在源单编码或者单据编号的字段配置(直接根据该字段设别源单据)
            Dictionary<string, string> fieldNameAndSourceType_down = new Dictionary<string, string>();

            //字段名称-该字段值作为ID还是编码还是引用类型 的映射集合 
            Dictionary<string, string> fieldNameAndSourceFormIdField = new Dictionary<string, string>(); 

            //字段名称 和 该字段值保存的值为编码类型的 映射
            HashSet<string> hasSourceBillNoFieldName = new HashSet<string>();

            //含有处理选项，且值为不处理的 单据标识 集合
            HashSet<string> sourceFormId = new HashSet<string>();

            // Entries of ClearRuleEntityUp come in two kinds. FTypeUp 0 with FCheckUp set names
            // forms checked through the conversion relation table. FTypeUp 1 names forms
            // referenced through a field on this bill.
            DynamicObjectCollection downwardExtrac = rule.RuleDobj["ClearRuleEntityUp"] as DynamicObjectCollection;
            foreach (DynamicObject entity in downwardExtrac)
            {               
                    if (Convert.ToInt32(entity["FTypeUp"]) == 0 && Convert.ToBoolean(entity["FCheckUp"]) )
                    {
                        // Collected for the relation-table checks after the field-based checks.
                        sourceFormId.Add(entity["ObjectUp_Id"] as string);
                    }
                 //当前仅支持取值为ID的字段来进行规则清理
                if (Convert.ToInt32(entity["FTypeUp"]) == 1)
                {
                    // Only the first entry per form id is kept. Later duplicates are ignored, so
                    // the three collections stay keyed by the same form ids.
                    if (!string.IsNullOrWhiteSpace(entity["ObjectUp_Id"] as string) &&
                        !fieldNameAndSourceType_down.Keys.Contains(entity["ObjectUp_Id"] as string))    
                        {
                            // FSourceTypeUp is a column name used to filter by form id (it can be
                            // empty). FiledUp is the key of this bill's field that holds the
                            // reference to the other form's bill.
                            fieldNameAndSourceType_down.Add(entity["ObjectUp_Id"] as string, entity["FSourceTypeUp"] as string);
                            fieldNameAndSourceFormIdField.Add(entity["ObjectUp_Id"] as string, entity["FiledUp"] as string);
                            if (Convert.ToInt32(entity["FIDTYPEUP"]) == 1)
                            {
                                // FIDTYPEUP = 1 means the field stores the referenced bill's
                                // number rather than its primary key.
                                hasSourceBillNoFieldName.Add(entity["ObjectUp_Id"] as string);
                            }
                        }                           
                  
                }
            }
            // One UPDATE is produced per referenced form that has a field configured.
            foreach (string targetFormId in fieldNameAndSourceType_down.Keys)
            {
                string sql= string.Empty;//变更tempTable的SQL
                string dicSourceFormIdKey = fieldNameAndSourceFormIdField[targetFormId];//对应值的字段名称
                // Entries with no field key produce no statement.
                if (!string.IsNullOrWhiteSpace(dicSourceFormIdKey))
                {
                    Field targetdicSourceFormIdField = rule.BillMetaData.BusinessInfo.GetField(dicSourceFormIdKey);
                    if (targetdicSourceFormIdField == null)
                    {
                        // The configured field is missing from this bill's metadata, so the
                        // clearing rule is reported as wrong.
                        throw new Exception(digraphNode.Rule.BillMetaData.BusinessInfo.GetForm().Name + "不存在字段" + dicSourceFormIdKey + "，请检查其清理规则！");                     
                    }
                    // The referenced form's metadata decides which column of its header table the
                    // field value is compared with.
                    BusinessInfo targetBusinessInfo = (_mdService.Load(_ctx, targetFormId, true) as FormMetadata).BusinessInfo;
                    string targetBillpkFieldName = targetBusinessInfo.GetForm().PkFieldName;  //主键
                    //目标单据含用的源单编号为编码而不是下推依据的id
                    if (hasSourceBillNoFieldName.Contains(targetFormId))
                    {
                        if (targetBusinessInfo.GetBillNoField() != null)
                        {
                            // Compares against the bill-number field instead of the primary key. A
                            // form without one is a configuration error.
                            targetBillpkFieldName = targetBusinessInfo.GetBillNoField().FieldName;
                        }
                        else
                        {
                            throw new Exception(string.Format("{0}中不存在编码字段，请检测{1}的清理规则", targetBusinessInfo.GetForm().Name, digraphNode.Rule.RuleDobj["FObjectTypeId"] as string));
                        }
                    }
                    string targetBillTable = targetBusinessInfo.RootTable.Entity.TableName; //目标单据头主表名
                    string targetBusinessTempTabel;
                    if (!_formTempTable.TryGetValue(targetFormId, out targetBusinessTempTabel))
                    {
                        // The referenced form is not in the clearing range. A row is kept when the
                        // bill it points to exists in that form's header table.
                        sql = string.Format(@" (exists(select 1 from {0} where {0}.{1}={2}.{3})) ", targetBillTable, targetBillpkFieldName, targetdicSourceFormIdField.TableName, targetdicSourceFormIdField.FieldName);
                    }
                    //目标单据存在临时表时，需排除其不可清理的数据
                    else
                    {
                        // The referenced form has a temp table. A row is kept when the bill it
                        // points to exists and is either marked FDOWNWARD=0 in that temp table or
                        // absent from it. Example: if this bill references bill 7 and bill 7's
                        // temp row still has FDOWNWARD=1, neither branch matches and the row stays
                        // 1 for now.
                        sql = string.Format(@" (exists(select 1 from {3} where {3}.{4} = {1}.{2} and exists(select 1 from {0} where 
                        {0}.FBILLID = {3}.{5} and FDOWNWARD=0)) or
                        (exists(select 1 from {3} where {3}.{4}={1}.{2}) and 
                                            not exists(select 1 from {3} where {3}.{4} = {1}.{2} and 
                        exists(select 1 from {0} where {0}.FBILLID = {3}.{5}))))  ", targetBusinessTempTabel, targetdicSourceFormIdField.TableName, targetdicSourceFormIdField.FieldName,targetBillTable,targetBillpkFieldName,targetBusinessInfo.GetForm().PkFieldName);
                    }
                    //更新对应临时表的数据
                    string SQL = string.Format(" update {0} set FDOWNWARD=0 where {1} ", tempTable, GetConSQL(fieldNameAndSourceType_down[targetFormId], targetFormId, tempTable, sql, targetdicSourceFormIdField.TableName, clearTableRelation, digraphNode.Rule.BillMetaData.BusinessInfo.GetForm().Name));
                    // The condition comes from GetConSQL, which routes the field's table back to
                    // FBILLID. The statement is only queued when this form has its own temp table.
                    if (!string.IsNullOrWhiteSpace(tempTable))
                    {
                        listSQL.Add(SQL);
                    }
                }
            }

            //清理的规则单据临时表为空则不作处理
            if (string.IsNullOrWhiteSpace(tempTable))
            {
                // Without a temp table there is nothing to mark, and the walk does not continue
                // into this node's children.
                return;
            }
            ClearTable rootTable = GetMainTable(rule);
            //存在下游范围提取则进行提取
            //如果头部节点有父结点,且不存在关系表信息,则也进行提取
            //可确认出下游的单据, C2
            string relationTable = rule.RuleDobj["RelationTable"] as string;
            int ruleId=Convert.ToInt32(rule.RuleDobj["Id"]);
            // No relation table is configured, so the relation-based checks are skipped but the
            // walk still continues into the children.
            if (string.IsNullOrWhiteSpace(relationTable))
            {
                if (digraphNode.ChildNodes != null)
                {
                    foreach (DigraphNode childNode in digraphNode.ChildNodes)
                    {
                        GoOnDownwardExtract(childNode,index,ref listSQL);
                    }
                }
                return;               
            }
            //需要获取关联实体信息和关系表信息
            Entity linkEntity = GetLinkEntity(rule);
            if (linkEntity == null)
            {
                // Returning here also skips this node's children.
                return;  //没有关联实体则不再下游提取
            }
            string link_Tablename =linkEntity.TableName;
            // The header's entry key is the column the link entity shares with the header, and it
            // is matched against FBILLID.
            string head_pkname = rule.BillMetaData.BusinessInfo.RootTable.Entity.EntryPkFieldName;
            string link_ENtryPkName =linkEntity.EntryPkFieldName;
            //转入的目标单据信息
            Entity target_RootTable;//头部主表
            string target_tablename;
            string targetEntry_pkName;
            string target_tempTable;//转入的目标单据临时表
            HashSet<string> ruleIds;//下游单据中存在的规则集合
            // Each form named by a checked FTypeUp 0 entry is tested through conversion records in
            // the relation table.
            foreach (string toFormId in sourceFormId)
            {
                string SQL = string.Empty;
                target_RootTable = ((_mdService.Load(_ctx, toFormId, true)) as FormMetadata).BusinessInfo.RootTable.Entity;
                target_tablename = target_RootTable.TableName;
                targetEntry_pkName = target_RootTable.EntryPkFieldName;
                // With the arguments in this order, these are the conversion rules whose target is
                // this form and whose source is toFormId. Relation rows for them carry the source
                // bill id in FSBILLID.
                ruleIds = GetRuleIds(formId, toFormId);//获取单据间存在的规则ID集合
                if (ruleIds == null || ruleIds.Count < 1)
                {
                    // No conversion rule between the two forms means no link rows to test.
                    continue;
                }
                if (!_formTempTable.TryGetValue(toFormId, out target_tempTable))
                {
                    foreach (string ruleId_target in ruleIds)
                    {
                        // toFormId is outside the clearing range. A row is kept when one of its
                        // link entries was produced by this rule from a source bill that still
                        // exists in toFormId's header table. One statement is issued per rule id,
                        // with the id inlined as a quoted string.
                        SQL = string.Format(@"update {0} set FDOWNWARD=0 where
                             exists(select 1 from {1} where {1}.{2}={0}.FBILLID and 
                             exists(select 1 from {3} where {3}.{4}={1}.{4} and {3}.FRULEID='{7}' and
                             exists(select 1 from {5} where {5}.{6}={3}.FSBILLID)
                             ))", tempTable, link_Tablename, head_pkname, relationTable, link_ENtryPkName, target_tablename, targetEntry_pkName, ruleId_target);
                        listSQL.Add(SQL);
                    }
                }
                else
                {
                    foreach (string ruleId_target in ruleIds)
                    {
                        // toFormId has a temp table. The source bill counts as kept when it is
                        // marked FDOWNWARD=0 there, or when it is absent from the temp table but
                        // present in its header table. Source bills still marked 1 do not keep
                        // this row.
                        SQL = string.Format(@"update {0} set FDOWNWARD=0 where
                             exists(select 1 from {1} where {1}.{2}={0}.FBILLID and 
                             exists(select 1 from {3} where {3}.{4}={1}.{4} and {3}.FRULEID='{8}' and
                             (exists(select 1 from {5} where {5}.FBILLID={3}.FSBILLID and {5}.FDOWNWARD = 0) 
                             or(not exists(select 1 from {5} where {5}.FBILLID={3}.FSBILLID) and
                             exists(select 1 from {6} where {6}.{7}={3}.FSBILLID)))
                             ))", tempTable, link_Tablename, head_pkname, relationTable, link_ENtryPkName, target_tempTable, target_tablename, targetEntry_pkName, ruleId_target);
                        listSQL.Add(SQL);
                    }
                }                
            }
            //开始处理子结点
            if (digraphNode.ChildNodes != null)
            {
                // Children receive index 1 or higher, so they share the visited set of this walk.
                foreach (DigraphNode childNode in digraphNode.ChildNodes)
                {
                    GoOnDownwardExtract(childNode, index, ref listSQL);
                }
            }
        }
        /// <summary>
        /// 获取表单间规则ID集合
        /// </summary>
        /// <param name="targetFormId"></param>
        /// <param name="sourceFormId"></param>
        /// <returns></returns>
        private HashSet<string> GetRuleIds(string targetFormId,string sourceFormId)
        {
            // Reads conversion-rule ids for one target/source pair. Null form ids are sent as
            // empty strings.
            string sql = "select fid from t_meta_convertrule where ftargetformid=@TargetFormId and fsourceformid=@SourceFormId";
            List<SqlParam> paramList = new List<SqlParam>
            {
                new SqlParam("@TargetFormId", KDDbType.String, targetFormId ?? string.Empty),
                new SqlParam("@SourceFormId", KDDbType.String, sourceFormId ?? string.Empty)
            };
            // The result is an empty set, not null, when no rule matches.
            HashSet<string> ruleIds = new HashSet<string>();
           
            using (IDataReader reader = DBUtils.ExecuteReader(_ctx, sql, paramList))
            {
                while (reader.Read())
                {
                    ruleIds.Add(reader["fid"] as string);
                }
            }
            return ruleIds;
        }
        /// <summary>
        /// 获取引用表单
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="dicSourceFormId"></param>
        /// <param name="quoteForm"></param>
        private void GetQuoteForm(string formId,Dictionary<string,string> dicSourceFormId,ref HashSet<string> quoteForm)
        {
            BusinessInfo businessInfo = (_mdService.Load(_ctx, formId, true) as FormMetadata).BusinessInfo;
            Field field;
            foreach (string sourceFormId in dicSourceFormId.Keys)
            {
                field = businessInfo.GetField(dicSourceFormId[formId]);
                string sql = string.Format(" select {0} from {1} where ", field.FieldName, field.TableName);
            }
        }
        

        
        /// <summary>
        /// 变更临时表SQL的连接条件
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="sourceFormId"></param>
        /// <param name="tempTable"></param>
        /// <param name="SQLtail"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private string GetConSQL(string fieldName,string sourceFormId,string tempTable,string SQLtail,string tableName,TableRelation tableRelation, string formName)
        {
            //需要根据关系信息来进行处理
            string SQL = string.Empty;
            // The table holding the reference field must appear in the rule's clear content.
            // Otherwise the rule is reported as broken.
            ClearTable targetClearTable;
            if (!tableRelation.DicClearTable.TryGetValue(tableName, out targetClearTable))
            {
                throw new Exception(string.Format("清理规则错误：{0}的清理内容错误，{1}缺失", formName, tableName));
            }
            //为头表
            if (targetClearTable == tableRelation.MainTable)
            {
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    // The field is on the header table, so its primary key is compared with
                    // FBILLID directly. SQLtail is the reference condition built by the caller.
                    SQL = string.Format(" exists(select 1 from {0} where {0}.{1}={2}.FBILLID  and {3}) ", targetClearTable.TableName, targetClearTable.Primarykey, tempTable, SQLtail);
                }
                else
                {
                    // When fieldName is set, rows are also filtered by that column equalling
                    // sourceFormId, which the caller passes as the referenced form id.
                    SQL = string.Format(" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and {0}.{4}='{5}' and {3}) ", targetClearTable.TableName, targetClearTable.Primarykey, tempTable, SQLtail, fieldName, sourceFormId);
                }
                return SQL;
            }
            ClearTable pTable = targetClearTable.ParentTable;
            //为二级表
            if (pTable == tableRelation.MainTable)
            {
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    // The field is on a second-level table, which carries the header's key column
                    // (the parent's Primarykey) itself.
                    SQL = string.Format(" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and {3}) ", targetClearTable.TableName, pTable.Primarykey, tempTable, SQLtail);
                }
                else
                {
                    SQL = string.Format(" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and {0}.{4}='{5}' and {3}) ", targetClearTable.TableName, pTable.Primarykey, tempTable, SQLtail, fieldName, sourceFormId);
                }
                return SQL;
            }
            ClearTable tTable = pTable.ParentTable;//三级表
            if (tTable == tableRelation.MainTable)
            {
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    // The field is on a third-level table. The second-level table is joined to
                    // FBILLID by the header key, then the field's table is joined by the
                    // second-level key. Example: header H, entry E, sub-entry S yields exists(E
                    // where E.Hkey=FBILLID and exists(S where S.Ekey=E.Ekey and tail)).
                    SQL = string.Format(@" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and 
                                exists(select 1 from {3} where {3}.{4}={0}.{4}  and {5} )) ",
                                         pTable.TableName, tTable.Primarykey, tempTable, targetClearTable.TableName, pTable.Primarykey, SQLtail);
                }
                else
                {
                    SQL = string.Format(@" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and 
                                exists(select 1 from {3} where {3}.{4}={0}.{4} and {3}.{6}='{7}' and {5} )) ",
                                         pTable.TableName, tTable.Primarykey, tempTable, targetClearTable.TableName, pTable.Primarykey, SQLtail, fieldName, sourceFormId);
                }
                return SQL;
            }
            ClearTable sTable = tTable.ParentTable;//四级表
            if (sTable == tableRelation.MainTable)
            {
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    // Four levels: the same pattern with one more nested EXISTS, each child
                    // matched on its parent's key column.
                    SQL = string.Format(@" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and
                                exists(select 1 from {3} where {3}.{4}={0}.{4} and 
                                exists(select 1 from {5} where {5}.{6}={3}.{6}  and {7}))) ",
                                         tTable.TableName, sTable.Primarykey, tempTable, pTable.TableName, tTable.Primarykey, targetClearTable.TableName, pTable.Primarykey, SQLtail);
                }
                else
                {
                    SQL = string.Format(@" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and
                                exists(select 1 from {3} where {3}.{4}={0}.{4} and 
                                exists(select 1 from {5} where {5}.{6}={3}.{6} and {5}.{8}='{9}' and {7}))) ",
                                         tTable.TableName, sTable.Primarykey, tempTable, pTable.TableName, tTable.Primarykey, targetClearTable.TableName, pTable.Primarykey, SQLtail,fieldName,sourceFormId);
                }
                return SQL;
            }
            ClearTable oTable = sTable.ParentTable;//五级表
            if (oTable == tableRelation.MainTable)
            {
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    // Five levels, the deepest depth this method resolves.
                    SQL = string.Format(@" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and
                                exists(select 1 from {3} where {3}.{4}={0}.{4} and 
                                exists(select 1 from {5} where {5}.{6}={3}.{6} and 
                                exists(select 1 from {7} where {7}.{8}={5}.{8} and  {9})))) ",
                                         sTable.TableName, oTable.Primarykey, tempTable, tTable.TableName, sTable.Primarykey, pTable.TableName, tTable.Primarykey, targetClearTable.TableName, pTable.Primarykey, SQLtail);
                }
                else
                {
                    SQL = string.Format(@" exists(select 1 from {0} where {0}.{1}={2}.FBILLID and
                                exists(select 1 from {3} where {3}.{4}={0}.{4} and 
                                exists(select 1 from {5} where {5}.{6}={3}.{6} and 
                                exists(select 1 from {7} where {7}.{8}={5}.{8} and {7}.{10}='{11}' and {9})))) ",
                                         sTable.TableName, oTable.Primarykey, tempTable, tTable.TableName, sTable.Primarykey, pTable.TableName, tTable.Primarykey, targetClearTable.TableName, pTable.Primarykey, SQLtail,fieldName,sourceFormId);
                }
                return SQL;
            }
         // Reached when none of the first five ancestors of the field's table is the main table.
         throw new Exception(string.Format("{0}的源单字段所在的表{1}与主表关联不上！",formName, tableName));
        }
        /// <summary>
        /// 上游范围提取
        /// 重根出发需要省去根结点上不需要提取的范围
        /// A <- B<-C<-D
        /// C被清除 ,则B的异常范围就是被清除掉
        /// </summary>
        /// <param name="tailNodes"></param>
        public void UpwardExtract(HashSet<DigraphNode> tailNodes)
        {
            // Same batching scheme as DownwardExtract, but starting from tail nodes and walking
            // toward parents.
            _executedRules = new HashSet<string>();
            List<string> listSQL = new List<string>();
            foreach (DigraphNode node in tailNodes)
            {
                // Index 0 marks the start node so GoOnUpwardExtract resets the visited set.
                int index = 0;//序号
                GoOnUpwardExtract(node, index, ref listSQL);
            }
            DBUtils.ExecuteBatchWithTime(_ctx, listSQL, 1, 300);
        }
        /// <summary>
        /// 上游范围提取入口
        /// </summary>
        /// <param name="digraphNode"></param>
        /// <param name="index"></param>
        /// <param name="listSQL"></param>
        private void GoOnUpwardExtract(DigraphNode digraphNode, int index, ref List<string> listSQL)
        {
            if (index++ == 0)
            {
                // Post-increment, as in the downward walk: only the start node clears the set, and
                // its parents receive 1.
                _executedRules.Clear();
            }
            //已经执行过的规则需要跳过
            if (_executedRules.Contains(digraphNode.Rule.RuleDobj["FObjectTypeId_Id"] as string))
            {
                // Skips forms already handled in this walk.
                return;
            }

            //当前规则设置为已执行过的
            _executedRules.Add(digraphNode.Rule.RuleDobj["FObjectTypeId_Id"] as string);

            ClearRule rule = digraphNode.Rule; //解析的清理规则
            string formId = rule.RuleDobj["FObjectTypeId_Id"] as string;//清理规则的单据标识
            string tempTable = GetClearTempTable(formId);//清理规则单据的临时表名
            //清理的规则单据临时表为空则不作处理
            if (string.IsNullOrWhiteSpace(tempTable))
            {
                // Unlike the downward walk, this return comes before the parent recursion, so a
                // form without a temp table ends the upward walk on this path.
                return;
            }

            Dictionary<string, string> fieldNameAndSourceType_up = new Dictionary<string, string>(); //字段名称-表单标识 的映射集合
            Dictionary<string, string> fieldNameAndSourceFormIdField = new Dictionary<string, string>(); //字段名称-该字段值作为ID还是编码还是引用类型 的映射集合
            HashSet<string> hasSourceBillNoFieldName = new HashSet<string>(); //字段名称 和 该字段值保存的值为编码类型的 映射
            HashSet<string> sourceFormId = new HashSet<string>();//含有处理选项，且值为不处理的 单据标识 集合

            // Entries of ClearRuleEntityDown describe downstream forms. FTypeDown 0 with DealDown
            // 1 names forms checked through their relation table. FTypeDown 1 names forms that
            // reference this bill through a field.
            DynamicObjectCollection upwardExtrac = rule.RuleDobj["ClearRuleEntityDown"] as DynamicObjectCollection;
            foreach (DynamicObject entity in upwardExtrac)
            {
                //不处理的源单给规则清除
                if (Convert.ToInt32(entity["FTypeDown"]) == 0 && Convert.ToInt32(entity["DealDown"]) == 1)
                {
                    sourceFormId.Add(entity["ObjectDown_Id"] as string);
                }
                
                //当前仅支持取值为ID的字段来进行规则清理(支持下游的单据ID集合作为清理范围中)
                if (Convert.ToInt32(entity["FTypeDown"]) == 1)
                {
                    // The key is the downstream form id, and FSourceTypeDown is the optional
                    // column holding the referenced form id.
                    string upFormIdKey = entity["ObjectDown_Id"] as string;
                    string upFormIdKeyValue=entity["FSourceTypeDown"] as string ;
                    //存储单据标识，获取其最后清理标识
                    if (!string.IsNullOrWhiteSpace(upFormIdKey) && 
                        !fieldNameAndSourceType_up.Keys.Contains(upFormIdKey))
                    {
                        // The first entry per downstream form wins, so all three collections share
                        // keys.
                        fieldNameAndSourceType_up.Add(upFormIdKey, upFormIdKeyValue);
                        fieldNameAndSourceFormIdField.Add(upFormIdKey, entity["FieldDown"] as string);
                        if (Convert.ToInt32(entity["FIDTYPEDOWN"]) == 1)
                        {
                            hasSourceBillNoFieldName.Add(upFormIdKey);
                        }
                    }
                }
            }
            // If any downstream field stores bill numbers, this form must have a bill-number
            // field, because the second GetConSQL compares against it.
            if (hasSourceBillNoFieldName.Count>0 && rule.BillMetaData.BusinessInfo.GetBillNoField() == null)
            {
                throw new Exception(string.Format("{0}中不存在编码字段，请检测其清理规则", rule.BillMetaData.BusinessInfo.GetForm().Name));
            }
            //进行清理表单的上游处理
            foreach (string fromFormId in sourceFormId)
            {
                string SQL = string.Empty;
                BusinessInfo targetBusinessInfo = (_mdService.Load(_ctx, fromFormId, true) as FormMetadata).BusinessInfo;
                // A downstream form checked through conversion records must define a link entity.
                if (targetBusinessInfo.GetForm().LinkSet.LinkEntitys.Count < 1)
                {
                    throw new Exception(string.Format("{0}的下游单据{1}不存在关联关系表，请检查其清理规则！", digraphNode.Rule.BillMetaData.BusinessInfo.GetForm().Name,targetBusinessInfo.GetForm().Name));
                }
                // Only the first link entity is used. Its TableName is the downstream relation
                // table holding FSBILLID and FRULEID.
                LinkEntity targetLinkEntity = targetBusinessInfo.GetForm().LinkSet.LinkEntitys[0];//目标是一定存在一个关联关系实体
                string relationTable_target = targetLinkEntity.TableName;
                if (string.IsNullOrWhiteSpace(relationTable_target))
                {
                    // An empty relation table name means that form has no conversion records to
                    // check.
                    continue;  //可以不存在关系推单
                }
                Entity target_LinkENtity = targetBusinessInfo.GetEntity(targetLinkEntity.ParentEntityKey);//目标关联关系的连接实体
                string target_linkETableName = target_LinkENtity.TableName;
                string target_addressEntryPkName = target_LinkENtity.EntryPkFieldName;
                string target_addressEntityPkName = targetBusinessInfo.RootTable.Entity.EntryPkFieldName;
                // With the arguments in this order, these are the rules converting this form's
                // bills into fromFormId bills. So FSBILLID in the downstream relation table points
                // at this form's bills.
                HashSet<string> ruleIds = GetRuleIds(fromFormId, formId);//获取下游单据中存在的规则ID集合
                if (ruleIds == null || ruleIds.Count < 1)
                {
                    continue;
                }
                string target_TempTable;//转入的目标单据临时表
                if (!_formTempTable.TryGetValue(fromFormId, out target_TempTable))
                {
                    foreach (string ruleId_target in ruleIds)
                    {
                        // The downstream form is outside the range. This bill is kept when any
                        // downstream link row exists that was converted from it by the rule.
                        SQL = string.Format(@"update {0} set FUPPERWARD=0 where
                             exists(select 1 from {1} where {1}.FSBILLID={0}.FBILLID and {1}.FRULEID='{4}' and
                             exists(select 1 from {2} where {2}.{3}={1}.{3} 
                             ))", tempTable, relationTable_target, target_linkETableName, target_addressEntryPkName, ruleId_target);

                        listSQL.Add(SQL);
                    }
                }
                else
                {
                    foreach (string ruleId_target in ruleIds)
                    {
                        // The downstream form has a temp table. This bill is kept when a bill
                        // converted from it is marked FUPPERWARD=0 or is absent from that temp
                        // table.
                        SQL = string.Format(@"update {0} set FUPPERWARD=0 where
                             exists(select 1 from {1} where {1}.FSBILLID={0}.FBILLID and {1}.FRULEID='{6}' and
                             exists(select 1 from {2} where {2}.{3}={1}.{3} and
                             (exists(select 1 from {4} where {4}.FBillId={2}.{5} and {4}.FUPPERWARD=0) or 
                             not exists(select 1 from {4} where {4}.FBillId={2}.{5}))
                             ))", tempTable, relationTable_target, target_linkETableName, target_addressEntryPkName, target_TempTable, target_addressEntityPkName, ruleId_target);
                        listSQL.Add(SQL);
                    }
                }        
            }
            //需要对clearRule的上游做处理.被上游提取到的源单单据修改单据的连接条件
            foreach (string fromFormId in fieldNameAndSourceType_up.Keys)
            {
                string SQL = string.Empty;
                BusinessInfo targetBusinessInfo = (_mdService.Load(_ctx, fromFormId, true) as FormMetadata).BusinessInfo;
                string dicSourceFormIdKey = fieldNameAndSourceFormIdField[fromFormId];
                // The field is looked up in the downstream form's metadata, since the reference is
                // stored there.
                var businessField = targetBusinessInfo.GetField(dicSourceFormIdKey);
                if (businessField == null)
                {
                    throw new Exception(targetBusinessInfo.GetForm().Name+"中不存在字段"+ dicSourceFormIdKey+"，请检查"+digraphNode.Rule.BillMetaData.BusinessInfo.GetForm().Name+"的规则！");
                }
                string field_tableName = businessField.TableName;
                string formIdField = fieldNameAndSourceType_up[fromFormId];//下游标识
                string target_tempTable;//临时表
                if (!_formTempTable.TryGetValue(fromFormId, out target_tempTable))
                {
                    // The downstream form is not in the range, so any referencing row keeps this
                    // bill.
                    SQL = " (1=1) ";
                }
                else
                {
                    // Uses the downstream form's own clearing rule to resolve its table hierarchy.
                    // That form must therefore be a node in the graph.
                    TableRelation tableRelation = new TableRelation(_ctx, Convert.ToInt32( _digraph.FormNode[fromFormId].Rule.RuleDobj["Id"]));//清理表关系信息类
                    ClearTable target_clearTable;
                    if (!tableRelation.DicClearTable.TryGetValue(businessField.TableName, out target_clearTable))
                    {
                        throw new Exception(string.Format("清理规则错误：{0}的清理内容错误，{1}缺失", digraphNode.Rule.BillMetaData.BusinessInfo.GetForm().Name, businessField.TableName));
                    }
                    //在主表或二级表
                    if ((target_clearTable == tableRelation.MainTable) ||
                        (target_clearTable.ParentTable != null && target_clearTable.ParentTable == tableRelation.MainTable))
                    {
                        // The field's table is the header or a direct child, so it carries the
                        // header key column. The referencing downstream bill counts when it is
                        // marked FUPPERWARD=0 or is not in its temp table.
                        SQL = string.Format(@" (exists(select 1 from {0} where {0}.FBILLID={1}.{2} and FUPPERWARD=0) or
                                not exists(select 1 from {0} where {0}.FBILLID={1}.{2}))"
                                        , target_tempTable, field_tableName, tableRelation.MainTable.Primarykey);
                    }
                    else //2级表以下
                    {
                        // The field is deeper down, so its parent table is joined first to reach
                        // the header key. Only that one extra level is resolved.
                        SQL = string.Format(@" (exists(select 1 from {1} where {1}.{4}={3}.{4} and exists(select 1 from {0} where {0}.FBILLID={1}.{2} and FUPPERWARD=0)) or
                                not exists(select 1 from {1} where {1}.{4}={3}.{4} and exists(select 1 from {0} where {0}.FBILLID={1}.{2}))) "
                                    ,target_tempTable,target_clearTable.ParentTable.TableName, tableRelation.MainTable.Primarykey,field_tableName,target_clearTable.ParentTable.Primarykey);
                    }
                }
                // Uses the overload that matches the field value against this form's header key or
                // bill number. fromFormId is passed as the form whose bill-number setting is
                // looked up.
                string SQl_DownTemp = string.Format(" update {0} set FUPPERWARD=0 where {1} ", tempTable, GetConSQL(businessField.FieldName, formIdField, fromFormId, tempTable, SQL, field_tableName, hasSourceBillNoFieldName, rule.BillMetaData.BusinessInfo));
                listSQL.Add(SQl_DownTemp);
            }
            //遍历父结点
            if (digraphNode.ParentNodes != null)
            {
                // Parents receive index 1 or higher, so they share this walk's visited set.
                foreach (DigraphNode parentNode in digraphNode.ParentNodes)
                {
                    GoOnUpwardExtract(parentNode, index, ref listSQL);
                }
            }

        }
        /// <summary>
        /// 变更临时表SQL的连接条件
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="formIdField"></param>
        /// <param name="sourceFormId"></param>
        /// <param name="tempTable"></param>
        /// <param name="SQLtail"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private string GetConSQL(string fieldName, string formIdField, string sourceFormId, string tempTable, string SQLtail, string tableName, HashSet<string> hasSourceBillNo, BusinessInfo businessInfo)
        {
            // businessInfo is the form being kept (the one referenced), so these names belong to
            // its header table.
            string target_tablename = businessInfo.RootTable.Entity.TableName;//表名
            string target_pkFieldName = businessInfo.GetForm().PkFieldName;//主键
            string targetfield_pkFieldName = target_pkFieldName;  //源单据字段的字段名称
            // If the referencing form's entry was marked as bill-number type, the field value is
            // compared with this form's bill number instead of its primary key.
            if (hasSourceBillNo.Contains(sourceFormId))
            {
                targetfield_pkFieldName = businessInfo.GetBillNoField().FieldName;
            }
            string SQL = string.Empty;
            //如果不存在业务类型
            if (string.IsNullOrWhiteSpace(formIdField))
            {
                // With no form-type column, a temp row matches when its header row's key or bill
                // number equals the value in the field's table and SQLtail holds for that
                // referencing row.
                SQL = string.Format(@" exists(select 1 from {3} where {3}.{5} = {2}.FBILLID and exists( select 1 from {0} where {0}.{1} = {3}.{4} and {6} )) ", tableName, fieldName, tempTable, target_tablename, targetfield_pkFieldName, target_pkFieldName, SQLtail);
            }
            #region 存在业务类型类型时
            else
            {
                // With a form-type column, the referencing row must also name this form's id in
                // that column. A field shared by several source forms then only matches references
                // to this form.
                SQL = string.Format(@" exists(select 1 from {6} where {6}.{8} = {2}.FBILLID and exists(select 1 from {0} where {0}.{1} = {6}.{7} and {0}.{3}='{4}' and {5}))", tableName, fieldName, tempTable, formIdField, businessInfo.GetForm().Id, SQLtail, target_tablename,targetfield_pkFieldName,target_pkFieldName);
            }
            #endregion
            return SQL;
        }

        /// <summary>
        /// 根据下游单据标识获取正确的清理规则
        /// </summary>
        /// <param name="downFormId"></param>
        /// <param name="digraphNode"></param>
        /// <returns></returns>
        private ClearRule GetDestClearRule(string downFormId,DigraphNode digraphNode)
        {
            if (digraphNode.ChildNodes != null)
            {
                foreach (DigraphNode childNode in digraphNode.ChildNodes)
                {
                    if (childNode.Rule.RuleDobj["FObjectTypeId_Id"] as string == downFormId)
                    {
                        return childNode.Rule;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// 获取关联表的信息
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        private string GetLinkTable(ClearRule rule)
        {
            string link_tableName = string.Empty;
            BusinessInfo businessInfo = rule.BillMetaData.BusinessInfo;
            foreach (Kingdee.BOS.Core.Metadata.EntityElement.LinkEntity link in businessInfo.GetForm().LinkSet.LinkEntitys)
            {
                link_tableName = link.TableName;
            }
            return link_tableName;
        }
    }
}
