/*
 * Runs queries for callers by adding the session's application context to a query builder
 * parameter. Results come back as a query object, a dynamic object collection or a DataTable. The
 * optional SQL parameter list is passed on unchanged, null included.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System.Data;
namespace Kingdee.BOS.ServiceFacade.ServicesStub.BusinessData
{
    public class QueryService : KDBaseService
    {
        public QueryService(KDServiceContext context)
            : base(context)
        { 
        }

        public QueryObject GetQueryObject(QueryBuilderParemeter para)
        {
            return QueryServiceHelper.GetQueryObject(this.KDContext.Session.AppContext, para);
        }

        public DynamicObjectCollection GetDynamicObjectCollection(QueryBuilderParemeter para, List<Kingdee.BOS.SqlParam> paramList = null)
        {
            return QueryServiceHelper.GetDynamicObjectCollection(this.KDContext.Session.AppContext, para, paramList);
        }

        public DataTable GetDataTable(QueryBuilderParemeter para, List<Kingdee.BOS.SqlParam> paramList = null)
        {
            return QueryServiceHelper.GetDataTable(this.KDContext.Session.AppContext, para, paramList);
        }
    }
}
