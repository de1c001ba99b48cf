/*
 * Logs in for a third-system URL in two steps. initProtocolParameter runs while the packet is
 * parsed: it reads entryrole, appid and lcid from the query string of the client's entry-page URL
 * and merges them into the packet. VerifyLogin then logs in with a user name and password read
 * from the ThirdSysUserName and ThirdSysPassword app settings, together with the packet's entry
 * role, lcid and open token. On success it stores the home-page arguments in the result as Base64.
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
    /// 使用第三方系统URL登录方式的策略
    /// </summary>
    public class StartAppDefaultThirdSysLoginStrategy: StartAppDefaultBaseStrategy
    {
        /// <summary>
        /// 表单解析结合协议解析包对象
        /// </summary>
        /// <param name="sapp"></param>
        public override void initProtocolParameter(StartAppParameterProtocol sapp)
        {
            // Skips the merge unless the origin type matches exactly, which is case-sensitive
            // unlike the strategy table, and an entry-page URL exists.
            if (sapp.origintype != StartAppDefaultLoginStrategy.C_KEY_ThirdSystem || sapp.ClientInfo == null || string.IsNullOrWhiteSpace(sapp.ClientInfo.EntryPageUrl))
                return;

            // A relative or malformed URL makes the Uri constructor throw out of this method.
            string search = new Uri(sapp.ClientInfo.EntryPageUrl).Query;
            if (search.Trim().StartsWith("?"))
            {
                search = search.Trim().Substring(1);
            }
            // Each pair is split at its first '=' only, so a value may contain '=', and a pair
            // without '=' is skipped. Example: "?appid=x%20y&flag&lcid=3" gives appid "x y" and
            // lcid 3, and drops flag.
            var pairs = search.Split('&');
            JSONObject args = new JSONObject();
            foreach (var pair in pairs)
            {
                var nameValue = pair.Split(new char[] { '=' }, 2);
                if (nameValue.Length > 1)
                {
                    args.Put(nameValue[0], System.Web.HttpUtility.UrlDecode(nameValue[1]));
                }
            }
            var entryrole = args.GetValue("entryrole", "");
            var appid = args.GetValue("appid", "");
            var lcid = args.GetValue("lcid", 0);

            // A non-blank entryrole already on the packet wins; the URL value only fills a blank
            // one.
            if (string.IsNullOrWhiteSpace(sapp.entryrole))
            {
                sapp.entryrole = entryrole;
            }
            // appid works the other way round: the URL value wins, and the packet's appid is kept
            // only when the URL has none.
            if (string.IsNullOrWhiteSpace(appid))
            {
                appid = sapp.appid;
            }
            // lcid replaces the packet's value only when it is positive, so an absent or zero lcid
            // keeps the packet's.
            if (lcid>0)
            {

                sapp.lcid = lcid;
            }
            sapp.appid = appid;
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

                    // The user name and password come from configuration, not from the packet.
                    // OpenToken is the packet's own, because this strategy's init step does not
                    // rebuild it.
                    var loginInfo = new PluginLoginInfo()
                    {
                        AuthenticateType = AuthenticationType.Otherway,

                        ClientInfo = sapp.ClientInfo,
                        AcctID = sapp.dbid,

                        Username = KDConfiguration.Current.GetAppSettingItemValue("ThirdSysUserName"),//需与开盘演数据一致
                        PasswordIsEncrypted = false,
                        Password = KDConfiguration.Current.GetAppSettingItemValue("ThirdSysPassword"),//需与开盘演数据一致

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
                    // Login and home-page argument errors both end up here; the exception text
                    // plus stack trace becomes the message.
                    ret.ResultType = StartAppResultType.fail;
                    ret.FailureCallBackType = StartAppResultCallBackType.Default;

                    ret.Message = ex.Message + "\r\n" + ex.StackTrace;
                }
            }
        }
    }
}
