// Stand-in for the host platform: users' types, organisations and permissions, user parameters, behaviour
// records, workflow signatures and the mobile statistics, from tables of the data centre's database (the
// statistics server's records go to the management centre's database; nothing leaves the machine).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Kingdee.BOS.BusinessEntity.Organizations;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;
using Organization = Kingdee.BOS.Core.Permission.Organization;

namespace Kingdee.BOS.Core.Permission
{
    public enum UserType
    {
        Normal,
        Admin
    }

    /// <summary>Which object types a permission list covers: FSCOPE of T_SEC_OBJECTTYPEPERMISSION.</summary>
    public enum PermissionScope
    {
        Organization,
        Global
    }

    public class BusinessObject
    {
        public string Id { get; set; }

        /// <summary>1 when the object is under permission control.</summary>
        public int PermissionControl { get; set; }
    }

    public class PermissionAuthResult
    {
        public string Id { get; set; }

        public bool Passed { get; set; }
    }

    public class Organization
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public List<long> FunctionIds { get; set; }

        public string AcctOrgType { get; set; }
    }
}

namespace Kingdee.BOS.BusinessEntity.Organizations
{
    public class Organization
    {
        public long Id { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        /// <summary>The organisation's function ids, separated by commas.</summary>
        public string OrgFunctions { get; set; }

        public string AcctOrgType { get; set; }
    }
}

namespace Kingdee.BOS.Core.NotePrint
{
    public class ESignatureInfo
    {
        public string UserName { get; set; }

        public string Action { get; set; }

        public string SignTime { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class PermissionServiceHelper
    {
        /// <summary>The user's type (FUSERTYPE of T_SEC_USER); a user the data centre does not know is Normal.</summary>
        public static List<UserType> AbtainUserType(Context ctx)
        {
            object type = HostDb.Query(ctx, "SELECT FUSERTYPE FROM T_SEC_USER WHERE FUSERID=@user", User(ctx)).Rows.Cast<DataRow>().Select(r => r[0]).FirstOrDefault();
            return new List<UserType> { type == null ? UserType.Normal : (UserType)Enum.Parse(typeof(UserType), Convert.ToString(type)) };
        }

        public static List<Organization> GetUserOrg(Context ctx)
        {
            return HostDb.Query(ctx, "SELECT o.FORGID, n.FNAME, o.FORGFUNCTIONS, o.FACCTORGTYPE FROM T_SEC_USERORG u INNER JOIN T_ORG_ORGANIZATIONS o ON u.FORGID=o.FORGID"
                    + " LEFT JOIN T_ORG_ORGANIZATIONS_L n ON o.FORGID=n.FORGID AND n.FLOCALEID=@lcid WHERE u.FUSERID=@user ORDER BY o.FNUMBER", User(ctx)).Rows.Cast<DataRow>()
                .Select(r => new Organization
                {
                    Id = Convert.ToInt64(r[0]),
                    Name = Convert.ToString(r[1]),
                    FunctionIds = OrganizationServiceHelper.Functions(Convert.ToString(r[2])),
                    AcctOrgType = Convert.ToString(r[3])
                }).ToList();
        }

        /// <summary>An admin holds every permission; another user holds those that a role of theirs grants on the object.</summary>
        public static PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            bool passed = AbtainUserType(ctx)[0] == UserType.Admin || HostDb.Query(ctx,
                "SELECT 1 FROM T_SEC_ROLEUSER u INNER JOIN T_SEC_ROLEPERMISSION p ON u.FROLEID=p.FROLEID WHERE u.FUSERID=@user AND p.FOBJECTTYPEID=@object AND p.FPERMISSIONITEMID=@item",
                User(ctx).Concat(new[] { new SqlParam("@object", KDDbType.String, businessObject.Id), new SqlParam("@item", KDDbType.String, permissionItemId) })).Rows.Count > 0;
            return new PermissionAuthResult { Id = businessObject.Id, Passed = passed };
        }

        public static List<PermissionAuthResult> FuncPermissionAuth(Context ctx, List<BusinessObject> businessObjects, string permissionItemId)
        {
            return businessObjects.Select(o => FuncPermissionAuth(ctx, o, permissionItemId)).ToList();
        }

        /// <summary>Whether the form's operations are under permission control, and its permission object (FPERMISSIONOBJECTID).</summary>
        public static Tuple<bool, string> BizObjectSupportPermissionControl(Context ctx, string formId)
        {
            Form form = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo.GetForm();
            string permissionObject = HostDb.Query(ctx, "SELECT FPERMISSIONOBJECTID FROM T_SEC_OBJECTTYPEPERMISSION WHERE FOBJECTTYPEID=@form",
                new[] { new SqlParam("@form", KDDbType.String, formId) }).Rows.Cast<DataRow>().Select(r => r[0] as string).FirstOrDefault();
            return Tuple.Create(form != null && form.SupportPermissionControl == 1, permissionObject ?? "");
        }

        /// <summary>The organisations in which a role of the user grants the item on the object (an admin: every organisation).</summary>
        public static List<long> GetPermissionOrg(Context ctx, BusinessObject businessObject, string permissionItemId)
        {
            string sql = AbtainUserType(ctx)[0] == UserType.Admin ? "SELECT FORGID FROM T_ORG_ORGANIZATIONS ORDER BY FORGID"
                : "SELECT DISTINCT u.FORGID FROM T_SEC_ROLEUSER u INNER JOIN T_SEC_ROLEPERMISSION p ON u.FROLEID=p.FROLEID"
                  + " WHERE u.FUSERID=@user AND p.FOBJECTTYPEID=@object AND p.FPERMISSIONITEMID=@item AND u.FORGID IS NOT NULL ORDER BY u.FORGID";
            return HostDb.Query(ctx, sql, User(ctx).Concat(new[] { new SqlParam("@object", KDDbType.String, businessObject.Id), new SqlParam("@item", KDDbType.String, permissionItemId) }))
                .Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToList();
        }

        internal static SqlParam[] User(Context ctx)
        {
            return new[] { new SqlParam("@user", KDDbType.String, ctx.UserId), new SqlParam("@lcid", KDDbType.String, (ctx.UserLocale ?? System.Globalization.CultureInfo.CurrentCulture).LCID) };
        }
    }

