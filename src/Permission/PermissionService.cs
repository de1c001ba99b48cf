/*
 * Remote wrapper for permission data: item groups, object types, authorized items for roles,
 * authorized object types for an item, user types, function permission checks, and script text for
 * permission objects and items. Most calls go to PermissionInnerServiceHelper, while
 * AbtainUserType and FuncPermissionAuth go to PermissionServiceHelper. Every call passes the
 * session's application context.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Permission;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Permission
{
    public class PermissionService : KDBaseService
    {
        public PermissionService(KDServiceContext context)
            : base(context)
        {

        }


        public DynamicObjectCollection GetPermissionItemGroup()
        {
            return PermissionInnerServiceHelper.GetPermissionItemGroup(this.KDContext.Session.AppContext);
        }

        /// <summary>
        /// bFieldControl defaults to false and is forwarded with permissionScope unchanged.
        /// </summary>
        public IEnumerable<DynamicObject> GetObjectType(PermissionScope permissionScope, bool bFieldControl = false)
        {
            return PermissionInnerServiceHelper.GetObjectType(this.KDContext.Session.AppContext, permissionScope, bFieldControl);
        }

        /// <summary>
        /// roleids goes to the helper as given; this method does not check it for null or empty.
        /// </summary>
        public IEnumerable<DynamicObject> GetAuthorizePermissionItems(List<string> roleids)
        {
            return PermissionInnerServiceHelper.GetAuthorizePermissionItems(this.KDContext.Session.AppContext, roleids);
        }

        public List<BusinessObject> GetAuthorisedObjectTypes(string strPerItemId)
        {
            return PermissionInnerServiceHelper.GetAuthorisedObjectTypes(this.KDContext.Session.AppContext, strPerItemId);
        }

        /// <summary>
        /// 获取授权后的用户类型
        /// </summary>
        /// <returns></returns>
        public List<UserType> AbtainUserType()
        {
            return PermissionServiceHelper.AbtainUserType(this.KDContext.Session.AppContext);
        }

        /// <summary>
        /// The authorization runs under the session's application context for the listed business
        /// objects and one permission item id.
        /// </summary>
        public List<Kingdee.BOS.Core.Permission.PermissionAuthResult> FuncPermissionAuth(Context ctx, List<BusinessObject> lstBizObjects, string strPermissionItemId)
        {
            return PermissionServiceHelper.FuncPermissionAuth(this.KDContext.Session.AppContext, lstBizObjects, strPermissionItemId);
        }

        /// <summary>
        /// Returns the inner helper's script text for the given permission object id.
        /// </summary>
        public string GetPermissionObjectScript(string strPermissionObjectId)
        {
            return PermissionInnerServiceHelper.GetPermissionObjectScript(this.KDContext.Session.AppContext, strPermissionObjectId);
        }

        /// <summary>
        /// Returns the inner helper's script text for the given permission item id.
        /// </summary>
        public string GetPermissionItemScript(string strPermissionItemId)
        {
            return PermissionInnerServiceHelper.GetPermissionItemScript(this.KDContext.Session.AppContext, strPermissionItemId);
        }
    }
}
