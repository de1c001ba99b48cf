/*
 * Exercises the permission, designer permission, organisation, user behaviour and workflow
 * signature services for user 7, with user 8 added as an admin-type user. The constructor links
 * user 7 to role R1, grants R1 VIEW on SAL_ORDER, and grants the unassigned role R2 EDIT on
 * PUR_ORDER. It also seeds object type permission rows whose columns, as the generated script
 * shows, are object type, permission object, scope and field control.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.ServiceFacade.ServicesStub.BaseData;
using Kingdee.BOS.ServiceFacade.ServicesStub.Permission;
using Kingdee.BOS.ServiceFacade.ServicesStub.User;
using Kingdee.BOS.ServiceFacade.ServicesStub.Workflow;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace Tests
{
    /// <summary>Permissions, organisations, behaviour records and workflow signatures of a logged-in user.</summary>
    public class PermissionServiceTests
    {
        private readonly Session session = new Session().LogIn(7, "ann");

        public PermissionServiceTests()
        {
            session.AddUser(7, "ann", "pw");
            // User 8 gets the Admin type and no role, and is used below for the checks run as that
            // user.
            session.AddUser(8, "root", "pw", "Admin");
            // BD_UNIT has scope 1 and the others 0; only SAL_ORDER has field control 1.
            session.Sql("INSERT INTO T_SEC_ROLEUSER (FROLEID, FUSERID) VALUES ('R1', 7)",
                "INSERT INTO T_SEC_ROLEPERMISSION VALUES ('R1', 'SAL_ORDER', 'VIEW'), ('R2', 'PUR_ORDER', 'EDIT')",
                "INSERT INTO T_SEC_OBJECTTYPEPERMISSION VALUES ('SAL_ORDER', 'P_SAL', 0, 1), ('PUR_ORDER', 'P_PUR', 0, 0), ('BD_UNIT', 'P_UNIT', 1, 0)");
        }

        [Fact]
        public void The_permission_catalogue_and_checks()
        {
            // The group and the item get localised rows under locale id 2052, read back through
            // the FNAME column and the item script.
            session.Sql("INSERT INTO T_SEC_PERMISSIONGROUP VALUES ('G1', '01')", "INSERT INTO T_SEC_PERMISSIONGROUP_L VALUES ('G1', 2052, '常用')",
                "INSERT INTO T_SEC_PERMISSIONITEM VALUES ('VIEW', 'V', 'G1')", "INSERT INTO T_SEC_PERMISSIONITEM_L VALUES ('VIEW', 2052, '查看')");
            var service = new PermissionService(session.KDContext);

            Assert.Equal("常用", service.GetPermissionItemGroup().Single()["FNAME"]);
            // Organization scope returns the two scope 0 rows; passing true also requires field
            // control, which leaves only SAL_ORDER.
            Assert.Equal(new[] { "PUR_ORDER", "SAL_ORDER" }, service.GetObjectType(PermissionScope.Organization).Select(o => (string)o["FOBJECTTYPEID"]));
            Assert.Equal(new[] { "SAL_ORDER" }, service.GetObjectType(PermissionScope.Organization, true).Select(o => (string)o["FOBJECTTYPEID"]));
            // Items are looked up by role id, so R2's EDIT comes back even though no user holds
            // R2.
            Assert.Equal(new[] { "EDIT" }, service.GetAuthorizePermissionItems(new List<string> { "R2" }).Select(o => (string)o["FPERMISSIONITEMID"]));
            // User 7 holds VIEW on SAL_ORDER through R1.
            Assert.Equal(new[] { "SAL_ORDER" }, service.GetAuthorisedObjectTypes("VIEW").Select(o => o.Id));
            Assert.Equal(UserType.Normal, service.AbtainUserType().Single());
            // An anonymous context object that runs the remote check as user 8 in the same
            // database; results come back in the order the objects were passed.
            var asRoot = new { DBId = session.Context.DBId, UserId = 8 };
            var checks = session.Call("Permission.PermissionService.FuncPermissionAuth", asRoot, new[] { new BusinessObject { Id = "SAL_ORDER" }, new BusinessObject { Id = "PUR_ORDER" } }, "VIEW");
            Assert.Equal(new[] { true, false }, checks.Select(c => (bool)c["Passed"]));
            // Trimmed before comparing, so only the statement itself must match, with all four
            // columns and the row's values.
            Assert.Equal("INSERT INTO T_SEC_OBJECTTYPEPERMISSION (FOBJECTTYPEID,FPERMISSIONOBJECTID,FSCOPE,FFIELDCONTROL) VALUES ('PUR_ORDER','P_PUR',0,0);", service.GetPermissionObjectScript("P_PUR").Trim());
            Assert.Contains("VALUES ('VIEW',2052,'查看');", service.GetPermissionItemScript("VIEW"));
        }

        [Fact]
        public void A_forms_function_permissions_in_the_designer()
        {
            var service = new DesignerPermissionService(session.KDContext);

            // Passes when at least one listed item is granted: user 7 has VIEW but not EDIT on
            // SAL_ORDER, and nothing on PUR_ORDER.
            Assert.True(service.CheckPermission("SAL_ORDER", new List<string> { "EDIT", "VIEW" }));
            Assert.False(service.CheckPermission("PUR_ORDER", new List<string> { "VIEW", "EDIT" }));
            Assert.Equal(new Dictionary<string, bool> { { "VIEW", true }, { "EDIT", false } }, service.CheckPermissions("SAL_ORDER", new List<string> { "VIEW", "EDIT" }));

            // Switching the context to user 8 changes the result for PUR_ORDER.
            session.Context.UserId = 8;
            Assert.True(service.CheckPermission("PUR_ORDER", new List<string> { "VIEW" }));
        }

        [Fact]
        public void Organisations_linked_by_a_business_relationship()
        {
            // Relation rows hold a type, a first org, a second org and a flag. Org 100 links to
            // 200 and 300 under type 1 and to 400 under type 2, and org 500 links to 100 under
            // type 1.
            session.Sql("INSERT INTO T_ORG_BIZRELATION VALUES (1, 100, 200, 1), (1, 100, 300, 0), (2, 100, 400, 1), (1, 500, 100, 1)");
            var service = new OrganizationService(session.KDContext);

            // The forward lookup for 100 under type 1 gives 200 and 300 as longs. A true fourth
            // argument keeps only the flagged 200, and false as the third argument looks the other
            // way, finding 500.
            Assert.Equal(new object[] { 200L, 300L }, service.GetOrgByBizRelationship(100, 1, true, false));
            Assert.Equal(new object[] { 200L }, service.GetOrgByBizRelationship(100, 1, true, true));
            Assert.Equal(new object[] { 500L }, service.GetOrgByBizRelationship(100, 1, false, false));
        }

        [Fact]
        public void The_clients_behaviour_records_are_saved_for_the_user()
        {
            // No user id is given; the saved rows take user 7 from the session, in the order
            // passed.
            new UserBehaviorService(session.KDContext).SaveUserBehaviors(new List<UserBehavior>
            {
                new UserBehavior { FormId = "SAL_ORDER", Operation = "Save", Time = "2026-12-13 10:00:00" },
                new UserBehavior { FormId = "SAL_ORDER", Operation = "Audit", Time = "2026-12-13 10:01:00" }
            });

            Assert.Equal("7:Save,7:Audit", session.Scalar("SELECT GROUP_CONCAT(FUSERID || ':' || FOPERATION) FROM T_BAS_USERBEHAVIOR"));
        }

        [Fact]
        public void The_electronic_signatures_of_a_bills_workflow()
        {
            // Bill 1 has two signatures, with the Approve row inserted before the earlier Submit
            // row; bill 2 has one.
            session.Sql("INSERT INTO T_WF_ESIGNATURE VALUES ('SAL_ORDER', '1', 'bob', 'Approve', '2026-12-13 11:00'), ('SAL_ORDER', '1', 'ann', 'Submit', '2026-12-13 10:00'), ('SAL_ORDER', '2', 'cid', 'Submit', '2026-12-13 09:00')");

            var signatures = new ProcInstService(session.KDContext).GetPrcESignaturesByBillId(session.Context, "SAL_ORDER", "1");

            // Bill 2's row is excluded, and bill 1's rows come back in time order, Submit before
            // Approve.
            Assert.Equal(new[] { "ann:Submit", "bob:Approve" }, signatures.Select(s => s.UserName + ":" + s.Action));
        }
    }
}
