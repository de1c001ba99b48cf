/*
 * Checks the database helper service: whether tables exist, unique temporary table names and their
 * removal, and bulk inserts that take effect as one unit.
 */
using System.Data;
using Kingdee.BOS.ServiceFacade.ServicesStub.DB;
using Xunit;

namespace Tests
{
    public class DBServiceTests
    {
        private readonly Session session = new Session();
        private readonly DBService service;

        public DBServiceTests()
        {
            service = new DBService(session.KDContext);
        }

        [Fact]
        public void Whether_a_table_exists()
        {
            // A lower-case name is found, and a table that was never created is not.
            Assert.True(service.IsExistTable("t_sec_role"));
            Assert.False(service.IsExistTable("T_NONE"));
        }

        [Fact]
        public void A_temporary_table_name_is_new_and_its_table_is_dropped()
        {
            string name = service.CreateTemporaryTableName(session.Context);
            Assert.NotEqual(name, service.CreateTemporaryTableName(session.Context));
            session.Sql("CREATE TABLE " + name + " (A)");

            // Dropping a list that includes a table never created still reports true, and the real
            // table is gone afterwards.
            Assert.True(service.DeleteTemporaryTableName(session.Context, new[] { name, "T_NEVER_MADE" }));

            Assert.False(service.IsExistTable(name));
        }

        [Fact]
        public void A_bulk_insert_writes_every_row_or_none()
        {
            var rows = new DataTable();
            rows.Columns.Add("ID");
            rows.Columns.Add("NAME");
            rows.Rows.Add("1", "one");
            rows.Rows.Add("2", "two");

            // The first call creates TMP1 from its second SQL and inserts both rows, binding @ID
            // and @NAME from the columns of the same names.
            service.BulkInserts(session.Context, "INSERT INTO TMP1 (ID, NAME) VALUES (@ID, @NAME)", "CREATE TABLE TMP1 (ID PRIMARY KEY, NAME)", rows);
            rows.Rows.Add("3", "three");
            // The second call, with no create SQL, repeats keys 1 and 2, so it throws; row 3 is
            // not kept either, which leaves one,two.
            Assert.ThrowsAny<System.Exception>(() => service.BulkInserts(session.Context, "INSERT INTO TMP1 (ID, NAME) VALUES (@ID, @NAME)", "", rows));

            Assert.Equal("one,two", session.Scalar("SELECT GROUP_CONCAT(NAME) FROM TMP1"));
        }
    }
}
