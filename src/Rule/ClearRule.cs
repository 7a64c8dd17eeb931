/*
 * Runs one clearing rule for a single form type, from collecting the bill ids to clear, through
 * deleting the data, to writing a report. Filt runs the rule's filter SQL into a root temporary
 * table and records that table's name in T_BAS_CLEARTABLEREGISTER. RegisterClearContent then
 * builds one id table for the main bill table and one for each level of child tables, and logs
 * each pair in T_BAS_CLEARENTRYREGISTER with FCLEARED=0. InnerExcute reads the root table name
 * back, deletes through those pairs, marks them cleared, reports, and sets the final counts. A
 * persisted user parameter decides whether the clear step, the report step or neither runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ClearAndInitData;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Solution;
using Kingdee.BOS.App.Data;
using System.Data;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Log;
using System.Collections.Concurrent;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.ClearContent;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Core.Resource;
using System.Data.SqlClient;
using Kingdee.BOS.Cache;
using System.Diagnostics;
using Kingdee.BOS.Core.Metadata.ElementSubClass;
using Kingdee.BOS.ClearAndInitData.Plugin.Args;
using Kingdee.BOS.Contracts.BusinessCommon;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.ClearAndInitDataPlugIn.Report;
using Kingdee.BOS.Contracts.Exceptions;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Log;
using System.Transactions;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Rule
{
    internal class ClearRule : AbstractRule
    {
        /// <summary>
        /// Service that hands out fresh temporary table names: one for the root table and one for
        /// each registered bill table.
        /// </summary>
        IDBService _dbService = ServiceHelper.GetService<IDBService>();

        #region Override
        /// <summary>
        /// 序列化传递给代理——BillClearPlugPluginProxy,存储插件类名和描述
        /// </summary>
        BillClearPluginProxy proxy = new BillClearPluginProxy();

        /// <summary>
        /// 存放主单、子单的临时存储表的名称的变量（单据临时表/根临时表）
        /// </summary>
        string _rootTempTable;

        /// <summary>
        /// 设置进程处理信息（没有子项）
        /// </summary>
        /// <param name="totalRows">总行数</param>
        /// <param name="deletedRows">删除行数</param>
        private void SetProcessValue(long totalRows, long deletedRows = 0)
        {
            // Result rule: with 10 total and 0 deleted the result is Failed, with 10 and 4 it is
            // PartSuccess, and with 10 and 10 it is Success. A total of 0 also gives Success, as
            // does any deleted count at or above the total.
            _processInfo.TotalRows = totalRows;
            _processInfo.DeletedRows = deletedRows;
            if (totalRows != 0 && deletedRows == 0)
            {
                _processInfo.ResultType = Kingdee.BOS.BusinessEntity.ClearAndInitData.ResultType.Failed;
            }
            else if (totalRows != 0 && deletedRows != 0 && totalRows > deletedRows)
            {
                _processInfo.ResultType = Kingdee.BOS.BusinessEntity.ClearAndInitData.ResultType.PartSuccess;
            }
            else
            {
                _processInfo.ResultType = Kingdee.BOS.BusinessEntity.ClearAndInitData.ResultType.Success;
            }
        }

        /// <summary>
        /// 检查清理单据是否删除完成
        /// </summary>
        /// <returns>是/否</returns>
        private bool IsDeleteSuc()
        {
            // Every registry query in this class filters on this form id, so rows from different
            // rules stay apart.
            string fformId = _ruleDobj["FObjectTypeId_Id"] as string;
            bool isDelSucc = true;
            ////查找是否存在未清理完的单据，有的话则清理未完成，无则清理完
            string sql = "select count(1) as nums from T_BAS_CLEARENTRYREGISTER where FFORMID=@FFORMID and FCLEARED=0";
            using (var reader = DBUtils.ExecuteReader(_ctx, sql, new List<SqlParam> { new SqlParam("@FFORMID", KDDbType.String, fformId) }))
            {
                if (reader.Read())
                {
                    // Returns true both when every registered table is marked cleared and when no
                    // row exists for the form at all.
                    if ((int)reader["nums"] > 0)
                    {
                        isDelSucc = false;
                    }
                }
            }
            return isDelSucc;
        }

        /// <summary>
        /// 获取根临时存储表的名称
        /// </summary>
        private string GetRootTempTable()
        {
            // Reads back the name that RegisterFiltData stored. Only the first row is used, and an
            // empty string comes back when no row exists.
            string fformId = _ruleDobj["FObjectTypeId_Id"] as string;
            //根临时存储表的名称
            string sql = "select FTABLENAME from T_BAS_CLEARTABLEREGISTER WHERE FFORMID =@FFORMID ";
            using (var reader = DBUtils.ExecuteReader(_ctx, sql, new List<SqlParam> { new SqlParam("@FFORMID", KDDbType.String, fformId) }))
            {
                if (reader.Read())
                {
                    return reader["FTABLENAME"] as string;
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// 清理报表（一级子报表包括：1.用于清理的临时存储表 2.清理后的收集报表）
        /// </summary>
        private void Report()
        {
            // The report depends on whether every registered table was cleared. If any table is
            // still uncleared, every root row is reported as failed, whatever its flags say.
            bool isDelSucc = IsDeleteSuc();
            string reportSql = string.Empty;
            //清理成功的临时表生成报表
            if (isDelSucc)
            {
                // FENTITYSTATUS is 1 only when both flags are 1, because their product is then 1.
                // The text names which flag is 0, or reports both when both are 0.
                reportSql = string.Format(" select FENTITYORG\r\n                                , FBILLNUMBER\r\n                                , case FUPPERWARD*FDOWNWARD when 1 then 1 else 0 end as FENTITYSTATUS\r\n                                , case when FUPPERWARD=0 and FDOWNWARD=0 then '上下游关联数据不可清理' when FDOWNWARD=0 then '上游单清理失败' when FUPPERWARD=0 then '下游数据同步清理失败' else  '清理成功' end as FENTITYINFO\r\n                                ,FBillID  from {0} ", _rootTempTable);
            }
            else
            {
                reportSql = string.Format(" select FENTITYORG, FBILLNUMBER, 0 as FENTITYSTATUS, '执行清理异常' as FENTITYINFO,FBillID   from {0} ", _rootTempTable);
            }
            _reporter.Report(reportSql, false);
        }

        protected override IProxyFiltable _proxy
        {
            get { return proxy; }
        }
        #endregion

        #region 清理代码实现
        /// <summary>
        /// 过滤数据（由Solution的方法 Process调用）
        /// </summary>
        /// <param name="time">截止日期</param>
        /// <param name="filtOrgs">过滤组织</param>
        public void Filt(DateTime time, List<int> filtOrgs)
        {
            //获取单据内主表Id
            SqlObject sql = this._filter.Filt(_solution.DeadLine, ((_solution as ClearSolution).FiltOrgs), ((_solution as ClearSolution).FiltAccounts));
            //查询符合过滤条件的记录Id，并存入临时存储表当中,登记主单、子单所要用到的数据表
            RegisterFiltData(sql);

            //在原有参数的基础上，加入现有的一些变量
            ClearAndInitArgs args = new ClearAndInitArgs();
            // The begin plugins get the same organisations and root table name that the filter
            // used.
            args.SelectedOrgs = (_solution as ClearSolution).FiltOrgs;
            args.RootTempTableName = _rootTempTable;

            //触发发插件
            proxy.FireBeginClearAndInitData(args);
        }

        /// <summary>
        /// 取得总行数
        /// </summary>
        private long GetTotalRows()
        {
            //总行数
            string sql = string.Format(" select count(1) rows from {0} ", _rootTempTable);
            using (var reader = DBUtils.ExecuteReader(_ctx, sql))
            {
                if (reader.Read())
                {
                    // Counts every row the filter collected, whether or not it was blocked.
                    return Convert.ToInt64(reader["rows"]);
                }
            }
            return 0;
        }

        /// <summary>
        /// 取得删了的行数
        /// </summary>
        private long GetDeletedRows()
        {
            long deletedRows = 0;
            //删除行数，向下和向上都必须为1（数据即能向下升也能向上升的）
            string sql = string.Format(" select count(1) rows from {0} where FDOWNWARD*FUPPERWARD=1 ", _rootTempTable);
            using (var reader = DBUtils.ExecuteReader(_ctx, sql))
            {
                if (reader.Read())
                {
                    // Only rows with both flags still 1 are counted as deletable. These are the
                    // same rows that RegisterRootTable copies.
                    deletedRows = Convert.ToInt64(reader["rows"]);
                }
            }
            // While any registered table remains uncleared, 0 is returned, so SetProcessValue
            // reports Failed whenever the total is above zero.
            if (IsDeleteSuc())
            {
                return deletedRows;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 清理规则的执行步
        /// </summary>
        protected override void InnerExcute()
        {
            //查询符合清理的数据Id，并存入临时存储表当中
            _rootTempTable = GetRootTempTable();


            //清理成功或清理失败
            IUserParameterService userParameter = ServiceHelper.GetService<IUserParameterService>();

            // Both calls are always made, but ExecuteByStep lets only the step that matches the
            // stored parameter run. With Clear stored, Clear runs and stores Report, so the Report
            // call runs next and stores Clear again. With Report stored, only the report runs.
            // With no parsable value, neither step runs.
            ExecuteByStep(userParameter, ClearStep.Clear);
            ExecuteByStep(userParameter, ClearStep.Report);

            // Runs after the steps and replaces the step's progress result with one based on the
            // counts.
            SetProcessValue(GetTotalRows(), GetDeletedRows());
        }

        private void ExecuteByStep(IUserParameterService userPara, ClearStep clearStep)
        {
            ClearStep clearProcess;
            // An unset or unparsable value falls back to None, which matches neither step.
            if (!Enum.TryParse<ClearStep>(userPara.Load(_ctx, "ClearAndInitClearStep", -1, ""), out clearProcess))
            {
                clearProcess = ClearStep.None;
            }
            if (clearProcess != clearStep)
                return;

            switch (clearStep)
            {
                case ClearStep.Clear:
                    // The next step is saved before any deletion starts. If the deletion throws,
                    // the stored value is already Report, so the next run skips straight to
                    // reporting.
                    userPara.Save(_ctx, "ClearAndInitClearStep", -1, ClearStep.Report.ToString(), "", true);
                    SetProcessValue(65, clearStep, Kingdee.BOS.BusinessEntity.ClearAndInitData.ResultType.Failed);

                    // Delete is called once, then again up to five more times while any table is
                    // uncleared, so it runs at most six times.
                    int iDelTime = 0;
                    //删除数据，附带循环（多删除几次表中记录，数据删除完了则可结束）
                    Delete();
                    while (!IsDeleteSuc() && iDelTime < 5)
                    {
                        Delete();
                        iDelTime++;
                    }

                    //在原有参数的基础上，加入现有的一些变量
                    ClearAndInitArgs args = new ClearAndInitArgs();
                    args.SelectedOrgs = (_solution as ClearSolution).FiltOrgs;
                    args.RootTempTableName = _rootTempTable;

                    //触发结束清理的插件方法
                    proxy.FireEndClearAndInitData(args);

                    break;
                case ClearStep.Report:
                    userPara.Save(_ctx, "ClearAndInitClearStep", -1, ClearStep.Clear.ToString(), "", true);
                    SetProcessValue(85, clearStep, Kingdee.BOS.BusinessEntity.ClearAndInitData.ResultType.Failed);
                    //生成报表
                    this.Report();
                    break;


            }
        }


        /// <summary>
        /// 初始化Plugin
        /// </summary>
        /// <param name="pluginStr"></param>
        protected override void InitPlugin(List<string> pluginStr, Dictionary<string, string> pluginDic)
        {
            // The proxy gets the rule's process info, the bill metadata and the solution deadline
            // so that plugins can update progress and filter.
            proxy.InitPluginProxy(_ctx, pluginStr, pluginDic, _processInfo, BillMetaData, _solution.DeadLine);
        }

        /// <summary>
        /// 循环得到各级子单的数据表
        /// </summary>
        public void RegisterClearContent()
        {
            //从BOS_SOULUTION查FOBJECTTYPEID,再根据该内容查找BOS_FORMMETADATARULE
            TableRelation tableRelation = new TableRelation(_ctx, Convert.ToInt32(_ruleDobj["Id"]));
            // A rule with no main table registers nothing, which leaves the registry empty for the
            // form.
            if (tableRelation.MainTable == null)
            {
                //PKData为空，则清理失败
                Logger.Info("ClearAndInitData:", (_ruleDobj["FObjectTypeId"] as DynamicObject)["NAME"] + "规则有误，没有清理内容！");
                return;
            }
            //登记主单的临时存储表
            string rootTable = this.RegisterRootTable(tableRelation.MainTable.TableName);
            //登记各级子单的临时存储表
            this.GoOnRegisterClear(tableRelation.MainTable, rootTable);
        }

        /// <summary>
        /// 清除数据
        /// </summary>
        private void Delete()
        {
            //从以前生成的临时存储表查询得到获取各级子单的临时存储表（得到单据表名称和它下面的所有数据的临时存储表名称的字典）
            Dictionary<string, string> dics = GetClearBillTable();//所有清理的数据
            //得到单据表名称和它主键的临时存储表名称的字典
            Dictionary<string, string> pkDic = GetClearBillTablePKey();//最底层的申请单数据
            // Only bill tables that also appear in T_BAS_CLEARRULECONTENT have a key column for
            // the join, so tables missing there are skipped and stay uncleared.
            foreach (string billTable in dics.Keys)
            {
                if (pkDic.Keys.Contains(billTable))
                {
                    // The bill table's key column, taken from pkDic, is matched against the temp
                    // table's FBillId column.
                    string sql = string.Format(" delete from {0} where exists(select top 100000 1 from {1} where {1}.FBillId = {0}.{2})  ", billTable, dics[billTable], pkDic[billTable]);
                    // The cleared flag is written inside the same scope, after the delete loop has
                    // returned. A table is therefore marked cleared only once its deletes have
                    // finished without an exception.
                    using (KDTransactionScope scope = new KDTransactionScope(TransactionScopeOption.Required))
                    {
                        //do...while 是为了循环获取该表种记录，调用清理接口一次最多删除10W条记录
                        do
                        {
                            //每次删除最多100000条数据,循环执行直到不足100000条
                        } while (100000 == DBUtils.Execute(_ctx, sql));

                        // After the deletion, SQL Server rebuilds the table's indexes, and Oracle,
                        // MySQL and KingBase recompute its statistics. Other database types skip
                        // this.
                        if (_ctx.DatabaseType == Kingdee.BOS.DatabaseType.MS_SQL_Server)
                        {
                            DBUtils.Execute(_ctx, string.Format("/*dialect*/ dbcc dbreindex({0})", billTable));
                        }
                        else if (_ctx.DatabaseType == Kingdee.BOS.DatabaseType.Oracle
                            || _ctx.DatabaseType == Kingdee.BOS.DatabaseType.MySql || _ctx.DatabaseType == Kingdee.BOS.DatabaseType.KingBase)
                        {
                            DBUtils.Execute(_ctx, string.Format("/*dialect*/ analyze table {0} compute statistics", billTable));
                        }
                        //更新已清理表缓存中表的清理情况
                        string clearedSql = " update T_BAS_CLEARENTRYREGISTER set FCLEARED=1 where FBILLTABLE=@FBILLTABLE and FFORMID=@FFORMID ";
                        DBUtils.Execute(_ctx, clearedSql, new List<SqlParam>
                        {
                            new SqlParam("@FBILLTABLE", KDDbType.String, billTable),
                            new SqlParam("@FFORMID", KDDbType.String, _ruleDobj["FObjectTypeId_Id"] as string)
                        });

                        scope.Complete();
                    }
                }

            }

        }

        #endregion

        /// <summary>
        /// 获取各级子单的临时存储表的名称和字典
        /// </summary>
        private Dictionary<string, string> GetClearBillTablePKey()
        {
            // Maps each bill table to its primary key column. The query is not filtered by form,
            // and the first row wins when a table name repeats.
            Dictionary<string, string> dics = new Dictionary<string, string>();
            //从临时存储表获取符合过滤条件的记录存储到需清理的临时表的信息
            string sql = "select FTABLENAME,FPRIMARYKEY from T_BAS_CLEARRULECONTENT ";
            var ds = DBUtils.ExecuteDataSet(_ctx, sql).Tables[0];
            foreach (DataRow row in ds.Rows)
            {
                if (!dics.Keys.Contains(row["FTABLENAME"]))
                {
                    dics.Add(row["FTABLENAME"] as string, row["FPRIMARYKEY"] as string);
                }
            }
            return dics;
        }

        /// <summary>
        /// 获取各级子单的临时存储表的名称和它下面的所有数据的临时存储表的名称的字典
        /// </summary>
        private Dictionary<string, string> GetClearBillTable()
        {
            // Only uncleared pairs are returned, so later retries in ExecuteByStep skip tables
            // that are already done.
            Dictionary<string, string> dics = new Dictionary<string, string>();
            //查询已生成的各级子单的临时存储表（由表格最底层往上一层查找：表格单据的数据表往上一层的临时表）
            string sql = " select FBillTable,FTableName from T_BAS_CLEARENTRYREGISTER where FFORMID = @FFORMID and FCLEARED=0 ";
            using (var reader = DBUtils.ExecuteReader(_ctx, sql, new List<SqlParam> { new SqlParam("@FFORMID", KDDbType.String, _ruleDobj["FObjectTypeId_Id"] as string) }))
            {
                while (reader.Read())
                {
                    // If the same bill table is registered twice as uncleared for one form, Add
                    // throws.
                    dics.Add(reader["FBillTable"] as string, reader["FTableName"] as string);//比如{FSalOrderEntry:[{t_xx:t0001}]}
                }
            }
            return dics;
        }

        /// <summary>
        /// 登记数据表
        /// </summary>
        /// <param name="sql">符合过滤条件的SQL</param>
        private void RegisterFiltData(SqlObject sql)
        {
            //全局根临时存储表（可以是用于存储单据的根临时存储表）
            _rootTempTable = _dbService.CreateTemporaryTableName(_ctx);

            //登记根临时存储表到T_BAS_CLEARTABLEREGISTER表中
            FiltTableRegister(_rootTempTable);

            //查询符合过滤条件的记录Id，并存入临时存储表当中
            string recordSql = string.Format(" select FBillId, FBILLNUMBER, 1 as FDOWNWARD, 1 as FUPPERWARD, FENTITYORG into {0} from ({1}) T0 ", _rootTempTable, sql.Sql);
            try
            {
                DBUtils.Execute(_ctx, recordSql, sql.Param);
            }
            catch (Exception ex)
            {
                // The error names the rule's form and includes the full generated SQL.
                throw new Exception((_ruleDobj["FObjectTypeId"] as DynamicObject)["NAME"] + " 中过滤的SQL语句出错:" + ex.Message + "\r\n" + recordSql);
            }
        }

        /// <summary>
        /// 登记单据内数据表到T_BAS_CLEARTABLEREGISTER
        /// </summary>
        private void FiltTableRegister(string tempTable)
        {
            //FFORMID是BOS_FORMMETADATARULE的FOBJECTTYPEID（唯一索引）；FTablename是登记的N个临时存储表
            string sql = "insert into T_BAS_CLEARTABLEREGISTER(FFORMID,FTABLENAME) VALUES(@FFORMID,@FTABLENAME)";
            DBUtils.Execute(_ctx, sql, new List<SqlParam>
            {
                new SqlParam("@FFORMID", KDDbType.String, _ruleDobj["FObjectTypeId_Id"] as string),
                new SqlParam("@FTABLENAME", KDDbType.String, tempTable)
            });
        }

        /// <summary>
        /// 登记清除数据表到T_BAS_CLEARENTRYREGISTER
        /// </summary>
        private void ClearTableRegister(string tempTable, string billTable)
        {
            string sql = "insert into T_BAS_CLEARENTRYREGISTER(FBILLTABLE,FFORMID,FTABLENAME,FCLEARED) VALUES(@FBILLTABLE,@FFORMID,@FTABLENAME,0)";
            DBUtils.Execute(_ctx, sql, new List<SqlParam>
            {
                new SqlParam("@FBILLTABLE", KDDbType.String, billTable),
                new SqlParam("@FFORMID", KDDbType.String, _ruleDobj["FObjectTypeId_Id"] as string),
                new SqlParam("@FTABLENAME", KDDbType.String, tempTable)
            });
        }

        /// <summary>
        /// 登记主单临时表，该临时表存有主单数据
        /// </summary>
        /// <param name="billTable">主单数据表名</param>
        /// <returns>主单临时表</returns>
        private string RegisterRootTable(string billTable)
        {
            //创建一个本地临时存储表FBillId作为主键，用于登记需要清理的主单据数据ID
            string tempTable = _dbService.CreateTemporaryTableName(_ctx);

            //登记的N个单据的数据表（主表、子表）
            this.ClearTableRegister(tempTable, billTable);
            
            //筛选根临时存储表中的满足条件的数据
            string sql = string.Format(" select FBillId into {0} from {1} where FUpperWard*FDownWard=1 ", tempTable, _rootTempTable);
            // Copies only root rows whose flags are both still 1, so a row with either flag set to
            // 0 never reaches the delete.
            DBUtils.Execute(_ctx, sql);
            return tempTable;
        }


        /// <summary>
        /// 登记下级或多级子单临时表,登记清理表格后将该表格记录根据关联登记下级或多级子单N个临时表
        /// </summary>
        /// <param name="clearTable">清理内容的单据表</param>
        /// <param name="parentTempTable">父单据临时表</param>
        private void GoOnRegisterClear(ClearTable clearTable, string parentTempTable)//递归算法
        {
            // Depth-first recursion that stops at tables with no children. Each child's id table
            // is built from its parent's id table.
            if (clearTable.ChildTables != null && clearTable.ChildTables.Count > 0)//SAL_SALEORDER[{FSalOrderEntry}]
            {
                foreach (ClearTable childTable in clearTable.ChildTables)
                {
                    //创建临时存储表FBillId作为主键
                    string childTempTable = _dbService.CreateTemporaryTableName(_ctx);

                    //登记的N个单据的数据表（主表、子表）
                    this.ClearTableRegister(childTempTable, childTable.TableName);

                    //创建子单数据临时表（子单据表FEntryId与父表的关联）
                    string sql = string.Format("select {0} as FBillId into {1} from {2} where exists( select 1 from {3} where {2}.{4}={3}.FBillId ) ",
                        childTable.Primarykey, childTempTable, childTable.TableName, parentTempTable, clearTable.Primarykey);

                    try
                    {
                        DBUtils.Execute(_ctx, sql);
                    }
                    catch
                    {
                        // The child table is already registered when this is thrown, so its
                        // registry row stays in place without its data.
                        throw new Exception(string.Format("{0}的表{1}与父表{2}的关联存在错误！", this.BillMetaData.BusinessInfo.GetForm().Name, childTable.TableName, clearTable.TableName));
                    }
                    //处理下一级
                    this.GoOnRegisterClear(childTable, childTempTable);
                }
            }
        }

        private void SetProcessValue(int processValue, ClearStep clearStep, Kingdee.BOS.BusinessEntity.ClearAndInitData.ResultType resultType = Kingdee.BOS.BusinessEntity.ClearAndInitData.ResultType.Failed)
        {
            switch (clearStep)
            {
                case ClearStep.Clear:
                    // Sets only the progress figure and the messages for the given step. Any other
                    // step leaves the process info unchanged.
                    _processInfo.Process = processValue;
                    _processInfo.Message = "数据收集完成，正在执行清理（4）...";
                    _processInfo.ResultMessage = "数据收集完成，正在执行清理（4）...";
                    break;
                case ClearStep.Report:
                    _processInfo.Process = processValue;
                    _processInfo.Message = "执行清理完成，正在生成清理报告（5）...";
                    _processInfo.ResultMessage = "执行清理完成，正在生成清理报告（5）...";
                    break;
                default:
                    break;
            }
        }

    }
}
