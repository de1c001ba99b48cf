/*
 * Maps the origin-type string of a start packet to the login strategy that handles it, and falls
 * back to the base strategy when the string is blank or unknown. A static constructor fills one
 * shared table once per process, so every request gets the same strategy instances, and any state
 * a strategy keeps is shared across requests. The plug-in uses the packet-based lookup twice: once
 * while parsing, to run initProtocolParameter, and again while verifying, to run VerifyLogin. The
 * same origin type therefore selects the same object in both steps.
 */
using System;
using System.Collections.Generic;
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
    public static class StartAppDefaultLoginStrategy
    {
        public const string C_KEY_Default = "NULL";
        public const string C_KEY_SimplePassport = "SimPas";
        public const string C_KEY_YunZhiJia = "XT";
        public const string C_KEY_YunZhiJiaTeam = "XTTD";
        public const string C_KEY_NameMaps = "NameMaps";
        public const string C_KEY_KingdeeHub = "KDHUB";
        public const string C_KEY_ThirdSystem = "THDSYS";
        public const string C_KEY_CASAUTH = "CasAuth";

        /// <summary>
        /// Keys are compared ignoring case, so an origin type of "xt" finds the same entry as "XT".
        /// </summary>
        static Dictionary<string, IStartAppDefaultLoginStrategy> strategy = null;

        static StartAppDefaultLoginStrategy()
        {
            strategy = new Dictionary<string, IStartAppDefaultLoginStrategy>(StringComparer.OrdinalIgnoreCase);
            strategy[C_KEY_Default] = new StartAppDefaultBaseStrategy();
            strategy[C_KEY_SimplePassport] = new StartAppDefaultSimplePassportStrategy();
            strategy[C_KEY_YunZhiJia] = new StartAppDefaultYunZhiJiaStrategy();
            strategy[C_KEY_NameMaps] = new StartAppDefaultNameMapsStrategy();
            strategy[C_KEY_YunZhiJiaTeam] = new StartAppDefaultYunZhiJiaTeamStrategy();
            strategy[C_KEY_KingdeeHub] = new StartAppDefaultKingdeeHubStrategy();
            strategy[C_KEY_ThirdSystem] = new StartAppDefaultThirdSysLoginStrategy();
            strategy[C_KEY_CASAUTH] = new StartAppCASAuthStrategy();
        }

        /// <summary>
        /// Never returns null: a blank, whitespace or unregistered origintype gets the
        /// C_KEY_Default entry.
        /// </summary>
        public static IStartAppDefaultLoginStrategy GetStrategy(StartAppParameterProtocol sapp)
        {
            IStartAppDefaultLoginStrategy iResult = GetStrategy(sapp.origintype);
            if (iResult == null)
            {
                iResult = strategy[C_KEY_Default];
            }
            return iResult;
        }

        /// <summary>
        /// Returns null rather than the default for a blank or unregistered key, so callers that
        /// need a strategy must handle null, as the packet overload does.
        /// </summary>
        public static IStartAppDefaultLoginStrategy GetStrategy(string origintype)
        {
            IStartAppDefaultLoginStrategy iResult = null;
            if (string.IsNullOrWhiteSpace(origintype)) iResult = null;
            else if (!strategy.TryGetValue(origintype, out iResult))
            {
                iResult = null;
            }
            return iResult;
        }
    }
}
