// Stand-in for the host platform: the data-centre context (Kingdee.BOS.Context), SQL parameters and
// the database types.
using System;
using System.Collections.Generic;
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
            Web,
            MultiLanguage
        }

        /// <summary>The data centre's id; its database is the file named after it.</summary>
        public string DBId { get; set; }

        public DatabaseType DatabaseType { get; set; }

        public string ServerUrl { get; set; }

        public long UserId { get; set; }

        public string UserName { get; set; }

        public string UserToken { get; set; }

        public CultureInfo UserLocale { get; set; }

        public string SessionId { get; set; }

        public string IpAddress { get; set; }

        public string ComputerName { get; set; }

        public ClientType ClientType { get; set; }

        public Authentication.ClientInfo ClientInfo { get; set; }

        public WebType ServiceType { get; set; }

        public OrganizationInfo CurrentOrganizationInfo { get; set; }

        /// <summary>The thread the request runs on; its culture is the user's.</summary>
        [JsonIgnore]
        public Thread CurrentThread
        {
            get { return Thread.CurrentThread; }
        }
    }

    /// <summary>The organisation a user works in after the login.</summary>
    [Serializable]
    public class OrganizationInfo
    {
        public long ID { get; set; }

        public string Name { get; set; }

        public List<long> FunctionIds { get; set; }

        public string AcctOrgType { get; set; }
    }

    /// <summary>The kind of client; the names written in upper case are the same clients.</summary>
    public enum ClientType
    {
        Unknown,
        Silverlight,
        Winform,
        XPF = Winform,
        Mobile,
        MOBILE = Mobile,
        HTML
    }

    public enum WebType
    {
        Unknown,
        ServiceCenter
    }

    [Serializable]
    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; private set; }

        /// <summary>Whether the error is logged: so for every error but one the host raised itself.</summary>
        public bool IsWriteLog { get; private set; }

        /// <summary>The error as a KDException: its own, or one wrapping the innermost error of a reflected call.</summary>
        public static KDException GetException(Exception ex)
        {
            while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex as KDException ?? new KDException("####", ex.Message) { IsWriteLog = true };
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
