/*
 * Runs the example end to end on a fresh database loaded with ExampleData.sql. Forms are
 * registered before the plans that read them, and the check runs before the clear, on the data as
 * loaded. The clear is limited to organisation 1. Afterwards it prints the bill numbers and row
 * counts left, then calls VerifyAuthCode once with a code and once with an empty string.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.ClearAndInitDataPlugIn;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Contracts;

namespace ClearAndInitDataExample
{
    /// <summary>
    /// 以宿主的方式通过IClearAndInitData执行检查、清理与授权码校验，并打印结果
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Context ctx = ExampleHost.CreateDatabase("clearandinit_example", "ExampleData.sql");
            ExampleHost.RegisterForms();
            ExampleHost.RegisterCheckPlan();
            ExampleHost.RegisterClearPlan();
            IClearAndInitData service = new ClearAndInitDataService();

            Console.WriteLine("== 检查 (截止日期 2025-12-31) ==");
            CheckResult check = ExampleHost.RunCheck(service, ctx);
            PrintResult(ctx, check.ProcessInfo, check.HasFatalError, check.ResultMessage, false);

            Console.WriteLine("== 清理 (截止日期 2025-12-31, 组织 1) ==");
            // Clears with rules 201 and 202 only, reported as 2000 for the plan and 2001 and 2002
            // for the rules.
            ExcuteResult clear = ExampleHost.RunClear(service, ctx, new List<int> { 1 }, 201, 202);
            PrintResult(ctx, clear.ProcessInfo, clear.HasFatalError, clear.ResultMessage, true);
            foreach (string table in new[] { "T_SAL_ORDER", "T_SAL_OUTSTOCK" })
            {
                Console.WriteLine(table + " 剩余单据: " + string.Join(", ", ExampleHost.Column(ctx, "select FBILLNO from " + table + " order by FBILLNO")));
            }
            foreach (string table in new[] { "T_SAL_ORDERENTRY", "T_SAL_OUTSTOCKENTRY", "T_SAL_OUTSTOCKENTRY_LK" })
            {
                // count(*) always yields one row, so [0] is its only value.
                Console.WriteLine(table + " 剩余行数: " + ExampleHost.Column(ctx, "select count(*) from " + table)[0]);
            }

            Console.WriteLine("== 授权码校验 ==");
            Console.WriteLine("VerifyAuthCode(\"123456\") = " + service.VerifyAuthCode(ctx, "123456"));
            Console.WriteLine("VerifyAuthCode(\"\") = " + service.VerifyAuthCode(ctx, ""));
        }

        /// <summary>
        /// 打印每项进度及其报告明细
        /// </summary>
        private static void PrintResult(Context ctx, List<ProcessInfo> infos, bool hasFatalError, string message, bool printRows)
        {
            // The service's message is printed only when a fatal error is flagged.
            Console.WriteLine("HasFatalError = " + hasFatalError + (hasFatalError ? " " + message : ""));
            foreach (ProcessInfo info in infos)
            {
                Console.WriteLine($"报告 {info.ResultID}: 进度 {info.Process}, 结果 {info.ResultType}, {info.Message}" + (printRows ? $", 需清理 {info.TotalRows}, 成功 {info.DeletedRows}" : ""));
                // ResultID is used as the report id whose detail rows are printed.
                foreach (string row in ExampleHost.ReportRows(ctx, info.ResultID))
                {
                    Console.WriteLine("    " + row);
                }
            }
        }
    }
}
