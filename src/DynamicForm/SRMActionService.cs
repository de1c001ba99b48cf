/*
 * Handles HTML client login for a service flavoured by SRM. AutoLogin builds a LoginInfo from
 * loose JSON parameters, ValidateLoginInfo accepts a ready LoginInfo, and both funnel into
 * DoLogin. DoLogin looks up the account enabled for SRM and validates the user against it through
 * the user service. It then relaxes password-change outcomes for the default user. Finally it
 * points the result at the SRM main control form, whether the login succeeded or not.
 */
using System;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceFacade.ServicesStub.Account;
using Kingdee.BOS.ServiceFacade.ServicesStub.User;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.DynamicForm
{
    /// <summary>
    /// 客户端动态表单的界面服务提供类（重载类） SRM
    /// </summary>
    public class SRMActionService : Html5ActionService
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="context"></param>
        public SRMActionService(KDServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 自动登录
        /// </summary>
        /// <param name="param">登录参数</param>
        /// <returns>返回登录结果</returns>
        public override LoginResult AutoLogin(JSONObject param)
        {
            // Missing keys fall back to class constants for user and password, to a not-encrypted
            // password flag, and to locale 2052.
            string username = param.GetValue("user", C_DefUserName);
            string password = param.GetValue("pwd", C_DefPassword);
            bool pwdEcy = param.GetValue("pwdEcy", false);
            int lcid = param.GetValue("lcid", 2052);

            JSONObject clientInfo = param.GetValue("ClientInfo", new JSONObject());

            // ClientInfo arrives as a loose JSON object, so it is written back to text and
            // deserialized into the typed ClientInfo that LoginInfo holds; an absent key is
            // replaced by an empty object before the conversion.
            ClientInfo clientObj = KDObjectConverter.DeserializeObject<ClientInfo>(clientInfo.ToJSONString());

            //服务端登陆，包括检查用户、密码等
            LoginInfo info = new LoginInfo()
            {
                Username = username,
                Password = password,
                PasswordIsEncrypted = pwdEcy,
                Lcid = lcid,
                ClientInfo = clientObj,
                LoginType = LoginType.Client_Html,
            };
            return DoLogin(info);
        }

        /// <summary>
        /// 校验登录信息
        /// </summary>
        /// <param name="param">参数</param>
        /// <returns>返回登录结果</returns>
        public override LoginResult ValidateLoginInfo(LoginInfo param)
        {
            //服务端登陆，包括检查用户、密码等
            return DoLogin(param);
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="info">登录信息</param>
        /// <returns>返回登录结果</returns>
        private LoginResult DoLogin(LoginInfo info)
        {
            LoginResult result = null;
            //登录前检查客户端控件与登录信息是否正确，是否有效登录过期是否锁定黑名单
            AccountService service = new AccountService(this.KDContext);
            // The account is chosen on the server, not by the caller: any AcctID already on info
            // is overwritten here, before the check below, so validation runs against the
            // SRM-enabled account.
            string acctId = service.GetSRMEnabledAcctId();
            info.AcctID = acctId;

            if (string.IsNullOrEmpty(acctId) || string.IsNullOrWhiteSpace(acctId))
            {
                // With no SRM-enabled account the user is never validated; the account service
                // builds the failure result instead.
                result = service.NotExistsSRMEnabledDataCenter();
            }
            else
            {
                result = SetLoginInfoAndValidateUser(info);
            }

            // The match is exact and runs after validation, so only a password-change or
            // password-expired outcome for the default user becomes Success; other failures are
            // left as they are.
            if (info.Username.Equals(C_DefUserName))//默认用户（defuser）无需修改密码，同CP版
            {
                if (result.LoginResultType == LoginResultType.ChangePassword || result.LoginResultType == LoginResultType.PasswordExpiration)
                {
                    result.LoginResultType = LoginResultType.Success;
                }
            }

            // Assigned to every result, including failures, and each result gets a new Guid as
            // page id, so two logins never share a page id.
            result.RedirectFormParam = new RedirectFormParam
            {
                FormId = "SRM_MainControl",
                FormType = "form",
                PageId = Guid.NewGuid().ToString()
            };
            return result;
        }

        /// <summary>
        /// 设置登陆前的各项认证信息与环境
        /// </summary>
        /// <param name="info"></param>
        private LoginResult SetLoginInfoAndValidateUser(LoginInfo info)
        {
            // Overwrites whatever the caller set, so both entry points authenticate by name and
            // password as an HTML client.
            info.AuthenticateType = AuthenticationType.NamePassword;
            info.LoginType = LoginType.Client_Html;

            UserService userService = new UserService(this.KDContext);
            return userService.ValidateLoginInfo("", info);
        }


    }

}
