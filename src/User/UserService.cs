/*
 * Authenticates users for a service stub and builds the application context that later calls in
 * the same service session run under. Most public entry points assemble a LoginInfo and pass it to
 * ValidateLoginInfo, which sends token logins to ValidateLoginUserToken and everything else to
 * ValidateLoginInfoNormal; the token path also ends in ValidateLoginInfoNormal after filling in
 * the stored user's details. The normal path logs out any current user, checks the verification
 * code held in the service session and encrypts the password. It then calls
 * LoginServiceHelper.Login, picks the current organization and client type, registers the new
 * context in CommonSession under its user token and sets it as this.KDContext.Session.AppContext.
 * External login plug-ins run on failures and after validation. Shared state lives in
 * this.KDContext.Session, CommonSession and the ASP.NET session.
 */
using Kingdee.BOS.Authentication;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Core.Objects.Stat;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Web.Core;
using System;
using System.Linq;
using System.Collections.Generic;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Performance.Common;
using Kingdee.BOS.Util;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.Web.Utils;
using System.Web;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Web.Counter;
using System.Threading;
using System.Globalization;
using Kingdee.BOS.Mobile.ServiceHelper;
using Kingdee.BOS;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;
using Kingdee.BOS.KDThread;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.User
{
    using DataCenterService = Kingdee.BOS.ServiceHelper.DataCenterService;

    /// <summary>
    /// 用户服务
    /// </summary>
    public class UserService : KDBaseService
    {
        #region Constructors...

        /// <summary>
        /// 目的: 构造函数
        /// </summary>
        /// <param name="context">KD业务服务调用上下文</param>
        public UserService(KDServiceContext context) : base(context) { }

        #endregion


        /// <summary>
        /// 根据UserToken获取当前用户Context
        /// </summary>
        /// <param name="userToken">用户TOKEN</param>
        /// <returns>Context</returns>
        [Obsolete("建议不要再使用这个方法了，请使用")]
        public Context ValidateUser1(string userToken)
        {
            // Looks up the context registered in CommonSession under this token. When it is found,
            // it becomes the service session's AppContext, so later calls in this session run as
            // that user; otherwise null is returned and the session is left as it was.
            var ctx = CommonSession.GetContext(userToken);
            if (ctx != null)
            {
                this.KDContext.Session.AppContext = ctx;
                return ctx;
            }
            return null;
        }

        /// <summary>
        /// 移动端登录验证
        /// </summary>
        /// <param name="ServerUrl"></param>
        /// <param name="acctID"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public LoginResult ValidateUserForMobile(string ServerUrl, string acctID, string username, string password, int lcid = 2052)
        {
            // Mobile login is the combined mobile path with sLic fixed to "0". The acctID given
            // here is replaced downstream by the data center found for the request's host.
            return ValidateUserForMobileAndBOS(ServerUrl, acctID, username, password, lcid, "0");
        }

        /// <summary>
        /// 根据管理中心的帐号验证云端帐号
        /// 用于移动APP登录时同一账号多数据中心的场景下,减少账号密码的输入
        /// </summary>
        /// <param name="ServerUrl"></param>
        /// <param name="acctID"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public LoginResult ValidateUserForMobileAndBOS(string ServerUrl, string acctID, string username, string password, int lcid = 2052, string sLic = "1")
        {
            // Only application sites may run this login, because it queries the management site,
            // whose URL comes from configuration, for data center information.
            KDConfiguration config = KDConfiguration.Current;
            if (config.IsManagementSite)
            {
                //只能在应用站点中执行
                throw new Exception("ManageSite don't allow to invoke ValidateUserForMobileAndBOS");
            }
            //通过管理数据中心的帐号密码到对应的云端站点验证帐号密码
            ManagementCenterServiceProxy proxy = new ManagementCenterServiceProxy();
            proxy.HostURL = config.ManagementSiteUrl;
            // Asks the management site for Web-category data centers matching the host name of the
            // current HTTP request and keeps only the first. Its Id takes the place of the acctID
            // argument, so the data center is chosen by host name.
            DataCenterInfo.DataCenter dc = proxy.GetDataCenterListForSite(new DataCenterInfo.DCListParam(Context.DataBaseCategory.Web, null, null, HttpContext.Current.Request.Url.Host, true)).FirstOrDefault();
            if (dc == null)
            {
                // A host with no matching data center yields a Failure result with a localized
                // message rather than an exception.
                return new LoginResult() { LoginResultType = LoginResultType.Failure, Message = ResManager.LoadKDString("请检查是否启用3G数据中心", "002099030022873", SubSystemType.BOS) };
            }
            string acctId = dc.Id;
            // ClientType.Mobile is carried in the LoginInfo's ClientInfo, so
            // ValidateLoginInfoNormal copies it onto the new context instead of deriving a type
            // from the user agent.
            var result = ValidateUserWithClientType(ServerUrl, acctId, username, password, lcid, ClientType.Mobile);
            var ctx = result.Context;
            if (ctx != null)
            {
                // If a mobile core console form is configured for the user, its id is returned in
                // FormId; an empty or blank id leaves FormId unset.
                string formId = MobileServiceHelper.GetMobileUserCoreConsole(ctx);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
                {
                    result.FormId = formId;
                }
                // The context is stored in the ASP.NET session twice: once under a key suffixed
                // with the data center id, so logins to several data centers can coexist, and once
                // under a plain key that holds the most recent mobile login.
                HttpContext.Current.Session["mobilecontext_" + acctId.ToString()] = ctx;
                HttpContext.Current.Session["mobilecontext"] = ctx;
            }

            if (ctx != null)
            {
                // Statistics are only gathered when login produced a context; GetAppStat hands the
                // actual send to a background worker.
                GetAppStat(ctx);//手机APP账户应用统计
            }
            return result;
        }
        /// <summary>
        /// 用户登录
        /// 登录管理中心
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public LoginResult LoginMgtCenter(string username, string password, int lcid = 2052)
        {
            // The management center is addressed by the fixed data center id "999" with an empty
            // server URL, and then follows the ordinary ValidateUser path, including the "App"
            // entry role.
            string acctId = "999";
            string ServerUrl = "";
            return this.ValidateUser(ServerUrl, acctId, username, password, lcid);
        }

        /// <summary>
        /// Builds a normal-authentication LoginInfo that carries a ClientInfo with the requested
        /// client type, so the resulting context's ClientType comes from the caller. Unlike
        /// ValidateUser, it sets no EntryRole.
        /// </summary>
        private LoginResult ValidateUserWithClientType(string ServerUrl, string acctID, string username, string password, int lcid = 2052, ClientType clienttype = ClientType.Mobile)
        {
            var clientInfo = new ClientInfo();
            clientInfo.ClientType = clienttype;
            LoginInfo loginInfo = new LoginInfo()
            {
                Username = username,
                AcctID = acctID,
                Password = password,
                AuthenticateType = AuthenticationType.Normal,
                Lcid = lcid,
                LoginType = LoginType.Normal,
                ClientInfo = clientInfo
            };
            return this.ValidateLoginInfo(ServerUrl, loginInfo);
        }

        /// <summary>
        /// 验证用户
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <returns>验证结果</returns>
        public LoginResult ValidateUser(string ServerUrl, string acctID, string username, string password, int lcid = 2052)
        {
            // No ClientInfo is set, so ValidateLoginInfoNormal derives the new context's client
            // type from the request's user agent, if it matches.
            LoginInfo loginInfo = new LoginInfo()
            {
                Username = username,
                AcctID = acctID,
                Password = password,
                AuthenticateType = AuthenticationType.Normal,
                Lcid = lcid,
                EntryRole = "App",
                LoginType = LoginType.Normal
            };
            return this.ValidateLoginInfo(ServerUrl, loginInfo);
        }

        /// <summary>
        /// 目的: 注册开发者,当ntlm方式登录时,因为有对用户是否解密的操作,此处升级难度太大,做一层转发.
        /// 返回一个即将要登录的账号信息.
        /// 注意：本方法内产生的异常不会记录日志，也不需要打印日志。有需要请一定注意这个问题
        /// </summary>
        /// <returns></returns>
        public LoginResult ValidateUserByToken(string userToken, bool isCreateNewSession)
        {
            // The token is written to the log as "***" so it never appears in the log text.
            Logger.Info("", string.Format("ValidateUserByToken({0},{1})", "***", isCreateNewSession));
            // The token may belong to a different service session than the current one; the
            // session is found through the service framework's session manager.
            KDServiceSession session = KDServiceFx.SessionManager.GetByUserToken(userToken);

            if (session != null && session.AppContext != null)
            {
                Context ctx = session.AppContext;
                // Without a new session, the stored context is returned directly with the current
                // service session id. No credentials are checked, and the current session's
                // AppContext is not changed.
                if (!isCreateNewSession)
                {
                    return new LoginResult()
                    {
                        Context = ctx,
                        KDSVCSessionId = this.KDContext.Session.SessionId,
                        LoginResultType = LoginResultType.Success
                    };
                }
                else
                {
                    // For a new session, the stored context's user name, data center and locale
                    // are reused with a placeholder password and LoginType.Admin, then validated
                    // through the full ValidateLoginInfo path against the stored server URL.
                    LoginInfo loginInfo = new LoginInfo()
                    {
                        Username = ctx.UserName,
                        AcctID = ctx.DBId,
                        AuthenticateType = AuthenticationType.Normal,
                        Lcid = Convert.ToInt32(ctx.UserLocale.LCID),
                        Password = "***",
                        LoginType = LoginType.Admin //创建新会话后，需要从内存中删除旧的上下文（VerifyAllUserTokenThread.ClearOldSessionContexts）
                    };
                    return this.ValidateLoginInfo(ctx.ServerUrl, loginInfo);
                }
            }
            else
            {
                // An unknown token, or a session without a context, gives Failure with the token
                // inserted into the localized message.
                return new LoginResult()
                {
                    LoginResultType = LoginResultType.Failure,
                    MessageCode = "002099030027320",
                    Message = string.Format(ResManager.LoadKDString("会话标识[{0}]无效", "002099030027320", SubSystemType.BOS), userToken)
                };
            }
        }

        /// <summary>
        /// 验证带组织的用户
        /// </summary>
        /// <param name="ServerUrl"></param>
        /// <param name="loginInfo"></param>
        /// <param name="orgNumber"></param>
        /// <returns></returns>
        public LoginResult ValidateLoginInfoForMl(string ServerUrl, LoginInfo loginInfo, string orgNumber)
        {
            // The organization check only runs after a successful login; any other outcome is
            // returned unchanged.
            LoginResult rs = this.ValidateLoginInfo(ServerUrl, loginInfo);
            if (!rs.LoginResultType.Equals(LoginResultType.Success))
            {
                return rs;
            }

            //检查用户是否存在
            Context ctx = this.KDContext.Session.AppContext;
            // Reads the context that the login just stored as the session's AppContext and loads
            // its current organization.
            Kingdee.BOS.BusinessEntity.Organizations.Organization org = OrganizationServiceHelper.ReadOrgInfoByOrgId(ctx, ctx.CurrentOrganizationInfo.ID);
            // The login is accepted if orgNumber matches the current organization's number or the
            // number of any organization the user belongs to. Each user organization is reloaded
            // by id to read its number, one read per organization until a match is found.
            if (org.Number == orgNumber || PermissionServiceHelper.GetUserOrg(ctx).Any(p => OrganizationServiceHelper.ReadOrgInfoByOrgId(ctx, p.Id).Number == orgNumber))
            {
                return rs;
            }

            //找不到用户
            rs.LoginResultType = LoginResultType.Failure;
            // When no organization matches, the result is turned into Failure, although the login
            // above has already stored the context in the session.
            rs.MessageCode = "002099030022874";
            rs.Message = string.Format(ResManager.LoadKDString("组织{0}下找不到用户{1}！", "002099030022874", SubSystemType.BOS), orgNumber, loginInfo.Username);
            return rs;
        }
        /// <summary>
        /// 通过登录信息登录
        /// </summary>
        /// <param name="loginInfo">登录信息</param>
        /// <returns></returns>
        public LoginResult ValidateLoginInfo(string ServerUrl, LoginInfo loginInfo)
        {
            // LoginInfoUtils processes the password field before either path runs; a null
            // loginInfo skips this step.
            CheckTransHTMLPassword(loginInfo);

            // SignatureMethod1 means the caller presents an existing user token instead of
            // credentials.
            if (loginInfo.LoginMethod == LoginMethod.SignatureMethod1)
            {
                return ValidateLoginUserToken(loginInfo);
            }

            return ValidateLoginInfoNormal(ServerUrl, loginInfo);
        }

        private LoginResult ValidateLoginInfoNormal(string ServerUrl, LoginInfo loginInfo)
        {
            #region 增加退出功能，防止核心用户掉线还在线。
            // A token on the current service session means someone is already logged in there;
            // logging them out first keeps the earlier user from staying online.
            string curtoken = this.KDContext != null && this.KDContext.Session != null ? this.KDContext.Session.Token : "";
            if (!string.IsNullOrWhiteSpace(curtoken))
            {
                this.Logout();
            }
            #endregion

            try
            {
                // The thread culture follows the requested LCID, so the localized messages below
                // use that language. An invalid LCID is only logged, and the previous culture
                // stays in place.
                System.Threading.Thread.CurrentThread.CurrentCulture =
                   new System.Globalization.CultureInfo(loginInfo.Lcid);
            }
            catch (Exception ex)
            {
                Logger.Error("Kingdee.BOS", "Verification code Exception", ex);
            }

            string validationCode = null;
            // The expected verification code is kept in the service session; it is absent when no
            // code has been issued.
            object name = this.KDContext.Session["VerificationCode"];
            if (name != null)
            {
                validationCode = name + "";
            }

            // A client that sends a code while the session holds none gets an "expired" failure
            // before anything else is checked.
            if (!string.IsNullOrWhiteSpace(loginInfo.ValidationCode) && validationCode == null)
            {
                return new LoginResult()
                {
                    LoginResultType = LoginResultType.Failure,
                    Message = ResManager.LoadKDString("验证码过期，请刷新验证码！", "002099030027969", SubSystemType.BOS)
                };
            }
            else if (!string.IsNullOrWhiteSpace(validationCode) && loginInfo.AuthenticateType != AuthenticationType.Trusted)
            {
                // The code is only enforced when the session holds one and authentication is not
                // Trusted. The comparison upper-cases both sides, so "ab12" matches "AB12".
                if (string.IsNullOrWhiteSpace(loginInfo.ValidationCode))
                {
                    // Failed checks set IsChangeVerificationCode to "0" and leave the stored code
                    // in the session.
                    this.KDContext.Session["IsChangeVerificationCode"] = "0";
                    return new LoginResult()
                    {
                        LoginResultType = LoginResultType.Failure,
                        Message = ResManager.LoadKDString("请输入验证码。", "002099030015580", SubSystemType.BOS)
                    };
                }
                else if (loginInfo.ValidationCode.ToUpper() != validationCode.ToUpper())
                {
                    this.KDContext.Session["IsChangeVerificationCode"] = "0";
                    return new LoginResult()
                    {
                        LoginResultType = LoginResultType.Failure,
                        Message = ResManager.LoadKDString("验证码输入错误。", "002099030015583", SubSystemType.BOS)
                    };
                }
                else
                {
                    // A matched code is removed so the same code cannot be used for a second
                    // login.
                    this.KDContext.Session.Remove("VerificationCode");
                }
            }
            if (!loginInfo.PasswordIsEncrypted)
            {
                // The password is encrypted once and flagged, so a LoginInfo that comes through
                // here again is not encrypted a second time.
                loginInfo.Password = ConfidentialDataSecurityUtil.CipherText(loginInfo.Password);
                loginInfo.PasswordIsEncrypted = true;
            }

            PerformanceContext pContext = PerformanceContext.Create();
            // Each login attempt gets a fresh transaction id on its performance context.
            pContext.UserTransactionId = Guid.NewGuid().ToString();
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(loginInfo.AcctID))
            {
                // A missing data center id throws a KDException rather than returning a failure
                // result.
                throw new KDException("####", ResManager.LoadKDString("没有指定数据中心。", "002099030015586", SubSystemType.BOS));
            }
            var httpContext = this.KDContext.WebContext.Context;
            // The address and computer name come from the HTTP context; the request IP is derived
            // separately by GetRequestIP from the proxy headers.
            var clientInfo = this.GetClientInfo(httpContext);
            loginInfo.IpAddress = clientInfo.Item1;
            loginInfo.ComputerName = clientInfo.Item2;
            loginInfo.RequstIP = GetRequestIP();
            // LoginServiceHelper performs the credential check; on success the result carries the
            // new Context that the rest of this method finishes setting up.
            LoginResult result = LoginServiceHelper.Login(pContext, ServerUrl, loginInfo);

            // 设置登录语言区域
            result.Lcid = loginInfo.Lcid;
            // The LCID and the service session id are echoed back whatever the outcome.
            result.KDSVCSessionId = this.KDContext.Session.SessionId;
            if (result.LoginResultType == LoginResultType.WrongPassword || result.LoginResultType == LoginResultType.Failure)
            {
                // Wrong password and Failure stop here once the failure plug-ins have had a chance
                // to replace the message; no context is registered.
                ExtrenalPlugInSetLoginResult(null, loginInfo, result);
                return result;
            }
            Context ctxnew = result.Context;
            if (ctxnew != null)
            {
                ctxnew.ServiceType = WebType.ServiceCenter;
                // The cloud expiry check may change the result; it only acts while the result type
                // is still Success.
                MCloudValidate(ctxnew, result);
                #region 增加功能授权许可
                // If organization feature licensing fails, the method returns Failure with a fixed
                // message code before the context is stored anywhere.
                ResultInfo resultInfo = OrganizationFeatureVerifier.CheckOrganizationFeature(ctxnew);
                if (!resultInfo.Successful)
                {
                    result.LoginResultType = LoginResultType.Failure;
                    result.MessageCode = "CheckOrganizationFeatureFailure";
                    result.Message = resultInfo.Message;
                    return result;
                }
                #endregion 增加功能授权许可

                ctxnew.IpAddress = clientInfo.Item1;
                ctxnew.ComputerName = clientInfo.Item2;

                // Administrators always start in the organization with ID 1. Other users start in
                // their last login organization if they still belong to it, or else in the first
                // organization in their list.
                if (PermissionServiceHelper.AbtainUserType(ctxnew)[0] == UserType.Admin)
                {
                    Kingdee.BOS.BusinessEntity.Organizations.Organization orgTemp = OrganizationServiceHelper.ReadOrgInfoByOrgId(ctxnew, 1L);
                    ctxnew.CurrentOrganizationInfo = new OrganizationInfo()
                    {
                        ID = orgTemp.Id,
                        Name = orgTemp.Name,
                        FunctionIds = GetFunctions(orgTemp.OrgFunctions),
                        AcctOrgType = orgTemp.AcctOrgType
                    };
                }
                else
                {
                    //获取用户的组织
                    List<Kingdee.BOS.Core.Permission.Organization> userOrg = PermissionServiceHelper.GetUserOrg(ctxnew);

                    // A user with no organizations cannot log in; the failure plug-ins run before
                    // the result is returned.
                    if (userOrg.Count == 0)//无任何组织
                    {
                        result.LoginResultType = LoginResultType.Failure;
                        result.MessageCode = "002005030023667";
                        result.Message = string.Format(ResManager.LoadKDString("找不到您所属的组织信息！{0}请联系系统管理员，检查您是否关联了组织或者关联的组织被禁用、反审核等。", "002005030023667", SubSystemType.BOS), Environment.NewLine);
                        ExtrenalPlugInSetLoginResult(ctxnew, loginInfo, result);
                        return result;
                    }

                    // 获取用户个人参数，读取上次登录组织
                    string LastOrg = UserParamterServiceHelper.Load(ctxnew, "LoginOrgValue", ctxnew.UserId, "");
                    // The LoginOrgValue user parameter holds the last organization id as text;
                    // bExistLastOrg confirms it is still among the user's organizations before it
                    // is reloaded by id.
                    if (bExistLastOrg(LastOrg, userOrg))
                    {
                        Kingdee.BOS.BusinessEntity.Organizations.Organization org = OrganizationServiceHelper.ReadOrgInfoByOrgId(ctxnew, Convert.ToInt64(LastOrg));
                        ctxnew.CurrentOrganizationInfo = new OrganizationInfo()
                        {
                            ID = org.Id,
                            Name = org.Name,
                            FunctionIds = GetFunctions(org.OrgFunctions),
                            AcctOrgType = org.AcctOrgType
                        };
                    }
                    else
                    {
                        // The fallback takes the function ids directly from the permission list
                        // entry instead of parsing an organization's function string.
                        ctxnew.CurrentOrganizationInfo = new OrganizationInfo()
                        {
                            ID = userOrg[0].Id,
                            Name = userOrg[0].Name,
                            FunctionIds = userOrg[0].FunctionIds,
                            AcctOrgType = userOrg[0].AcctOrgType
                        };
                    }
                }

                #region Client类型赋值
                // The client type is chosen in this order: an explicit ClientInfo from the caller,
                // an exact user agent match, then a user agent containing the app marker. If none
                // applies, ClientType is not assigned here.
                if (loginInfo.ClientInfo != null)
                {
                    ctxnew.ClientType = loginInfo.ClientInfo.ClientType;
                    ctxnew.ClientInfo = loginInfo.ClientInfo;
                }
                else if (this.UserAgent != null && this.UserAgent.Equals("Silverlight AppDomain"))
                {
                    ctxnew.ClientType = ClientType.Silverlight;
                }
                else if (this.UserAgent != null && this.UserAgent.IndexOf("Kingdee.BOS.XPF.App") >= 0)
                {
                    ctxnew.ClientType = ClientType.Winform;
                }
                #endregion

                if (httpContext.Session != null)
                {
                    // The ASP.NET session id is copied onto the context when a session exists.
                    ctxnew.SessionId = httpContext.Session.SessionID;
                }

                if (StringUtils.IsEmpty(ctxnew.UserToken))
                {
                    // A context without a token gets a new GUID, because the token is the key
                    // under which the context is registered and looked up just below.
                    ctxnew.UserToken = Guid.NewGuid().ToString();
                }

                Logger.Info("ValidateLoginInfo",
                        string.Format("UserName:{0},UserToken:[{1}],SessionId:[{2}],IpAddress:{3},ClientType:{4}",
                                   ctxnew.UserName,
                                   "***",
                                   this.KDContext.Session.SessionId,
                                   StringUtils.IsEmpty(ctxnew.IpAddress) ? "" : ctxnew.IpAddress,
                                   ctxnew.ClientType.ToString()));

                // Registration must come before GetCurrent on the next line, which finds the
                // common session by this token.
                CommonSession.AddOrUpdateContext(ctxnew.UserToken, ctxnew);

                // A fresh UECounter is attached for this context; Logout commits it later.
                Kingdee.BOS.Web.Core.SessionManager sessionMgr = CommonSession.GetCurrent(ctxnew.UserToken).SessionManager;
                //主备切换时，更新UECounter对象
                sessionMgr.UECounter = new UECounter(ctxnew);

                //已经验证过了，则放进当前Session中
                this.KDContext.Session.AppContext = ctxnew;
                // AddLogging reports whether the user is already online elsewhere. Unless the
                // result type is Original, the result then becomes OtherClientLoginOut with a
                // message that the older session will go offline.
                bool onlineElsewhere = BusinessObjectUsers.AddLogging(ctxnew, loginInfo, result);
                if (onlineElsewhere && result.LoginResultType != LoginResultType.Original)
                {
                    result.LoginResultType = LoginResultType.OtherClientLoginOut;
                    result.MessageCode = "002099030028464";
                    result.Message = ResManager.LoadKDString("你的帐号在多个地方登录，旧的登录会话将下线！", "002099030028464", SubSystemType.BOS);
                }
            }
            // The after-validation plug-ins run on every path that reaches here, including results
            // with no context (ctxnew is null), and can replace a Success with another result
            // type.
            ExtrenalPlugInAfterValidate(ctxnew, loginInfo, result);
            return result;
        }

        private LoginResult ValidateLoginUserToken(LoginInfo loginInfo)
        {
            // A null LoginInfo or a blank token fails with a fixed message code instead of
            // throwing.
            if (loginInfo == null || string.IsNullOrWhiteSpace(loginInfo.UserToken))
            {
                // 切换用户会话 失败！
                var resultfailed = new LoginResult() { Context = null, LoginResultType = LoginResultType.Failure };
                if (loginInfo == null)
                {
                    resultfailed.Message = "LoginInfo is Null";
                    resultfailed.MessageCode = "NullLoginInfo";
                }
                else if (string.IsNullOrWhiteSpace(loginInfo.UserToken))
                {
                    resultfailed.Message = "UserToken is Null";
                    resultfailed.MessageCode = "NullUserToken";
                }
                return resultfailed;
            } 
            
            Logger.Info("", string.Format("ValidateUserByToken({0},{1})", "***", true));
            // Resolves the token's service session as ValidateUserByToken does. The stored
            // context's user, data center and locale then overwrite the caller's LoginInfo, which
            // runs through the normal path against the stored server URL.
            KDServiceSession session = KDServiceFx.SessionManager.GetByUserToken(loginInfo.UserToken);

            if (session != null && session.AppContext != null)
            {
                loginInfo.Username = session.AppContext.UserName;
                loginInfo.AcctID = session.AppContext.DBId;
                loginInfo.AuthenticateType = AuthenticationType.Normal;
                loginInfo.Lcid = Convert.ToInt32(session.AppContext.UserLocale.LCID);
                loginInfo.Password = "***";
                loginInfo.LoginType = LoginType.Admin; //创建新会话后，需要从内存中删除旧的上下文（VerifyAllUserTokenThread.ClearOldSessionContexts）
                return this.ValidateLoginInfoNormal(session.AppContext.ServerUrl, loginInfo);

            }
            else
            {
                // An unknown token, or a session without a context, gives Failure with the token
                // inserted into the message.
                return new LoginResult()
                {
                    LoginResultType = LoginResultType.Failure,
                    MessageCode = "002099030027320",
                    Message = string.Format(ResManager.LoadKDString("会话标识[{0}]无效", "002099030027320", SubSystemType.BOS), loginInfo.UserToken)
                };
            }
        }

        /// <summary>
        /// 登录验证之前执行外部日志扩展
        /// </summary>
        /// <param name="pContext"></param>
        /// <param name="loginResult"></param>
        private void ExtrenalPlugInSetLoginResult(Context ctx, LoginInfo loginfo, LoginResult logresult)
        {
            // Plug-ins receive objects made by ObjectUtils.CreateCopy rather than the originals.
            // Afterwards only args.Message is written back, so a plug-in cannot change the
            // caller's result type here.
            LoginInfo loginInfo = ObjectUtils.CreateCopy(loginfo) as LoginInfo;
            LoginResult logResult = ObjectUtils.CreateCopy(logresult) as LoginResult;
            Kingdee.BOS.Core.DynamicForm.PlugIn.LoginPlugIn.LoginResultArgs args = new Core.DynamicForm.PlugIn.LoginPlugIn.LoginResultArgs(ctx, logResult, loginInfo);
            Kingdee.BOS.Core.DynamicForm.PlugIn.LoginPlugIn.LoginExternalPlugInProxy proxy =
                new Core.DynamicForm.PlugIn.LoginPlugIn.LoginExternalPlugInProxy();
            // The set of plug-ins comes from the current configuration and is registered on a
            // fresh proxy for each call.
            proxy.RegisterPlugIn(KDConfiguration.Current.CurrentLoginExtrenalPlugIn);
            proxy.FireAfterLoginValidateFailure(args);
            logresult.Message = args.Message;
        }

        /// <summary>
        /// 登录验证之后执行外部日志扩展
        /// </summary>
        /// <param name="pContext"></param>
        /// <param name="loginResult"></param>
        private void ExtrenalPlugInAfterValidate(Context ctx, LoginInfo loginfo, LoginResult logresult)
        {
            LoginInfo loginInfo = ObjectUtils.CreateCopy(loginfo) as LoginInfo;
            LoginResult logResult = ObjectUtils.CreateCopy(logresult) as LoginResult;
            Kingdee.BOS.Core.DynamicForm.PlugIn.LoginPlugIn.LoginResultArgs args = new Core.DynamicForm.PlugIn.LoginPlugIn.LoginResultArgs(ctx, logResult, loginInfo);
            Kingdee.BOS.Core.DynamicForm.PlugIn.LoginPlugIn.LoginExternalPlugInProxy proxy =
                new Core.DynamicForm.PlugIn.LoginPlugIn.LoginExternalPlugInProxy();
            proxy.RegisterPlugIn(KDConfiguration.Current.CurrentLoginExtrenalPlugIn);
            proxy.FireAfterLoginValidateSuccess(args);
            // Only a non-Success type reported by a plug-in is written back, together with its
            // message code and message; a Success outcome leaves the caller's result untouched.
            if (args.LoginResult.LoginResultType != LoginResultType.Success)
            {
                logresult.LoginResultType = args.LoginResult.LoginResultType;
                logresult.MessageCode = args.LoginResult.MessageCode;
                logresult.Message = args.Message;
            }
        }
        /// <summary>
        /// 内部切换用户Token
        /// </summary>
        private static void SwitchUserToken(string oldUT, string newUT)
        {
            // A blank old or new token returns without doing anything.
            if (string.IsNullOrWhiteSpace(oldUT) || string.IsNullOrWhiteSpace(newUT)) return;
            try
            {
                // For the old token, every dynamic form view held in its session manager is
                // closed, the page session and store are cleared, and the user session is removed
                // from CommonSession. Any exception is swallowed, so this never throws.
                var oldcs = CommonSession.GetCurrent(oldUT);
                var oldmr = oldcs != null ? oldcs.SessionManager : null;
                // objs is null when there is no common session or when GetAllObjct does not return
                // a key-value list, and in both cases the view clean-up is skipped.
                var objs = oldcs != null ? (oldmr.GetAllObjct() as List<KeyValuePair<string, object>>) : null;
                if (objs != null)
                {
                    foreach (var obj in objs)
                    {
                        if (obj.Value is Kingdee.BOS.Core.DynamicForm.IDynamicFormView)
                        {
                            (obj.Value as Kingdee.BOS.Core.DynamicForm.IDynamicFormView).Close();
                        }
                    }
                    oldmr.ClearPageSession("MainPageId");
                    oldmr.Clear();
                }
                CommonSession.ClearUserSession(oldUT);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 登录成功后校验云服务是否到期
        /// </summary>
        /// <param name="ctxnew"></param>
        /// <param name="loginResult"></param>
        public void MCloudValidate(Context ctxnew, LoginResult loginResult)
        {
            // Expiry is only verified for a Success result, checked against today's date and
            // passing whether the user is an administrator.
            if (loginResult.LoginResultType == LoginResultType.Success)
            {
                MCloudExpireVerifier.Verify(ctxnew, DateTime.Today, IsAminOrSubAdmin(ctxnew), loginResult);
            }
        }

        private bool IsAminOrSubAdmin(Context ctxnew)
        {
            // Only the first entry of the list from AbtainUserType is compared with
            // UserType.Admin.
            return PermissionServiceHelper.AbtainUserType(ctxnew)[0] == UserType.Admin;
        }

        #region 移动端
        /// <summary>
        /// 收集移动端APP账户的登录次数.从手机端发送至云端，再由云端发送至统计服务器.
        /// </summary>
        /// <param name="kdcontext"></param>
        public void GetAppStat(Context kdcontext)
        {
            // The statistics are built synchronously from the request headers but sent on a
            // background worker; a configuration switch turns the whole feature off.
            var param = new JSON.JSONObject();
            try
            {
                if (!KDConfiguration.Current.IsAllowMobileStat) return;

                // The server clock supplies the visit time, not the device.
                param.Put("VisitedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); //访问时间,如果用户手机设备上的时间不对，仍然以云端记录的时间为准
                param.Put("HomePageURL", string.Empty); //流量统计中经常会看见手机发起的action尾部带有参数listUrl，bpid：这是手机在首页访问与发起流程操作时后台向云发起的其他action，无用，不必理会

                param.Put("HomePageFormKey", string.Empty); // 前端使用废弃了，没用

                string cust3gno = string.Empty;
                string mac = string.Empty;
                string ip = string.Empty;
                // Missing Cust3gNo, DeviceMac and DeviceIP headers become empty strings; they are
                // sent as MID, OpenID and TerminalIP.
                cust3gno = this.KDContext.WebContext.Context.Request.Headers["Cust3gNo"];
                cust3gno = cust3gno == null ? "" : cust3gno;
                mac = this.KDContext.WebContext.Context.Request.Headers["DeviceMac"];
                mac = mac == null ? "" : mac;
                ip = this.KDContext.WebContext.Context.Request.Headers["DeviceIP"];
                ip = ip == null ? "" : ip;
                param.Put("MID", cust3gno);
                param.Put("OpenID", mac);
                param.Put("Type", "APP");
                param.Put("TerminalIP", ip);
                param.Put("ServerIP", KDMobileStatUtils.GetLocalAddressIP());

                param.Put("UserName", kdcontext.UserName);
                // The User-Agent header is parsed as a JSON object. Any exception while building
                // the parameters is logged and the method returns without sending anything.
                string ua = this.KDContext.WebContext.Context.Request.Headers["User-Agent"].ToString();
                var jo = JSON.KDObjectConverter.DeserializeObject<JSON.JSONObject>(ua);
                string phonetype = string.Empty;
                string phoneversion = string.Empty;
                string brand = string.Empty;
                string phonemodel = string.Empty;
                if (!string.IsNullOrEmpty(ua))
                {
                    phonetype = this.KDContext.WebContext.Context.Request.Headers["DeviceType"].ToString();
                    if (jo.ContainsKey("OS")) //无线小组封装的插件中 是判断 "OS"
                    {
                        phoneversion = jo["OS"].ToString(); //phonetype is "Android" , this field value: Android5.0
                        // The device type is stripped from the OS value; for example, OS
                        // "Android5.0" with DeviceType "Android" gives "5.0".
                        phoneversion = phoneversion.Replace(phonetype, "").Trim();
                    }
                    else
                    {
                        phoneversion = "";
                    }
                    if (jo.ContainsKey("Model")) //无线小组封装的插件中 是判断 "Model"
                    {
                        phonemodel = jo["Model"].ToString();
                    }
                    else
                    {
                        phonemodel = "";
                    }
                    if (jo.ContainsKey("Brand")) //华为，三星，小米等
                    {
                        brand = jo["Brand"].ToString();
                    }
                    else
                    {
                        brand = "";
                    }
                }
                param.Put("PhoneType", phonetype);
                param.Put("PhoneVersion", phoneversion);
                param.Put("PhoneModel", phonemodel);
                param.Put("PhoneBrand", brand);

            }
            catch (Exception ex)
            {
                Logger.Error("Cloud MobileApp", "param init error", ex);
                return;
            }

            // The send runs on MainWorker with errors swallowed and an empty completion callback,
            // so login never waits for statistics or sees their failures.
            MainWorker.QuequeTask(delegate
            {
                try
                {
                    Logger.Info("BOS MobileBOS", "Start 004");
                    KDMobileStatUtils.SendLoginStatData(param);
                }
                catch (Exception) { }
            },
            delegate(AsynResult result)
            {

            });
        }
        #endregion

        #region WebLogin辅助函数
        /// <summary>
        /// 如果使用多数据中心+单点登录，那么发现登录认证错误时返回专用的错误码POG2SSOLoginFailure。
        /// </summary>
        /// <param name="loginInfo"></param>
        private static void CheckTransHTMLPassword(LoginInfo loginInfo)
        {
            if (loginInfo != null)
            {
                // A null loginInfo is skipped; otherwise LoginInfoUtils applies its password check
                // to the object in place.
                LoginInfoUtils.CheckTransHTMLPassword(loginInfo);
            }
        }

        private static string GetRequestIP()
        {
            var realIP = string.Empty;
            try
            {
                // Outside an HTTP request, the result is an empty string.
                if (HttpContext.Current == null) return string.Empty;

                // Only when both Via and X-Forwarded-For are present is the first comma-separated
                // entry of the forwarded list, trimmed, taken as the client IP; otherwise the
                // direct host address is used. Errors are logged and leave an empty string.
                if (HttpContext.Current.Request.ServerVariables["HTTP_VIA"] != null && HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null) // using proxy  
                {
                    realIP = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"].ToString().Split(',')[0].Trim();
                }
                else // not using proxy or can't get the Client IP  
                {
                    realIP = HttpContext.Current.Request.UserHostAddress;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UserService.GetRequestIP", ex.Message, ex);
            }
            return realIP;
        }

        #endregion        
        /// <summary>
        /// 验证该用户是否存在
        /// </summary>
        /// <param name="cpUserName"></param>
        /// <param name="acctIds"></param>
        /// <param name="ServerUrl"></param>
        /// <returns></returns>
        public string GetUserExistsAcct(string cpUserName, string[] acctIds, string ServerUrl)
        {
            // Returns the first data center, in array order, where the user exists, skipping ids
            // that do not resolve to a context; returns an empty string when none match.
            string retAcctId = "";
            Context dbCtx;
            foreach (string acctId in acctIds)
            {
                dbCtx = DataCenterService.GetDataCenterContextByID(acctId);
                if (dbCtx != null)
                {
                    if (LoginServiceHelper.CheckCPUserExists(dbCtx, ServerUrl, cpUserName))
                    {
                        retAcctId = acctId;
                        break;
                    }
                }
            }
            return retAcctId;
        }


        /// <summary>
        /// 验证该用户是否存在
        /// </summary>
        /// <param name="acctId"></param>
        /// <param name="cpUserName"></param>
        /// <returns></returns>
        public bool CheckCPUserExists(string acctId, string ServerUrl, string cpUserName)
        {
            // An id that resolves to no data center context yields false without querying.
            bool exists = false;

            Context dbCtx = DataCenterService.GetDataCenterContextByID(acctId);
            if (dbCtx != null)
            {
                exists = LoginServiceHelper.CheckCPUserExists(dbCtx, ServerUrl, cpUserName);
            }

            return exists;
        }


        #region 账户管理相关
        /// <summary>
        /// 在线用户管理--踢用户离线
        /// </summary>
        /// <returns></returns>
        public bool Logout()
        {
            // Returns false with no side effects when this service session has no logged-in
            // context.
            if (this.KDContext == null || this.KDContext.Session == null || this.KDContext.Session.AppContext == null)
            {
                return false;
            }
            // The order is: remove the user from the online users, log out through the login
            // service, then commit the UE counter of the common session found by the user token.
            BusinessObjectUsers.KickOffUser(this.KDContext.Session.AppContext, this.KDContext.Session.AppContext.UserToken, false);
            LoginServiceHelper.Logout(this.KDContext.Session.AppContext);
            var sessionMgr = CommonSession.GetCurrent(this.KDContext.Session.AppContext.UserToken).SessionManager;
            if (sessionMgr.UECounter != null)
            {
                sessionMgr.UECounter.Commit();//UE统计
            }
            return true;
        }

        /// <summary>
        /// 验证是否管理员
        /// </summary>
        /// <returns></returns>
        public List<UserType> AbtainUserType()
        {
            // Returns the user types of the context stored in this service session; callers must
            // have logged in first.
            return PermissionServiceHelper.AbtainUserType(this.KDContext.Session.AppContext);
        }
        #endregion


        /// <summary>
        /// 获取组织功能串
        /// </summary>
        /// <param name="functionStr"></param>
        /// <returns></returns>
        private List<long> GetFunctions(string functionStr)
        {
            // Parses comma-separated ids; for example, "1,3,5" gives [1, 3, 5], while null, empty
            // or blank gives an empty list. Convert.ToInt64 throws FormatException for an empty or
            // non-numeric entry such as in "1,,2".
            List<long> functions = new List<long>();

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(functionStr))
            {
                string[] temp = functionStr.Split(',');
                functions = Array.ConvertAll<string, long>(temp, delegate(string str)
                {
                    return Convert.ToInt64(str);
                }).ToList();
            }
            return functions;
        }

        /// <summary>
        /// 判断上次登录到的组织是否仍存在
        /// </summary>
        /// <param name="strOrg"></param>
        /// <param name="userOrg"></param>
        /// <returns></returns>
        private bool bExistLastOrg(string strOrg, List<Organization> userOrg)
        {
            // An empty value means no last organization. Otherwise long.Parse runs for each
            // organization compared, so a non-numeric value throws once the list has entries.
            if (StringUtils.IsEmpty(strOrg))
            {
                return false;
            }
            return !ListUtils.IsEmpty(userOrg.Where(p => p.Id == long.Parse(strOrg)));
        }

        /// <summary>
        /// 移动APP在MCloud  HandlerBgLoginAuth中使用
        /// </summary>
        /// <param name="userToken"></param>
        /// <returns></returns>
        public bool BuildSession(string userToken)
        {
            // Passing no ClientInfo keeps the client type already stored on the registered
            // context.
            return this.BuildSessionWithClient(userToken, null);
        }

        /// <summary>
        /// 移动APP在MCloud  HandlerBgLoginAuthV2中使用
        /// </summary>
        /// <param name="userToken"></param>
        /// <param name="clientInfo"></param>
        /// <returns></returns>
        public bool BuildSessionWithClient(string userToken, ClientInfo clientInfo)
        {
            bool built = false;
            try
            {
                // Attaches an already registered context to this service session without checking
                // credentials; a missing context or any exception yields false.
                var ctx = CommonSession.GetContext(userToken);
                if (ctx == null) return false;
                //去掉 ClientInfo，因为移动端传过来的会丢失
                if (clientInfo != null)
                {
                    // A supplied ClientInfo replaces the type and info stored on the shared
                    // context, which is the same object registered in CommonSession.
                    ctx.ClientType = clientInfo.ClientType;
                    ctx.ClientInfo = clientInfo;
                }
                this.KDContext.Session.AppContext = ctx;
                built = true;
            }
            catch
            {
                built = false;
            }
            return built;
        }

        /// <summary>
        /// 桥接保存用户通行证，保存CloudApp
        /// </summary>
        /// <param name="passportInfo"></param>
        public void SaveUserPassport(Context ctx, UserPassportInfo passportInfo)
        {
            // Forwards to UserServiceHelper with the context given by the caller, not the
            // session's AppContext.
            UserServiceHelper.SaveUserPassport(ctx, passportInfo);
        }

        /// <summary>
        /// 桥接保存用户通行证，保存IDE
        /// </summary>
        /// <param name="passportInfo"></param>
        public void SaveUserPassportIDE(Context ctx, UserPassportInfo passportInfo)
        {
            // Same as SaveUserPassport, but for the IDE passport store; the caller's context is
            // used as given.
            UserServiceHelper.SaveUserPassportIDE(ctx, passportInfo);
        }

        /// <summary>
        /// 桥接删除用户作通行证，清理IDE的Session
        /// </summary>
        /// <param name="passportInfo"></param>
        public void DeleteUserPassportIDE(Context ctx, string passId, string accessToken)
        {
            // Forwards the passport id and access token with the caller's context to
            // UserServiceHelper.
            UserServiceHelper.DeleteUserPassportIDE(ctx, passId, accessToken);
        }
    }
}
