/*
 * Saves per-user print settings and reads system parameters through the parameter helpers. Print
 * settings are stored under the session's user id, with separate keys for page setup and print
 * setup. Parameter reads use either the session context or a ctx passed by the caller, and
 * GetYSCDefaultLink reads a value from the current configuration.
 */
using System;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Exceptions;
using Kingdee.BOS.Core;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    public class ParameterService : KDBaseService
    {
        public ParameterService(KDServiceContext context) : base(context)
        {

        }

        /// <summary>
        /// The user id comes from the session, not from an argument. KeyConst.PRINTPAGESETTING_KEY
        /// keeps this value apart from SavePrintSetting's, and the trailing true is forwarded
        /// unchanged.
        /// </summary>
        public void SavePrintPageSetting(string businessObjectId, string sPrintPageSetting)
        {
            UserParamterServiceHelper.Save(this.KDContext.Session.AppContext,
                businessObjectId, this.KDContext.Session.AppContext.UserId,
                sPrintPageSetting, KeyConst.PRINTPAGESETTING_KEY, true);
        }

        /// <summary>
        /// Same as SavePrintPageSetting, but stored under KeyConst.PRINTSETTING_KEY.
        /// </summary>
        public void SavePrintSetting(string businessObjectId, string sPrintSetting)
        {
            UserParamterServiceHelper.Save(this.KDContext.Session.AppContext,
                businessObjectId, this.KDContext.Session.AppContext.UserId,
                sPrintSetting, KeyConst.PRINTSETTING_KEY, true);
        }


        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="orgId">组织内码</param>
        /// <param name="acctBookId">账簿内码</param>
        /// <param name="parameterObjId">系统参数表的标识</param>
        /// <returns></returns>
        public DynamicObject LoadSysParameter(long orgId, long acctBookId, string parameterObjId)
        {
            // The trailing 0l and true are fixed here and in LoadSysParameterWithCtx, so the two
            // methods load the same way and differ only in which context they use.
            return SystemParameterServiceHelper.Load(this.KDContext.Session.AppContext, orgId, acctBookId, parameterObjId, 0l, true);
        }

        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="ctx">指定调用方法传递的上下文</param>
        /// <param name="orgId">组织内码</param>
        /// <param name="acctBookId">账簿内码</param>
        /// <param name="parameterObjId">系统参数表的标识</param>
        /// <returns></returns>
        public DynamicObject LoadSysParameterWithCtx(Context ctx, long orgId, long acctBookId, string parameterObjId)
        {
            return SystemParameterServiceHelper.Load(ctx, orgId, acctBookId, parameterObjId, 0l, true);
        }

        /// <summary>
        /// 根据系统参数的标识及参数名称，获取系统的参数值
        /// </summary>
        /// <param name="ctx">上下文信息</param>
        /// <param name="orgId">组织</param>
        /// <param name="acctBookId">账簿</param>
        /// <param name="parameterObjId">系统参数的标识</param>
        /// <param name="parameterName">参数的名称</param>
        /// <param name="acctpolicyID">会计政策内码，可不传</param>
        /// <returns></returns>
        public object GetSysParamter(Context ctx, long orgId, long acctBookId, string parameterObjId, string parameterName,long acctpolicyID=0)
        {
            // acctpolicyID defaults to 0 and is forwarded as is, alongside the parameter name.
            return SystemParameterServiceHelper.GetParamter(ctx, orgId, acctBookId, parameterObjId, parameterName, acctpolicyID);
        }

        public string GetYSCDefaultLink()
        {
            // Read from the current configuration on each call; it does not depend on the session
            // or its database.
            return KDConfiguration.Current.YSCDefaultLink;
        }

    }
}
