/*
 * Provides a service call that reads a single configuration value by key.
 */
using System.Data;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Operation;
using Kingdee.BOS.ServiceFacade.KDServiceEntity.Operation;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.DbUpdate;
using Kingdee.BOS.ServiceHelper.Org;
using Kingdee.BOS.StandardLibrary.ObjectToEntityMapping;
using System.Web;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Resource;
using Kingdee.BOS;
using Kingdee.BOS.Metadata.EntityElement.Operation;
using Kingdee.BOS.Abstraction;
using Kingdee.BOS.Metadata.EntityElement;
using Kingdee.BOS.Config.YunZhiJia;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.JSON;
using System.Reflection.Emit;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    public class KdConfigService : KDBaseService
    {

        public KdConfigService(KDServiceContext context)
            : base(context)
        {

        }


        /// <summary>
        /// Returns whatever KDConfiguration holds for the key; unlike the other services it does
        /// not use the session context, so the result depends only on the key and the
        /// configuration.
        /// </summary>
        public string GetValue(string key)
        {
            return KDConfiguration.GetValue(key);
        }
    }
}
