namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    using Kingdee.BOS.Authentication;
    using Kingdee.BOS.ServiceFacade.KDServiceFx;
    
    /// <summary>
    /// 客户端应用启动插件接口- 5.2 后推荐改用 
    /// IStartAppVerifyServicePlugin
    /// </summary>
    public interface IStartAppVerifyPlugin
    {
        /// <summary>
        /// 插件的验证方法：完成应用启动时的数据验证，如使用DLL文件向中间层登入
        /// </summary>
        /// <param name="ipmac">应用启动客户端提供的的客户端自增验证参数，与服务端验证的数据，格式为JSON格式的“ClientActionVerifyData”对象串。</param>
        /// <returns>返回登入成功与否的信息，以及manifest信息。manifest信息常用于增减客户端菜单，如果需要做增量功能更新，请转换成MacVerifyDataObject返回。</returns>
        StartAppResult Verify(string ipmac);
    }

    /// <summary>
    /// 客户端应用启动插件接口
    /// </summary>
    public interface IStartAppVerifyServicePlugin : IStartAppVerifyPlugin
    {
        /// <summary>
        /// 插件的验证方法：完成应用启动时的数据验证，如使用DLL文件向中间层登入
        /// </summary> 
        /// <param name="Context">客户端KDServiceContext上下文</param>
        /// <param name="ipmac">应用启动客户端提供的的客户端自增验证参数，与服务端验证的数据，格式为JSON格式的“ClientActionVerifyData”对象串。</param>
        StartAppResult Verify(KDServiceContext Context, string ipmac);
        
    }
}
