/*
 * Serves the account and login side of the service layer. It lists data centers from the
 * management center by category or tenant, and lists the organizations and login languages of a
 * chosen data center. It also draws verification-code images and resolves enabled account ids.
 * Most methods build or fetch a Context and hand it to DataCenterService or AcctServiceHelper. The
 * two verification-image methods share private GetVCodeImageByte, which keeps its state in the
 * session keys "VerificationCode" and "IsChangeVerificationCode". The account-id methods call the
 * management center in-process when this site is the management site, and through a service proxy
 * otherwise.
 */
using Kingdee.BOS.Authentication;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.JSON;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Data;
using System.Reflection;
using System.Web;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Account
{
    using DataCenterService = Kingdee.BOS.ServiceHelper.DataCenterService;

    public class AccountService : KDBaseService
    {
        public AccountService(KDServiceContext context) : base(context) { }

        public DataTable GetOrgList(string dbid, DatabaseType dbtype)
        {
            // The database settings are applied to the object returned by ObjectUtils.CreateCopy
            // rather than assigned on the session's AppContext itself; GetOrgList then runs
            // against the requested dbid and dbtype.
            var context = ObjectUtils.CreateCopy(KDContext.Session.AppContext) as Context;
            context.DatabaseType = dbtype;
            context.DBId = dbid;
            return DataCenterService.GetOrgList(context);
        }

        public System.Collections.Generic.List<DataCenter> LoadDataCenterList(Context.DataBaseCategory dbCategory)
        {
            return DataCenterService.GetDataCentersFromMC("", dbCategory);
        }

        public System.Collections.Generic.List<DataCenter> GetDataCenterListByTenanID(string tenid, Context.DataBaseCategory dbCategory)
        {
            // A null, empty or whitespace tenant id is treated as no tenant and falls back to the
            // unfiltered list for the category.
            if (!string.IsNullOrWhiteSpace(tenid))
            {
                return DataCenterService.GetDataCentersFromMC("", dbCategory, tenid);
            }
            return LoadDataCenterList(dbCategory);
        }

        /// <summary>
        /// 是否以公有云方式部署
        /// </summary>
        public bool IsDeployAsPublicCloud()
        {
            var ctx = DataCenterService.GetManagementDataCenterContext("");
            return DataCenterService.IsDeployAsPublicCloud(ctx);
        }

        /// <summary>
        /// 获取默认数据中心列表
        /// </summary>
        public System.Collections.Generic.List<DataCenter> GetDataCenterList()
        {
            return DataCenterService.GetDataCentersFromMC("", Context.DataBaseCategory.Normal);
        }
        /// <summary>
        /// 获取多语言数据中心列表
        /// </summary>
        public System.Collections.Generic.List<DataCenter> GetMultiLanguageDataCenterList()
        {
            return DataCenterService.GetDataCentersFromMC("", Context.DataBaseCategory.MultiLanguage);
        }
         /// <summary>
        /// 获取管理中心数据中心列表
        /// </summary>
        public System.Collections.Generic.List<DataCenter> GetManagementDataCenterList()
        {
            return DataCenterService.GetDataCentersFromMC("", Context.DataBaseCategory.Management);
        }

        /// <summary>
        /// 获取选择的数据中心登录环境的语言列表信息
        /// </summary>
        public System.Collections.Generic.List<LanguageInfo> GetDataCenterLoginLanguages(string dbId, DatabaseType dbType, string clientLCName)
        {
            var context = DataCenterService.GetDataCenterContextByID(dbId);
            // An unknown dbId yields a NullReferenceException whose localized message carries the
            // id, rather than a later failure on a null context.
            if (context == null)
            {
                throw new NullReferenceException(string.Format(ResManager.LoadKDString("数据中心标识为{0}，获取的上下文为空！", "002099030027822", SubSystemType.BOS, new object[0]), dbId));
            }
            // clientLCName must be a culture name the CultureInfo constructor accepts (for example
            // "zh-CN"); otherwise it throws before any language query runs. The locale is set
            // before GetLangList reads the context.
            context.UserLocale = new System.Globalization.CultureInfo(clientLCName);
            var items = new System.Collections.Generic.List<LanguageInfo>();
            var table = DataCenterService.GetLangList(context);
            // A null table produces an empty list, not an exception.
            if (table == null)
            {
                return items;
            }
            foreach (DataRow dr in table.Rows)
            {
                object fmsnumber = dr["fmsnumber"];
                object fname = dr["FName"];
                // Rows with DBNull in either fmsnumber or FName are logged and skipped, so the
                // result can be shorter than the table. A non-numeric fmsnumber still makes
                // int.Parse throw.
                if (fmsnumber is DBNull)
                {
                    Kingdee.BOS.Log.Logger.Info("GetDataCenterLoginLanguages","dr[\"fmsnumber\"]==null");
                    continue;
                }
                else if (fname is DBNull)
                {
                    Kingdee.BOS.Log.Logger.Info("GetDataCenterLoginLanguages", "dr[\"FName\"]==null");
                    continue;
                }
                items.Add(new LanguageInfo(int.Parse(fmsnumber.ToString()), fname.ToString()));
            }
            return items;
        }

        /// <summary>
        /// 获取管理中心的语言列表信息
        /// </summary>
        public System.Collections.Generic.List<LanguageInfo> GetManageDataCenterLoginLanguages(string clientLCName)
        {
            // The management-center variant does the same locale setup and query on the management
            // data center context, without a missing-context check.
            var context = DataCenterService.GetManagementDataCenterContext("");
            context.UserLocale = new System.Globalization.CultureInfo(clientLCName);
            var items = new System.Collections.Generic.List<LanguageInfo>();
            var table = DataCenterService.GetLangList(context);
            if (table == null)
            {
                return items;
            }
            foreach (DataRow dr in table.Rows)
            {
                // No DBNull check here: a DBNull fmsnumber becomes an empty string, and int.Parse
                // throws a FormatException for it.
                items.Add(new LanguageInfo(int.Parse(dr["fmsnumber"].ToString()), dr["FName"].ToString()));
            }
            return items;
        }

        public System.Collections.Generic.List<LanguageInfo> GetMultilangDataCenterLoginLanguages(string clientLCName)
        {
            // Same as the management variant, but uses the multi-language data center context.
            var context = DataCenterService.GetMultiLanguageDataCenterContext();
            context.UserLocale = new System.Globalization.CultureInfo(clientLCName);
            var items = new System.Collections.Generic.List<LanguageInfo>();
            var table = DataCenterService.GetLangList(context);
            if (table == null)
            {
                return items;
            }
            foreach (DataRow dr in table.Rows)
            {
                items.Add(new LanguageInfo(int.Parse(dr["fmsnumber"].ToString()), dr["FName"].ToString()));
            }
            return items;
        }

        // 获取验证码图片
        public byte[] GetValidationCodeImageByte()
        {
            return this.GetVCodeImageByte();
        }

        /// <summary>
        /// Redraws the current session code or replaces it with a new one. A session value of "0"
        /// under IsChangeVerificationCode means reuse the code once; the flag is removed, so the
        /// next call generates again. Example: the session holds a code with the flag "0", so the
        /// same code is redrawn. A second call finds no flag and creates a new code.
        /// </summary>
        private byte[] GetVCodeImageByte()
        {
            var checkCode = KDContext.Session["VerificationCode"];
            bool generateNewCode = true;
            var isChangeVerificationCode = KDContext.Session["IsChangeVerificationCode"];
            if (isChangeVerificationCode == "0")
            {
                generateNewCode = false;
                KDContext.Session.Remove("IsChangeVerificationCode");
            }
            byte[] buffer;
            // A fresh code is always generated when none is stored yet, even if the reuse flag was
            // set.
            if (checkCode == null || generateNewCode)
            {
                // The overload taking a count and a ref argument fills checkCode with the newly
                // generated code that the image shows.
                buffer = ImageUtil.CreateValidateCodeImage(4, ref checkCode);
            }
            else
            {
                buffer = ImageUtil.CreateValidateCodeImage(checkCode);
            }
            // The code is written back in both branches, so the session always holds the code
            // matching the returned image.
            KDContext.Session["VerificationCode"] = checkCode;
            return buffer;
        }

        // 当使用Cookie时，获取验证码图片与相关信息
        public JSONObject GetVImageInfo4CookieOnly()
        {
            // Returns the image as Base64 together with the ASP.NET session id and the KD session
            // id, so a caller that can only use cookies receives both ids along with the image.
            var imgDataStr = System.Convert.ToBase64String(GetVCodeImageByte());
            var jsonObject = new JSONObject();
            jsonObject.Add("ASPNETSID", this.KDContext.WebContext.Context.Session.SessionID);
            jsonObject.Add("KDSID", this.KDContext.Session.SessionId);
            jsonObject.Add("imageData", imgDataStr);
            return jsonObject;
        }

        public string GetCPEnabledAcctId()
        {
            // The parameter is built from the Normal category and the current request host, so
            // HttpContext.Current must be available when this runs.
            var dcListParam = new DCListParam(Context.DataBaseCategory.Normal, null, null, HttpContext.Current.Request.Url.Host);
            if (KDConfiguration.Current.IsManagementSite)
            {
                // On the management site the service class is loaded by its assembly-qualified
                // name and its GetCPEnabledAcctId is invoked by reflection with the same
                // parameter. The "as string" cast returns null for any non-string result.
                var type = System.Type.GetType("Kingdee.BOS.MC.ServiceFacade.ServicesStub.ManagementCenterService, Kingdee.BOS.MC.ServiceFacade.ServicesStub");
                var obj = Activator.CreateInstance(type);
                var method = type.GetMethod("GetCPEnabledAcctId");
                return method.Invoke(obj, new Object[] { dcListParam }) as string;
            }
            else
            {
                // Other sites call the management center remotely, with the proxy pointed at the
                // configured ManagementSiteUrl.
                var proxy = new ManagementCenterServiceProxy();
                proxy.HostURL = KDConfiguration.Current.ManagementSiteUrl;
                return proxy.GetCPEnabledAcctId(dcListParam);
            }
        }

        public string GetSRMEnabledAcctId()
        {
            // Same dispatch as GetCPEnabledAcctId, but resolves the SRM-enabled account id, both
            // in-process and through the proxy.
            var dcListParam = new DCListParam(Context.DataBaseCategory.Normal, null, null, HttpContext.Current.Request.Url.Host);
            if (KDConfiguration.Current.IsManagementSite)
            {
                var type = System.Type.GetType("Kingdee.BOS.MC.ServiceFacade.ServicesStub.ManagementCenterService, Kingdee.BOS.MC.ServiceFacade.ServicesStub");
                var obj = Activator.CreateInstance(type);
                var method = type.GetMethod("GetSRMEnabledAcctId");
                return method.Invoke(obj, new Object[] { dcListParam }) as string;
            }
            else
            {
                var proxy = new ManagementCenterServiceProxy();
                proxy.HostURL = KDConfiguration.Current.ManagementSiteUrl;
                return proxy.GetSRMEnabledAcctId(dcListParam);
            }
        }

        public LoginResult NotExistsEnabledDataCenter()
        {
            // Delegates to AcctServiceHelper for the LoginResult used when no enabled data center
            // exists.
            return AcctServiceHelper.NotExistsEnabledDataCenter();
        }

        public LoginResult NotExistsSRMEnabledDataCenter()
        {
            // The SRM counterpart, also delegated to AcctServiceHelper.
            return AcctServiceHelper.NotExistsSRMEnabledDataCenter();
        }
    }
}
