// Stand-in for the host platform: the mobile cloud's login QR codes (YunZhiJiaServiceHelper and its types),
// the official accounts of the messaging platform, and the menus that both servers show. Both are remote
// servers; their stand-in calls no one and keeps their data in the data centre's database: QR tokens and
// their tickets in T_BAS_QRTOKEN, official accounts in T_BAS_WXOFFICIALACCOUNT, the menu items to publish in
// T_BAS_MOBILEMENU and the menus the servers hold in T_BAS_PUBLISHEDMENU.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.BusinessEntity.YunZhiJia;
using Kingdee.BOS.Core.Objects.WeiXin;

namespace Kingdee.BOS.BusinessEntity.YunZhiJia
{
    /// <summary>The mobile cloud's answer; error says why it is not a success.</summary>
    public class QRResult<T>
    {
        public bool success { get; set; }

        public string errorCode { get; set; }

        public string error { get; set; }

        public string appid { get; set; }

        public string dbid { get; set; }

        public T data { get; set; }
    }

    /// <summary>A login QR code: its token, the text the code shows, its expiry (epoch milliseconds) and, once scanned, the ticket.</summary>
    public class QRCoderResult
    {
        public string token { get; set; }

        public string content { get; set; }

        public long expiretime { get; set; }

        public string ticket { get; set; }
    }

    /// <summary>The app that asks for a QR code, and the URL the cloud calls back with the ticket of a scan.</summary>
    public class QRCodeInfo
    {
        public string appId { get; set; }

        public string appSecret { get; set; }

        public string callback { get; set; }
    }
}

namespace Kingdee.BOS.Core.Objects.WeiXin
{
    /// <summary>A menu server's answer: errcode 0 for success, else the error and its message.</summary>
    public class KDWeiXinResult
    {
        public int errcode { get; set; }

        public string errmsg { get; set; }
    }

    /// <summary>An official account, and the site that its menu links to.</summary>
    public class WeiXinOfficialAccount
    {
        public string AcctID { get; set; }

        public string Name { get; set; }

