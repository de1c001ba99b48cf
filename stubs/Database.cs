// Stand-in for the host platform: its database layer. Each data centre is one SQLite file, named after
// Context.DBId, in the folder that the setting DataFolder names; a new file gets the tables of schema.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.ServiceHelper
{
    internal static class HostDb
    {
        private static readonly object openLock = new object();

        internal static SqliteConnection Open(Context ctx)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KDConfiguration.GetValue("DataFolder") ?? "data");
            string path = Path.Combine(folder, ctx.DBId + ".db");
            lock (openLock)
            {
                Directory.CreateDirectory(folder);
                bool isNew = !File.Exists(path);
                var connection = new SqliteConnection("Data Source=" + path + ";Version=3;Default Timeout=30");
                connection.Open();
                if (isNew)
                {
                    using (var reader = new StreamReader(typeof(HostDb).Assembly.GetManifestResourceStream("schema.sql")))
                    using (var command = new SqliteCommand(reader.ReadToEnd(), connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                return connection;
            }
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, IEnumerable<SqlParam> paramList)
        {
            var command = new SqliteCommand(Prepare(sql), connection);
            if (paramList != null)
            {
                foreach (SqlParam param in paramList)
                {
                    command.Parameters.Add(new SqliteParameter(param.Name, param.Value ?? DBNull.Value));
                }
            }
            return command;
        }

        /// <summary>The host's engine takes U+3000 outside quotes as white space; SQLite does not.</summary>
        private static string Prepare(string sql)
        {
            var text = new StringBuilder(sql);
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '\u3000')
                {
                    text[i] = ' ';
                }
            }
            return text.ToString();
        }

        internal static int Execute(Context ctx, string sql, IEnumerable<SqlParam> paramList = null)
        {
            using (var connection = Open(ctx))
            using (var command = Command(connection, sql, paramList))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal static DataSet QuerySet(Context ctx, string sql, IEnumerable<SqlParam> paramList = null)
        {
            using (var connection = Open(ctx))
            using (var adapter = new SqliteDataAdapter(Command(connection, sql, paramList)))
            {
                var dataSet = new DataSet();
                adapter.Fill(dataSet);
                if (dataSet.Tables.Count == 0)
                {
                    dataSet.Tables.Add();
                }
                return dataSet;
            }
        }

        internal static DataTable Query(Context ctx, string sql, IEnumerable<SqlParam> paramList = null)
        {
            return QuerySet(ctx, sql, paramList).Tables[0];
        }

        internal static DynamicObjectCollection QueryObjects(Context ctx, string sql, IEnumerable<SqlParam> paramList = null)
        {
            var rows = new DynamicObjectCollection();
            foreach (DataRow row in Query(ctx, sql, paramList).Rows)
            {
                var item = new DynamicObject();
                foreach (DataColumn column in row.Table.Columns)
                {
                    item[column.ColumnName] = row.IsNull(column) ? null : row[column];
                }
                rows.Add(item);
            }
            return rows;
        }

        /// <summary>A value written as an SQL literal.</summary>
        internal static string Literal(object value)
        {
            if (value == null || value is DBNull) return "NULL";
            if (value is string || value is DateTime || value is Guid) return "'" + Convert.ToString(value).Replace("'", "''") + "'";
            if (value is byte[]) return "X'" + BitConverter.ToString((byte[])value).Replace("-", "") + "'";
            if (value is bool) return (bool)value ? "1" : "0";
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
