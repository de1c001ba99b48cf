/*
 * Loads one configurable start-up plugin and forwards the client's start-up verification to it.
 * The static constructor reads the StartAppPlugin app setting once per process, loads the named
 * assembly and keeps the created instance in the shared static Plugin property, guarded by
 * lockObj. Each Verify call copies Plugin under the lock and picks the context-aware overload when
 * the plugin supports it. A missing plugin, a thrown exception or a null answer becomes a NoLogin
 * result.
 */
namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    using System;
    using System.Reflection;
    using Kingdee.BOS.ServiceFacade;
    using Kingdee.BOS.ServiceFacade.KDServiceFx;
    using Kingdee.BOS.Log;
    using Kingdee.BOS.Configuration;
    using Kingdee.BOS.Authentication;
    using Kingdee.BOS.Resource;

    /// <summary>
    /// 应用启动服务，由XPFClient调用
    /// </summary>
    public class StartAppVerifySerivce : KDBaseService, IStartAppVerifyPlugin
    {
        /// <summary>
        /// Guards reads and writes of Plugin and PluginRegStr, which all instances share.
        /// </summary>
        private static object lockObj = new object();
        /// <summary>
        /// Holds the raw StartAppPlugin setting; it is reset to empty when loading fails, so the
        /// outer checks in GetStarAppPlugin treat the plugin as not yet loaded.
        /// </summary>
        private static string PluginRegStr = string.Empty;

        /// <summary>
        /// 应用启动服务插件
        /// </summary>
        public static IStartAppVerifyPlugin Plugin { get; set; }

        /// <summary>
        /// Runs once before the type is first used, so the plugin is resolved before any Verify
        /// call.
        /// </summary>
        static StartAppVerifySerivce()
        {
            GetStarAppPlugin();
        }

        public StartAppVerifySerivce(KDServiceContext context) : base(context) { }

        /// <summary>
        /// 调用应用启动服务插件的验证方法
        /// </summary>
        /// <param name="ipmac">应用启动客户端提供的的客户端自增验证参数，与服务端验证的数据，格式为JSON格式的“ClientActionVerifyData”对象串。</param>
        public StartAppResult Verify(string ipmac)
        {
            StartAppResult saRet = null;
            IStartAppVerifyPlugin plugin = null;
            if (Plugin != null)
            {
                lock (lockObj)
                {
                    if (Plugin != null)
                    {
                        plugin = Plugin;
                    }
                }
            }
            if (plugin != null)
            {
                try
                {
                    // Plugins that implement the service interface also receive the caller's
                    // KDContext; others get only the JSON string.
                    if (plugin is IStartAppVerifyServicePlugin)
                    {
                        saRet = (plugin as IStartAppVerifyServicePlugin).Verify(base.KDContext, ipmac);
                    }
                    else
                    {
                        saRet = plugin.Verify(ipmac);
                    }
                }
                catch (Exception ex)
                {
                    // A failing plugin is logged and falls through to the NoLogin default below,
                    // so the exception does not reach the client.
                    saRet = null;
                    Logger.Error("BOS", ex.Message, ex);
                }

            }
            else if (!string.IsNullOrWhiteSpace(ipmac))
            {
                // This is logged only when the client actually sent verification data, so starts
                // without it stay quiet.
                string msg = string.Format(ResManager.LoadKDString("用于处理自定义数据的应用启动插件丢失，请检查配置文件{0}。", "002099000003245", SubSystemType.INTERFACE), "app_data/common.config");
                Logger.Info("BOS", string.Format("StartAppVerifyService::{0}", msg));
            }

            // Callers get a non-null result in every case.
            if (saRet == null)
            {
                saRet = new StartAppResult() { ResultType = StartAppResultType.NoLogin, Title = "", Message = "" };
            }
            return saRet;
        }

        /// <summary>
        /// 获取插件
        /// </summary>
        private static void GetStarAppPlugin()
        {
            //没有配置返回null
            if (PluginRegStr == string.Empty || Plugin == null)
            {
                lock (lockObj)
                {
                    if (PluginRegStr == string.Empty || Plugin == null)
                    {
                        if (string.IsNullOrWhiteSpace(PluginRegStr))
                        {
                            PluginRegStr = KDConfiguration.Current.GetAppSettingItemValue("StartAppPlugin");
                        }
                        if (PluginRegStr == null)
                        {
                            return;
                        }
                        // The setting has the form "class,assembly": for "Ns.MyPlugin,MyAssembly"
                        // classString is "Ns.MyPlugin" and assemblyName is "MyAssembly". A value
                        // without a comma leaves assemblyName empty.
                        string[] pluginSetting = PluginRegStr.Split(',');
                        string assemblyName = pluginSetting.Length > 1 ? pluginSetting[1] : "";
                        string classString = pluginSetting.Length > 0 ? pluginSetting[0] : "";
                        try
                        {
                            Assembly assembly = Assembly.Load(assemblyName);
                            var instance = assembly.CreateInstance(classString);
                            // A created object that does not implement IStartAppVerifyPlugin
                            // leaves Plugin null.
                            Plugin = instance as IStartAppVerifyPlugin;
                        }
                        catch (Exception ex)
                        {
                            PluginRegStr = string.Empty;
                            Logger.Error("BOS", ex.Message, ex);
                        }
                    }
                }
            }
        }
    }
}