        public string ServerUrl { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class YunZhiJiaServiceHelper
    {
        private const long Lifetime = 5 * 60 * 1000;

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private static SqlParam Token(string token)
        {
            return new SqlParam("@token", KDDbType.String, token);
        }

        /// <summary>A new token, valid for five minutes; the code's text carries the app, the token and the callback.</summary>
        public static QRResult<QRCoderResult> GetQRCode(Context ctx, QRCodeInfo info)
        {
            var code = new QRCoderResult { token = Guid.NewGuid().ToString("N"), expiretime = Now() + Lifetime };
            code.content = string.Format("appid={0}&token={1}&callback={2}", Uri.EscapeDataString(info.appId ?? ""), code.token, Uri.EscapeDataString(info.callback ?? ""));
            HostDb.Execute(ctx, "INSERT INTO T_BAS_QRTOKEN (FTOKEN, FAPPID, FCALLBACK, FEXPIRETIME) VALUES (@token, @app, @callback, @expire)", new[]
            {
                Token(code.token), new SqlParam("@app", KDDbType.String, info.appId),
                new SqlParam("@callback", KDDbType.String, info.callback), new SqlParam("@expire", KDDbType.String, code.expiretime)
            });
            return new QRResult<QRCoderResult> { success = true, appid = info.appId, data = code };
        }

        /// <summary>Keeps the ticket of a scan for a token that was issued and has not expired.</summary>
        public static void QRCodeCallback(Context ctx, string ticket, string token)
        {
            if (string.IsNullOrEmpty(ticket) || HostDb.Execute(ctx, "UPDATE T_BAS_QRTOKEN SET FTICKET=@ticket WHERE FTOKEN=@token AND FEXPIRETIME>=@now",
                    new[] { Token(token), new SqlParam("@ticket", KDDbType.String, ticket), new SqlParam("@now", KDDbType.String, Now()) }) == 0)
            {
                throw new KDException("####", string.Format("No QR code waits for a ticket of the token '{0}'.", token));
            }
        }

        /// <summary>The ticket of the token once the callback came; otherwise why not.</summary>
        public static QRResult<QRCoderResult> GetQRCodeTicket(Context ctx, string token)
        {
            DataRow row = HostDb.Query(ctx, "SELECT FEXPIRETIME, FTICKET FROM T_BAS_QRTOKEN WHERE FTOKEN=@token", new[] { Token(token) })
                .Rows.Cast<DataRow>().FirstOrDefault();
            var result = new QRResult<QRCoderResult>();
            if (row == null) result.error = "The QR token is unknown.";
            else if (Convert.ToInt64(row[0]) < Now()) result.error = "The QR code has expired.";
            else if (row.IsNull(1)) result.error = "The QR code has not been scanned yet.";
            else
            {
                result.success = true;
                result.data = new QRCoderResult { token = token, expiretime = Convert.ToInt64(row[0]), ticket = Convert.ToString(row[1]) };
            }
            return result;
        }
    }

    /// <summary>The mobile cloud's menu of an account: the menu items, linked to a site.</summary>
    public static class KDWeiboMenuServiceHelper
    {
        public static KDWeiXinResult CreateMenu(Context ctx, string acctId)
        {
            return CreateMenuWithServerUrl(ctx, acctId, ctx.ServerUrl);
        }

        public static KDWeiXinResult CreateMenuWithServerUrl(Context ctx, string acctId, string serviceSite)
        {
            return PublishedMenus.Publish(ctx, acctId, 0, serviceSite);
        }
    }

    public static class UserWeiXinServiceHelper
    {
        public static List<WeiXinOfficialAccount> GetWXOfficialAccounts(Context ctx)
        {
            return Accounts(ctx, null);
        }

        public static WeiXinOfficialAccount GetWXOfficialAccountSingle(Context ctx, string acctId)
        {
            return Accounts(ctx, acctId).FirstOrDefault();
        }

        /// <summary>Publishes the menu items for the account's app, linked to the site the account keeps.</summary>
        public static KDWeiXinResult CreateMenu(Context ctx, WeiXinOfficialAccount account, int agentId)
        {
            WeiXinOfficialAccount known = GetWXOfficialAccountSingle(ctx, account.AcctID);
            return known == null ? PublishedMenus.Error("The official account is unknown.") : PublishedMenus.Publish(ctx, known.AcctID, agentId, known.ServerUrl);
        }

        public static KDWeiXinResult DeleteAllMenus(Context ctx, WeiXinOfficialAccount account, int agentId)
        {
            if (GetWXOfficialAccountSingle(ctx, account.AcctID) == null) return PublishedMenus.Error("The official account is unknown.");
            HostDb.Execute(ctx, "DELETE FROM T_BAS_PUBLISHEDMENU WHERE FOWNER=@owner AND FAGENTID=@agent", PublishedMenus.Key(account.AcctID, agentId));
            return new KDWeiXinResult { errmsg = "ok" };
        }

        private static List<WeiXinOfficialAccount> Accounts(Context ctx, string acctId)
        {
            return HostDb.Query(ctx, "SELECT FACCTID, FNAME, FSERVERURL FROM T_BAS_WXOFFICIALACCOUNT WHERE @id IS NULL OR FACCTID=@id ORDER BY FACCTID",
                    new[] { new SqlParam("@id", KDDbType.String, acctId) }).Rows.Cast<DataRow>()
                .Select(r => new WeiXinOfficialAccount { AcctID = Convert.ToString(r[0]), Name = Convert.ToString(r[1]), ServerUrl = r[2] as string }).ToList();
        }
    }

    /// <summary>The menus that the remote servers hold, by owner (an account) and app (agent id).</summary>
    internal static class PublishedMenus
    {
        internal static SqlParam[] Key(string owner, int agentId)
        {
            return new[] { new SqlParam("@owner", KDDbType.String, owner), new SqlParam("@agent", KDDbType.String, agentId) };
        }

        internal static KDWeiXinResult Error(string message)
        {
            return new KDWeiXinResult { errcode = 1, errmsg = message };
        }

        /// <summary>Replaces the owner's menu with the menu items, their URLs taken relative to the site.</summary>
        internal static KDWeiXinResult Publish(Context ctx, string owner, int agentId, string site)
        {
            Uri root;
            if (string.IsNullOrWhiteSpace(owner) || !Uri.TryCreate((site ?? "").TrimEnd('/') + "/", UriKind.Absolute, out root))
            {
                return Error("An account and the site's URL are needed.");
            }
            DataRow[] items = HostDb.Query(ctx, "SELECT FSEQ, FNAME, FURL FROM T_BAS_MOBILEMENU ORDER BY FSEQ").Rows.Cast<DataRow>().ToArray();
            if (items.Length == 0) return Error("There are no menu items.");
            HostDb.Execute(ctx, "DELETE FROM T_BAS_PUBLISHEDMENU WHERE FOWNER=@owner AND FAGENTID=@agent", Key(owner, agentId));
            foreach (DataRow item in items)
            {
                HostDb.Execute(ctx, "INSERT INTO T_BAS_PUBLISHEDMENU (FOWNER, FAGENTID, FSEQ, FNAME, FURL) VALUES (@owner, @agent, @seq, @name, @url)", Key(owner, agentId).Concat(new[]
                {
                    new SqlParam("@seq", KDDbType.String, item[0]), new SqlParam("@name", KDDbType.String, item[1]),
                    new SqlParam("@url", KDDbType.String, new Uri(root, Convert.ToString(item[2]).TrimStart('/')).AbsoluteUri)
                }));
            }
            return new KDWeiXinResult { errmsg = "ok" };
        }
    }
}
