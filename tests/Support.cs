/*
 * Shared test scaffolding. Session gives each test its own data context and service session, and
 * runs SQL, lists data centres, adds users and logs in against it. Forms and SalesOrder build form
 * metadata, save it and create matching tables. Host starts the example service host once, on the
 * first request, and posts bodies to it over HTTP. In-process sessions and HTTP calls meet through
 * the kdsvcsessionid cookie, which carries a Session's service id so that the host serves the call
 * in that session.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ExampleHost;
using Kingdee.BOS;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>A session of the test's own, logged in to a new, empty data centre.</summary>
    internal sealed class Session
    {
        /// <summary>
        /// Runs once per domain, before the first Session is made, so databases left under testdata
        /// by an earlier run are deleted. A missing folder is simply skipped.
        /// </summary>
        static Session()
        {
            // each run starts from empty databases
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testdata");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        public Session(string dbId = null)
        {
            // Without an id, "dc" plus 32 hex digits names a new, empty data centre. Passing an
            // id, such as "999" or another session's DBId, shares that data centre.
            Context = new Context { DBId = dbId ?? "dc" + Guid.NewGuid().ToString("N") };
            // This session id is the value Host sends as a cookie, which ties HTTP calls to this
            // context.
            Service = new KDServiceSession(Guid.NewGuid().ToString("N")) { AppContext = Context };
            KDContext = new KDServiceContext(null, Service);
        }

        public Context Context { get; }

        public KDServiceSession Service { get; }

        public KDServiceContext KDContext { get; }

        public void Sql(params string[] statements)
        {
            // Runs the statements in the given order in this session's data centre, with no
            // parameters.
            foreach (string sql in statements) DBServiceHelper.Execute(Context, sql);
        }

        public object Scalar(string sql)
        {
            var rows = DBServiceHelper.ExecuteDataSet(Context, sql).Tables[0].Rows;
            // Returns the first column of the first row, or null for no rows. Values keep the
            // database's type; for example, COUNT(*) is compared with 0L and with a long by the
            // tests.
            return rows.Count == 0 ? null : rows[0][0];
        }

        /// <summary>Lists the data centre in the management centre, with the values of the other columns given.</summary>
        public void Register(string columns = "", string values = "")
        {
            Management(string.Format("INSERT INTO T_BAS_DATACENTER (FID, FNUMBER, FNAME{0}) VALUES ('{1}', '{1}', 'DC {1}'{2})",
                columns == "" ? "" : ", " + columns, Context.DBId, values == "" ? "" : ", " + values));
        }

        /// <summary>Adds a user with the password as the login ciphers it.</summary>
        public void AddUser(long id, string name, string password, string type = "Normal")
        {
            // The password is stored through CipherText, so a login that ciphers the typed
            // password compares equal. The id is sent as a string-typed parameter.
            DBServiceHelper.Execute(Context, "INSERT INTO T_SEC_USER (FUSERID, FNAME, FPASSWORD, FUSERTYPE) VALUES (@id, @name, @password, @type)", new System.Collections.Generic.List<SqlParam>
            {
                new SqlParam("@id", KDDbType.String, id), new SqlParam("@name", KDDbType.String, name),
                new SqlParam("@password", KDDbType.String, Kingdee.BOS.Util.ConfidentialDataSecurityUtil.CipherText(password)), new SqlParam("@type", KDDbType.String, type)
            });
        }

        /// <summary>Puts the session's context in the web core, as a login does, under a new user token.</summary>
        public Session LogIn(long userId = 1, string userName = "ann")
        {
            // Fills in the user on this session's own context object, so HTTP calls made with its
            // cookie see the same user.
            Context.UserId = userId;
            Context.UserName = userName;
            Context.UserToken = Guid.NewGuid().ToString();
            Context.UserLocale = new System.Globalization.CultureInfo(2052);
            // Registering under the new token lets token-based logins and lookups find this
            // context. Returning this allows new Session().LogIn(...).
            Kingdee.BOS.Web.Core.CommonSession.AddOrUpdateContext(Context.UserToken, Context);
            return this;
        }

        /// <summary>Calls a service's method through the example host in this session, with the arguments as JSON; the answer's JSON.</summary>
        public JToken Call(string serviceAndMethod, params object[] args)
        {
            string text;
            // The namespace prefix is added here, so callers pass names such as
            // "User.UserService.Logout". The arguments become a JSON array, and the cookie makes
            // the host use this session.
            HttpStatusCode status = Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub." + serviceAndMethod, JsonConvert.SerializeObject(args), out text, Service.SessionId);
            // A non-OK status fails with the response body as the assertion message.
            Assert.True(status == HttpStatusCode.OK, text);
            return JToken.Parse(text);
        }

        /// <summary>An argument's JSON that names its class with "$type".</summary>
        public static JObject Typed(object value)
        {
            JObject json = JObject.FromObject(value);
            // "$type" is put first, where Json.NET's type-name handling looks for it by default.
            // It holds FullName only, with no assembly name.
            json.AddFirst(new JProperty("$type", value.GetType().FullName));
            return json;
        }

        public static void Management(string sql)
        {
            // Runs against the management data centre's context rather than this session's.
            DBServiceHelper.Execute(DataCenterService.GetManagementDataCenterContext(""), sql);
        }
    }

    internal static class Forms
    {
        /// <summary>A form whose head entity keeps its records in the table, one field a "key:column" pair.</summary>
        public static Kingdee.BOS.Core.Metadata.FormMetadata Make(string id, string table, params string[] fields)
        {
            var form = new Kingdee.BOS.Core.Metadata.FormMetadata { Id = id, Name = id };
            form.BusinessInfo.Form = new Kingdee.BOS.Core.Metadata.Form { Id = id };
            var head = new Kingdee.BOS.Core.Metadata.Entity { Key = "FBillHead", TableName = table };
            foreach (string field in fields)
            {
                // Each "key:column" pair is split at the colon, so "Qty:FQTY" gives Key Qty and
                // FieldName FQTY.
                head.Fields.Add(new Kingdee.BOS.Core.Metadata.Field { Key = field.Split(':')[0], FieldName = field.Split(':')[1] });
            }
            form.BusinessInfo.Entities.Add(head);
            return form;
        }
    }

    /// <summary>A sales order form saved in the session's data centre, its tables made: a head with a status and an entry.</summary>
    internal static class SalesOrder
    {
        public static Kingdee.BOS.Core.Metadata.FormMetadata Save(Session session)
        {
            var form = Forms.Make("SAL_ORDER", "T_SAL_ORDER", "Number:FBILLNO", "Qty:FQTY", "Status:FSTATUS");
            form.BusinessInfo.Form.Name.Texts.Add(new Kingdee.BOS.Core.Metadata.LocaleText { Lcid = 2052, Value = "销售订单" });
            // Fields[2] is Status because of the order passed to Make above. Reordering those
            // pairs would put the bill-status type on another field.
            form.BusinessInfo.Entities[0].Fields[2].FieldType = "BillStatus";
            // The entry entity hangs off the head: its rows are keyed by FENTRYID and point to the
            // head through FID.
            form.BusinessInfo.Entities.Add(new Kingdee.BOS.Core.Metadata.Entity
            {
                Key = "FEntity", TableName = "T_SAL_ORDERENTRY", PrimaryKey = "FENTRYID", ParentKey = "FBillHead", ForeignKey = "FID", EntryProperty = "Entries",
                Fields = { new Kingdee.BOS.Core.Metadata.Field { Key = "Material", FieldName = "FMATERIAL" } }
            });
            // Forbid moves a bill to status D, while Print changes no status.
            form.BusinessInfo.Operations.Add(new Kingdee.BOS.Core.Metadata.FormOperation { Key = "Forbid", ToStatus = "D" });
            form.BusinessInfo.Operations.Add(new Kingdee.BOS.Core.Metadata.FormOperation { Key = "Print" });
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(form);
            // The tables are created after the metadata is saved, with the columns the fields and
            // keys above name. Most of the columns are declared without types.
            session.Sql("CREATE TABLE T_SAL_ORDER (FID INTEGER PRIMARY KEY, FBILLNO, FQTY, FSTATUS)", "CREATE TABLE T_SAL_ORDERENTRY (FENTRYID INTEGER PRIMARY KEY, FID, FMATERIAL)");
            return form;
        }
    }

    /// <summary>The example host, serving on a free port of 127.0.0.1.</summary>
    internal static class Host
    {
        /// <summary>
        /// Lazy starts the host on the first Post and only once, and every test in the domain
        /// shares it.
        /// </summary>
        private static readonly Lazy<int> port = new Lazy<int>(Serve);

        /// <summary>Starts a host in this domain on a free port; the port.</summary>
        public static int Serve()
        {
            // Binding port 0 lets the system pick a free port. The probe is stopped so the host
            // can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new ServiceHost().Start(free);
            return free;
        }

        /// <summary>
        /// The headers are alternating name and value items. User-Agent goes through its property
        /// because HttpWebRequest refuses it as a raw header.
        /// </summary>
        public static HttpStatusCode Post(string service, string body, out string text, string sessionId = null, params string[] headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(string.Format("http://127.0.0.1:{0}/{1}.common.kdsvc", port.Value, service));
            request.Method = "POST";
            if (sessionId != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(new Cookie("kdsvcsessionid", sessionId, "/", "127.0.0.1"));
            }
            for (int i = 0; i < headers.Length; i += 2)
            {
                if (headers[i] == "User-Agent") request.UserAgent = headers[i + 1];
                else request.Headers[headers[i]] = headers[i + 1];
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            HttpWebResponse response;
            // A WebException that carries a response, such as a 500, still yields the status and
            // body, so tests can assert on error statuses. Without a response the exception
            // propagates.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                text = reader.ReadToEnd();
                return response.StatusCode;
            }
        }
    }
}
