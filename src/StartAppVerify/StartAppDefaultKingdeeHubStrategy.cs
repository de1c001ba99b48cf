/*
 * Handles direct-entry login for requests from KingdeeHub. initProtocolParameter takes the
 * language id from the query string of the client's entry page URL. VerifyLogin builds a
 * KingdeeHubAuth login from the protocol parameters, runs the supplied login callback and encodes
 * the home page arguments into the result.
 */
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Base.BillStatus;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;
using System;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    /// <summary>
    /// 调用入口：KingdeeHub登录直达接口程序
    /// </summary>
    public class StartAppDefaultKingdeeHubStrategy : StartAppDefaultBaseStrategy
    {
        /// <summary>
        /// 初始化协议解析参数 sapp
        /// </summary>
        /// <param name="sapp"></param>
        public override void initProtocolParameter(StartAppParameterProtocol sapp)
        {
            // Parsing only happens for KingdeeHub requests whose client info carries a non-blank
            // entry page URL; otherwise sapp is left untouched.
            if (sapp.origintype != StartAppDefaultLoginStrategy.C_KEY_KingdeeHub || sapp.ClientInfo == null || string.IsNullOrWhiteSpace(sapp.ClientInfo.EntryPageUrl))
            {
                return;
            }
            if (KDConfiguration.Current.IsStartWriteDebugLog)
            {
                Logger.Info("BOS StartAppDefaultKingdeeHubStrategy EntryPageUrl:", sapp.ClientInfo.EntryPageUrl); 
                Logger.Info("BOS StartAppDefaultKingdeeHubStrategy DataString:", sapp.DataString); 
            } 

            // Uri requires an absolute URL and throws on a value it cannot parse; nothing here
            // catches that.
            var uri = new Uri(sapp.ClientInfo.EntryPageUrl);

            string strEntry = uri.Query;
            if (strEntry.Trim().StartsWith("?"))
            {
                strEntry = strEntry.Trim().Substring(1);
            }
            // Each piece with at least one '=' is stored by its first two parts without URL
            // decoding, so 'a=b=c' stores b under a.
            string[] pairs = strEntry.Split('&');
            var entryResult = new JSONObject();
            foreach (var item in pairs)
            {
                string[] nameValue = item.Split('=');
                if (nameValue.Length > 1)
                {
                    entryResult.Put(nameValue[0], nameValue[1]);
                }
            }
            // lcid falls back to 0, and only a positive value overrides sapp.lcid;
            // '?lcid=1033&x=1' sets 1033, while a missing or zero lcid keeps the earlier language.
            var lcid = entryResult.GetValue<int>("lcid", 0);
            if (lcid>0)
            {
                sapp.lcid = lcid;
            }
        }

        /// <summary>
        /// 统一登录认证覆盖接口
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ret"></param>
        /// <param name="sapp"></param>
        /// <param name="DoLoginCore"></param>
        public override void VerifyLogin(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo> DoLoginCore)
        {
            // As in the CAS strategy, a blank DataString or a protocol error stops the login
            // before any credentials are built.
            bool verifyResult = !string.IsNullOrWhiteSpace(sapp.DataString);//校验请求数据
            if (verifyResult && sapp.IsError)
            {
                verifyResult = false;
                ret.ResultType = StartAppResultType.Error;
                ret.Message = sapp.ErrorMessage;
            }

            if (verifyResult && context != null)
            {
                try
                {

                    // The login carries the KingdeeHub entry role and open token together with
                    // fixed username and password values, and the language that
                    // initProtocolParameter may have set.
                    PluginLoginInfo loginInfo = new PluginLoginInfo
                    {
                        AuthenticateType = AuthenticationType.KingdeeHubAuth, // 标记为识别类型
                        ClientInfo = sapp.ClientInfo,
                        AcctID = sapp.dbid,//暂时可为空字符串 或 账套编码名称
                        Username = "demo", //登录用户名，非空
                        PasswordIsEncrypted = false, //密码不加密
                        Password = "<password>", //登录密码
                        EntryRole = sapp.entryrole, //授权
                        Lcid = sapp.lcid, // 授权设备的语言
                        OpenToken = sapp.opentoken
                    };
                    DoLoginCore(context, ret, loginInfo);

                    StartAppHomePageArgs loginArgs = StartAppParameterUtils.GetStartAppHomePageArgs(sapp);
                    // CustomArgs is filled after the callback returns, whatever result the
                    // callback recorded.
                    ret.CustomArgs = loginArgs.ToBase64String();
                }
                catch (Exception ex)
                {
                    // An exception from the callback or from encoding the arguments becomes an
                    // error result with no callback, carrying the message and the stack trace.
                    ret.ResultType = StartAppResultType.Error;
                    ret.FailureCallBackType = StartAppResultCallBackType.NoCallBack;
                    ret.Message = ex.Message + "\r\n" + ex.StackTrace;
                }
            }
        }
    }

}
