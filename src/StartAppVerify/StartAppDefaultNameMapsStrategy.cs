/*
 * Logs in directly with the packet's account name, user name and password or user token, and runs
 * no error-flag or signature check before calling the supplied login delegate. After the delegate
 * returns, it stores the home-page arguments in the result as Base64. Any exception becomes a fail
 * result instead of propagating.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    /// <summary>
    /// 使用超链接登录的策略
    /// </summary>
    public class StartAppDefaultNameMapsStrategy : StartAppDefaultBaseStrategy
    {

        public override void VerifyLogin(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo> DoLoginCore)
        {
            // Does nothing when DataString is blank or context is null, which leaves ret as the
            // caller passed it.
            bool isNext = !string.IsNullOrWhiteSpace(sapp.DataString);
            if (isNext && context != null)
            {
                //没什么校验,直接登录
                try
                {
                    // A non-blank usertoken switches to token login and sets IsSameUserToken;
                    // otherwise password login is used.
                    var loginInfo = new PluginLoginInfo()
                    {
                        AcctName = sapp.dbname,
                        Username = sapp.username,
                        Password = sapp.password,
                        ClientInfo = sapp.ClientInfo,
                        LoginMethod = string.IsNullOrWhiteSpace(sapp.usertoken) ? LoginMethod.Password : LoginMethod.UserToken,
                        UserToken = sapp.usertoken,
                        IsSameUserToken = !string.IsNullOrWhiteSpace(sapp.usertoken),
                        Lcid = sapp.lcid
                    };
                    DoLoginCore(context, ret, loginInfo);
                    var aH5Args = StartAppParameterUtils.GetStartAppHomePageArgs(sapp);
                    // Runs whenever DoLoginCore returns without throwing, so a login that marks
                    // ret as failed without throwing still gets CustomArgs.
                    ret.CustomArgs = aH5Args.ToBase64String();
                }
                catch (Exception ex)
                {
                    // The exception message and the stack trace both go into ret.Message, joined
                    // by CRLF.
                    ret.ResultType = StartAppResultType.fail;
                    ret.FailureCallBackType = StartAppResultCallBackType.Default;
                    ret.Message = ex.Message + "\r\n" + ex.StackTrace;
                }
            }
        }

    }
}
