/*
 * Reports assembly paths and host names for the web server and the application server. The
 * application-server calls pass the session context, while the web-server calls pass nothing, so
 * their answers do not depend on the caller's session.
 */
using System;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.PathService
{
    public class PathService : KDBaseService
    {
        public PathService(KDServiceContext context) : base(context)
        {

        }

		/// <summary>
		/// 获取账套数据库上AppServer程序集的完整路径
		/// </summary>
		/// <returns></returns>
		public string GetAppServerAssemblyPath()
		{
            return PathServiceHelper.GetAppServerAssemblyPath(this.KDContext.Session.AppContext);
		}

        public string GetWebServerAssemblyPath()
        {
            // No context is passed, so every caller gets the same answer whatever its session.
            return PathServiceHelper.GetWebServerAssemblyPath();
        }

        /// <summary>
        /// 得到表示WebServer的主机名称(IP地址)
        /// </summary>
        /// <returns></returns>
        public string GetWebServerHostName()
        {
            return PathServiceHelper.GetWebServerHostName();
        }

        /// <summary>
        /// 得到表示AppServer的主机名称(真实服务器的IP地址)
        /// </summary>
        /// <returns></returns>
        public string GetAppServerHostName()
        {
            return PathServiceHelper.GetAppServerHostName(this.KDContext.Session.AppContext);
        }


	}
}
