/*
 * Serves client-side text and login-page settings. One method reads a compiled .resources language
 * pack from the app domain's relative search path and returns its key/value pairs under the
 * requested lcid. Two methods return fixed relative image paths that contain a {0} placeholder.
 * Another parses an optional XML settings file into a list of top links, using a private property
 * to find that file. The methods share no state and can be called in any order.
 */
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.User
{
    /// <summary>
    /// 客户端文本资源服务
    /// </summary>
    public class CultureResourcesService : KDBaseService
    {
        public CultureResourcesService(KDServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 根据Lcid加载对应语言资源文件
        /// </summary>
        /// <param name="lcid">语言代码，客户端/服务端内部使用的4位代码值</param>
        /// <returns>语言资源[键/值]</returns>
        public JSONObject LoadCultureResources(int lcid)
        {
            // The file name is built from the culture name, so lcid 2052 gives "zh-CN" and the
            // file "SL.zh-CN.resources"; an lcid that CultureInfo does not recognise makes the
            // constructor throw.
            var fileName = string.Format("SL.{0}.resources", new CultureInfo(lcid).Name);

            string filePath = System.AppDomain.CurrentDomain.RelativeSearchPath;
            // A backslash separator is added only when it is missing, because the file name is
            // appended by plain concatenation rather than Path.Combine.
            if (!filePath.EndsWith(@"\"))
                filePath += @"\";
            filePath += fileName;
            // A missing pack is reported as an exception with a localized message naming the file,
            // not as an empty result.
            if (!File.Exists(filePath))
                throw new Exception(string.Format(ResManager.LoadKDString("客户端语言包{0}不存在或者被删除。", "002099030015577", SubSystemType.SL), fileName));
            ResourceReader reader = new ResourceReader(filePath);
            // Cast yields entries lazily while the loop enumerates, so the reader has to stay open
            // until the loop has finished.
            IEnumerable<DictionaryEntry> cultureItems = reader.Cast<DictionaryEntry>();
            JSONObject result = new JSONObject();
            JSONObject texts = new JSONObject();
            foreach (DictionaryEntry entry in cultureItems)
            {
                texts.Add(entry.Key.ToString(), entry.Value);
            }
            reader.Close();
            // The result is shaped as {"2052": {key: text, ...}}, with the texts nested under the
            // lcid as a string.
            result.Add(lcid.ToString(), texts);
            return result;
        }

        /// <summary>
        /// 获取界面上图片资源
        /// </summary>
        /// <returns>图片相对路径集合</returns>
        public JSONObject GetLoginPageImageResource()
        {
            JSONObject result = new JSONObject();
            // The {0} placeholder is left unfilled here, so the caller must format each path.
            result["slloginlogourl"] = "images/biz/international/{0}/icon_iconInLogin.png";
            result["slloginbackurl"] = "images/silverlight/default/2.0/bg_login.png";
            result["slproductimgurl"] = "images/biz/international/{0}/icon_ProductInfo.png";
            return result;
        }

        /// <summary>
        /// 根据登录系统获取界面上配置图片资源
        /// </summary>
        /// <param name="loginSystem">登录系统标识，如CP\SCP等</param>
        /// <returns></returns>
        public JSONObject GetLoginPageImageResourceBySystem(string loginSystem)
        {
            JSONObject result = new JSONObject();
            // Null is treated as empty, and lowercasing makes the match case-insensitive, so
            // "SCP", "Scp" and "scp" all select the same branch.
            loginSystem = (loginSystem ?? "").ToLower();
            switch (loginSystem)
            {
                case "cp":
                    result["slloginlogourl"] = "CP/images/biz/international/{0}/cpicon_iconInLogin.png";
                    result["slloginbackurl"] = "CP/images/biz/default/cpbg_login.png";
                    result["slproductimgurl"] = "CP/images/biz/international/{0}/cpicon_ProductInfo.png";
                    return result;
                case "scp":
                    result["slloginlogourl"] = "SCP/images/biz/international/{0}/scpicon_iconInLogin.png";
                    result["slloginbackurl"] = "SCP/images/biz/default/scpbg_login.png";
                    result["slproductimgurl"] = "SCP/images/biz/international/{0}/scpicon_ProductInfo.png";
                    return result;
            }
            // Any other identifier, including an empty one, returns null rather than an empty
            // object, so callers have to check for null.
            return null;
        }

        /// <summary>
        /// 登录界面客户端配置文件路径
        /// </summary>
        private string slclientsettingpath
        {
            get
            {
                string clientsettingpath = null;
                // Outside ASP.NET hosting, the file is looked for in the App_Data folder beside
                // the parent of the calling assembly's code-base directory. For example, an
                // assembly in C:\site\bin gives C:\site\App_Data\slclientsetting.xml.
                if (!HostingEnvironment.IsHosted)
                {
                    Assembly currentAsm = Assembly.GetCallingAssembly();
                    Uri pathUri = new Uri(Path.GetDirectoryName(currentAsm.CodeBase));
                    System.IO.DirectoryInfo di = new DirectoryInfo(pathUri.LocalPath);
                    clientsettingpath = Path.Combine(di.Parent.FullName, @"App_Data\slclientsetting.xml");
                }
                else
                {
                    // Under hosting, the app domain's base directory is the site root, so App_Data
                    // sits directly beneath it.
                    clientsettingpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App_Data\slclientsetting.xml");
                }
                return clientsettingpath;
            }
        }

        /// <summary>
        /// 获取早期silverlight登录界面客户端配置（返回null表示无配置）
        /// </summary>
        public JSONObject GetSLLoginPageClientSetting()
        {
            // The result stays an empty object, not null, when the file, the loginpage element or
            // any valid link is missing.
            JSONObject result = new JSONObject();
            // Any failure while reading or parsing the file is swallowed. Because toplinks is
            // assigned last, an exception leaves the result empty.
            try
            {
                string xmlPath = this.slclientsettingpath;
                if (!string.IsNullOrWhiteSpace(xmlPath) && File.Exists(xmlPath))
                {
                    XElement xEle = XElement.Load(xmlPath);
                    // Descendants searches every depth, and only the first loginpage element found
                    // is used.
                    var loginPage = xEle.Descendants("loginpage").FirstOrDefault();
                    if (loginPage != null)
                    {
                        JSONArray arr = new JSONArray();
                        foreach (var child in loginPage.Descendants("toplink"))
                        {
                            JSONObject arrChild = new JSONObject();
                            var attrText = child.Attribute("text");
                            // A toplink is kept only when both text and url are non-blank; isleft
                            // is optional and copied as a raw string. For example, <toplink
                            // text="Help" url="help.htm"/> yields
                            // {"text":"Help","url":"help.htm"}, while a toplink with no url is
                            // dropped.
                            if (attrText != null && !string.IsNullOrWhiteSpace(attrText.Value))
                            {
                                arrChild["text"] = attrText.Value;
                                var attrUrl = child.Attribute("url");
                                if (attrUrl != null && !string.IsNullOrWhiteSpace(attrUrl.Value))
                                {
                                    arrChild["url"] = attrUrl.Value;
                                    var attrIsleft = child.Attribute("isleft");
                                    if (attrIsleft != null && !string.IsNullOrWhiteSpace(attrIsleft.Value))
                                    {
                                        arrChild["isleft"] = attrIsleft.Value;
                                    }
                                    arr.Add(arrChild);
                                }
                            }
                        }
                        // The toplinks key is added only when at least one link qualified.
                        if (arr.Count > 0)
                            result["toplinks"] = arr;
                    }
                }
            }
            catch { }
            return result;
        }
    }
}
