// Stand-in for the host platform: the data-centre context (Kingdee.BOS.Context), SQL parameters and
// the database types.
using System;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;

namespace Kingdee.BOS
{
    /// <summary>A logged-in (or chosen) data centre: which database, and who works on it.</summary>
    [Serializable]
    public class Context
    {
        public enum DataBaseCategory
        {
            Normal,
            Supplier,
            Management,
            XTOnly,
            Web
        }

        /// <summary>The data centre's id; its database is the file named after it.</summary>
        public string DBId { get; set; }

        public DatabaseType DatabaseType { get; set; }

        public string UserToken { get; set; }

        public CultureInfo UserLocale { get; set; }

        /// <summary>The thread the request runs on; its culture is the user's.</summary>
        [JsonIgnore]
        public Thread CurrentThread
        {
            get { return Thread.CurrentThread; }
        }
    }

    public enum DatabaseType
    {
    }

    public enum KDDbType
    {
        AnsiString,
        String
    }

    /// <summary>A named SQL parameter, bound by the database layer.</summary>
    [Serializable]
    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            DbType = dbType;
            Value = value;
        }

        public string Name { get; private set; }

        public KDDbType DbType { get; private set; }

        public object Value { get; private set; }
    }
}
