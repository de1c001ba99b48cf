/*
 * Handles signed-passport login. Both entry points lead into VerifyLoginExt, so the three-argument
 * path wraps its delegate in a four-argument lambda that drops the packet. Before logging in, it
 * rejects packets flagged as errors and copies their message into a fail result. The login info
 * carries the packet's app id, timestamp and signed data with the passport authentication type,
 * and on success the home-page arguments are stored in the result as Base64.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    /// <summary>
    /// 使用SimPassport登录的策略
    /// </summary>
    public class StartAppDefaultSimplePassportStrategy : StartAppDefaultBaseStrategy
    {
        public override void VerifyLogin(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo> DoLoginCore)
        {
            // The lambda ignores spp, so the three-argument callback gets the same loginInfo but
            // never sees the packet.
            VerifyLoginExt(context, ret, sapp, (ctx, sar, loginInfo, spp) => {
                DoLoginCore(ctx, sar, loginInfo);
            });
        }

        public override void VerifyLoginExt(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo, StartAppParameterProtocol> DoLoginCoreExt)
        {
            bool isNext = !string.IsNullOrWhiteSpace(sapp.DataString);
            // The packet's error flag counts only when DataString is non-blank. It sets fail but
            // leaves FailureCallBackType as the caller had it.
            if (isNext && sapp.IsError)
            {
                isNext = false;
                ret.ResultType = StartAppResultType.fail;
                ret.Message = sapp.ErrorMessage;
            }
            if (isNext && context != null)
            {

                //没什么校验,直接登录
                try
                {
                    // The password is marked as not encrypted. A non-blank usertoken switches
                    // LoginMethod to token login and sets IsSameUserToken.
                    var loginInfo = new PluginLoginInfo()
                    {
                        PasswordIsEncrypted = false,
                        Password = sapp.password,
                        AuthenticateType = AuthenticationType.PasspostLogin,

                        ClientInfo = sapp.ClientInfo,
                        AcctID = sapp.dbid,

                        AcctName = sapp.dbname,
                        Username = sapp.username,
                        Lcid = sapp.lcid,
                        AppId = sapp.appid,
                        Timestamp = sapp.timestamp,
                        SignedData = sapp.signeddata,
                        LoginMethod = string.IsNullOrWhiteSpace(sapp.usertoken) ? LoginMethod.Password : LoginMethod.UserToken,
                        UserToken = sapp.usertoken,
                        IsSameUserToken = !string.IsNullOrWhiteSpace(sapp.usertoken),
                    };
                    // Passes the packet along so that an Ext callback can read it.
                    DoLoginCoreExt(context, ret, loginInfo, sapp);
                    var aH5Args = StartAppParameterUtils.GetStartAppHomePageArgs(sapp);
                    ret.CustomArgs = aH5Args.ToBase64String();
                }
                catch (Exception ex)
                {
                    // Exceptions from the login callback and from building the home-page arguments
                    // both land here, with the message and the stack trace joined by CRLF.
                    ret.ResultType = StartAppResultType.fail;
                    ret.FailureCallBackType = StartAppResultCallBackType.Default;
                    ret.Message = ex.Message + "\r\n" + ex.StackTrace;
                }
            }
        }
    }
}
