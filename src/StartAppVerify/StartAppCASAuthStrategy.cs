/*
 * Handles direct-entry login for requests that have already passed CAS authentication. VerifyLogin
 * wraps its callback and hands off to VerifyLoginExt, so both entry points follow one path. That
 * path builds a certificate-type login from the protocol parameters, runs the supplied login
 * callback and encodes the home page arguments into the result. It then sets CAS exit and redirect
 * data on failure, or records the login result against the request on success. Diagnostic messages
 * are written only when the CAS configuration allows debugging.
 */
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Authentication.CasAuth;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;
using System;
using System.Web;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    /// <summary>
    /// 调用入口：CAS登录直达接口程序
    /// </summary>
    public class StartAppCASAuthStrategy : StartAppDefaultBaseStrategy, IExitTypeByStrategy
    {
        /// <summary>
        /// 初始化协议解析参数 sapp
        /// </summary>
        /// <param name="sapp"></param>
        public override void initProtocolParameter(StartAppParameterProtocol sapp)
        {
            // The base method is empty, so CAS adds no parameter parsing of its own.
            base.initProtocolParameter(sapp);
        }

        /// <summary>
        /// 统一登录认证覆盖接口，转调cas扩展方法
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ret"></param>
        /// <param name="sapp"></param>
        /// <param name="DoLoginCore"></param>
        public override void VerifyLogin(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo> DoLoginCore)
        {
            // The four-argument callback receives sapp but ignores it, forwarding only context,
            // result and login info to the three-argument DoLoginCore.
            VerifyLoginExt(context, ret, sapp, (ctx, sar, loginInfo, spp) => DoLoginCore(ctx, sar, loginInfo));
        }

        /// <summary>
        /// 统一登录认证覆盖接口，cas扩展方法(异构专用接口，提供custargs回传)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ret"></param>
        /// <param name="sapp"></param>
        /// <param name="DoLoginCoreExt"></param>
        public override void VerifyLoginExt(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo, StartAppParameterProtocol> DoLoginCoreExt)
        {
            // With a blank DataString nothing below runs and ret is left as the caller passed it.
            bool verifyResult = !string.IsNullOrWhiteSpace(sapp.DataString);//校验请求数据
            // A protocol error found while parsing is copied into ret and stops the login.
            if (verifyResult && sapp.IsError)
            {
                verifyResult = false;
                ret.ResultType = StartAppResultType.Error;
                ret.Message = sapp.ErrorMessage;
            }

            if(verifyResult && context != null) 
            {
                try
                {
                    // The login is marked as certificate-based with a plain password. A blank
                    // username is replaced with fixed text so the field is not empty, and a
                    // non-blank usertoken switches the method to UserToken and sets
                    // IsSameUserToken.
                    PluginLoginInfo loginInfo = new PluginLoginInfo
                    {
                        PasswordIsEncrypted = false,//不进行加密验证
                        Password = sapp.password,
                        AuthenticateType = AuthenticationType.Certificate, //已经完成cas登录直达
                        ClientInfo = sapp.ClientInfo,
                        AcctID = sapp.dbid, //暂时可为空字符串 或 账套编码名称
                        AcctName = sapp.dbname,
                        Username = string.IsNullOrWhiteSpace(sapp.username)?"empty username in StartAppCASAuthStrategy":sapp.username,
                        Lcid = sapp.lcid,   // cas 登录可以根据客户端GetLocale的结果返回语言信息
                        AppId = sapp.appid,
                        Timestamp = sapp.timestamp,
                        SignedData = sapp.signeddata,
                        LoginMethod = string.IsNullOrWhiteSpace(sapp.usertoken) ? LoginMethod.UserNamePassword : LoginMethod.UserToken,
                        UserToken = sapp.usertoken,
                        IsSameUserToken = !string.IsNullOrWhiteSpace(sapp.usertoken)
                    };

                    // The callback decides ret.ResultType, which picks the branch below;
                    // CustomArgs is filled whatever that outcome is.
                    DoLoginCoreExt(context, ret, loginInfo, sapp);
                    StartAppHomePageArgs loginArgs = StartAppParameterUtils.GetStartAppHomePageArgs(sapp);
                    ret.CustomArgs = loginArgs.ToBase64String();

                    //cas处理
                    HttpContext httpctx = context.WebContext.Context; //用于cas登录认证 跳转登录
                    HttpRequest request = httpctx.Request;

                    // On failure, CAS single sign-out sends the client to the CAS logout address
                    // with a certificate callback; otherwise the client logs out locally with no
                    // callback and no redirect.
                    if (ret.ResultType != StartAppResultType.Success)
                    {
                        CasClientConfiguration kdCasconfig = KDCasUtils.GetConfig(request);
                        if (kdCasconfig.SingleSignOut) 
                        {                            
                            ret.ExitType = StartAppResultExitType.LogoutCasServer;
                            ret.FailureCallBackType = StartAppResultCallBackType.Certificate;
                            ret.RedirectUrl = KDCasUtils.GetLogoutUrl(request);
                        }
                        else
                        {
                            ret.ExitType = StartAppResultExitType.LogoutLoginOut;
                            ret.FailureCallBackType = StartAppResultCallBackType.NoCallBack;
                            ret.RedirectUrl = string.Empty;
                        }
                        //清除service返回标记
                        KDCasUtils.ClearLogoutFlag(httpctx);

                        // The entry records the chosen exit settings and the message, and is
                        // written only when debugging is allowed.
                        WriteLogInfo(string.Format("IMCCasAuthModule ~ StartAppCASAuthStrategy.VerifyLoginExt(failure)\tfailure\tSingleSignOut={0}\tExitType={1}\tFailureCallBackType={2}\tRedirectUrl={3}\tmessage={4}",
                            kdCasconfig.SingleSignOut, ret.ExitType, ret.FailureCallBackType, ret.RedirectUrl, ret.Message));
                    }
                    else
                    {
                        //成功初始化CAS同域下请求参数的isokey，解决crosspage跳转无法过瘦的问题
                        KDCasUtils.InitReqIsoKeyByReffer(request);
                        WriteLogInfo("IMCCasAuthModule ~ StartAppCASAuthStrategy.VerifyLoginExt()\tsuccess");
                        KDTicketStateManager.Default.SetLoginResult(request, ret); //回写CAS 登录结果LoginResult,方便三套产品通过 cas 登录
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the CAS steps after a successful login,
                    // turns the result into an error with no callback, carrying the message and
                    // the stack trace.
                    ret.ResultType = StartAppResultType.Error;
                    ret.FailureCallBackType = StartAppResultCallBackType.NoCallBack;
                    ret.Message = ex.Message + "\r\n" + ex.StackTrace;
                }
            }
        }

        private static void WriteLogInfo(string message)
        {
            // The configuration is read with a null request, so this check does not depend on any
            // incoming request.
            if (KDCasUtils.GetConfig(null).AllowDebug)
            {
                Logger.Info("BOS", message);
            }
        }
    }
}
