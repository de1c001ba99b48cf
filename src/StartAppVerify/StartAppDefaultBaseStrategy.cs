using System;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.ServiceFacade.KDServiceFx;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify
{
    /// <summary>
    /// 调用入口：登录直达接口程序
    /// </summary>
    public class StartAppDefaultBaseStrategy : IStartAppDefaultLoginStrategyExt
    {
        /// <summary>
        /// 初始化协议解析参数 sapp
        /// </summary>
        /// <param name="sapp"></param>
        public virtual void initProtocolParameter(StartAppParameterProtocol sapp) { }

        /// <summary>
        /// 统一登录认证覆盖接口
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ret"></param>
        /// <param name="sapp"></param>
        /// <param name="DoLoginCore"></param>
        public virtual void VerifyLogin(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo> DoLoginCore) { }

        /// <summary>
        /// 统一登录认证覆盖接口扩展方法(异构专用接口，提供custargs回传)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ret"></param>
        /// <param name="sapp"></param>
        /// <param name="DoLoginCoreExt"></param>
        public virtual void VerifyLoginExt(KDServiceContext context, StartAppResult ret, StartAppParameterProtocol sapp, Action<KDServiceContext, StartAppResult, PluginLoginInfo, StartAppParameterProtocol> DoLoginCoreExt)
        {
            // The default adapts to VerifyLogin and passes null as the protocol argument, so a
            // subclass that overrides only VerifyLogin serves both entry points. The base
            // VerifyLogin is empty, so if neither is overridden the login delegate never runs and
            // ret is unchanged.
            VerifyLogin(context, ret, sapp, (ctx, sRet, spp) => DoLoginCoreExt(ctx, sRet, spp, null));
        }
    }
}