    /// <summary>The permission catalogue: groups and items (T_SEC_PERMISSIONGROUP, T_SEC_PERMISSIONITEM), the object types under control, and the roles' grants.</summary>
    public static class PermissionInnerServiceHelper
    {
        /// <summary>The check of the licensed number of users before a page loads. The stand-in has no licence to check: it always refuses.</summary>
        public static void LicControl(Context ctx, Core.DynamicForm.DynamicFormOpenParameter openParameter)
        {
            throw new KDException("LicenseControl", "No licence: the stand-in's check of the licensed number of users refuses every page.");
        }

        public static DynamicObjectCollection GetPermissionItemGroup(Context ctx)
        {
            return HostDb.QueryObjects(ctx, "SELECT g.FGROUPID, g.FNUMBER, n.FNAME FROM T_SEC_PERMISSIONGROUP g LEFT JOIN T_SEC_PERMISSIONGROUP_L n ON g.FGROUPID=n.FGROUPID AND n.FLOCALEID=@lcid ORDER BY g.FNUMBER",
                PermissionServiceHelper.User(ctx));
        }

        public static IEnumerable<DynamicObject> GetObjectType(Context ctx, PermissionScope permissionScope, bool bFieldControl)
        {
            return HostDb.QueryObjects(ctx, "SELECT p.FOBJECTTYPEID, n.FNAME FROM T_SEC_OBJECTTYPEPERMISSION p LEFT JOIN T_META_OBJECTTYPE_L n ON p.FOBJECTTYPEID=n.FID AND n.FLOCALEID=@lcid"
                + " WHERE p.FSCOPE=@scope AND (@field=0 OR p.FFIELDCONTROL=1) ORDER BY p.FOBJECTTYPEID", PermissionServiceHelper.User(ctx).Concat(new[]
                {
                    new SqlParam("@scope", KDDbType.String, (int)permissionScope), new SqlParam("@field", KDDbType.String, bFieldControl ? 1 : 0)
                }));
        }

        public static IEnumerable<DynamicObject> GetAuthorizePermissionItems(Context ctx, List<string> roleIds)
        {
            List<SqlParam> roles = roleIds.Select((r, i) => new SqlParam("@r" + i, KDDbType.String, r)).ToList();
            return HostDb.QueryObjects(ctx, "SELECT FROLEID, FOBJECTTYPEID, FPERMISSIONITEMID FROM T_SEC_ROLEPERMISSION WHERE FROLEID IN ("
                + string.Join(",", roles.Select(r => r.Name).DefaultIfEmpty("NULL")) + ") ORDER BY FROLEID, FOBJECTTYPEID, FPERMISSIONITEMID", roles);
        }

