/*
 * Gives start-up plugins a base implementation and shared helpers for signing a user in while the
 * client starts. Both Verify overloads are virtual: the context overload forwards to the string
 * overload, which answers NoLogin, so a subclass may override either one. DoLoginCore turns a
 * PluginLoginInfo into a LoginInfo, validates it through UserService and writes the token, session
 * id, message and outcome into the caller's StartAppResult. GetClientInfo builds a ClientInfo from
 * the client's JSON and sets its client type from the request's user agent.
 */
namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    using System;
    using Kingdee.BOS.ServiceFacade;
    using Kingdee.BOS.ServiceFacade.KDServiceFx;
    using Kingdee.BOS.ServiceHelper;

    using Kingdee.BOS.Authentication;
    using Kingdee.BOS;
    using Kingdee.BOS.Dependency;
    using Kingdee.BOS.Configuration;
    using Kingdee.BOS.ServiceFacade.ServicesStub.User;
    using Kingdee.BOS.ServiceFacade.ServicesStub.Account;
    using Kingdee.BOS.JSON;
    using Kingdee.BOS.DataCenterInfo;
    using Kingdee.BOS.Resource;
    using Kingdee.BOS.Permission;
    using Kingdee.BOS.Log;

    /// <summary>
    /// 应用启动服务插件基类
    /// </summary>
    public abstract class StartAppVerifyServiceBase : IStartAppVerifyServicePlugin
    {
        /// <summary>
        /// The key of the start packet in the client's JSON, read by the default plugin.
        /// </summary>
        protected const string C_CustomArgs = "customArgs";
        /// <summary>
        /// 调用运行一个功能在启动参数末尾附加内容上前缀，应与客户端一致
        /// </summary>
        public const string C_ConsoleArgsSuffix = "_AutoLoginArgs";

        /// <summary>
        /// 应用启动服务插件的验证方法
        /// </summary> 
        /// <param name="Context">客户端KDServiceContext上下文</param>
        /// <param name="ipmac">应用启动客户端提供的的客户端自增验证参数，与服务端验证的数据，格式为JSON格式的“ClientActionVerifyData”对象串。</param>
        public virtual StartAppResult Verify(KDServiceContext Context, string ipmac)
        {
            // Lets subclasses that override only the string overload still answer the
            // context-aware call made by StartAppVerifySerivce.
            return Verify(ipmac);
        }

        /// <summary>
        /// 应用启动服务插件的验证方法
        /// </summary>
        /// <param name="ipmac">应用启动客户端提供的的客户端自增验证参数，与服务端验证的数据，格式为JSON格式的“ClientActionVerifyData”对象串。</param>
        public virtual StartAppResult Verify(string ipmac)
        {
            // This is the default answer when a subclass overrides neither overload: no automatic
            // login.
            return new StartAppResult()
            {
                ResultType = StartAppResultType.NoLogin,
            };
        }

        /// <summary>
        /// 用于自动登录的核心方法
        /// </summary>
        protected static void DoLoginCore(KDServiceContext context, StartAppResult saRet, PluginLoginInfo pluginLoginInfo)
        {
            try
            {
                // When only an account name is given, the id is looked up among the data centers
                // by case-insensitive name. No match, or a blank name, stores an empty id.
                if (string.IsNullOrWhiteSpace(pluginLoginInfo.AcctID))
                {
                    AccountService accountService = new AccountService(context);
                    string acctID = "";
                    var acct = accountService.GetDataCenterList().Find(item =>
                    {
                        return !string.IsNullOrWhiteSpace(pluginLoginInfo.AcctName) && pluginLoginInfo.AcctName.Equals(item.Name, StringComparison.OrdinalIgnoreCase);
                    });
                    acctID = (acct == null) ? "" : acct.Id;
                    pluginLoginInfo.AcctID = acctID;
                }

                LoginInfo loginInfo = LoginInfoBase.GetLoginInfo(pluginLoginInfo);
                // DisplayUserID selects LoginType.Disp; every other plugin login type uses
                // LoginType.Act.
                LoginType loginType = LoginType.Act;
                if (pluginLoginInfo.LoginType == PluginLoginType.DisplayUserID)
                {
                    loginType = LoginType.Disp;
                }
                loginInfo.LoginType = loginType;
                UserService userService = new UserService(context);
                LoginResult result = userService.ValidateLoginInfo("", loginInfo);

                // On success the new session's token and id are copied so the client can continue
                // in that session. Otherwise only Error and the message are set.
                if (result.LoginResultType.IsSuccessfull())
                {
                    saRet.UserToken = result.Context.UserToken;
                    saRet.SessionId = result.Context.SessionId;

                    saRet.Message = result.Message;
                    saRet.ResultType = StartAppResultType.Successful;
                }
                else
                {
                    saRet.ResultType = StartAppResultType.Error;
                    saRet.Message = result.Message;
                }

            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the caller reads the failure from saRet, whose
                // message then holds the exception text and stack trace.
                saRet.ResultType = StartAppResultType.Error;
                saRet.Message = ex.Message + "\r\n" + ex.StackTrace;

            }
        }

        /// <summary>
        /// 用于自动登录的核心方法(异构专用接口，带协议解析参数)
        /// </summary>
        protected static void DoLoginCoreExt(KDServiceContext context, StartAppResult saRet, PluginLoginInfo pluginLoginInfo, StartAppParameterProtocol sapp)
        {
            // Runs the same login path as DoLoginCore.
            DoLoginCore(context, saRet, pluginLoginInfo);
        }

        protected static ClientInfo GetClientInfo(KDServiceContext context, JSONObject macVerifyDataObject)
        {
            ClientInfo clientInfo = null;
            try
            {
                clientInfo = macVerifyDataObject.ConvertToObject<ClientInfo>();


                string userAgent = context.RequestExtractor.UserAgent;
                // The Silverlight agent must match exactly, while the XPF and HTML5 markers may
                // appear anywhere in the agent string. An agent that matches none keeps the
                // ClientType produced by the conversion.
                if (userAgent.Equals("Silverlight AppDomain"))
                {
                    clientInfo.ClientType = ClientType.Silverlight;
                }
                else if (userAgent.IndexOf("Kingdee.BOS.XPF.App") >= 0)
                {
                    clientInfo.ClientType = ClientType.XPF;
                }
                else if (userAgent.IndexOf("KD.HTML5.GZIP") >= 0)
                {
                    clientInfo.ClientType = ClientType.HTML;
                }
            }
            catch (Exception)
            {
                // If the conversion itself failed, an empty ClientInfo is returned. If a later
                // step failed, the converted object is returned without the client-type update.
                if(clientInfo == null)
                {
                    clientInfo = new ClientInfo();
                }
            }
            return clientInfo;

        }

    }
}
