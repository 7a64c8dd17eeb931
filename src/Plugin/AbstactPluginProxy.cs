/*
 * Base for proxies that load plugins of one type from configured class strings and run one event
 * across all of them while reporting progress. InitPluginProxy must be called first: it stores the
 * context, process info and display-name map, builds the plugins, and then lets the subclass pass
 * metadata or the deadline to each plugin in InitSpecial. RecordProcess calls a callback for each
 * plugin in list order. It advances ProcessInfo.Process by each plugin's share of the weight,
 * appends a line per plugin to ResultMessage, and turns the first plugin exception into a new
 * exception that ends the loop.
 */
using Kingdee.BOS.BusinessEntity.ClearAndInitData;
using Kingdee.BOS.ClearAndInitData.Plugin;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Log;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin
{
    abstract class AbstactPluginProxy<T> where T : INameable
    {
        protected List<T> plugins = new List<T>();

        protected ProcessInfo _processInfo;

        protected Context _ctx;

        protected abstract string PlugInName
        {
            get;
        }

        private Dictionary<string, string> _pluginDic = new Dictionary<string, string>();
        /// <summary>
        /// Sets the progress points one event adds across all plugins; the value persists between
        /// RecordProcess calls until it is set again.
        /// </summary>
        private int _weight = 100;

        public ProcessInfo PluginProcessInfo
        {
            get
            {
                return _processInfo;
            }
        }

        public int Weight
        {
            set
            {
                _weight = value;
            }
        }

        private void InitPluginProxy(Context ctx, List<string> pluginStrs, ProcessInfo processInfo)
        {
            _ctx = ctx;
            _processInfo = processInfo;
            BuildPlugins(pluginStrs);
        }

        public void InitPluginProxy(Context ctx, List<string> pluginStrs, Dictionary<string,string> pluginDic, ProcessInfo processInfo, FormMetadata metadata, DateTime deadline)
        {
            _pluginDic = pluginDic;
            InitPluginProxy(ctx, pluginStrs, processInfo);
            InitSpecial(metadata, deadline);
        }

        protected virtual void InitSpecial(FormMetadata metadata, DateTime deadline)
        {
        }

        protected void RecordProcess(Func<T,string> func, string funName)
        {
            // Progress starts from the current Process value. After the n-th of count plugins it
            // becomes start + n*weight/count with integer division, so start 20, weight 100 and 3
            // plugins give 53, 86 and 120.
            int count = plugins.Count;
            int sum = 1;
            int partition = _processInfo.Process;
            _processInfo.ResultType = ResultType.Normal;
            _processInfo.Message = string.Format("开始执行:{0}", PlugInName + "(" + funName + ")");
            string returnValue;
            string errorMessage;
            foreach (T t in plugins)
            {
                try
                {
                    returnValue = (func.Invoke(t));
                    _processInfo.Process = partition + sum * _weight / count;
                    _processInfo.Message = $"执行{PlugInName + "(" + funName + ")"}:{ t.PlugName}({sum}/{count})";
                    // A non-empty return value is recorded with the plugin name; otherwise the
                    // progress message itself is appended.
                    if (!string.IsNullOrWhiteSpace(returnValue))
                    {
                        _processInfo.ResultMessage += PlugInName + "(" + funName + ")下的"+t.PlugName + ":" + returnValue + "\n";
                    }
                    else
                    {
                        _processInfo.ResultMessage += _processInfo.Message + "\n";
                    }
                    sum++;
                }
                catch (Exception ex)
                {
                    // Collects the messages of every inner exception, one per line; the outer
                    // message is used only when there is no inner exception.
                    errorMessage = ex.InnerException == null ? ex.Message : string.Empty;
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                        errorMessage += ex.Message + "\n";
                    }
                    // The new exception carries only text, not the caught exception, and leaving
                    // the loop here means later plugins do not run.
                    throw new Exception(PlugInName + "(" + funName + ")下的"+t.PlugName + ":" + errorMessage);
                }
            }
            // With no plugins the loop never divides by count, and the whole weight is added at
            // once with a single message.
            if (plugins.Count == 0)
            {
                _processInfo.Process = partition + _weight;
                _processInfo.Message = string.Format("执行:{0}", PlugInName + "(" + funName + ")");
                _processInfo.ResultMessage += _processInfo.Message + "\n";
            }
        }

        private void BuildPlugins(List<string> pluginStrs)
        {
            T plugIn; string pluginName;
            foreach (string pluginStr in pluginStrs)
            {
                try
                {
                    plugIn = PlugInUtil<T>.CreatePlugIn(pluginStr);
                    // Strings that yield no plugin are skipped, and creation errors are logged and
                    // skipped too, so one bad entry does not stop the rest.
                    if (plugIn == null)
                    {
                        continue;
                    }
                    // A configured display name is applied only when the plugin has no name of its
                    // own, and it is shown with the class string in parentheses.
                    if (_pluginDic.TryGetValue(pluginStr,out pluginName) && string .IsNullOrWhiteSpace (plugIn.PlugName ))
                    {
                        plugIn.PlugName = pluginName + "（" + pluginStr + ")";
                    }
                    plugins.Add(plugIn);
                }
                catch (Exception ex)
                {
                    Logger.Error("InfoCollectors", ex.Message, ex);
                }
            }
        }
    }
}
