// Stand-in for the host platform: the tips server, which serves each business host its tips and their
// questionnaires. The real one is remote; this one keeps them in the management centre's T_BAS_BIZTIPS and
// T_BAS_BIZTIPSINVESTIGATE, by host, and answers from there.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.BizTipsInfo;

namespace Kingdee.BOS.BizTipsInfo
{
    public interface IBizTipsInfos
    {
        string Id { get; }

        string Title { get; }

        string Content { get; }

        bool IsRead { get; }

        DateTime ModifyDate { get; }
    }

    public class KDBizTipsInfos : IBizTipsInfos
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public bool IsRead { get; set; }

        public DateTime ModifyDate { get; set; }
    }

    /// <summary>The tips changed at or after the date.</summary>
    public class KDBizTipsQueryParameter
    {
        public DateTime StartDate { get; set; }
    }

    /// <summary>A new value of one field (Title, Content or IsRead) of the tips given.</summary>
    public class KDBatchUpdateParameter
    {
        public List<string> Ids { get; set; }

        public string Field { get; set; }

        public string Value { get; set; }
    }

    /// <summary>A question about a tip, with the user's answer once given.</summary>
    public class KDBizTipsInvestigate
    {
        public string Id { get; set; }

        public string TipId { get; set; }

        public string Question { get; set; }

        public string Answer { get; set; }
    }

    /// <summary>The questions of the tip still to answer.</summary>
    public class KDBizTipInvestigateQueryParameter
    {
        public string TipId { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class BizTipsInfosHelper
    {
        private static readonly Dictionary<string, string> columns = new Dictionary<string, string> { { "Title", "FTITLE" }, { "Content", "FCONTENT" }, { "IsRead", "FREAD" } };

        private static Context Server
        {
            get { return DataCenterService.GetManagementDataCenterContext(""); }
        }

        private static SqlParam Value(string name, object value)
        {
            return new SqlParam(name, KDDbType.String, value);
        }

        /// <summary>When the host's tips last changed; DateTime.MinValue when it has none.</summary>
        public static DateTime GetBizTipsLastDate(Context ctx, string bizHost)
        {
            object last = HostDb.Query(Server, "SELECT MAX(FMODIFYDATE) FROM T_BAS_BIZTIPS WHERE FHOST=@host", new[] { Value("@host", bizHost) }).Rows[0][0];
            return last is DBNull ? DateTime.MinValue : DateTime.Parse((string)last);
        }

        public static IDictionary<string, IBizTipsInfos> GetBizTipsInfos(Context ctx, string bizHost, KDBizTipsQueryParameter param)
        {
            return HostDb.Query(Server, "SELECT FID, FTITLE, FCONTENT, FREAD, FMODIFYDATE FROM T_BAS_BIZTIPS WHERE FHOST=@host AND FMODIFYDATE>=@start ORDER BY FMODIFYDATE",
                    new[] { Value("@host", bizHost), Value("@start", param.StartDate.ToString("s")) }).Rows.Cast<DataRow>()
                .ToDictionary(r => (string)r[0], r => (IBizTipsInfos)new KDBizTipsInfos
                {
                    Id = (string)r[0], Title = r[1] as string, Content = r[2] as string, IsRead = Convert.ToInt32(r[3]) == 1, ModifyDate = DateTime.Parse((string)r[4])
                });
        }

        /// <summary>Writes each tip by its id; its modify date is the time of the save.</summary>
        public static Dictionary<string, bool> SaveBizTipsInfos(Context ctx, string bizHost, List<IBizTipsInfos> tips)
        {
            return tips.ToDictionary(t => t.Id, t => HostDb.Execute(Server, "INSERT OR REPLACE INTO T_BAS_BIZTIPS (FID, FHOST, FTITLE, FCONTENT, FREAD, FMODIFYDATE) VALUES (@id, @host, @title, @content, @read, @date)", new[]
            {
                Value("@id", t.Id), Value("@host", bizHost), Value("@title", t.Title), Value("@content", t.Content), Value("@read", t.IsRead ? 1 : 0), Value("@date", DateTime.Now.ToString("s"))
            }) == 1);
        }

        /// <summary>Sets the field of the host's tips given; false for another field, or when no tip changed.</summary>
        public static bool UpdateBizTipsInfosField(Context ctx, string bizHost, KDBatchUpdateParameter param)
        {
            string column;
            if (!columns.TryGetValue(param.Field ?? "", out column)) return false;
            object value = column == "FREAD" ? (object)(bool.Parse(param.Value) ? 1 : 0) : param.Value;
            int changed = 0;
            foreach (string id in param.Ids)
            {
                changed += HostDb.Execute(Server, "UPDATE T_BAS_BIZTIPS SET " + column + "=@value, FMODIFYDATE=@date WHERE FID=@id AND FHOST=@host",
                    new[] { Value("@value", value), Value("@date", DateTime.Now.ToString("s")), Value("@id", id), Value("@host", bizHost) });
            }
            return changed > 0;
        }

        public static Dictionary<string, bool> SaveInvestigates(Context ctx, string bizHost, List<KDBizTipsInvestigate> investigates)
        {
            return investigates.ToDictionary(i => i.Id, i => HostDb.Execute(Server, "INSERT OR REPLACE INTO T_BAS_BIZTIPSINVESTIGATE (FID, FHOST, FTIPID, FQUESTION, FANSWER) VALUES (@id, @host, @tip, @question, @answer)", new[]
            {
                Value("@id", i.Id), Value("@host", bizHost), Value("@tip", i.TipId), Value("@question", i.Question), Value("@answer", i.Answer)
            }) == 1);
        }

        public static Dictionary<string, KDBizTipsInvestigate> GetInvestigates(Context ctx, string bizHost, KDBizTipInvestigateQueryParameter param)
        {
            return HostDb.Query(Server, "SELECT FID, FTIPID, FQUESTION FROM T_BAS_BIZTIPSINVESTIGATE WHERE FHOST=@host AND FTIPID=@tip AND FANSWER IS NULL ORDER BY FID",
                    new[] { Value("@host", bizHost), Value("@tip", param.TipId) }).Rows.Cast<DataRow>()
                .ToDictionary(r => (string)r[0], r => new KDBizTipsInvestigate { Id = (string)r[0], TipId = (string)r[1], Question = r[2] as string });
        }
    }
}
