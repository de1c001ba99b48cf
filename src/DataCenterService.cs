/*
 * Manages data-center records: product and version info, upgrades, context lookup, registration
 * and software codes, and the management site address. Most methods forward to
 * ServiceHelper.DataCenterService, which has the same simple name as this class, so fully
 * qualified names keep the two apart; core result and info types are copied into KDServiceEntity
 * types before they are returned. SetDataCenterProductInfo is the one multi-step flow: read the
 * current info, change one field, write it back, then synchronize. GetMrgUrl alone does its own
 * work, resolving the configured management host through DNS.
 */
using System;
using Kingdee.BOS;
using System.Collections.Generic;
using Kingdee.BOS.Util;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.KDServiceEntity;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.DataCenter;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceFacade.KDServiceFx.Security;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Resource;




namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
	/// <summary>
	/// 数据中心管理服务类
	/// </summary>
	public class DataCenterService : KDBaseService
	{
        /// <summary>
        /// 数据中心管理服务类构造函数
        /// </summary>
        /// <param name="context">方法上下文</param>
        public DataCenterService(KDServiceContext context)
            :base(context)
		{ 
		}
        /// <summary>
		/// 获取当前数据中心的版本信息
		/// </summary>
		/// <returns>返回数据中心的版本信息</returns>
        public Kingdee.BOS.ServiceFacade.KDServiceEntity.DataCenterProductInfo GetDataCenterProductInfo()
        {
            // Only AccountType, DataCenterBasedBOSVersion and PublishedBOSVersion are copied into
            // the returned object.
            Kingdee.BOS.Core.DataCenter.DataCenterProductInfo info = Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCenterProductInfo(this.KDContext.Session.AppContext);
            return new Kingdee.BOS.ServiceFacade.KDServiceEntity.DataCenterProductInfo()
            {
                AccountType = info.AccountType,
                DataCenterBasedBOSVersion = info.DataCenterBasedBOSVersion,
                PublishedBOSVersion = info.PublishedBOSVersion
            };
        }

        /// <summary>
        /// 设置当前管理中心基础平台版本
        /// </summary>
        /// <param name="basedBOSVersion">管理中心的基础平台版本</param>
        /// <returns>执行结果</returns>
        public Kingdee.BOS.ServiceFacade.KDServiceEntity.ResultInfo SetDataCenterProductInfo(System.Version basedBOSVersion)
        {
            Kingdee.BOS.ServiceFacade.KDServiceEntity.ResultInfo result = null;
            // Reading the stored info first means the write-back keeps every existing field and
            // changes only CurrentAccountBasedBOSVersion.
            Kingdee.BOS.Core.DataCenter.DataCenterProductInfo info = Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCenterProductInfo(this.KDContext.Session.AppContext);
            // A null version is stored as "0.0"; new Version(7, 5) is stored as "7.5" through
            // Version.ToString.
            info.CurrentAccountBasedBOSVersion = basedBOSVersion == null ? "0.0" : basedBOSVersion.ToString();
            bool isSuccess = Kingdee.BOS.ServiceHelper.DataCenterService.SetDataCenterProductInfo(this.KDContext.Session.AppContext, info);
            // The message is a localized resource string chosen by isSuccess, and the flag is
            // carried into the result.
            result = new Kingdee.BOS.ServiceFacade.KDServiceEntity.ResultInfo(isSuccess ? ResManager.LoadKDString("数据中心版本信息设置成功！", "002099030015541", Kingdee.BOS.Resource.SubSystemType.BOS) : ResManager.LoadKDString("数据中心版本信息设置失败！", "002099030015544", Kingdee.BOS.Resource.SubSystemType.BOS), isSuccess);
            // Synchronization runs only after a successful write; its flag replaces the result's
            // flag and its message is appended, so a failed sync makes the whole call fail while
            // the "set succeeded" text stays first.
            if (result.Successful)
            {
                var syncResult = Kingdee.BOS.ServiceHelper.DataCenterService.SynchronousProductInfoFromBC(this.KDContext.Session.AppContext);
                result.Successful = syncResult.Successful;
                result.Message += syncResult.Message;
            }
            return result;
        }

        /// <summary>
        /// 指定数据中心升级
        /// </summary>
        /// <param name="datacenterId">待升级的数据中心ID</param>
        /// <returns>执行结果</returns>
        public Kingdee.BOS.ServiceFacade.KDServiceEntity.ResultInfo UpgradeDataCenter(string datacenterId)
        {
            // The id is first resolved to the stored business data-center info, and that info
            // object is what gets upgraded.
            var bcinfo = Kingdee.BOS.ServiceHelper.DataCenterService.GetBusinessDataCenterInfo(datacenterId);
            var result = Kingdee.BOS.ServiceHelper.DataCenterService.UpgradeDataCenter(bcinfo);
            // The core result's message and success flag are copied into the facade ResultInfo.
            return new KDServiceEntity.ResultInfo(result.Message, result.Successful);
        }

        /// <summary>
        /// 根据编码获取数据中心上下文
        /// </summary>
        /// <param name="number">数据中心编码</param>
        /// <returns>数据中心登录上下文</returns>
        public Context GetDataCenterContextByNum(string number)
        {
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCenterContextByNum(number);
        }
        /// <summary>
        /// 获取用户注册码
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <returns>返回用户注册码</returns>
        public string GetUserRegistrationCode(Context ctx)
        {
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetUserRegistrationCode(ctx, false);
        }

        /// <summary>
        /// 获取指定服务器站点的软件唯一码
        /// </summary>
        /// <param name="serverUrl">服务器网站的URL地址</param>
        /// <returns>软件唯一码</returns>
        public string GetSoftwareUniqueCodeByUrl(string serverUrl)
        {
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetSoftwareUniqueCodeByUrl(serverUrl);
        }

        /// <summary>
        /// 获取服务端配置文件中管理站点的地址，主机名替换为其非本机回环的IP地址
        /// </summary>
        public string GetMrgUrl()
        {
            string url;
            try
            {
                // A malformed or missing configured URL throws here, and the catch below falls
                // back to the configured string.
                Uri uri = new Uri(KDConfiguration.Current.ManagementSiteUrl);
                // A DNS lookup failure also lands in the catch and returns the configured URL
                // unchanged.
                System.Net.IPHostEntry iphostentry = System.Net.Dns.GetHostEntry(uri.Host);
                string mrgip = "";
                foreach (System.Net.IPAddress ipaddress in iphostentry.AddressList)
                {
                    if (ipaddress.ToString().IndexOf("127.0.0.1") <= -1)
                    {
                        mrgip = ipaddress.ToString();
                        break;
                    }
                }
                // When every resolved address matches that text, the configured URL is returned as
                // it is.
                if (mrgip == "")
                {
                    url = KDConfiguration.Current.ManagementSiteUrl;
                }
                else
                {
                    url = new Uri(string.Format("{0}://{1}:{2}{3}", new object[] { uri.Scheme, mrgip, uri.Port.ToString(), uri.PathAndQuery })).AbsoluteUri;
                }
            }
            catch
            {
                url = KDConfiguration.Current.ManagementSiteUrl;
            }

            return url;
        }

        /// <summary>
        /// 获取指定数据中心的版本信息
        /// </summary>
        /// <param name="dcId">数据中心ID</param>
        /// <returns>返回版本信息DCVersionInfo</returns>
        public DataCenterInfo.DCVersionInfo GetDataCenterVersionInfo(string dcId)
        {
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCenterVersionInfo(dcId);
        }
        /// <summary>
        /// 获取指定数据中心的版本
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <returns>返回数据中心版本</returns>
        public string GetDataCenterVersion(Kingdee.BOS.Context ctx)
        {
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCenterVersion(ctx);
        }

        /// <summary>
        /// 获取管理站点账套Context
        /// </summary>
        /// <returns>返回获取到的管理站点账套Context</returns>
        public Kingdee.BOS.Context GetManagementDataCenterContext()
        {
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetManagementDataCenterContext("");
        }

        /// <summary>
        /// 从云平台后台获取服务商下的所有账套信息
        /// 云后台返回的账套信息列表
        /// </summary>
        /// <param name="ServerUrl">云平台后台地址</param>
        /// <param name="curDBCategory">云平台所在环境 Context.DataBaseCategory curCategory</param>
        /// <param name="TenantId">当前实例的租户Id，如果之前没有手动设置过TenantId信息，此项可以为空</param>
        /// <returns>服务商下的所有账套</returns>
        public List<DataCenterInfo.DataCenter> GetDataCentersFromMC(string ServerUrl, Context.DataBaseCategory curDBCategory, string TenantId = null)
        {
            // A TenantId left at its null default is passed on to the helper as null.
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCentersFromMC(ServerUrl, curDBCategory, TenantId);
        }
        /// <summary>
        /// 根据DataCenterID获取数据中心上下文
        /// </summary>
        /// <param name="dataCenterID">账套ID</param>
        /// <returns>数据中心上下文</returns>
        public Context GetDataCenterContextByID(string dataCenterID)
        {
            return Kingdee.BOS.ServiceHelper.DataCenterService.GetDataCenterContextByID(dataCenterID);
        }
    }
}
