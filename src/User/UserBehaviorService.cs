/*
 * Exposes one service call that hands a list of user behavior records to CloudAnalyseDataService,
 * which saves them under the current session's application context.
 */
using System.Collections.Generic;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.User
{
    public class UserBehaviorService : KDBaseService
    {
        public UserBehaviorService(KDServiceContext context) : base(context)
        { }

        public void SaveUserBehaviors(List<UserBehavior> behaviors)
        {
            CloudAnalyseDataService.SaveUserBehaviors(KDContext.Session.AppContext,behaviors);
        }
    }
}
