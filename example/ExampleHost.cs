/*
 * Sets up and drives the example. CreateDatabase builds a fresh PostgreSQL database from SQL
 * files, and RegisterForms registers two sales bill forms. RegisterCheckPlan and RegisterClearPlan
 * build plan and rule DynamicObjects and register them with ViewService. Rule reads each bill form
 * back through MetaDataService.Load, and Program calls RegisterForms before either plan
 * registration. RunCheck and RunClear fill one argument object, then WaitEnded calls the service
 * with ReStart true and polls with false until the run ends. Column and ReportRows read results
 * straight from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Npgsql;

namespace ClearAndInitDataExample
{
    /// <summary>
    /// 宿主的部分：建库、注册示例表单与方案规则对象、异步调用后轮询到结束
    /// </summary>
    public static class ExampleHost
    {
        /// <summary>
        /// Plan ids. Their rules are numbered 101–102 and 201–202, and their report ids start at
        /// 1000 and 2000.
        /// </summary>
        public const long CheckPlanId = 100;
        public const long ClearPlanId = 200;
        /// <summary>
        /// Cut-off date handed as Deadline to both Check and Excute.
        /// </summary>
        public static readonly DateTime Deadline = new DateTime(2025, 12, 31);

        /// <summary>
        /// 在CLEARANDINIT_DB所指的服务器上新建数据库，建好工具与宿主的表，再执行给出的数据文件
        /// </summary>
        public static Context CreateDatabase(string name, params string[] dataFiles)
        {
            // Expected to be a full Npgsql connection string. It is used as given for the drop and
            // create, and with only Database replaced for everything after.
            string server = Environment.GetEnvironmentVariable("CLEARANDINIT_DB");
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new InvalidOperationException("未设置CLEARANDINIT_DB，请用stubs/with-postgres.sh运行");
            }
            Context admin = new Context { ConnectionString = server };
            // The name is spliced in unquoted, so it must be a plain identifier, which PostgreSQL
            // folds to lower case. With (force), other sessions are ended so a database left from
            // an earlier run can still be dropped. Both statements run outside any
            // KDTransactionScope, since create database cannot run inside a transaction.
            DBUtils.Execute(admin, "drop database if exists " + name + " with (force)");
            DBUtils.Execute(admin, "create database " + name);
            Context ctx = new Context { ConnectionString = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString };
            // Order matters: the tool's tables come first, then the host's, then the caller's data
            // files in the order given. Each file is read from the Sql folder beside the built
            // program.
            foreach (string file in new[] { "ClearAndInitData.sql", "host.sql" }.Concat(dataFiles))
            {
                // A whole file goes through as one command text, so it also passes the stub's SQL
                // rewrites.
                DBUtils.Execute(ctx, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", file)));
            }
            return ctx;
        }

        /// <summary>
        /// 注册销售订单与销售出库单；出库单分录下挂关联表
        /// </summary>
        public static void RegisterForms()
        {
            MetaDataService.Register(BillForm("SAL_SaleOrder", "销售订单", "T_SAL_ORDER", "T_SAL_ORDERENTRY"));
            FormMetadata outStock = BillForm("SAL_OUTSTOCK", "销售出库单", "T_SAL_OUTSTOCK", "T_SAL_OUTSTOCKENTRY");
            // The link table, keyed by FLINKID and hung under FEntity, is added before
            // registering. Rule 202 names the same table as its RelationTable.
            outStock.BusinessInfo.GetForm().LinkSet.LinkEntitys.Add(new LinkEntity { Key = "FEntity_Link", TableName = "T_SAL_OUTSTOCKENTRY_LK", EntryPkFieldName = "FLINKID", ParentEntityKey = "FEntity" });
            MetaDataService.Register(outStock);
        }

        /// <summary>
        /// 单据头（FID、单据编号、日期、状态、销售组织）和一个分录
        /// </summary>
        public static FormMetadata BillForm(string formId, string name, string headTable, string entryTable, string subSystemId = null)
        {
            // The header must be the first entity, since RootTable takes entity 0. Only bill
            // number and sales org are declared as fields; FDATE and FDOCUMENTSTATUS are reached
            // only as column names in rule SQL.
            Entity head = new Entity { Key = "FBillHead", TableName = headTable, EntryPkFieldName = "FID" };
            Field billNo = new Field { Key = "FBillNo", FieldName = "FBILLNO", TableName = headTable };
            Field org = new Field { Key = "FSaleOrgId", FieldName = "FSALEORGID", TableName = headTable };
            head.Fields.AddRange(new[] { billNo, org });
            Entity entry = new Entity { Key = "FEntity", TableName = entryTable, EntryPkFieldName = "FENTRYID" };
            Form form = new Form { Id = formId, Name = new LocaleValue(name), PkFieldName = "FID" };
            return new FormMetadata(new BusinessInfo(form, head, entry) { BillNoField = billNo, MainOrgField = org }, subSystemId);
        }

        /// <summary>
        /// 检查方案100：未审核订单（规则101）、未审核出库单（规则102）
        /// </summary>
        public static void RegisterCheckPlan()
        {
            // The check rules select FDOCUMENTSTATUS other than 'C' and the clear rules select
            // 'C'. As a result, no bill matches both a check rule and a clear rule of its form.
            ViewService.Register(Plan("BAS_CHECKPLAN", CheckPlanId));
            ViewService.Register(Rule("BAS_CHECKRULE", 101, "未审核销售订单", "SAL_SaleOrder", "FDOCUMENTSTATUS <> 'C'"));
            ViewService.Register(Rule("BAS_CHECKRULE", 102, "未审核销售出库单", "SAL_OUTSTOCK", "FDOCUMENTSTATUS <> 'C'"));
        }

        /// <summary>
        /// 清理方案200：订单规则201处理下游出库单，出库单规则202检查上游订单；与示例数据的规则行一致
        /// </summary>
        public static void RegisterClearPlan()
        {
            ViewService.Register(Plan("BAS_CLEARPLAN", ClearPlanId));
            // The order rule lists SAL_OUTSTOCK as its one downstream bill. The outbound rule
            // lists SAL_SaleOrder as its one upstream bill with FCheckUp set, so each rule refers
            // to the other form.
            DynamicObject order = Rule("BAS_CLEARRULE", 201, "清理销售订单", "SAL_SaleOrder", "FDOCUMENTSTATUS = 'C'");
            ((DynamicObjectCollection)order["ClearRuleEntityDown"]).Add(Entry("FEntityDown", ("FTypeDown", 0), ("DealDown", 1), ("ObjectDown_Id", "SAL_OUTSTOCK"), ("FIDTYPEDOWN", 0)));
            ViewService.Register(order);
            DynamicObject outStock = Rule("BAS_CLEARRULE", 202, "清理销售出库单", "SAL_OUTSTOCK", "FDOCUMENTSTATUS = 'C'");
            // This replaces the empty RelationTable that Rule sets.
            outStock["RelationTable"] = "T_SAL_OUTSTOCKENTRY_LK";
            ((DynamicObjectCollection)outStock["ClearRuleEntityUp"]).Add(Entry("FEntityUp", ("FTypeUp", 0), ("FCheckUp", true), ("ObjectUp_Id", "SAL_SaleOrder"), ("FIDTYPEUP", 0)));
            ViewService.Register(outStock);
        }

        public static DynamicObject Plan(string formId, long id)
        {
            return Entry(formId, ("Id", id), ("CommonRule", new DynamicObjectCollection()));
        }

        /// <summary>
        /// 规则对象；截止日期字段为单据头表的FDATE
        /// </summary>
        public static DynamicObject Rule(string formId, long id, string name, string billFormId, string fxml)
        {
            BusinessInfo bill = new MetaDataService().Load(null, billFormId, true).BusinessInfo;
            // FDATETIME becomes the header table plus column, for example T_SAL_ORDER.FDATE for
            // SAL_SaleOrder. RelationTable and the plug-in, upstream and downstream collections
            // start empty for callers to fill.
            return Entry(formId, ("Id", id), ("Name", name), ("FXML", fxml), ("FObjectTypeId_Id", billFormId),
                ("FObjectTypeId", Entry("BOS_FORMMETADATA", ("NAME", bill.GetForm().Name))), ("FDATETIME", bill.RootTable.Entity.TableName + ".FDATE"),
                ("CLEARRULECustomizePlugin", new DynamicObjectCollection()), ("RelationTable", ""),
                ("ClearRuleEntityUp", new DynamicObjectCollection()), ("ClearRuleEntityDown", new DynamicObjectCollection()));
        }

        /// <summary>
        /// A later pair with the same name overwrites an earlier one, because the indexer assigns
        /// by key.
        /// </summary>
        public static DynamicObject Entry(string formId, params (string Name, object Value)[] values)
        {
            DynamicObject entry = new DynamicObject(new DynamicObjectType(formId));
            foreach (var value in values)
            {
                entry[value.Name] = value.Value;
            }
            return entry;
        }

        /// <summary>
        /// 方案自身的报告（RuleID为0）加每条规则一个报告
        /// </summary>
        public static List<ReportInfo> ReportInfos(long planReportId, params long[] ruleIds)
        {
            // The plan report takes the base id and each rule takes the next one in order. For
            // example, ReportInfos(1000, 101, 102) gives (0, 1000), (101, 1001), (102, 1002). With
            // no rule ids, only the plan report remains.
            return new[] { 0L }.Concat(ruleIds).Select((ruleId, i) => new ReportInfo { RuleID = ruleId, ReporterId = planReportId + i }).ToList();
        }

        /// <summary>
        /// 检查方案100：方案报告1000，规则101、102的报告1001、1002
        /// </summary>
        public static CheckResult RunCheck(IClearAndInitData service, Context ctx)
        {
            // Every call reuses this args object; only ReStart differs between the first call and
            // the polls.
            CheckArgs args = new CheckArgs { CheckSolutionID = CheckPlanId, CheckReportInfos = ReportInfos(1000, 101, 102), Deadline = Deadline };
            return WaitEnded(reStart =>
            {
                args.ReStart = reStart;
                return service.Check(args, ctx);
            }, r => r.ProcessInfo, r => r.HasFatalError);
        }

        /// <summary>
        /// 清理方案200的给定规则（报告2000起），只清理给定组织
        /// </summary>
        public static ExcuteResult RunClear(IClearAndInitData service, Context ctx, List<int> filtOrgs, params long[] ruleIds)
        {
            // FiltAccount stays null.
            ExcuteArgs args = new ExcuteArgs { ClearSolutionID = ClearPlanId, ExcuteReportInfos = ReportInfos(2000, ruleIds), Deadline = Deadline, FiltOrgs = filtOrgs };
            return WaitEnded(reStart =>
            {
                args.ReStart = reStart;
                return service.Excute(args, ctx);
            }, r => r.ProcessInfo, r => r.HasFatalError);
        }

        /// <summary>
        /// 首次调用排队执行，之后以ReStart=false读取进度，直到出现严重错误或每项进度都到100
        /// </summary>
        private static T WaitEnded<T>(Func<bool, T> call, Func<T, List<ProcessInfo>> processInfos, Func<T, bool> hasFatalError)
        {
            T result = call(true);
            // The two-minute limit counts from after the first call returns and is checked before
            // each sleep, so a wait can end slightly past it.
            DateTime timeout = DateTime.Now.AddMinutes(2);
            // An empty progress list ends the wait at once, because Any finds nothing below 100. A
            // null list makes Any throw ArgumentNullException.
            while (!hasFatalError(result) && processInfos(result).Any(info => info.Process < 100))
            {
                if (DateTime.Now > timeout)
                {
                    throw new TimeoutException("执行超时");
                }
                Thread.Sleep(100);
                result = call(false);
            }
            return result;
        }

        /// <summary>
        /// 查询结果的第一列，转为文本
        /// </summary>
        public static List<string> Column(Context ctx, string sql, params SqlParam[] paramList)
        {
            List<string> values = new List<string>();
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql, paramList))
            {
                while (reader.Read())
                {
                    // DBNull converts to an empty string, so null cells become empty entries
                    // rather than being skipped.
                    values.Add(Convert.ToString(reader[0]));
                }
            }
            return values;
        }

        /// <summary>
        /// 一个报告的明细行：单据编号、状态、说明
        /// </summary>
        public static List<string> ReportRows(Context ctx, long reportId)
        {
            // Coalesce stops a missing bill number from nulling the whole line, since || with NULL
            // gives NULL in PostgreSQL. A null status or info still nulls the line, and Column
            // turns that into an empty string.
            string sql = "select coalesce(FBILLNUMBER, '') || ' ' || FENTITYSTATUS || ' ' || FENTITYINFO from T_BAS_DETAILENTITY where FReportId = @FReportId order by FSEQ";
            return Column(ctx, sql, new SqlParam("@FReportId", KDDbType.Int64, reportId));
        }
    }
}
