/*
 * Gives the client what it needs before login: deployment URLs for each ClickOnceType, a
 * whitelisted slice of server settings plus the client control plugin list, and version
 * information as JSON. The four JSONArray builders share one pattern: read a collection from
 * KDConfiguration.Current, return an empty array when it is null, and map each entry to a
 * JSONObject. GetServerCommonConfig calls all four builders and embeds the serialized plugin array
 * in its hand-built object string. GetServerVersion pairs GetSiteVersion and GetDCVersion into a
 * ServerVersion and serializes it with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.JSON;

using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.KDServiceFx.Security;
using Kingdee.BOS.ServiceFacade.KDServiceFx.BaseStructure;
using Kingdee.BOS.ServiceFacade.KDServiceFx.ComponentModel;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceEntity;
using Kingdee.BOS.VersionInfor;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// 登录服务
    /// </summary>
    public class ClienterService : KDBaseService
    {
        /// <summary>
        /// 登录服务构造函数
        /// </summary>
        /// <param name="context">方法上下文</param>
        public ClienterService(KDServiceContext context)
            : base(context)
        {
        }

        #region 获取客户端发布地址
        /// <summary>
        /// 获取ClickOnce系统地址，如客户端地址、IDE地址等
        /// </summary>
        /// <param name="type">ClickOnceType类型</param>
        /// <returns>返回发布到ClickOnce的客户端地址</returns>
        public string GetClickOnceUrl(ClickOnceType type)
        {
            // Starts empty, and each recognized type replaces it with the URL read from that
            // type's own config key.
            string ClickOnceUrl = string.Empty;

            // Report, Develop and Client read ReportIDEDesignerUrl, DesignerUrl and CloudClientUrl
            // in that order; any other enum value returns an empty string and never reaches the
            // conversion below.
            if (type == ClickOnceType.Report)
            {
                ClickOnceUrl = CommonUtil.GetTypeKeyConfig("ReportIDEDesignerUrl").ConvertToRequestUrl();
            }
            else if (type == ClickOnceType.Develop)
            {
                ClickOnceUrl = CommonUtil.GetTypeKeyConfig("DesignerUrl").ConvertToRequestUrl();
            }
            else if (type == ClickOnceType.Client)
            {
                ClickOnceUrl = CommonUtil.GetTypeKeyConfig("CloudClientUrl").ConvertToRequestUrl();
            }
            else
            {
                return string.Empty;
            }

            // The value already converted in its branch goes through ConvertToRequestUrl once more
            // here before it is returned.
            ClickOnceUrl = ClickOnceUrl.ConvertToRequestUrl();
                                              
            return ClickOnceUrl;
        }
        #endregion

        #region 获取客户端共同参数 GetServerCommonConfig
        /// <summary>
        /// 获取客户端共同参数
        /// </summary>
        /// <param name="type">ClickOnceType类型</param>
        /// <returns>参数值json格式</returns>
        public string GetServerCommonConfig(ClickOnceType type)
        {
            //注意管理，尽量少的提供给客户端需要的参数。
            string keys = "SL_Http_Compressed,UseHttpClient,ResponseUnzip,isManagementSite,AutomationTest,DebugMode,CustomLoginUI,InstallCloudHubMode,CloudHubUrl,IsInputBlock,LoginEntryRole,IsLoginManualInputDC,CheckHashCode,IsShowLoggedInMessage";

            // List.Contains uses ordinal, case-sensitive string equality, so a config key such as
            // "debugmode" does not match "DebugMode" and is left out.
            List<String> keyslist = keys.Split(',').ToList<string>();

            // Settings are looked up by this service's runtime type and then filtered against the
            // whitelist.
            var config = CommonUtil.GetTypeConfig(this.GetType());
            StringBuilder configstr = new StringBuilder();
            int count = 0;

            // The result uses single-quoted keys and values, e.g.
            // {'DebugMode':'true','clientcontrolplugins':[...],'count':'2'}, and values are
            // written exactly as they are stored.
            configstr.Append("{");
            foreach (KeyValuePair<string, string> pair in config)
            {
                if (keyslist.Contains(pair.Key))
                {
                    // Each entry ends with a comma, so the 'count' entry written last closes the
                    // object without a trailing comma.
                    configstr.Append("'" + pair.Key + "':'" + pair.Value + "',");
                    // count holds the number of whitelisted settings written so far and is later
                    // reported to the client.
                    count += 1;
                    continue;
                }
            }

            {
                JSONArray plugins = GetClientControlPlugins(type);
                {
                    // Serialization uses UTF-8, and the resulting JSON text is inserted unquoted
                    // below.
                    String serializedPlugins = new JsonSerializerProxy(System.Text.Encoding.UTF8).Serialize(plugins);
                    {
                        JSONArray loginExtLinks = GetLoginExtLinks(type);
                        new JsonSerializerProxy(System.Text.Encoding.UTF8).Serialize(loginExtLinks);
                        {
                            JSONArray textBlockRules = GetTextBlockRules(type);
                            new JsonSerializerProxy(System.Text.Encoding.UTF8).Serialize(textBlockRules);
                            {
                                JSONArray urlBlockRules = GetUrlBlockRules(type);
                                new JsonSerializerProxy(System.Text.Encoding.UTF8).Serialize(urlBlockRules);

                                // The plugin array goes in as raw JSON and counts as one more
                                // entry, so two matched settings plus the plugins give
                                // 'count':'3'.
                                configstr.Append("'clientcontrolplugins':" + serializedPlugins + ",");
                                count += 1;

                                // count is written as a quoted string rather than a number,
                                // matching how every setting value is written.
                                configstr.Append("'count':'" + count.ToString() + "'");
                                configstr.Append("}");

                                return configstr.ToString();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取客户端界面插件列表
        /// </summary>
        /// <param name="type">点击发布模式</param>
        /// <returns>客户端界面插件信息</returns>
        public JSONArray GetClientControlPlugins(ClickOnceType type)
        {
            // When no custom controls are configured the loop is skipped and an empty JSONArray is
            // returned; otherwise each pair becomes {"key":...,"value":...} in enumeration order.
            var pluginsList = KDConfiguration.Current.GetClientCustomControls();
            var plugins = new JSONArray();
            if (pluginsList != null)
            {
                foreach (var plugin in pluginsList)
                {
                    var item = new JSONObject();
                    item["key"] = plugin.Key;
                    item["value"] = plugin.Value;
                    plugins.Add(item);
                }
            }
            return plugins;
        }

        /// <summary>
        /// 获取登录页外部链接
        /// </summary>
        /// <param name="type">点击发布模式</param>
        /// <returns>登录页外部链接信息</returns>
        public JSONArray GetLoginExtLinks(ClickOnceType type)
        {
            var linksConfig = KDConfiguration.Current.GetLoginExtLinks();
            var links = new JSONArray();
            if (linksConfig != null)
            {
                foreach (var link in linksConfig)
                {
                    // Only enabled links are sent, and a disabled link leaves no placeholder in
                    // the array.
                    if (link.Enabled)
                    {
                        // Title and Description are parsed into nested JSON objects, with a fresh
                        // empty JSONObject passed as Parse's second argument, so they reach the
                        // client as objects and not as strings.
                        var title = JSONObject.Parse(link.Title, new JSONObject());
                        var description = JSONObject.Parse(link.Description, new JSONObject());
                        var item = new JSONObject();

                        item["id"] = link.Id;
                        item["icon"] = link.Icon;
                        item["url"] = link.Url;
                        item["title"] = title;
                        item["description"] = description;
                        item["width"] = link.Width;
                        item["height"] = link.Height;

                        links.Add(item);
                    }
                }
            }
            return links;
        }

        /// <summary>
        /// 获取客户端文字黑名单验证规则
        /// </summary>
        /// <param name="type">点击发布模式</param>
        /// <returns>客户端文字黑名单验证规则信息</returns>
        public JSONArray GetTextBlockRules(ClickOnceType type)
        {
            // Same mapping as the plugin list: a null rule set gives an empty array, and each rule
            // becomes a key/value object.
            var rulesConfig = KDConfiguration.Current.GetTextBlockRules();
            var rules = new JSONArray();
            if (rulesConfig != null)
            {
                foreach (var rule in rulesConfig)
                {
                    var item = new JSONObject();
                    item["key"] = rule.Key;
                    item["value"] = rule.Value;
                    rules.Add(item);
                }
            }
            return rules;
        }

        /// <summary>
        /// 获取客户端URL黑名单验证规则
        /// </summary>
        /// <param name="type">点击发布模式</param>
        /// <returns>客户端URL黑名单验证规则信息</returns>
        public JSONArray GetUrlBlockRules(ClickOnceType type)
        {
            // Same key/value mapping as GetTextBlockRules, applied to the URL rules.
            var rulesConfig = KDConfiguration.Current.GetUrlBlockRules();
            var rules = new JSONArray();
            if (rulesConfig != null)
            {
                foreach (var rule in rulesConfig)
                {
                    var item = new JSONObject();
                    item["key"] = rule.Key;
                    item["value"] = rule.Value;
                    rules.Add(item);
                }
            }
            return rules;
        }

        /// <summary>
        /// 获取服务端版本
        /// </summary>
        /// <param name="acctID">账套ID</param>
        /// <returns>服务端版本号</returns>
        public string GetServerVersion(string acctID)
        {
            // Newtonsoft.Json serializes the site and data-center versions as two nested objects
            // inside one JSON string.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new ServerVersion()
            {
                SiteVer = GetSiteVersion(),
                DCVer = GetDCVersion(acctID)
            });
        }

        /// <summary>
        /// 获取站点版本
        /// </summary>
        /// <returns>返回站点版本</returns>
        private SiteVersion GetSiteVersion()
        {                      
            SiteVersion ver = new SiteVersion();
            // Version and VersionDesc both hold the same value read from the platform assembly.
            ver.Version = VersionBase.GetKingdeeBOSDllVer();
            ver.VersionDesc = VersionBase.GetKingdeeBOSDllVer();

            return ver;
        }

        /// <summary>
        /// 获取账套的版本
        /// </summary>
        /// <param name="dcID">数据中心ID</param>
        /// <returns>返回账套的版本DCVersion</returns>
        private DCVersion GetDCVersion(string dcID)
        {
            DCVersion ver = new DCVersion();
            // Reads the same assembly version as GetSiteVersion, so DCVer carries the same values
            // as SiteVer.
            ver.Version = VersionBase.GetKingdeeBOSDllVer();
            ver.VersionDesc = VersionBase.GetKingdeeBOSDllVer();

            return ver;
        }
        #endregion
    }
}
