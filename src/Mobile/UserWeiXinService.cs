/*
 * Remote wrapper that lists or fetches official accounts and creates or deletes an account's
 * menus. Every call is forwarded to the helper with the session's application context.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Objects.WeiXin;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Mobile
{
    public class UserWeiXinService : KDBaseService
    {
        public UserWeiXinService(KDServiceContext context) : base(context)
        {
        }

        public List<WeiXinOfficialAccount> GetWXOfficialAccounts()
        {
            return UserWeiXinServiceHelper.GetWXOfficialAccounts(this.KDContext.Session.AppContext);
        }

        public WeiXinOfficialAccount GetWXOfficialAccountSingle(string AcctID)
        {
            return UserWeiXinServiceHelper.GetWXOfficialAccountSingle(this.KDContext.Session.AppContext, AcctID);
        }

        /// <summary>
        /// The account object, which GetWXOfficialAccounts or GetWXOfficialAccountSingle can
        /// supply, goes to the helper with agentId unchanged.
        /// </summary>
        public KDWeiXinResult CreateMenu(WeiXinOfficialAccount account, int agentId)
        {
            return UserWeiXinServiceHelper.CreateMenu(this.KDContext.Session.AppContext, account,agentId);
        }

        /// <summary>
        /// Removes the menus for the given account and agent id; it is the counterpart of
        /// CreateMenu.
        /// </summary>
        public KDWeiXinResult DeleteAllMenus(WeiXinOfficialAccount account, int agentId)
        {
            return UserWeiXinServiceHelper.DeleteAllMenus(this.KDContext.Session.AppContext, account,agentId);
        }
    }
}