        /// <summary>The object types under control on which the user holds the item.</summary>
        public static List<BusinessObject> GetAuthorisedObjectTypes(Context ctx, string strPerItemId)
        {
            return HostDb.Query(ctx, "SELECT DISTINCT FOBJECTTYPEID FROM T_SEC_OBJECTTYPEPERMISSION ORDER BY 1").Rows.Cast<DataRow>()
                .Select(r => new BusinessObject { Id = Convert.ToString(r[0]) })
                .Where(o => PermissionServiceHelper.FuncPermissionAuth(ctx, o, strPerItemId).Passed).ToList();
        }

        /// <summary>Grants the role each item whose status is "1" on the object type, and takes the others away.</summary>
        public static void ImportFuncPermissionData(Context ctx, string roleId, string objectTypeId, Dictionary<string, string> permissionStatus)
        {
            foreach (var item in permissionStatus)
            {
                var values = new[]
                {
                    new SqlParam("@role", KDDbType.String, roleId), new SqlParam("@object", KDDbType.String, objectTypeId), new SqlParam("@item", KDDbType.String, item.Key)
                };
                HostDb.Execute(ctx, "DELETE FROM T_SEC_ROLEPERMISSION WHERE FROLEID=@role AND FOBJECTTYPEID=@object AND FPERMISSIONITEMID=@item", values);
                if (item.Value == "1")
                {
                    HostDb.Execute(ctx, "INSERT INTO T_SEC_ROLEPERMISSION (FROLEID, FOBJECTTYPEID, FPERMISSIONITEMID) VALUES (@role, @object, @item)", values);
                }
            }
        }

        public static string GetPermissionObjectScript(Context ctx, string strPermissionObjectId)
        {
            return SQLScriptServiceHelper.InsertScript(ctx, "T_SEC_OBJECTTYPEPERMISSION", "FPERMISSIONOBJECTID", strPermissionObjectId);
        }

        public static string GetPermissionItemScript(Context ctx, string strPermissionItemId)
        {
            return SQLScriptServiceHelper.InsertScript(ctx, "T_SEC_PERMISSIONITEM", "FITEMID", strPermissionItemId)
                + SQLScriptServiceHelper.InsertScript(ctx, "T_SEC_PERMISSIONITEM_L", "FITEMID", strPermissionItemId);
        }
    }

    public static class OrganizationServiceHelper
    {
        public static BusinessEntity.Organizations.Organization ReadOrgInfoByOrgId(Context ctx, long orgId)
        {
            return HostDb.Query(ctx, "SELECT o.FORGID, o.FNUMBER, n.FNAME, o.FORGFUNCTIONS, o.FACCTORGTYPE FROM T_ORG_ORGANIZATIONS o LEFT JOIN T_ORG_ORGANIZATIONS_L n"
                    + " ON o.FORGID=n.FORGID AND n.FLOCALEID=@lcid WHERE o.FORGID=@org", PermissionServiceHelper.User(ctx).Concat(new[] { new SqlParam("@org", KDDbType.String, orgId) }))
                .Rows.Cast<DataRow>().Select(r => new BusinessEntity.Organizations.Organization
                {
                    Id = Convert.ToInt64(r[0]),
                    Number = Convert.ToString(r[1]),
                    Name = Convert.ToString(r[2]),
                    OrgFunctions = Convert.ToString(r[3]),
                    AcctOrgType = Convert.ToString(r[4])
                }).FirstOrDefault();
        }

        /// <summary>The organisations that a relationship of the type links to the source (isPositive) or from it.</summary>
        public static object[] GetOrgByBizRelationship(Context ctx, long sourceOrgId, long bizRelationshipTypeId, bool isPositive, bool isOnlyDefault)
        {
            string from = isPositive ? "FSOURCEORGID" : "FTARGETORGID", to = isPositive ? "FTARGETORGID" : "FSOURCEORGID";
            return HostDb.Query(ctx, string.Format("SELECT {0} FROM T_ORG_BIZRELATION WHERE {1}=@org AND FRELATIONTYPEID=@type AND (@default=0 OR FISDEFAULT=1) ORDER BY {0}", to, from), new[]
            {
                new SqlParam("@org", KDDbType.String, sourceOrgId), new SqlParam("@type", KDDbType.String, bizRelationshipTypeId),
                new SqlParam("@default", KDDbType.String, isOnlyDefault ? 1 : 0)
            }).Rows.Cast<DataRow>().Select(r => (object)Convert.ToInt64(r[0])).ToArray();
        }

        internal static List<long> Functions(string functions)
        {
            return functions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => Convert.ToInt64(f)).ToList();
        }
    }

