/*
 * Supports QR code login through a cloud service for mobile clients. GetQRCode picks the first
 * mobile data center found for the request host and reads the cloud service address from the
 * XunTong system parameter. It then asks YunZhiJiaServiceHelper for a code whose callback points
 * back at GetQRCodeTicketcallback, which receives a token and ticket and stores them through
 * QRCodeCallback. GetQRCodeTicket takes the token from a posted JSON body and returns the ticket
 * result for it. GetRequest reads each posted body as UTF-8 text and keeps the request in the
 * request field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Log;
using Kingdee.BOS.Operation;
using Kingdee.BOS.ServiceFacade.KDServiceEntity.Operation;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using System.IO;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.DbUpdate;
using Kingdee.BOS.ServiceHelper.Org;
using Kingdee.BOS.StandardLibrary.ObjectToEntityMapping;
using System.Web;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Resource;
using Kingdee.BOS;
using Kingdee.BOS.Metadata.EntityElement.Operation;
using Kingdee.BOS.Abstraction;
using Kingdee.BOS.Metadata.EntityElement;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.BusinessEntity.YunZhiJia;
using Kingdee.BOS.Config.YunZhiJia;
using Kingdee.BOS.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.QRCode
{
    using DataCenterService = Kingdee.BOS.ServiceHelper.DataCenterService;

    public class QRCodeService : KDBaseService
    {

        //用来读取Http Query String值的对象  
        private HttpRequest request;

        public QRCodeService(KDServiceContext context)
            : base(context)
        {

        }
        /// <summary>
        /// 获取用于在手机打开一扫二中的二维码功能的二维码生成结果信息
        /// </summary>
        /// <returns></returns>
        public QRResult<QRCoderResult> GetQRCode()
        {
            // Failures are reported inside the result rather than thrown: 89101 when no mobile
            // data center exists and 89102 when no cloud service host is configured.
            QRResult<QRCoderResult> result = new QRResult<QRCoderResult>();
            try
            {
                string host = this.KDContext.WebContext.Context.Request.Url.Host;
                // The data center is looked up by the host name of the incoming request, and only
                // the first entry of the list is used.
                List<DataCenter> dbList = DataCenterService.GetMobileDataCenterList(host);

                if (dbList.Count <= 0)
                {
                    result.success = false;
                    result.errorCode = "89101";
                    result.error = ResManager.LoadKDString("无法获取到移动帐套信息，请到管理中心进行配置！", "002099030035078", SubSystemType.BOS);
                    Kingdee.BOS.Log.Logger.Info("BOS GetQRCode", result.error);
                    return result;
                }
                Context ctx = DataCenterService.GetDataCenterContextByID(dbList[0].Id);
                //获取云之家应用信息
                DynamicObject xunTongConfig = SystemParameterServiceHelper.Load(ctx, 0, 0, "BOS_XunTongConfig", 0, true);
                // A QR code is only requested when the FCloudServiceHost parameter holds a
                // non-blank value; otherwise the 89102 branch runs.
                if (null != xunTongConfig && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(xunTongConfig["FCloudServiceHost"]))
                {
                    host = xunTongConfig["FCloudServiceHost"].ToString();
                    // A trailing slash is added when missing so the service route can be appended
                    // directly; a host value ending in 'svc' becomes 'svc/' before the route
                    // follows.
                    if (!host.EndsWith("/"))
                    {
                        host = string.Format("{0}/", host);
                    }
                    //警告：客户端与服务端时间需要保持严格一致
                    DateTime epodate = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
                    // Milliseconds elapsed since the Unix epoch in UTC, taken from this server's
                    // clock.
                    TimeSpan tsEpo = System.DateTime.UtcNow - epodate;
                    QRCodeInfo codeInfo = new QRCodeInfo();
                    codeInfo.appId = "<app-id>";
                    codeInfo.appSecret = "<app-secret>";
                    // The callback address is the configured host followed by the service route of
                    // GetQRCodeTicketcallback, so the cloud service calls back into this class.
                    codeInfo.callback = string.Format("{0}Kingdee.BOS.ServiceFacade.ServicesStub.QRCode.QRCodeService.GetQRCodeTicketcallback.common.kdsvc", host);
                    // The helper's result replaces the one created above, so the appid, dbid and
                    // expiretime changes below are made on the returned object.
                    result = YunZhiJiaServiceHelper.GetQRCode(ctx, codeInfo);
                    result.appid = "<app-id>";
                    result.dbid = dbList[0].Id;
                    // expiretime becomes its difference from the current server time in
                    // milliseconds; an expiretime of 1,700,000,060,000 with the server at
                    // 1,700,000,000,000 gives 60,000, which is why the two clocks must agree.
                    result.data.expiretime = result.data.expiretime - Convert.ToInt64(tsEpo.TotalMilliseconds);
                }
                else
                {
                    result.success = false;
                    result.errorCode = "89102";
                    result.error = ResManager.LoadKDString("无法获取到公网地址，请在参数设置中配置", "002099030035079", SubSystemType.BOS);
                    Kingdee.BOS.Log.Logger.Info("BOS GetQRCode", result.error);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the cloud call, becomes an unsuccessful result
                // carrying the exception message.
                result.success = false;
                result.error = string.Format(ResManager.LoadKDString("获取二维码失败，失败原因:{0}", "002099030035080", SubSystemType.BOS), ex.Message);
                Kingdee.BOS.Log.Logger.Error("BOS GetQRCode ", ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// 获取二维码结果Ticket
        /// </summary>
        /// <returns></returns>
        public QRResult<QRCoderResult> GetQRCodeTicket()
        {
            QRResult<QRCoderResult> result = new QRResult<QRCoderResult>();
            Context ctx = new Context();
            string host = string.Empty;
            // The body is read outside the try block; only the later steps are covered by the
            // 89110 handling below.
            string strData = GetRequest(this.KDContext.WebContext.Context);

            host = this.KDContext.WebContext.Context.Request.Url.Host; 
            
            try
            {
                // The body is expected to be a JSON object with a token field; any failure in
                // parsing, in the data center lookup or in the helper ends in the 89110 result.
                JSONObject model = KDObjectConverter.DeserializeObject<JSONObject>(strData);
                string token = model["token"].ToString();
                List<DataCenter> dbList = DataCenterService.GetMobileDataCenterList(host);
                if (dbList.Count <= 0)
                {
                    result.success = false;
                    result.errorCode = "89101";
                    result.error = ResManager.LoadKDString("无法获取到移动帐套信息，请到管理中心进行配置！", "002099030035078", SubSystemType.BOS);
                    return result;
                }
                ctx = DataCenterService.GetDataCenterContextByID(dbList[0].Id);
                result = YunZhiJiaServiceHelper.GetQRCodeTicket(ctx, token);
              
            }
            catch (Exception ex)
            {
                result.success = false;
                result.errorCode = "89110";
                result.error = string.Format(ResManager.LoadKDString("获取二维码Ticket失败，失败原因:{0}", "002099030035081", SubSystemType.BOS), ex.Message);
                Kingdee.BOS.Log.Logger.Error("BOS GetQRCodeTicket ", ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// 获取二维码结果Ticket,这是二维码定义的回调地址
        /// </summary>
        /// <returns></returns>
        public QRResult<QRCoderResult> GetQRCodeTicketcallback()
        { 
            string token=string.Empty;
            string ticket=string.Empty;
            QRResult<QRCoderResult> result = new QRResult<QRCoderResult>();
            try
            {   string strData = GetRequest(this.KDContext.WebContext.Context);
                // The body is parsed as form-style text: pairs split on '&', name and value on
                // '='. Only pieces with exactly one '=' count, names match case-insensitively,
                // values are not URL-decoded, and a later duplicate overwrites an earlier one;
                // 'Token=abc&ticket=xyz&a=b=c' gives token 'abc' and ticket 'xyz' and skips
                // 'a=b=c'.
                string[] pairs = strData.Trim().Split('&');
                foreach (var item in pairs)
                {
                    string[] pair = item.Split('=');
                    if (pair.Length == 2)
                    {
                        if (pair[0].ToLower() == "token")
                        {
                            token = pair[1];
                        }
                        if (pair[0].ToLower() == "ticket")
                        {
                            ticket = pair[1];
                        } 
                    } 
                }
                Context ctx = new Context();
                string host = string.Empty;
                host = this.KDContext.WebContext.Context.Request.Url.Host;
                List<DataCenter> dbList = DataCenterService.GetMobileDataCenterList(host);
                if (dbList.Count <= 0)
                {
                    result.success = false;
                    result.errorCode = "89101";
                    result.error = ResManager.LoadKDString("无法获取到移动帐套信息，请到管理中心进行配置！", "002099030035078", SubSystemType.BOS);
                    return result;
                }
                ctx = DataCenterService.GetDataCenterContextByID(dbList[0].Id);

                // A missing token or ticket is passed on as an empty string; success is set only
                // if QRCodeCallback returns without throwing.
                YunZhiJiaServiceHelper.QRCodeCallback(ctx, ticket, token);
                result.success = true;
            }
            catch (Exception ex)
            {
                result.success = false;   
                result.error = string.Format(ResManager.LoadKDString("保存二维码Ticket失败，失败原因:{0}", "002099030035082", SubSystemType.BOS), ex.Message);
                Kingdee.BOS.Log.Logger.Error("BOS GetQRCodeTicketcallback ", ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// 获取Post参数
        /// </summary>
        /// <param name="ctx">请求上下文</param>
        /// <returns>Post参数</returns>
        public string GetRequest(System.Web.HttpContext ctx)
        {
            // The request is stored in the request field, so that field reflects the last call of
            // this method on this instance.
            request = ctx.Request;
            string body = string.Empty;
            using (Stream stream = request.InputStream)
            {
                // The buffer is sized from the stream's total Length, and the bytes are decoded as
                // UTF-8 whatever charset the request declares.
                Int32 length = Convert.ToInt32(stream.Length);
                Byte[] buffer = new Byte[length];
                stream.Read(buffer, 0, length);
                stream.Close();
                body = System.Text.Encoding.UTF8.GetString(buffer);
            }
            return body;
        }
    }
}
