// Stand-in for the host platform: DBServiceHelper, which runs the SQL it is given on the data centre's
// database (see Database.cs), with its parameters bound.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{
    public static class DBServiceHelper
    {
        public static int Execute(Context ctx, string sql, List<SqlParam> paramList = null)
        {
            return HostDb.Execute(ctx, sql, paramList);
        }

        /// <summary>A reader over the query's rows (read whole, so the connection is closed at once).</summary>
        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> paramList)
        {
            return HostDb.Query(ctx, sql, paramList).CreateDataReader();
        }

        public static DataSet ExecuteDataSet(Context ctx, string sql)
        {
            return HostDb.QuerySet(ctx, sql);
        }

        /// <summary>The rows of a query; the stand-in builds every row from its columns, whatever type or column types are asked for.</summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object dataEntityType = null, object columnTypes = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList)
        {
            return HostDb.QueryObjects(ctx, sql, paramList);
        }

        /// <summary>The next values of the named counter.</summary>
        public static int[] GetSequenceInt32(Context ctx, string key, int count)
        {
            var values = new[] { new SqlParam("@key", KDDbType.String, key), new SqlParam("@count", KDDbType.String, count) };
            using (var connection = HostDb.Open(ctx))
            using (var transaction = connection.BeginTransaction())
            {
                HostDb.Command(connection, "INSERT OR IGNORE INTO T_BAS_SEQUENCE (FKEY, FVALUE) VALUES (@key, 0)", values).ExecuteNonQuery();
                HostDb.Command(connection, "UPDATE T_BAS_SEQUENCE SET FVALUE=FVALUE+@count WHERE FKEY=@key", values).ExecuteNonQuery();
                int last = Convert.ToInt32(HostDb.Command(connection, "SELECT FVALUE FROM T_BAS_SEQUENCE WHERE FKEY=@key", values).ExecuteScalar());
                transaction.Commit();
                return Enumerable.Range(last - count + 1, count).ToArray();
            }
        }

        public static bool IsExistTable(Context ctx, string tableName)
        {
            return HostDb.Query(ctx, "SELECT name FROM sqlite_master WHERE type='table' AND name=@name COLLATE NOCASE",
                new[] { new SqlParam("@name", KDDbType.String, tableName) }).Rows.Count > 0;
        }

        /// <summary>A new, unused table name for the caller's temporary table.</summary>
        public static string CreateTemporaryTableName(Context ctx)
        {
            return "TMP" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
        }

        /// <summary>Drops the temporary tables that exist.</summary>
        public static bool DeleteTemporaryTableName(Context ctx, string[] tableNames)
        {
            foreach (string name in tableNames.Where(n => IsExistTable(ctx, n)))
            {
                HostDb.Execute(ctx, "DROP TABLE " + name);
            }
            return true;
        }

        /// <summary>Runs the create statement, if any, then the insert once a row, each column bound as @column; all or nothing.</summary>
        public static void BulkInserts(Context ctx, string insertSql, string createSql, DataTable dt)
        {
            using (var connection = HostDb.Open(ctx))
            using (var transaction = connection.BeginTransaction())
            {
                if (!string.IsNullOrWhiteSpace(createSql))
                {
                    HostDb.Command(connection, createSql, null).ExecuteNonQuery();
                }
                foreach (DataRow row in dt.Rows)
                {
                    var values = dt.Columns.Cast<DataColumn>().Select(c => new SqlParam("@" + c.ColumnName, KDDbType.String, row[c]));
                    HostDb.Command(connection, insertSql, values).ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
    }
}
