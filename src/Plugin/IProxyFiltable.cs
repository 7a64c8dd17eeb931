using Kingdee.BOS.ClearAndInitData.Plugin.Args;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.Plugin
{
    /// <summary>
    /// 由功能代理插件实现
    /// <para>
    /// 适用于清理规则提供过滤参数的清理功能，如清理单据等
    /// </para>
    /// </summary>
    internal interface IProxyFiltable
    {
        /// <summary>
        /// 单据过滤数据前
        /// </summary>
        /// <param name="prepareFiltArgs"></param>
        void FirePrepareFilt(PrepareFiltArgs prepareFiltArgs);
    }
}
