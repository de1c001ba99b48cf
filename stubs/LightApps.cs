// Stand-in for the host platform: the mobile cloud's directory of departments and users (the real one is
// a remote server; here it is T_BAS_XTUSER of the data centre's database) and its meeting notices (rows of
// T_BAS_XTMEETING, one a recipient, with no traffic); the warning messages (T_BAS_WARNMSG and
// T_BAS_WARNMSGDETAIL of the data centre's database); and the JSON converter that keeps the objects inside
// arrays as JObjects.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.ServiceHelper
{
    internal static class IdList
    {
        /// <summary>SQL that is true when the column's value is one of the parameter's comma-separated ids.</summary>
        internal static string Holds(string parameter, string column)
        {
            return "instr(',' || " + parameter + " || ',', ',' || " + column + " || ',') > 0";
        }
    }
}

namespace Kingdee.BOS.ServiceHelper.DataCenter { internal static class NamespaceMarker { } }

namespace Kingdee.BOS.ServiceHelper.Message
{
    /// <summary>The mobile cloud's directory: users with their departments, by user id; departments as their users name them.</summary>
    public class UserXunTongServiceHelper
    {
        private const string Users = "SELECT FDEPTID, FDEPTNAME, FUSERID, FNAME FROM T_BAS_XTUSER WHERE ";

        public static DynamicObjectCollection GetXTDeptList(Context ctx)
        {
            return HostDb.QueryObjects(ctx, "SELECT DISTINCT FDEPTID, FDEPTNAME FROM T_BAS_XTUSER ORDER BY FDEPTID");
        }

        /// <summary>The department's users (every department's for a blank id) by id: count of them (all for -1), skipping the first start.</summary>
        public static DynamicObjectCollection GetMoreXTUserByDeptId(Context ctx, string deptId, int start, int count)
        {
            return HostDb.QueryObjects(ctx, Users + "(@dept='' OR FDEPTID=@dept) ORDER BY FUSERID LIMIT @count OFFSET @start", new[]
            {
                new SqlParam("@dept", KDDbType.String, deptId), new SqlParam("@count", KDDbType.String, count), new SqlParam("@start", KDDbType.String, start)
            });
        }

        public static DynamicObjectCollection GetXTUserListByUserIDs(Context ctx, List<int> userIds)
        {
            return HostDb.QueryObjects(ctx, Users + IdList.Holds("@ids", "FUSERID") + " ORDER BY FUSERID",
                new[] { new SqlParam("@ids", KDDbType.String, string.Join(",", userIds)) });
        }

        /// <summary>Stores the notice for each user of the departments or among the users (comma-separated ids); false when that is no one.</summary>
        public bool SendMeetingToXTUser(Context ctx, string deptIds, string userIds, string sender, string msg)
        {
            return HostDb.Execute(ctx, "INSERT INTO T_BAS_XTMEETING (FUSERID, FSENDER, FMESSAGE) SELECT FUSERID, @sender, @msg FROM T_BAS_XTUSER WHERE "
                + IdList.Holds("@depts", "FDEPTID") + " OR " + IdList.Holds("@users", "FUSERID"), new[]
            {
                new SqlParam("@depts", KDDbType.String, deptIds), new SqlParam("@users", KDDbType.String, userIds),
                new SqlParam("@sender", KDDbType.String, sender), new SqlParam("@msg", KDDbType.String, msg)
            }) > 0;
        }
    }
}

namespace Kingdee.BOS.Core.Warn.Message
{
    /// <summary>Warning messages: a message's details are rows of T_BAS_WARNMSGDETAIL, its mobile variable setting JSON in T_BAS_WARNMSG.</summary>
    public static class WarnServiceHelper
    {
        public static DynamicObjectCollection GetWarnMessageDetails(Context ctx, string msgId)
        {
            return HostDb.QueryObjects(ctx, "SELECT * FROM T_BAS_WARNMSGDETAIL WHERE FMSGID=@id ORDER BY FID", new[] { new SqlParam("@id", KDDbType.String, msgId) });
        }

        /// <summary>The message's setting, its arrays' objects as JObjects; null when it has none.</summary>
        public static JSONObject GetMobileVariableSetting(Context ctx, string msgId)
        {
            string setting = HostDb.Query(ctx, "SELECT FMOBILESETTING FROM T_BAS_WARNMSG WHERE FMSGID=@id", new[] { new SqlParam("@id", KDDbType.String, msgId) })
                .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).FirstOrDefault();
            return string.IsNullOrWhiteSpace(setting) ? null : (JSONObject)JsonConvert.DeserializeObject(setting, typeof(JSONObject), new JSONObjectConverter());
        }

        /// <summary>Marks the details (comma-separated ids) processed; false, with a message, when none of them is there.</summary>
        public static bool ProcessWarnMessage(Context ctx, string detailIds, string warnObjectId, out string message)
        {
            bool done = HostDb.Execute(ctx, "UPDATE T_BAS_WARNMSGDETAIL SET FPROCESSSTATUS='1' WHERE " + IdList.Holds("@ids", "FID"),
                new[] { new SqlParam("@ids", KDDbType.String, detailIds) }) > 0;
            message = done ? "" : string.Format("No warning message detail {0}.", detailIds);
            return done;
        }
    }
}

namespace Kingdee.BOS.JSON
{
    /// <summary>Reads a JSONObject whose objects are JSONObjects and arrays JSONArrays, except that an object inside an array stays a JObject.</summary>
    public class JSONObjectConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(JSONObject);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.TokenType == JsonToken.Null ? null : JSONObject.FromToken(JToken.Load(reader), true);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
