/*
 * Logs in through a team open token built from the entry-page URL. initProtocolParameter reads
 * entryrole, appid, ticket, lcid and msgShowStyle from the URL's query string, merges the first
 * three fields into the packet, and replaces opentoken with a JSON object of appId, ticket and
 * msgShowStyle. VerifyLogin passes that token with the YZJTeam authentication type, fixed
 * credentials, and the packet's entry role and lcid to the login callback. On success it stores
 * the home-page arguments in the result as Base64. Both steps must see the same sapp instance.
 */
using System;
using Kingdee.BOS.Util;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.App;
using Kingdee.BOS;
using Kingdee.BOS.Log;
using Kingdee.BOS.JSON;
using Kingdee.BOS.App.Core;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    /// <summary>
    /// 使用来自云之家组织登录的策略
    /// </summary>
    public class StartAppDefaultYunZhiJiaTeamStrategy : StartAppDefaultBaseStrategy
    {
        /// <summary>
        /// 表单解析结合协议解析包对象
        /// </summary>
        /// <param name="sapp"></param>
        public override void initProtocolParameter(StartAppParameterProtocol sapp)
        {
            // The origin type is compared case-sensitively, unlike the table lookup, so a
            // differently cased key skips the token rebuild.
            if (sapp.origintype != StartAppDefaultLoginStrategy.C_KEY_YunZhiJiaTeam || sapp.ClientInfo == null || string.IsNullOrWhiteSpace(sapp.ClientInfo.EntryPageUrl))
                return;

            // A relative or malformed entry-page URL makes the Uri constructor throw out of this
            // method.
            string search = new Uri(sapp.ClientInfo.EntryPageUrl).Query;
            if (search.Trim().StartsWith("?"))
            {
                search = search.Trim().Substring(1);
            }
            var pairs = search.Split('&');
            JSONObject args = new JSONObject();
            foreach (var pair in pairs)
            {
                // Each pair is split at its first '=' only. A pair with no '=' is ignored, and
                // values are URL-decoded after the split.
                var nameValue = pair.Split(new char[] { '=' }, 2);
                if (nameValue.Length > 1)
                {
                    args.Put(nameValue[0], System.Web.HttpUtility.UrlDecode(nameValue[1]));
                }
            }
            var entryrole = args.GetValue("entryrole", "");
            var appid = args.GetValue("appid", "");
            var ticket = args.GetValue("ticket", "");
            var lcid = args.GetValue("lcid", 0);
            var msgShowStyle = args.GetValue("msgShowStyle", "");

            // A non-blank entryrole already on the packet wins over the URL's entryrole.
            if (string.IsNullOrWhiteSpace(sapp.entryrole))
            {
                sapp.entryrole = entryrole;
            }
            // Unlike the site-app strategy, there is no client_id fallback: a blank URL appid
            // keeps the packet's appid.
            if (string.IsNullOrWhiteSpace(appid))
            {
                appid = sapp.appid;
            }
            // Example: "lcid=3" sets the packet's lcid to 3; a missing or zero lcid leaves it
            // unchanged.
            if (lcid > 0)
            {

                sapp.lcid = lcid;
            }
            // A missing ticket or msgShowStyle is written as an empty string. The result
            // overwrites the packet's opentoken below.
            var openToken = new JSONObject();
            openToken.Put("appId", appid);
            openToken.Put("ticket", ticket);
            openToken.Put("msgShowStyle", msgShowStyle);
            sapp.appid = appid;
            sapp.opentoken = openToken.ToJSONString();
        }

        /// <summary>
        /// 验证时调用
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ret"></param>
        /// <param name="sapp"></param>
        /// <param name="DoLoginCore"></param>
        public override void VerifyLogin(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo> DoLoginCore)
        {
            bool isNext = !string.IsNullOrWhiteSpace(sapp.DataString);
            // The error check applies only when DataString is non-blank, and it sets fail with the
            // packet's error message.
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

                    // OpenToken holds the JSON built in initProtocolParameter when that step ran,
                    // paired with the YZJTeam authentication type.
                    var loginInfo = new PluginLoginInfo()
                    {
                        AuthenticateType = AuthenticationType.YZJTeam,

                        ClientInfo = sapp.ClientInfo,
                        AcctID = sapp.dbid,

                        Username = "demo",//需与开盘演数据一致
                        PasswordIsEncrypted = false,
                        Password = "888888",//需与开盘演数据一致

                        EntryRole = sapp.entryrole,
                        Lcid = sapp.lcid,
                        OpenToken = sapp.opentoken
                    };
                    DoLoginCore(context, ret, loginInfo);
                    var aH5Args = StartAppParameterUtils.GetStartAppHomePageArgs(sapp);
                    ret.CustomArgs = aH5Args.ToBase64String();
                }
                catch (Exception ex)
                {
                    // A throw from the callback or from building the home-page arguments becomes a
                    // fail result with the message and stack trace.
                    ret.ResultType = StartAppResultType.fail;
                    ret.FailureCallBackType = StartAppResultCallBackType.Default;

                    ret.Message = ex.Message + "\r\n" + ex.StackTrace;
                }
            }
        }

    }
}
