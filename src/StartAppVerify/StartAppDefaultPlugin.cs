/*
 * Handles an app-start verify request. The base Verify(argsStr) runs first, and the packet is
 * parsed and handed to a login strategy only when that check reports NoLogin. Parsing reads the
 * custom-args value from the JSON, builds a V2 protocol object from it, attaches client info, and
 * lets the origin-type strategy fill in more fields. A DataString starting with "test" forces the
 * NameMaps strategy; otherwise a non-blank DataString picks the strategy by origin type.
 * Strategies that implement the Ext interface get the four-argument login callback, and the others
 * get the three-argument one.
 */
using System;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Core.Account;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    public class StartAppDefaultPlugin : StartAppVerifyServiceBase, IStartAppDefaultPlugin
    {
        /// <summary>
        /// 获取协议报文
        /// </summary>
        /// <param name="context"></param>
        /// <param name="argsStr"></param>
        /// <returns></returns>
        public virtual StartAppParameterProtocol GetProtocolParameter(KDServiceContext context, string argsStr)
        {
            // argsStr must be JSON. A missing custom-args key gives an empty opentoken string
            // instead of an exception.
            var json = JSONObject.Parse(argsStr);
            var opentoken = json.GetValue(C_CustomArgs, "");
            var sapp = new StartAppParameterProtocolV2(opentoken);
            sapp.ClientInfo = GetClientInfo(context, json);

            // Must run after ClientInfo is set, because the URL-based strategies read
            // ClientInfo.EntryPageUrl. An unknown origin type gets the base strategy's version.
            StartAppDefaultLoginStrategy.GetStrategy(sapp).initProtocolParameter(sapp);
            return sapp;
        }

        public override StartAppResult Verify(KDServiceContext context, string argsStr)
        {
            StartAppResult ret = Verify(argsStr);
            // Any other result from the base check is returned unchanged, and the packet is not
            // parsed.
            if (ret.ResultType == StartAppResultType.NoLogin)
            {
                var sapp = GetProtocolParameter(context, argsStr);

                bool isNext = !string.IsNullOrWhiteSpace(sapp.DataString);
                IStartAppDefaultLoginStrategy iStrategy = null;
                // Checked before isNext. A test DataString is never blank, so it never reaches the
                // origin-type branch.
                if (IsTestCustArgs(sapp.DataString))
                {
                    iStrategy = StartAppDefaultLoginStrategy.GetStrategy(StartAppDefaultLoginStrategy.C_KEY_NameMaps);
                    if (iStrategy is IStartAppDefaultLoginStrategyExt)
                    {
                        ((IStartAppDefaultLoginStrategyExt)iStrategy).VerifyLoginExt(context, ret, sapp, DoLoginCoreExt);
                    }
                    else
                    {
                        iStrategy.VerifyLogin(context, ret, sapp, DoLoginCore);
                    }
                }
                else if (isNext)
                {
                    iStrategy = StartAppDefaultLoginStrategy.GetStrategy(sapp);
                    if (iStrategy is IStartAppDefaultLoginStrategyExt)
                    {
                        ((IStartAppDefaultLoginStrategyExt)iStrategy).VerifyLoginExt(context, ret, sapp, DoLoginCoreExt);
                    }
                    else
                    {
                        iStrategy.VerifyLogin(context, ret, sapp, DoLoginCore);
                    }
                }
                // When DataString is blank, no strategy runs and iStrategy stays null, which
                // counts as unmarked. Strategies marked IExitTypeByStrategy keep the ExitType they
                // set themselves.
                if (iStrategy is IExitTypeByStrategy == false && ret.ResultType == StartAppResultType.fail)
                {
                    ret.ExitType = StartAppResultExitType.exit;
                }
            }
            return ret;
        }

        /// <summary>
        /// 以参数实现测试功能
        /// </summary>
        /// <param name="custArgs"></param>
        /// <returns></returns>
        protected bool IsTestCustArgs(string custArgs)
        {
            // Example: "  Test123" trims to "Test123" and matches because case is ignored;
            // "mytest" does not match.
            return !string.IsNullOrWhiteSpace(custArgs) && custArgs.Trim().StartsWith("test", StringComparison.OrdinalIgnoreCase);
        }
    }
}
