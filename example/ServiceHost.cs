// The host's part: serves the project's services over HTTP on 127.0.0.1. A request is
// POST /<full type name>.<method>.common.kdsvc with a JSON array of the method's arguments; each
// request gets a real System.Web HttpContext, and each session cookie one KDServiceSession (with an
// ASP.NET session of its own).
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ExampleHost
{
    /// <summary>
    /// Serves requests from a background accept thread. Each request goes to the thread pool, where
    /// Serve writes out whatever Invoke returns or throws. Invoke finds the service type and method
    /// from the path, binds the JSON arguments and attaches an ASP.NET session kept per service
    /// session. Start must run before any request can arrive, and Stop ends the accept loop.
    /// </summary>
    public class ServiceHost
    {
        /// <summary>
        /// Every service path must end with this, compared ignoring case. The method name lies
        /// between it and the last dot before it.
        /// </summary>
        private const string Suffix = ".common.kdsvc";
        /// <summary>
        /// The cookie carries the service session's id from one request to the next.
        /// </summary>
        private const string SessionCookie = "kdsvcsessionid";
        /// <summary>
        /// Types are looked up only in this assembly, which is loaded once when the class is first
        /// used. If the load fails, the first use of the class throws a
        /// TypeInitializationException.
        /// </summary>
        private static readonly Assembly services = Assembly.Load("ServicesStub");
        /// <summary>
        /// These settings are used for responses, and Invoke reuses their converters when it reads
        /// arguments. With ReferenceLoopHandling.Ignore, a property that points back to an object
        /// still being written is skipped rather than throwing.
        /// </summary>
        private readonly JsonSerializerSettings json = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new DynamicObjectConverter(), new TableConverter(), new DataSetConverter() }
        };
        private readonly HttpListener listener = new HttpListener();
        // each KD session's ASP.NET session, by the KD session's id
        private readonly Dictionary<string, HttpSessionStateContainer> webSessions = new Dictionary<string, HttpSessionStateContainer>();

        /// <summary>
        /// The AppDomain data and the hosting flag must be in place before any service touches
        /// System.Web, so they are set before the listener opens. Start returns once listening.
        /// </summary>
        public void Start(int port)
        {
            // System.Web (its configuration, as JavaScriptSerializer reads it) finds the application where an ASP.NET host puts it
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // With this path, System.Web resolves the application's physical files under the
            // program's own folder.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            // the services run in a web host, as under IIS (Mono's System.Web marks only a domain that it made itself)
            typeof(HostingEnvironment).GetProperty("IsHosted").SetValue(null, true);
            // the services look for their language packs on the domain's private bin path, as in an ASP.NET domain
            AppDomain.CurrentDomain.AppendPrivatePath(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // The host binds only to the loopback address, and the prefix must end in '/' as
            // HttpListener requires. If the port is already taken, listener.Start throws.
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            // The accept thread is a background thread, so it does not keep the process alive. The
            // main thread in Program keeps it alive instead.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext blocks until a request arrives. Once Stop closes the listener it
                    // throws one of these two exceptions, and the loop ends quietly.
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    // Since context is declared inside the loop, each work item captures its own
                    // request. A slow service call therefore holds up only its own pool thread,
                    // not the accepting of other requests.
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closing the listener makes the blocked GetContext throw, which ends the accept thread.
        /// Requests already queued to the pool may still be running.
        /// </summary>
        public void Stop()
        {
            listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string text;
                try
                {
                    // Results are written with the shared settings, so DynamicObject, DataTable
                    // and DataSet values go through the converters below.
                    text = JsonConvert.SerializeObject(Invoke(context), json);
                    response.ContentType = "application/json; charset=utf-8";
                }
                catch (Exception ex)
                {
                    while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                    // The unwrap loop above matters because method.Invoke wraps a service's
                    // exception in a TargetInvocationException. Without it, every failure would
                    // report the wrapper's message rather than the service's own.
                    Console.Error.WriteLine(ex);
                    // Only the EntryPointNotFoundException that Invoke throws for an unknown path,
                    // verb or method maps to 404. Every other failure, including malformed JSON or
                    // a missing service constructor, becomes 500 with the message as plain text.
                    response.StatusCode = ex is EntryPointNotFoundException ? 404 : 500;
                    response.ContentType = "text/plain; charset=utf-8";
                    text = ex.Message;
                }
                // The length is counted in UTF-8 bytes, not characters: a reply of "é" is one
                // character but sets ContentLength64 to 2. It is set before writing, so the reply
                // carries a fixed length.
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (ObjectDisposedException)
            {
                // the listener has answered the request itself (411 for a POST without a length)
            }
        }

        /// <summary>
        /// Example path: "/A.B.Svc.Get.common.kdsvc" trims to a 24-character string. The backward
        /// search for the dot starts at index 24-13-1=10 and finds the dot at 7, giving type
        /// "A.B.Svc" and method "Get". A path without the suffix gives -1, which means no type.
        /// </summary>
        private object Invoke(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimStart('/');
            int dot = path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) ? path.LastIndexOf('.', path.Length - Suffix.Length - 1) : -1;
            // dot must be above 0 so that the type name is not empty. GetType returns null when
            // the assembly has no such type, which leads to a 404 below.
            Type type = dot > 0 ? services.GetType(path.Substring(0, dot)) : null;
            // Any verb but POST, an unknown type, a type not derived from KDBaseService, or an
            // abstract type all count as not found.
            if (request.HttpMethod != "POST" || type == null || !typeof(KDBaseService).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new EntryPointNotFoundException("No service at " + request.Url.AbsolutePath);
            }
            string methodName = path.Substring(dot + 1, path.Length - Suffix.Length - dot - 1);
            // All public instance overloads of the name are kept. Methods declared by object
            // itself are excluded, so object's own methods such as ToString can't be called by
            // path.
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == methodName && m.DeclaringType != typeof(object)).ToArray();
            if (methods.Length == 0)
            {
                throw new EntryPointNotFoundException("No method " + methodName + " on " + type.FullName);
            }

            byte[] body;
            using (var buffer = new MemoryStream())
            {
                // The body is read into memory once, because both the argument parsing and
                // System.Web, through the worker request, need it.
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            // A method without parameters reads the request body itself, if it wants it.
            JArray args = methods.All(m => m.GetParameters().Length == 0) || body.Length == 0
                ? new JArray() : JArray.Parse(Encoding.UTF8.GetString(body));
            // The chosen overload is the one with the fewest parameters that still has room for
            // every argument. With overloads Get(a) and Get(a,b,c) and two arguments, Get(a) is
            // dropped and Get(a,b,c) is chosen; c then gets its default below. With an empty body,
            // the overload with the fewest parameters wins.
            MethodInfo method = methods.Where(m => m.GetParameters().Length >= args.Count)
                .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            if (method == null)
            {
                // This point is reached when every overload has fewer parameters than there are
                // arguments. An ArgumentException gives a 500, not a 404.
                throw new ArgumentException(string.Format("{0} takes no {1} arguments", methodName, args.Count));
            }

            // The writer receives what is written through System.Web's own response. The HTTP
            // reply carries only the result that Serve serializes.
            var output = new StringWriter();
            var httpContext = new HttpContext(new ListenerWorkerRequest(request, body, output));
            // Setting HttpContext.Current on this pool thread lets services that read it see this
            // request. It must be set before the session is attached and before the service is
            // built.
            HttpContext.Current = httpContext;
            // GetSession may set the session cookie, and it does so here, before Serve writes the
            // body.
            KDServiceSession session = GetSession(context);
            // Requests run at the same time on pool threads, so the lookup and the add share one
            // lock. Each service session gets a single ASP.NET session the first time it is seen,
            // and this host keeps it for as long as it runs.
            lock (webSessions)
            {
                HttpSessionStateContainer webSession;
                if (!webSessions.TryGetValue(session.SessionId, out webSession))
                {
                    // The new ASP.NET session has a random id, a 20-minute timeout and cookie
                    // mode. It is marked new, in-process and writable.
                    webSession = new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
                        new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
                    webSessions.Add(session.SessionId, webSession);
                }
                SessionStateUtility.AddHttpSessionStateToContext(httpContext, webSession);
            }
            // Every service type needs a public constructor that takes a KDServiceContext. Without
            // one, Activator throws, and the request ends as 500.
            var service = (KDBaseService)Activator.CreateInstance(type, new KDServiceContext(httpContext, session));
            // an argument may name its class with "$type": one of the project's or the stand-in's that fits the parameter
            JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = json.Converters, TypeNameHandling = TypeNameHandling.Auto,
                MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead, SerializationBinder = new ProjectTypes() });
            // Each parameter takes the argument at its position, converted to its type; a ref or
            // out parameter takes its element type. A parameter past the last argument takes its
            // declared default, else an empty array, else the value type's zero, else null. For
            // f(int a, string[] b, int c = 5) and [7], that gives 7, an empty string[] and 5.
            // ReadAhead lets "$type" appear anywhere in an object, not only first.
            object[] values = method.GetParameters().Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType, serializer)
                : p.HasDefaultValue ? p.DefaultValue
                : p.ParameterType.IsArray ? Array.CreateInstance(p.ParameterType.GetElementType(), 0)
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            // the request runs in the user's culture
            CultureInfo culture = Thread.CurrentThread.CurrentCulture, uiCulture = Thread.CurrentThread.CurrentUICulture;
            // The user's culture is set only when the session's AppContext has a locale. The
            // finally restores the previous cultures even when the method throws, because pool
            // threads go on to serve other requests.
            if (session.AppContext != null && session.AppContext.UserLocale != null)
            {
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = session.AppContext.UserLocale;
            }
            object result;
            // Values written back to ref or out parameters stay in the values array and do not
            // reach the reply.
            try { result = method.Invoke(service, values); }
            finally { Thread.CurrentThread.CurrentCulture = culture; Thread.CurrentThread.CurrentUICulture = uiCulture; }
            // an image goes out as the bytes of its PNG
            var image = result as Image;
            // Any result that is not an Image is returned unchanged for Serve to serialize.
            if (image == null) return result;
            using (var png = new MemoryStream())
            {
                // The PNG bytes are written by Json.NET as a base64 string.
                image.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// The session registered under the cookie's value is reused. When the cookie is missing or
        /// names no known session, a session with a fresh id is made and its id is sent back in a
        /// cookie for path "/", so every service path carries it.
        /// </summary>
        private static KDServiceSession GetSession(HttpListenerContext context)
        {
            Cookie cookie = context.Request.Cookies[SessionCookie];
            KDServiceSession session = cookie == null ? null : SessionManager.GetBySessionId(cookie.Value);
            if (session == null)
            {
                session = new KDServiceSession(Guid.NewGuid().ToString("N"));
                context.Response.SetCookie(new Cookie(SessionCookie, session.SessionId, "/"));
            }
            return session;
        }

        /// <summary>The request as System.Web sees it: verb, path, query, body, headers and the caller's address.</summary>
        private class ListenerWorkerRequest : SimpleWorkerRequest
        {
            private readonly HttpListenerRequest request;
            private readonly byte[] body;

            /// <summary>
            /// System.Web sees "/" as the application root, the program folder as its physical
            /// directory, and the path and query without their leading '/' and '?'.
            /// </summary>
            public ListenerWorkerRequest(HttpListenerRequest request, byte[] body, TextWriter output)
                : base("/", AppDomain.CurrentDomain.BaseDirectory, request.Url.AbsolutePath.TrimStart('/'), request.Url.Query.TrimStart('?'), output)
            {
                this.request = request;
                this.body = body;
            }

            public override string GetHttpVerbName() { return request.HttpMethod; }
            /// <summary>
            /// For example, "/bin/x.dll" maps to the base directory joined with "bin/x.dll".
            /// </summary>
            public override string MapPath(string virtualPath) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('/')); }
            public override byte[] GetPreloadedEntityBody() { return body; }
            /// <summary>
            /// Together with the preloaded body, this tells System.Web the whole body is already in
            /// memory, so it never reads more from the connection.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            /// <summary>
            /// System.Web's index is turned into the standard header name, and the value is read
            /// from the listener's headers. A header that is absent gives null.
            /// </summary>
            public override string GetKnownRequestHeader(int index) { return request.Headers[GetKnownRequestHeaderName(index)]; }
            public override string GetRemoteAddress() { return request.RemoteEndPoint.Address.ToString(); }
            public override string GetRemoteName() { return request.RemoteEndPoint.Address.ToString(); }
            public override int GetRemotePort() { return request.RemoteEndPoint.Port; }
            public override string GetLocalAddress() { return request.LocalEndPoint.Address.ToString(); }
            /// <summary>
            /// This is the port that the client's URL names.
            /// </summary>
            public override int GetLocalPort() { return request.Url.Port; }
            public override string GetServerName() { return request.Url.Host; }

            public override string GetUnknownRequestHeader(string name)
            {
                return request.Headers[name];
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                // Only headers outside System.Web's known set are returned here, as name and value
                // pairs; the known ones come through GetKnownRequestHeader.
                return request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0)
                    .Select(k => new[] { k, request.Headers[k] }).ToArray();
            }
        }

        /// <summary>
        /// A record is a JSON object of its values by property name, its entries' records in arrays, and its type as
        /// "DynamicObjectType" (a record without one takes the type of the entry that holds it).
        /// </summary>
        private class DynamicObjectConverter : JsonConverter
        {
            private const string TypeName = "DynamicObjectType";

            public override bool CanConvert(Type objectType) { return typeof(DynamicObject).IsAssignableFrom(objectType); }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var record = (DynamicObject)value;
                // The values are copied so that adding the type key leaves the record itself
                // unchanged. If a property of the record already has that name, Add throws.
                var values = new Dictionary<string, object>(record.Values);
                if (record.DynamicObjectType != null) values.Add(TypeName, record.DynamicObjectType);
                serializer.Serialize(writer, values);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A null token gives null. Otherwise the whole object is loaded and read at top
                // level, with no type passed down.
                return reader.TokenType == JsonToken.Null ? null : Read(JObject.Load(reader), null, serializer);
            }

            private static DynamicObject Read(JObject json, DynamicObjectType type, JsonSerializer serializer)
            {
                // A type named in the object itself wins over the type handed down from the entry
                // that holds it.
                type = json[TypeName] == null ? type : json[TypeName].ToObject<DynamicObjectType>(serializer);
                DynamicObject record = type == null ? new DynamicObject() : new DynamicObject(type);
                foreach (JProperty value in json.Properties().Where(p => p.Name != TypeName))
                {
                    // An array becomes a collection of records. Each row is read with the entry
                    // type listed under the property's name in the type's Entries, or with no
                    // type. Every element must be a JSON object.
                    if (value.Value is JArray)
                    {
                        DynamicObjectType entry = null;
                        if (type != null) type.Entries.TryGetValue(value.Name, out entry);
                        var rows = new DynamicObjectCollection();
                        foreach (JObject row in value.Value) rows.Add(Read(row, entry, serializer));
                        record[value.Name] = rows;
                    }
                    else
                    {
                        // A nested object becomes a record with no type handed down, and a scalar
                        // becomes its raw value. For example, {"Name":"a","Lines":[{"Qty":2}]}
                        // gives Name "a" and Lines as one record whose Qty is the long 2.
                        record[value.Name] = value.Value is JObject ? Read((JObject)value.Value, null, serializer) : ((JValue)value.Value).Value;
                    }
                }
                return record;
            }
        }

        /// <summary>A table goes out with its columns (name and type) beside its rows, and comes in so or as its rows alone.</summary>
        private class TableConverter : DataTableConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Columns");
                // A table with an int column Id goes out as
                // {"Columns":{"Id":"System.Int32"},"Rows":[{"Id":1}]}.
                serializer.Serialize(writer, ((DataTable)value).Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => c.DataType.FullName));
                writer.WritePropertyName("Rows");
                base.WriteJson(writer, value, serializer);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A bare array is the rows-only form, which the base DataTableConverter reads by
                // inferring its columns.
                if (reader.TokenType != JsonToken.StartObject) return base.ReadJson(reader, objectType, existingValue, serializer);
                JObject json = JObject.Load(reader);
                var table = new DataTable();
                // The type names are given to Type.GetType by full name only, as in
                // "System.String".
                foreach (JProperty column in json["Columns"]) table.Columns.Add(column.Name, Type.GetType((string)column.Value));
                JsonReader rows = json["Rows"].CreateReader();
                // This Read moves the new reader onto the start of the array, where base.ReadJson
                // expects to begin.
                rows.Read();
                // The prepared table is passed as the existing value, so the base converter fills
                // it with rows under the declared column types.
                return base.ReadJson(rows, objectType, table, serializer);
            }
        }

        /// <summary>A data set is a JSON object of its tables by name.</summary>
        private class DataSetConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return typeof(DataSet).IsAssignableFrom(objectType); }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // The tables are keyed by name, and each one is written through TableConverter.
                serializer.Serialize(writer, ((DataSet)value).Tables.Cast<DataTable>().ToDictionary(t => t.TableName));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                // The requested type itself is created, so a DataSet subclass needs a
                // parameterless constructor.
                var set = (DataSet)Activator.CreateInstance(objectType);
                foreach (KeyValuePair<string, DataTable> table in serializer.Deserialize<Dictionary<string, DataTable>>(reader))
                {
                    // A table's JSON does not carry its name, so each table takes its name from
                    // its key.
                    table.Value.TableName = table.Key;
                    set.Tables.Add(table.Value);
                }
                return set;
            }
        }

        /// <summary>The classes that a "$type" may name: the project's and the stand-in's.</summary>
        private class ProjectTypes : ISerializationBinder
        {
            public Type BindToType(string assemblyName, string typeName)
            {
                // The assembly named in "$type" is ignored. The type is looked up first in the
                // services assembly, then in the assembly of KDBaseService.
                Type type = services.GetType(typeName) ?? typeof(KDBaseService).Assembly.GetType(typeName);
                // A name found in neither assembly fails the argument's conversion, and the
                // request ends as 500.
                if (type == null) throw new JsonSerializationException("No class " + typeName + " in the project or the stand-in");
                return type;
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                // This binder is only ever used for reading. Responses are written with settings
                // that have no binder, so this method is not reached when writing.
                throw new NotSupportedException();
            }
        }
    }
}
