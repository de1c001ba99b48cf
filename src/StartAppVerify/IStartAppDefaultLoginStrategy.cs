using System;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.ServiceFacade.KDServiceFx;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    /// <summary>
    /// Contract for one origin type's login: initProtocolParameter fills the packet first, then
    /// VerifyLogin logs in through the callback the plug-in supplies.
    /// </summary>
    public interface IStartAppDefaultLoginStrategy
    {
        void initProtocolParameter(StartAppParameterProtocol sapp);

        void VerifyLogin(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, Kingdee.BOS.Authentication.PluginLoginInfo> DoLoginCore);

    }
    /// <summary>
    /// When a strategy implements this, the plug-in calls VerifyLoginExt instead, and its callback
    /// also receives the packet.
    /// </summary>
    public interface IStartAppDefaultLoginStrategyExt : IStartAppDefaultLoginStrategy
    {
        void VerifyLoginExt(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, Kingdee.BOS.Authentication.PluginLoginInfo, StartAppParameterProtocol> DoLoginCoreExt);
    }

    /// <summary>The default app-start plug-in, which picks a login strategy by the packet's origin type.</summary>
    public interface IStartAppDefaultPlugin : IStartAppVerifyServicePlugin
    {
    }

    /// <summary>A strategy that sets the exit type of a failed start itself.</summary>
    public interface IExitTypeByStrategy
    {
    }
}
