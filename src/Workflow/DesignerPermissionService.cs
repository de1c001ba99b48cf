/*
 * Checks workflow designer users' function permissions on one form; each item is checked on its
 * own through PermissionServiceHelper with the session's application context.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Permission.Args;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Workflow
{
    public class DesignerPermissionService : KDBaseService
    {
        public DesignerPermissionService(KDServiceContext context)
            : base(context)
        {

        }

        /// <summary>
        /// Returns true as soon as any item passes and checks no further items; an empty list
        /// yields false.
        /// </summary>
        public bool CheckPermission(string formId, List<string> permissionItems)
        {
            bool isPermitted = false;
            foreach (string permissionItem in permissionItems)
            {
                PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(KDContext.Session.AppContext, new BusinessObject { Id = formId }, permissionItem);
                if (result.Passed)
                {
                    isPermitted = true;
                    break;
                }
            }
            return isPermitted;
        }

        /// <summary>
        /// Maps each item to its own pass result: for items A and B where only B passes, the result
        /// is {A: false, B: true}. A repeated item makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, bool> CheckPermissions(string formId, List<string> permissionItems)
        {
            Dictionary<string, bool> permissions = new Dictionary<string, bool>();
            foreach (string permissionItem in permissionItems)
            {
                PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(KDContext.Session.AppContext, new BusinessObject { Id = formId }, permissionItem);
                permissions.Add(permissionItem, result.Passed);
            }
            return permissions;
        }
    }
}
