/*
 * Forwards menu creation for an account id to the helper with the session's application context.
 * CreateMenuWithServerUrl also passes a service site chosen by the caller.
 */
using System;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Core.Objects.WeiXin;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Mobile
{
    public class KDWeiboMenuService : KDBaseService
    {
        public KDWeiboMenuService(KDServiceContext context) : base(context)
        {
        }

        public KDWeiXinResult CreateMenu(string acctId)
        {
            return KDWeiboMenuServiceHelper.CreateMenu(base.KDContext.Session.AppContext, acctId);
        }

        /// <summary>
        /// serviceSite reaches the helper unchanged, alongside acctId.
        /// </summary>
        public KDWeiXinResult CreateMenuWithServerUrl(string acctId, string serviceSite)
        {
            return KDWeiboMenuServiceHelper.CreateMenuWithServerUrl(base.KDContext.Session.AppContext, acctId, serviceSite);
        }
    }

}
