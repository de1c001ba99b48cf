/*
 * Exposes platform operation tasks and questionnaire data as service calls. Each direct method
 * reads the application context from the current session and hands it to the matching
 * BizTipsInfosHelper method, with the host string and its other arguments, and returns that result
 * unchanged. The Remote methods take JSON input and convert it to the typed parameters or records.
 * They then call the direct method with an empty host string, so they rely on the same session
 * context.
 */
using Kingdee.BOS.BizTipsInfo;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Web;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    public class BizTipsInfosService : KDBaseService
    {
        public BizTipsInfosService(KDServiceContext context)
            : base(context)
        {

        }

        /// <summary>
        /// Returns the date BizTipsInfosHelper reports for the given host; nothing here checks or
        /// adjusts it.
        /// </summary>
        public DateTime GetBizTipsLastDate(string bizHost)
        {
            // The session must already carry an application context, because every method here
            // passes it on to the helper.
            Context ctx = this.KDContext.Session.AppContext;

            return BizTipsInfosHelper.GetBizTipsLastDate(ctx, bizHost);
        }

        /// <summary>
        /// 获取平台运营任务
        /// </summary>
        /// <param name="bizHost">业务库域名/连接串</param>
        /// <param name="param">查询的参数</param>
        /// <returns></returns>
        public IDictionary<string, IBizTipsInfos> GetBizTipsInfos(string bizHost, KDBizTipsQueryParameter param)
        {
            Context ctx = this.KDContext.Session.AppContext;

            return BizTipsInfosHelper.GetBizTipsInfos(ctx, bizHost, param);
        }

        /// <summary>
        /// 保存平台运营任务
        /// </summary>
        /// <param name="bizHost"></param>
        /// <param name="tips"></param>
        /// <returns></returns>
        public Dictionary<string, bool> SaveBizTipsInfos(string bizHost, List<IBizTipsInfos> tips)
        {
            Context ctx = this.KDContext.Session.AppContext;

            return BizTipsInfosHelper.SaveBizTipsInfos(ctx, bizHost, tips);
        }

        /// <summary>
        /// Applies the batch update described by param through the helper and returns its boolean
        /// outcome as is.
        /// </summary>
        public bool UpdateBizTipsInfosField(string bizHost, KDBatchUpdateParameter param)
        {
            Context ctx = this.KDContext.Session.AppContext;

            return BizTipsInfosHelper.UpdateBizTipsInfosField(ctx, bizHost, param);
        }

        /// <summary>
        /// 保存调查问卷返回数据
        /// </summary>
        /// <param name="bizHost"></param>
        /// <param name="invstes"></param>
        /// <returns></returns>
        public Dictionary<string, bool> SaveInvestigates(string bizHost, List<KDBizTipsInvestigate> invstes)
        {
            Context ctx = this.KDContext.Session.AppContext;

            return BizTipsInfosHelper.SaveInvestigates(ctx, bizHost, invstes);
        }

        /// <summary>
        /// 获取需要执行的调查问卷
        /// </summary>
        /// <param name="bizHost"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public Dictionary<string, KDBizTipsInvestigate> GetInvestigates(string bizHost, KDBizTipInvestigateQueryParameter param)
        {
            Context ctx = this.KDContext.Session.AppContext;

            return BizTipsInfosHelper.GetInvestigates(ctx, bizHost, param);
        }

        /// <summary>
        /// Converts the JSON object into a KDBizTipsQueryParameter and reuses GetBizTipsInfos with
        /// an empty host, so the remote path differs from the direct one only in how the parameter
        /// arrives.
        /// </summary>
        public IDictionary<string, IBizTipsInfos> GetRemoteBizTipsInfos(JSONObject jparam)
        {
            var param = jparam.ConvertToObject<KDBizTipsQueryParameter>();
            string host = "";
            return GetBizTipsInfos(host, param);
        }

        public Dictionary<string, bool> SaveRemoteBizTipsInfos(JSONArray tips)
        {
            string host = "";
            List<IBizTipsInfos> bizTips = new List<IBizTipsInfos>();
            // Each array element is turned back into text and parsed as its own JSONObject before
            // conversion; an empty array yields an empty list that is still passed to
            // SaveBizTipsInfos.
            for (int i = 0; i < tips.Count; i++)
            {
                JSONObject jtip = JSONObject.Parse(tips[i].ToString());
                var tip = jtip.ConvertToObject<KDBizTipsInfos>();
                bizTips.Add(tip);
            }
            return SaveBizTipsInfos(host, bizTips);
        }

        public DateTime GetRemoteBizTipsLastDate()
        {
            string host = "";
            return GetBizTipsLastDate(host);
        }

        /// <summary>
        /// Mirrors SaveRemoteBizTipsInfos, but converts each element into a questionnaire record
        /// and saves through SaveInvestigates.
        /// </summary>
        public Dictionary<string, bool> SaveRemoteInvestigates(JSONArray tips)
        {
            string host = "";
            List<KDBizTipsInvestigate> investigates = new List<KDBizTipsInvestigate>();
            for (int i = 0; i < tips.Count; i++)
            {
                JSONObject jtip = JSONObject.Parse(tips[i].ToString());
                var investigate = jtip.ConvertToObject<KDBizTipsInvestigate>();
                investigates.Add(investigate);
            }
            return SaveInvestigates(host, investigates);
        }
    }

}
