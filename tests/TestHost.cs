/*
 * Shares one ClearAndInitDataService and gives each test a database under a fresh random name,
 * optionally loaded from SQL data files. ExampleDatabase also registers the example forms and
 * plans. Other helpers find a job's ProcessInfo by report id, read one column through ExampleHost,
 * and append plugin entries to a registered object before re-registering it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClearAndInitDataExample;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.ClearAndInitDataPlugIn;
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClearAndInitDataPlugIn.Tests
{
    /// <summary>
    /// 测试的宿主部分：每个测试一个新数据库（其上下文有新的ContextId），示例对象与扩展的注册
    /// </summary>
    public static class TestHost
    {
        public static readonly IClearAndInitData Service = new ClearAndInitDataService();

        public static Context NewDatabase(params string[] dataFiles)
        {
            // The name is "t" plus a dashless GUID, so each call gets a distinct database.
            return ExampleHost.CreateDatabase("t" + Guid.NewGuid().ToString("N"), dataFiles);
        }

        /// <summary>
        /// 示例数据，加上示例的表单、检查方案与清理方案
        /// </summary>
        public static Context ExampleDatabase()
        {
            // The data file is loaded before the forms and plans are registered.
            Context ctx = NewDatabase("ExampleData.sql");
            ExampleHost.RegisterForms();
            ExampleHost.RegisterCheckPlan();
            ExampleHost.RegisterClearPlan();
            return ctx;
        }

        public static ProcessInfo Info(List<ProcessInfo> infos, long reportId)
        {
            // Single throws when no entry, or more than one, has the report id, so a missing
            // report fails the test.
            return infos.Single(info => info.ResultID == reportId);
        }

        public static List<string> Column(Context ctx, string sql)
        {
            return ExampleHost.Column(ctx, sql);
        }

        /// <summary>
        /// 把扩展加到已注册对象的扩展集合中，再重新注册
        /// </summary>
        private static void AddPlugin(string formId, long id, string collection, string nameProperty, string pluginName)
        {
            // Loads the object from cache by id with a null context, extends its collection in
            // place, then registers it again.
            DynamicObject dobj = new ViewService().LoadFromCache(null, new object[] { id }, new DynamicObjectType(formId))[0];
            ((DynamicObjectCollection)dobj[collection]).Add(ExampleHost.Entry(collection, (nameProperty, pluginName), ("FPLUGINDESCRIPTION", "测试扩展")));
            ViewService.Register(dobj);
        }

        /// <summary>
        /// Rule plugins go into CLEARRULECustomizePlugin under FileNamePlugin, while plan plugins
        /// go into CommonRule under PluginName.
        /// </summary>
        public static void AddRulePlugin(string formId, long id, string pluginName)
        {
            AddPlugin(formId, id, "CLEARRULECustomizePlugin", "FileNamePlugin", pluginName);
        }

        public static void AddPlanPlugin(string formId, long id, string pluginName)
        {
            AddPlugin(formId, id, "CommonRule", "PluginName", pluginName);
        }

    }
}