    /// <summary>A user's own parameters (T_BAS_USERPARAMETER), such as the organisation of the last login.</summary>
    public static class UserParamterServiceHelper
    {
        public static string Load(Context ctx, string key, long userId, string defaultValue)
        {
            object value = HostDb.Query(ctx, "SELECT FVALUE FROM T_BAS_USERPARAMETER WHERE FUSERID=@user AND FKEY=@key",
                new[] { new SqlParam("@user", KDDbType.String, userId), new SqlParam("@key", KDDbType.String, key) }).Rows.Cast<DataRow>().Select(r => r[0]).FirstOrDefault();
            return value == null ? defaultValue : Convert.ToString(value);
        }

        /// <summary>Keeps the user's value of the key for the form.</summary>
        public static void Save(Context ctx, string formId, long userId, string value, string key, bool isShared)
        {
            var values = new[]
            {
                new SqlParam("@user", KDDbType.String, userId), new SqlParam("@key", KDDbType.String, key),
                new SqlParam("@form", KDDbType.String, formId), new SqlParam("@value", KDDbType.String, value)
            };
            HostDb.Execute(ctx, "DELETE FROM T_BAS_USERPARAMETER WHERE FUSERID=@user AND FKEY=@key AND FFORMID=@form", values);
            HostDb.Execute(ctx, "INSERT INTO T_BAS_USERPARAMETER (FUSERID, FKEY, FVALUE, FFORMID) VALUES (@user, @key, @value, @form)", values);
        }
    }

    /// <summary>The cloud analysis of client behaviour: the stand-in keeps the records in T_BAS_USERBEHAVIOR.</summary>
    public static class CloudAnalyseDataService
    {
        public static void SaveUserBehaviors(Context ctx, List<UserBehavior> behaviors)
        {
            foreach (UserBehavior behavior in behaviors)
            {
                HostDb.Execute(ctx, "INSERT INTO T_BAS_USERBEHAVIOR (FUSERID, FFORMID, FOPERATION, FTIME) VALUES (@user, @form, @operation, @time)", new[]
                {
                    new SqlParam("@user", KDDbType.String, ctx.UserId), new SqlParam("@form", KDDbType.String, behavior.FormId),
                    new SqlParam("@operation", KDDbType.String, behavior.Operation), new SqlParam("@time", KDDbType.String, behavior.Time)
                });
            }
        }
    }

    public class UserBehavior
    {
        public string FormId { get; set; }

        public string Operation { get; set; }

        public string Time { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.ServiceHelper
{
    public static class ProcManageServiceHelper
    {
        /// <summary>The electronic signatures (T_WF_ESIGNATURE) that the bill's workflow collected, in signing order.</summary>
        public static List<ESignatureInfo> GetPrcESignaturesByBillId(Context ctx, string formId, string billId)
        {
            return HostDb.Query(ctx, "SELECT FUSERNAME, FACTION, FSIGNTIME FROM T_WF_ESIGNATURE WHERE FFORMID=@form AND FBILLID=@bill ORDER BY FSIGNTIME",
                    new[] { new SqlParam("@form", KDDbType.String, formId), new SqlParam("@bill", KDDbType.String, billId) }).Rows.Cast<DataRow>()
                .Select(r => new ESignatureInfo { UserName = Convert.ToString(r[0]), Action = Convert.ToString(r[1]), SignTime = Convert.ToString(r[2]) }).ToList();
        }
    }
}

namespace Kingdee.BOS.Mobile.ServiceHelper
{
    public static class MobileServiceHelper
    {
        /// <summary>The form the user's mobile app opens on: the user's parameter MobileCoreConsole.</summary>
        public static string GetMobileUserCoreConsole(Context ctx)
        {
            return UserParamterServiceHelper.Load(ctx, "MobileCoreConsole", ctx.UserId, "");
        }
    }
}

namespace Kingdee.BOS.Core.Objects.Stat
{
    /// <summary>The mobile statistics. Their server is a stand-in: the records go to T_BAS_MOBILESTAT of the management centre.</summary>
    public static class KDMobileStatUtils
    {
        public static string GetLocalAddressIP()
        {
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? IPAddress.Loopback).ToString();
        }

        public static void SendLoginStatData(JSONObject data)
        {
            HostDb.Execute(DataCenterService.GetManagementDataCenterContext(""), "INSERT INTO T_BAS_MOBILESTAT (FUSERNAME, FDATA) VALUES (@user, @data)",
                new[] { new SqlParam("@user", KDDbType.String, data["UserName"]), new SqlParam("@data", KDDbType.String, JsonConvert.SerializeObject(data)) });
        }
    }
}
