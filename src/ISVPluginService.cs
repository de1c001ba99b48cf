/*
 * Offers one service call that asks PlugInLoader to reload plugins while the application runs, and
 * reports the outcome as a ResultInfo instead of letting an exception reach the caller.
 */
using System;
using System.Data.SqlClient;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.CheckUpdVer.DbCheck;
using Kingdee.BOS.CheckUpdVer.DbCheck.DbUpdate;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper.DbUpdate;
using Kingdee.BOS.Util;
using UpdateDBScheme = Kingdee.BOS.ServiceHelper.DbUpdate.UpdateDBScheme;
using Kingdee.BOS.DBUpdate.Model;
using Kingdee.BOS.Metadata.FormElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.ServiceHelper.WorkFlow.Task;
using Kingdee.BOS.DBUpdate.Common;
using Kingdee.BOS.DBUpdate.OrmReview.Kernel;
using Kingdee.BOS.DBUpdate.OrgRelationSchemeRebuild;
using Kingdee.BOS.Metadata.EntityElement;
using Kingdee.BOS.ServiceHelper.WorkFlow.Task;
using Kingdee.BOS.StandardLibrary.ObjectToEntityMapping;
using Kingdee.BOS.CheckUpdVer;
using Kingdee.BOS.ISVPlugIn;
using Kingdee.BOS.BusinessEntity;
using ResultInfo = Kingdee.BOS.BusinessEntity.ResultInfo;
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper.EntryService;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    public class ISVPluginService : KDBaseService
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="context"></param>
        public ISVPluginService(KDServiceContext context)
            : base(context)
        {

        }

        /// <summary>
        /// 更新Plugins
        /// </summary>
        public ResultInfo UpdatePlugins()
        {
            // The result starts as successful with an empty message; only the catch below changes
            // it.
            ResultInfo result = new ResultInfo(string.Empty, true);
            try
            {
                // Any exception thrown by the hot update is caught here, so the caller learns of a
                // failure only through the returned flag and message.
                PlugInLoader.UpdatePluginByHot();
            }
            catch (Exception ex)
            {
                result.Successful = false;
                // Only the exception message is returned; the stack trace is dropped.
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
