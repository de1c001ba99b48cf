/*
 * Provides HTML5 login entry points. A base class offers do-nothing AutoLogin and
 * ValidateLoginInfo plus default user name and password properties. Two subclasses fill a
 * LoginInfo, pick a data center and validate the user through UserService. The demo variant checks
 * a time-limited hash token and then logs into a data center found by name, while the C variant
 * logs into the enabled data center that AccountService reports. Both turn password-change and
 * expiry results into success for the default user, and both attach a redirect form with a new
 * page id to the result.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.ServicesStub.Account;
using Kingdee.BOS.ServiceFacade.ServicesStub.User;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.DynamicForm
{
    /// <summary>
    /// HTML5相关的Action执行（基类）
    /// </summary>
    public class Html5ActionService : KDBaseService
    {
        public Html5ActionService(KDServiceContext context)
            : base(context)
        {

        }

        /// <summary>
        /// The subclasses compare the login name with this value to decide whether password-change
        /// and expiry results become success.
        /// </summary>
        protected virtual string C_DefUserName { get { return "Guest"; } }



        /// <summary>
        /// Used as the password for demo logins, and as the C login fallback when the request has
        /// no pwd.
        /// </summary>
        protected virtual string C_DefPassword { get { return "888888"; } }

        /// <summary>
        /// 自动登录
        /// </summary>
        /// <param name="param">参数集合</param>
        /// <returns>登录结果</returns>
        public virtual LoginResult AutoLogin(JSONObject param)
        {
            // The base version returns a new result without authenticating anyone, and subclasses
            // override it.
            return new LoginResult();
        }

        /// <summary>
        /// 验证登录信息（可重写）
        /// </summary>
        /// <param name="info">用户名、密码、锁、及以后可能需要的扩充参数</param>
        /// <returns>登录结果</returns>
        public virtual LoginResult ValidateLoginInfo(LoginInfo info)
        {
            return new LoginResult();
        }
    }

    /// <summary>
    /// 培训用Html5相关的Action执行
    /// </summary>
    public class CDPDemoActionService : Html5ActionService
    {
        public CDPDemoActionService(KDServiceContext context)
            : base(context)
        {

        }

        /// <summary>
        /// 自动登录
        /// </summary>
        /// <param name="param">参数集合</param>
        /// <returns>登录结果</returns>
        public override LoginResult AutoLogin(JSONObject param)
        {
            // Fails on an expired timestamp, a missing token or a hash mismatch, each with a
            // localized message. Only a matching token goes on to DoLogin, using the default
            // password.
            string strMessage = "";
            LoginResult loginResult = null;
            string orgId = param.GetValue<string>("domain", "");
            string dbName = param.GetValue<string>("dbname", "");
            string demoUser = param.GetValue<string>("demoUser", "");
            // t is a DateTime tick count. A missing value defaults to 0, which is year 1 and fails
            // the 24-hour check below.
            long ticks = param.GetValue<long>("t", 0);
            string strToken = param.GetValue<string>("token", "");

            // The signed text joins domain, dbname, demoUser and ticks with no separators. For
            // example, o1, db, u and 42 give o1dbu42.
            string endToken = string.Format("{0}{1}{2}{3}", orgId, dbName, demoUser, ticks);
            DateTime date = new DateTime(ticks);
            // Expires once the timestamp lies more than 24 hours before the server's local time.
            if ((DateTime.Now - date).TotalHours > 24)
            {
                strMessage = string.Format(ResManager.LoadKDString("登陆时间 {0} 超期，请重新登录。", "002130030007318", SubSystemType.WEBCLIENT), date);
                loginResult = new Authentication.LoginResult()
                {
                    LoginResultType = Authentication.LoginResultType.Failed,
                    Message = strMessage,
                    ErrorStackTrace = "At DFormCDPDemoController.AutoLogin"
                };
            }
            else if (string.IsNullOrEmpty(endToken) || (string.IsNullOrEmpty(strToken)))
            {
                strMessage = ResManager.LoadKDString("身份标识不可用！", "0022104030028463", SubSystemType.WEBCLIENT);
                loginResult = new Authentication.LoginResult()
                {
                    LoginResultType = Authentication.LoginResultType.Failed,
                    Message = strMessage,
                    ErrorStackTrace = "At DFormCDPDemoController.AutoLogin"
                };
            }
            else
            {
                // The expected token is GetMD5UPString of the signed text, then GetMD5UPString
                // again of that digest followed by a fixed suffix. The comparison with the
                // supplied token ignores case.
                string tokenHash = MD5Compute.GetMD5UPString(endToken);
                string expectedToken = MD5Compute.GetMD5UPString(tokenHash + "YOUR_CDP_DEMO_TOKEN_SALT");
                if (!expectedToken.Equals(strToken, StringComparison.OrdinalIgnoreCase))
                {
                    strMessage = ResManager.LoadKDString("加密校验失败！", "002130030007321", SubSystemType.WEBCLIENT);
                    loginResult = new Authentication.LoginResult()
                    {
                        LoginResultType = Authentication.LoginResultType.Failed,
                        Message = strMessage,
                        ErrorStackTrace = "At DFormCDPDemoController.AutoLogin"
                    };
                }
                else
                {
                    // dbName holds a data-center name at this point, and DoLogin replaces it with
                    // the matching center's id.
                    LoginInfo info = new LoginInfo()
                    {
                        AcctID = dbName,
                        Username = demoUser,
                        Password = C_DefPassword
                    };

                    //进入培训Demo
                    loginResult = DoLogin(info);
                }
            }
            return loginResult;
        }

        public override LoginResult ValidateLoginInfo(LoginInfo info)
        {
            return DoLogin(info);
        }

        /// <summary>
        /// 进入培训Demo数据中心
        /// </summary>
        private LoginResult DoLogin(LoginInfo info)
        {
            LoginResult loginResult = null;
            string strUser = info.Username;

            //查找对应的数据中心
            AccountService service = new AccountService(base.KDContext);
            // The first data center whose non-blank name equals AcctID, ignoring case, supplies
            // its id, and validation runs once. With no match, the result is a failed
            // no-data-center result.
            List<DataCenter> acctLst = service.GetDataCenterList();
            foreach (DataCenter center in acctLst)
            {
                if (!string.IsNullOrWhiteSpace(center.Name) && center.Name.Equals(info.AcctID, StringComparison.OrdinalIgnoreCase))
                {
                    info.AcctID = center.Id;
                    loginResult = this.SetLoginInfoAndValidateUser(info);
                    break;
                }
            }

            if (loginResult == null)
            {
                loginResult = new LoginResult()
                {
                    LoginResultType = LoginResultType.Failed,
                    Message = ResManager.LoadKDString("没有对应数据中心", "0022104030028459", SubSystemType.WEBCLIENT),
                };
            }

            // This is an exact, case-sensitive match with the default user name. For that user, a
            // change-password or expired-password outcome is reported as success, so login
            // continues without a forced password change.
            if (strUser.Equals(C_DefUserName))
            {
        
                if (loginResult.LoginResultType == LoginResultType.ChangePassword
                    || loginResult.LoginResultType == LoginResultType.PasswordExpiration)
                {
                   
                    loginResult.LoginResultType = LoginResultType.Success;
                }
            }

            //在dbresult里设置跳转到桌面
            loginResult.RedirectFormParam = new RedirectFormParam()
            {
                FormId = "CDP_HtmlConsoleMain",
                FormType = "form",
                PageId = System.Guid.NewGuid().ToString()
            };

            // The redirect to the console form with a new GUID page id is set on every result,
            // failed ones included.
            return loginResult;
        }

        /// <summary>
        /// 设置登录信息
        /// </summary>
        private LoginResult SetLoginInfoAndValidateUser(LoginInfo info)
        {
            // ArgsOnly authentication and the CDP login type are set here, replacing whatever the
            // caller supplied.
            info.AuthenticateType = AuthenticationType.ArgsOnly;
            info.LoginType = LoginType.CDP;

            UserService service = new UserService(base.KDContext);

            return service.ValidateLoginInfo("", info);
        }
    }

    /// <summary>
    /// C版Html5相关的Action执行
    /// </summary>
    public class CPActionService : Html5ActionService
    {
        public CPActionService(KDServiceContext context)
            : base(context)
        {

        }

        /// <summary>
        /// C版自动登录
        /// </summary>
        /// <param name="param">参数集合</param>
        /// <returns>登录结果</returns>
        public override LoginResult AutoLogin(JSONObject param)
        {
            // Each field falls back to a default when absent: default user and password, pwdEcy
            // false, LCID 2052 and an empty ClientInfo object. pwdEcy tells the validator whether
            // pwd is already encrypted.
            string strUser = param.GetValue<string>("user", C_DefUserName);
            string strPwd = param.GetValue<string>("pwd", C_DefPassword);
            bool pwdEcy = param.GetValue<bool>("pwdEcy", false);
            int lcid = param.GetValue<int>("lcid", 2052);
            JSONObject jsonClientInfo = param.GetValue<JSONObject>("ClientInfo", new JSONObject());
            // ClientInfo is turned back into JSON text and deserialized, which gives a typed
            // object.
            ClientInfo clientInfo = KDObjectConverter.DeserializeObject<ClientInfo>(jsonClientInfo.ToJSONString());
            LoginInfo info = new LoginInfo()
            {
                Username = strUser,
                Password = strPwd,
                PasswordIsEncrypted = pwdEcy,
                Lcid = lcid,
                ClientInfo = clientInfo,
                LoginType = Authentication.LoginType.CP
            };
            return DoLogin(info);
        }

        /// <summary>
        /// C版进入应用
        /// </summary>
        /// <param name="param">Loginfo</param>
        /// <returns></returns>
        public override LoginResult ValidateLoginInfo(LoginInfo param)
        {
            return DoLogin(param);
        }

        /// <summary>
        /// C版登录
        /// </summary>
        private LoginResult DoLogin(LoginInfo info)
        {
            LoginResult result = null;

            //获取可用的数据中心
            AccountService service = new AccountService(base.KDContext);
            // The account id always comes from the enabled data center for this mode and replaces
            // any AcctID the caller set. A blank id returns AccountService's not-exists result
            // instead of trying to log in.
            string acctId = service.GetCPEnabledAcctId();
            info.AcctID = acctId;
            if (string.IsNullOrEmpty(acctId) || string.IsNullOrWhiteSpace(acctId))
            {
                result = service.NotExistsEnabledDataCenter();
            }
            else
            {
                result = SetLoginInfoAndValidateUser(info);
            }


            // Same default-user rule as the demo service. The redirect below targets
            // CP_MainControl and is set on failed results too.
            if (info.Username.Equals(C_DefUserName))
            {
                if (result.LoginResultType == LoginResultType.ChangePassword
                    || result.LoginResultType == LoginResultType.PasswordExpiration)
                {
                    result.LoginResultType = LoginResultType.Success;
                }
            }

            //在dbresult里设置跳转到桌面
            result.RedirectFormParam = new RedirectFormParam()
            {
                FormId = "CP_MainControl",
                FormType = "form",
                PageId = System.Guid.NewGuid().ToString()
            };

            return result;
        }

        /// <summary>
        /// 设置C版登录信息
        /// </summary>
        private LoginResult SetLoginInfoAndValidateUser(LoginInfo info)
        {
            // Sets ArgsOnly authentication and the CP login type before validation, so callers of
            // ValidateLoginInfo cannot choose other values.
            info.AuthenticateType = AuthenticationType.ArgsOnly;
            info.LoginType = Authentication.LoginType.CP;

            //通过服务进入应用
            UserService service = new UserService(base.KDContext);

            return service.ValidateLoginInfo("", info);
        }
    }
}
