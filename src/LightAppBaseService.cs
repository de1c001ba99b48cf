/*
 * Base for mobile light-app services that log a user in through an open-token flow. Login gets a
 * LoginInfo from the account id, a comma-separated token string and optional credentials, and
 * validates it through the user service. It marks the resulting context as a mobile client and
 * wraps the outcome in a LightAppResult. Derived services inherit this login and can override
 * either step.
 */
using Kingdee.BOS.Authentication;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.ServicesStub.User;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.DataCenter;
using Kingdee.BOS.ServiceHelper.Message;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Kingdee.BOS.ServiceFacade.KDServiceFx;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
   public abstract class LightAppBaseService: KDBaseService
    {
        public LightAppBaseService(KDServiceContext context) : base(context)
        {

        }
        #region 登录
        /// <summary>
        /// 登录验证
        /// </summary>
        /// <param name="accId">帐套id</param>
        /// <param name="openToken">访问用户信息（授权取得）</param>
        /// <param name="username"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public virtual LightAppResult Login(string accId, string openToken, string  username,string pwd)
        {
            LoginInfo loginInfo = GetLoginInfoByXuntongToken(accId, openToken, username, pwd);
            UserService userService = new UserService(this.KDContext);
            var result = userService.ValidateLoginInfo("", loginInfo);
            // The mobile client type is set only when validation produced a context.
            if (result.Context != null) result.Context.ClientType = ClientType.MOBILE;


            LightAppResult laResult = new LightAppResult();
            laResult.Sucess = result.LoginResultType == LoginResultType.Success;
            // On success both Message and Data carry the current session token; on failure both
            // carry the validation message.
            laResult.Message = laResult.Sucess ? KDContext.Session.Token : result.Message;
            laResult.Data = laResult.Sucess ? KDContext.Session.Token : result.Message;
            Logger.Debug("BAS", string.Format("LightApp login validateLoginInfo result:{0},msg{1} ", result.LoginResultType.ToString(), result.Message));

            return laResult;
        }
        /// <summary>
        /// 登录访问
        /// </summary>
        /// <param name="accId">帐套id</param>
        /// <param name="openToken">访问用户信息（授权取得）</param>
        /// <returns></returns>
        protected virtual LoginInfo GetLoginInfoByXuntongToken(string accId, string openToken, string username, string pwd)
        {
            // With no account id, one is taken from the data centers that match the request's host
            // name; if none match, an empty id is used.
            if (string.IsNullOrWhiteSpace(accId))
            {
                Kingdee.BOS.ServiceHelper.DataCenterService.GetManagementDataCenterContext("");
                List<DataCenter> dataCenters = Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCentersFromMCByParam(new DCListParam(BOS.Context.DataBaseCategory.XTOnly, null, null, HttpContext.Current.Request.Url.Host, true));
                accId = dataCenters.Count > 0 ? dataCenters.First().Id : "";
            }
            // A blank password or user name is replaced by a fixed default, so the LoginInfo never
            // carries empty credentials.
            if (string.IsNullOrWhiteSpace(pwd))
            {
                pwd = "xuntong";
            }
            if (string.IsNullOrWhiteSpace(username))
            {
                username = "xuntong";
            }
            // The token is a comma-separated list of key:value entries, rewritten here as a JSON
            // object; only the first colon separates key from value, and a repeated key keeps its
            // last value.
            string[] pairs = openToken.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            JObject paramsobj = new JObject();
            foreach (string item in pairs)
            {
                string[] pair = item.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length == 2 && item == pair[0] + ":" + pair[1])
                {
                    paramsobj[pair[0]] = pair[1];
                }
                else if (pair.Length >= 2) {
                    paramsobj[pair[0]] = item.Substring(pair[0].Length+1,item.Length- pair[0].Length-1);
                }
            }
            // The JSON text replaces the raw token in the LoginInfo, which is always built with
            // locale 2052.
            openToken = paramsobj.ToString();
            return new LoginInfo()
            {
                AcctID = accId,
                AuthenticateType = AuthenticationType.OpenToken,
                Lcid = 2052,
                Password=pwd,
                Username=username,
                OpenToken = openToken
            };
        }
        #endregion
    }
}
