// Stand-in for the host platform: network control (the definitions of which operations of a form may not run
// at once, kept in T_BAS_NETWORKCTRL, and their mutexes, pairs of definitions that exclude each other, kept in
// T_BAS_NETWORKCTRLMUTEX). A lock taken by BeginNetCtrl (a row of T_BAS_NETCTRLRECORDS) blocks a second lock
// on the same bill by the same definition or by a mutex partner of it, until it is committed.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.NetworkCtrl;

namespace Kingdee.BOS.Core.NetworkCtrl
{
    /// <summary>What a definition controls: FTYPE of T_BAS_NETWORKCTRL.</summary>
    public enum NetworkCtrlType
    {
        Operation,
        Edit
    }

    public class NetworkCtrlObject
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>The form whose bills the definition controls.</summary>
        public string MetaObjectID { get; set; }

        public NetworkCtrlType NetCtrlType { get; set; }

        public string ObjectOperationID { get; set; }
    }

    /// <summary>Two definitions that exclude each other.</summary>
    public class NetworkCtrlMutexObject
    {
        public string Id { get; set; }

        public string NetCtrlId1 { get; set; }

        public string NetCtrlId2 { get; set; }
    }

    public class NetWorkRunTimeParam
    {
        /// <summary>The bill the lock is for.</summary>
        public string InterID { get; set; }

        public string OperationDesc { get; set; }
    }

    public class NetworkCtrlResult
    {
        /// <summary>The lock's id.</summary>
        public string Id { get; set; }

        public string NetCtrlId { get; set; }

        public string InterID { get; set; }

        public bool StartSuccess { get; set; }

        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class NetworkCtrlServiceHelper
    {
        /// <summary>The condition on a lock r that it is open on the bill @inter, by the definition @ctrl or by a mutex partner of it.</summary>
        private const string Conflict = "r.FINTERID=@inter AND r.FCOMMITTED=0 AND (r.FNETCTRLID=@ctrl"
            + " OR r.FNETCTRLID IN (SELECT FNETCTRLID2 FROM T_BAS_NETWORKCTRLMUTEX WHERE FNETCTRLID1=@ctrl)"
            + " OR r.FNETCTRLID IN (SELECT FNETCTRLID1 FROM T_BAS_NETWORKCTRLMUTEX WHERE FNETCTRLID2=@ctrl))";

        private static SqlParam[] Values(params object[] nameValues)
        {
            return Enumerable.Range(0, nameValues.Length / 2).Select(i => new SqlParam((string)nameValues[2 * i], KDDbType.String, nameValues[2 * i + 1])).ToArray();
        }

        private static string IdOrNew(string id)
        {
            return string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id;
        }

        /// <summary>The rows of the table that match the WHERE text (blank: all), by id.</summary>
        private static IEnumerable<DataRow> Rows(Context ctx, string columns, string table, string where, IEnumerable<SqlParam> values)
        {
            return HostDb.Query(ctx, string.Format("SELECT {0} FROM {1}{2} ORDER BY FID", columns, table, string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where), values)
                .Rows.Cast<DataRow>();
        }

        private static List<NetworkCtrlObject> NetCtrls(Context ctx, string where, IEnumerable<SqlParam> values = null)
        {
            return Rows(ctx, "FID, FNAME, FMETAOBJECTID, FTYPE, FOPERATIONID", "T_BAS_NETWORKCTRL", where, values).Select(r => new NetworkCtrlObject
            {
                Id = Convert.ToString(r[0]),
                Name = Convert.ToString(r[1]),
                MetaObjectID = Convert.ToString(r[2]),
                NetCtrlType = (NetworkCtrlType)Convert.ToInt32(r[3]),
                ObjectOperationID = Convert.ToString(r[4])
            }).ToList();
        }

        private static List<NetworkCtrlMutexObject> Mutexes(Context ctx, string where, IEnumerable<SqlParam> values = null)
        {
            return Rows(ctx, "FID, FNETCTRLID1, FNETCTRLID2", "T_BAS_NETWORKCTRLMUTEX", where, values)
                .Select(r => new NetworkCtrlMutexObject { Id = Convert.ToString(r[0]), NetCtrlId1 = Convert.ToString(r[1]), NetCtrlId2 = Convert.ToString(r[2]) }).ToList();
        }

        /// <summary>The condition "FID IN (...)" over the ids, and its parameters.</summary>
        private static string InIds(List<string> ids, out SqlParam[] values)
        {
            values = ids.Select((id, i) => new SqlParam("@i" + i, KDDbType.String, id)).ToArray();
            return "FID IN (" + string.Join(",", values.Select(p => p.Name).DefaultIfEmpty("NULL")) + ")";
        }

        private static SqlParam[] NetCtrlValues(NetworkCtrlObject obj)
        {
            return Values("@id", obj.Id, "@name", obj.Name, "@meta", obj.MetaObjectID, "@type", (int)obj.NetCtrlType, "@op", obj.ObjectOperationID);
        }

        public static void UpdateNetCtrl(Context ctx, NetworkCtrlObject netCtrlObj)
        {
            HostDb.Execute(ctx, "UPDATE T_BAS_NETWORKCTRL SET FNAME=@name, FMETAOBJECTID=@meta, FTYPE=@type, FOPERATIONID=@op WHERE FID=@id", NetCtrlValues(netCtrlObj));
        }

        /// <summary>Keeps the definition, under a new id when its id is blank.</summary>
        public static NetworkCtrlObject CreateNetCtrl(Context ctx, NetworkCtrlObject netCtrlObj)
        {
            netCtrlObj.Id = IdOrNew(netCtrlObj.Id);
            HostDb.Execute(ctx, "INSERT INTO T_BAS_NETWORKCTRL (FID, FNAME, FMETAOBJECTID, FTYPE, FOPERATIONID) VALUES (@id, @name, @meta, @type, @op)", NetCtrlValues(netCtrlObj));
            return netCtrlObj;
        }

        public static NetworkCtrlObject GetNetCtrl(Context ctx, string id)
        {
            return NetCtrls(ctx, "FID=@id", Values("@id", id)).FirstOrDefault();
        }

        public static NetworkCtrlObject GetNetCtrl(Context ctx, string metaObjectID, NetworkCtrlType netCtrlType, string objectOperationID)
        {
            return NetCtrls(ctx, "FMETAOBJECTID=@meta AND FTYPE=@type AND FOPERATIONID=@op", Values("@meta", metaObjectID, "@type", (int)netCtrlType, "@op", objectOperationID)).FirstOrDefault();
        }

        public static void DelNetCtrl(Context ctx, List<string> ids)
        {
            SqlParam[] values;
            HostDb.Execute(ctx, "DELETE FROM T_BAS_NETWORKCTRL WHERE " + InIds(ids, out values), values);
        }

        /// <summary>The definitions that the filter, a WHERE text over the table's columns, selects; a blank filter selects all.</summary>
        public static List<NetworkCtrlObject> GetNetCtrlList(Context ctx, string filter)
        {
            return NetCtrls(ctx, filter);
        }

        /// <summary>The definitions of the form whose id the type names.</summary>
        public static List<NetworkCtrlObject> GetNetCtrlList4IDE(Context ctx, string type)
        {
            return NetCtrls(ctx, "FMETAOBJECTID=@meta", Values("@meta", type));
        }

        public static List<NetworkCtrlObject> GetNetCtrlListByIds(Context ctx, List<string> ids)
        {
            SqlParam[] values;
            string where = InIds(ids, out values);
            return NetCtrls(ctx, where, values);
        }

        public static NetworkCtrlMutexObject GetNetCtrlMutex(Context ctx, string id)
        {
            return Mutexes(ctx, "FID=@id", Values("@id", id)).FirstOrDefault();
        }

        public static void UpdateNetCtrlMutex(Context ctx, NetworkCtrlMutexObject netCtrlMutexObj)
        {
            HostDb.Execute(ctx, "UPDATE T_BAS_NETWORKCTRLMUTEX SET FNETCTRLID1=@id1, FNETCTRLID2=@id2 WHERE FID=@id",
                Values("@id", netCtrlMutexObj.Id, "@id1", netCtrlMutexObj.NetCtrlId1, "@id2", netCtrlMutexObj.NetCtrlId2));
        }

        /// <summary>Keeps the mutex, under a new id when its id is blank.</summary>
        public static NetworkCtrlMutexObject CreateNetCtrlMutex(Context ctx, NetworkCtrlMutexObject netCtrlMutexObj)
        {
            netCtrlMutexObj.Id = IdOrNew(netCtrlMutexObj.Id);
            HostDb.Execute(ctx, "INSERT INTO T_BAS_NETWORKCTRLMUTEX (FID, FNETCTRLID1, FNETCTRLID2) VALUES (@id, @id1, @id2)",
                Values("@id", netCtrlMutexObj.Id, "@id1", netCtrlMutexObj.NetCtrlId1, "@id2", netCtrlMutexObj.NetCtrlId2));
            return netCtrlMutexObj;
        }

        public static List<NetworkCtrlMutexObject> BatchCreateNetCtrlMutex(Context ctx, List<NetworkCtrlMutexObject> netCtrlMutexObjs)
        {
            return netCtrlMutexObjs.Select(m => CreateNetCtrlMutex(ctx, m)).ToList();
        }

        public static void DelNetCtrlMutex(Context ctx, List<string> ids)
        {
            SqlParam[] values;
            HostDb.Execute(ctx, "DELETE FROM T_BAS_NETWORKCTRLMUTEX WHERE " + InIds(ids, out values), values);
        }

        /// <summary>The mutexes that the filter, a WHERE text over the table's columns, selects; a blank filter selects all.</summary>
        public static List<NetworkCtrlMutexObject> GetNetCtrlMutexList(Context ctx, string filter)
        {
            return Mutexes(ctx, filter);
        }

        public static List<NetworkCtrlMutexObject> GetNetCtrlMutexListByIds(Context ctx, List<string> ids)
        {
            SqlParam[] values;
            string where = InIds(ids, out values);
            return Mutexes(ctx, where, values);
        }

        /// <summary>Takes a lock of the user's on the bill, unless an open lock of the definition or of a mutex partner of it holds the bill.</summary>
        public static NetworkCtrlResult BeginNetCtrl(Context ctx, NetworkCtrlObject networkCtrlObj, NetWorkRunTimeParam para)
        {
            var result = new NetworkCtrlResult { Id = Guid.NewGuid().ToString("N"), NetCtrlId = networkCtrlObj.Id, InterID = para.InterID, StartSuccess = true, Message = "" };
            SqlParam[] values = Values("@id", result.Id, "@ctrl", result.NetCtrlId, "@inter", result.InterID, "@user", ctx.UserId);
            if (HostDb.Execute(ctx, "INSERT INTO T_BAS_NETCTRLRECORDS (FID, FNETCTRLID, FINTERID, FUSERID, FCOMMITTED) SELECT @id, @ctrl, @inter, @user, 0"
                + " WHERE NOT EXISTS (SELECT 1 FROM T_BAS_NETCTRLRECORDS r WHERE " + Conflict + ")", values) == 0)
            {
                DataRow held = HostDb.Query(ctx, "SELECT IFNULL(n.FNAME, r.FNETCTRLID), r.FUSERID FROM T_BAS_NETCTRLRECORDS r LEFT JOIN T_BAS_NETWORKCTRL n ON r.FNETCTRLID=n.FID WHERE "
                    + Conflict + " LIMIT 1", values).Rows.Cast<DataRow>().FirstOrDefault();
                result.Id = null;
                result.StartSuccess = false;
                result.Message = string.Format("{0} of bill {1} cannot start: {2} of user {3} holds the bill.", string.IsNullOrEmpty(para.OperationDesc) ? networkCtrlObj.Name : para.OperationDesc,
                    para.InterID, held == null ? "" : held[0], held == null ? "" : held[1]);
            }
            return result;
        }

        /// <summary>Takes a lock for each bill on its own; the stand-in does not use the host's flag (the service passes false).</summary>
        public static List<NetworkCtrlResult> BatchBeginNetCtrl(Context ctx, NetworkCtrlObject networkCtrlObj, List<NetWorkRunTimeParam> lsPara, bool flag)
        {
            return lsPara.Select(p => BeginNetCtrl(ctx, networkCtrlObj, p)).ToList();
        }

        /// <summary>Releases the lock; true when it was open.</summary>
        public static bool CommitNetCtrl(Context ctx, NetworkCtrlResult neworkCtrlResult)
        {
            return HostDb.Execute(ctx, "UPDATE T_BAS_NETCTRLRECORDS SET FCOMMITTED=1 WHERE FID=@id AND FCOMMITTED=0", Values("@id", neworkCtrlResult.Id)) > 0;
        }

        /// <summary>Releases each lock; true when each was open.</summary>
        public static bool BatchCommitNetCtrl(Context ctx, List<NetworkCtrlResult> neworkCtrlResults)
        {
            return neworkCtrlResults.Select(r => CommitNetCtrl(ctx, r)).ToList().All(released => released);
        }

        /// <summary>Releases every open lock of the user.</summary>
        public static void CommitNetCtrlByUser(Context ctx)
        {
            HostDb.Execute(ctx, "UPDATE T_BAS_NETCTRLRECORDS SET FCOMMITTED=1 WHERE FUSERID=@user AND FCOMMITTED=0", Values("@user", ctx.UserId));
        }
    }
}
