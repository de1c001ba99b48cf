/*
 * Tests the network control service. Definitions and mutex pairs are seeded or created and read
 * back; then locks are taken per bill id through BeginNetCtrl and released by committing the
 * results. A lock held by a definition blocks that definition and its mutex partners on the same
 * bill id, but not other bills or unrelated definitions. The user id on the session context
 * decides whose locks CommitNetCtrlByUser releases.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.NetworkCtrl;
using Kingdee.BOS.ServiceFacade.ServicesStub.NetworkCtrl;
using Xunit;

namespace Tests
{
    /// <summary>Network-control definitions, their mutexes, and the locks they take on bills.</summary>
    public class NetworkCtrlServiceTests
    {
        /// <summary>
        /// Logged in as user 1, whose locks the last test commits.
        /// </summary>
        private readonly Session session = new Session().LogIn(1, "ann");
        private readonly NetworkCtrlService service;
        /// <summary>
        /// Only Id and Name are set; they match the seeded rows, which hold the form and the
        /// operation.
        /// </summary>
        private readonly NetworkCtrlObject save = new NetworkCtrlObject { Id = "SAVE", Name = "Save" };
        private readonly NetworkCtrlObject audit = new NetworkCtrlObject { Id = "AUDIT", Name = "Audit" };
        private readonly NetworkCtrlObject edit = new NetworkCtrlObject { Id = "EDIT", Name = "Edit" };

        public NetworkCtrlServiceTests()
        {
            // SAVE and AUDIT are type 0 on SAL_ORDER, and EDIT is type 1 on PUR_ORDER with a
            // one-space operation id. Mutex M1 pairs SAVE with AUDIT; EDIT has no mutex partner.
            session.Sql("INSERT INTO T_BAS_NETWORKCTRL VALUES ('SAVE', 'Save', 'SAL_ORDER', 0, 'Save'), ('AUDIT', 'Audit', 'SAL_ORDER', 0, 'Audit'), ('EDIT', 'Edit', 'PUR_ORDER', 1, ' ')",
                "INSERT INTO T_BAS_NETWORKCTRLMUTEX VALUES ('M1', 'SAVE', 'AUDIT')");
            service = new NetworkCtrlService(session.KDContext);
        }

        /// <summary>
        /// Flattens a definition for one-line comparison. The seeded EDIT row, for example, gives
        /// "EDIT|Edit|PUR_ORDER|Edit| ", which shows that type 1 reads back as Edit.
        /// </summary>
        private static string Text(NetworkCtrlObject n)
        {
            return string.Join("|", n.Id, n.Name, n.MetaObjectID, n.NetCtrlType, n.ObjectOperationID);
        }

        /// <summary>
        /// Only InterID is set, and the result is dropped, so a lock taken here cannot later be
        /// passed to CommitNetCtrl.
        /// </summary>
        private bool Begin(NetworkCtrlObject netCtrl, string interId)
        {
            return service.BeginNetCtrl(netCtrl, new NetWorkRunTimeParam { InterID = interId }).StartSuccess;
        }

        [Fact]
        public void Definitions_are_kept_found_listed_and_deleted()
        {
            // Created without an id; the service assigns one, which is checked below.
            NetworkCtrlObject submit = service.CreateNetCtrl(new NetworkCtrlObject { Name = "Submit", MetaObjectID = "SAL_ORDER", NetCtrlType = NetworkCtrlType.Edit, ObjectOperationID = "Submit" });
            submit.Name = "Submit order";
            service.UpdateNetCtrl(submit);

            Assert.False(string.IsNullOrEmpty(submit.Id));
            Assert.Equal(submit.Id + "|Submit order|SAL_ORDER|Edit|Submit", Text(service.GetNetCtrl(submit.Id)));
            Assert.Equal("EDIT|Edit|PUR_ORDER|Edit| ", Text(service.GetNetCtrlByObjectID("PUR_ORDER", NetworkCtrlType.Edit)));
            // The operation id narrows the match to the Audit definition. With type Edit the same
            // operation finds nothing, so the seeded type 0 corresponds to Operation.
            Assert.Equal("AUDIT", service.GetNetCtrlByObjectID("SAL_ORDER", NetworkCtrlType.Operation, "Audit").Id);
            Assert.Null(service.GetNetCtrlByObjectID("SAL_ORDER", NetworkCtrlType.Edit, "Audit"));
            // The list takes a raw filter condition, and an empty one returns all rows.
            Assert.Equal(new[] { "AUDIT", "SAVE" }, service.GetNetCtrlList("FTYPE=0").Select(n => n.Id));
            // Sorted in the test, because the order of the IDE list is not asserted.
            Assert.Equal(new[] { "Audit", "Save", "Submit order" }, service.GetNetCtrlList4IDE("SAL_ORDER").Select(n => n.Name).OrderBy(n => n));
            // Unknown ids are skipped.
            Assert.Equal(new[] { "EDIT" }, service.GetNetCtrlListByIds(new List<string> { "EDIT", "NONE" }).Select(n => n.Id));

            service.DelNetCtrl(new List<string> { submit.Id, "EDIT" });
            Assert.Equal(new[] { "AUDIT", "SAVE" }, service.GetNetCtrlList("").Select(n => n.Id));
        }

        [Fact]
        public void Mutexes_are_kept_found_listed_and_deleted()
        {
            // Created pairing SAVE with EDIT, then changed to AUDIT with EDIT before being read
            // back.
            NetworkCtrlMutexObject created = service.CreateNetCtrlMutex(new NetworkCtrlMutexObject { NetCtrlId1 = "SAVE", NetCtrlId2 = "EDIT" });
            List<NetworkCtrlMutexObject> batch = service.BatchCreateNetCtrlMutex(new List<NetworkCtrlMutexObject>
            {
                new NetworkCtrlMutexObject { Id = "M2", NetCtrlId1 = "AUDIT", NetCtrlId2 = "EDIT" }, new NetworkCtrlMutexObject { Id = "M3", NetCtrlId1 = "SAVE", NetCtrlId2 = "AUDIT" }
            });
            created.NetCtrlId1 = "AUDIT";
            service.UpdateNetCtrlMutex(created);

            Assert.False(string.IsNullOrEmpty(created.Id));
            // The batch keeps the ids it was given.
            Assert.Equal(new[] { "M2", "M3" }, batch.Select(m => m.Id));
            NetworkCtrlMutexObject read = service.GetNetCtrlMutex(created.Id);
            Assert.Equal("AUDIT-EDIT", read.NetCtrlId1 + "-" + read.NetCtrlId2);
            // After its update, the created mutex no longer pairs SAVE, so only M1 and M3 match
            // the filter.
            Assert.Equal(new[] { "M1", "M3" }, service.GetNetCtrlMutexList("FNETCTRLID1='SAVE'").Select(m => m.Id));
            Assert.Equal(new[] { "M2" }, service.GetNetCtrlMutexListByIds(new List<string> { "M2", "NONE" }).Select(m => m.Id));

            // Deleting mutexes leaves all three definitions in place, as the last assertion
            // checks.
            service.DelNetCtrlMutex(new List<string> { created.Id, "M2", "M3" });
            Assert.Equal(new[] { "M1" }, service.GetNetCtrlMutexList("").Select(m => m.Id));
            Assert.Equal(3, service.GetNetCtrlList("").Count);
        }

        [Fact]
        public void A_lock_blocks_the_bill_for_its_definition_and_mutex_partners_until_committed()
        {
            NetworkCtrlResult first = service.BeginNetCtrl(save, new NetWorkRunTimeParam { InterID = "100" });
            Assert.True(first.StartSuccess);

            // AUDIT on bill 100 is blocked through mutex M1, and the message names the definition
            // that holds the lock.
            NetworkCtrlResult blocked = service.BeginNetCtrl(audit, new NetWorkRunTimeParam { InterID = "100", OperationDesc = "Auditing" });
            Assert.False(blocked.StartSuccess);
            Assert.Contains("Save", blocked.Message);
            // The same definition on the same bill is blocked too, while another bill id, or EDIT
            // (which has no mutex with SAVE), succeeds.
            Assert.False(Begin(save, "100"));
            Assert.True(Begin(save, "200"));
            Assert.True(Begin(edit, "100"));

            Assert.True(service.CommitNetCtrl(first));
            // A result can be committed once; a second commit returns false.
            Assert.False(service.CommitNetCtrl(first));
            Assert.True(Begin(audit, "100"));

            // Bill 200 is still locked by SAVE from above, so its entry fails while 300 and 400
            // succeed, with results in input order.
            List<NetworkCtrlResult> batch = service.BatchBeginNetCtrl(save, new[] { "300", "200", "400" }.Select(id => new NetWorkRunTimeParam { InterID = id }).ToList());
            Assert.Equal(new[] { true, false, true }, batch.Select(r => r.StartSuccess));
            Assert.False(Begin(save, "300"));
            // Only the successful results are committed, which frees bills 300 and 400.
            Assert.True(service.BatchCommitNetCtrl(batch.Where(r => r.StartSuccess).ToList()));
            Assert.True(Begin(save, "300"));
            Assert.True(Begin(save, "400"));
        }

        [Fact]
        public void Committing_by_user_releases_only_the_users_locks()
        {
            Assert.True(Begin(save, "1"));
            Assert.True(Begin(audit, "2"));
            // User 2 takes SAVE on bill 3; the service reads the user id from the context at call
            // time.
            session.Context.UserId = 2;
            Assert.True(Begin(save, "3"));
            session.Context.UserId = 1;

            // Releases user 1's SAVE on bill 1 and AUDIT on bill 2. SAVE on bill 2 then succeeds
            // because its mutex partner's lock is gone, while user 2's lock on bill 3 still
            // blocks.
            service.CommitNetCtrlByUser();

            Assert.True(Begin(save, "1"));
            Assert.True(Begin(save, "2"));
            Assert.False(Begin(save, "3"));
        }
    }
}
