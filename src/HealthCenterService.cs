/*
 * Relays health-center requests to the health-center service helper under a context supplied by
 * the caller. ExcuteCommad first turns a JSON object string into a string dictionary and then
 * forwards the command with it. SetExcuteCommadResult forwards the outcome of a command task,
 * keyed by task id, without changing it.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper.HealthCenter;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// Health Center 底层服务类
    /// </summary>
    public class HealthCenterService : KDBaseService
    {
        public HealthCenterService(KDServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 执行命令
        /// </summary>
        /// <param name="mgCtx">BOS上下文信息</param>
        /// <param name="command">命令</param>
        /// <param name="strJsonParamters">串行化参数列表</param>
        /// <returns>命令执行结果 0为成功，非0为错误</returns>
        public ResultInfo<String> ExcuteCommad(Context mgCtx, string command, String strJsonParamters)
        {
            // An empty JSON object becomes null rather than an empty dictionary, so the helper
            // receives null when no parameters are given.
            Dictionary<string, string> paramters = DeserializeDictionary(strJsonParamters);
            return HealthCenterServiceHelper.ExcuteCommad(mgCtx, command, paramters);
        }

        /// <summary>
        /// 设置命令执行结果
        /// 比如Web端程序可以需要产生一个命令任务（如杀死一条业务会话的连接）交给AppServer执行，在业务会话连接关闭后产生Kill业务会话
        /// Web端断开后，Web端程序需要在心跳线程中循环轮询检查这个命令任务是否已经完成（即AppServer是否通过ExcuteCommad（客户端上下文，“kill 15,没有差错”）设置了，如果加入已经有设置，
        /// Web端可以做特定的处理（如提示用户Kill失败或成功失败了/成功了） 
        /// </summary>
        /// <param name="mgCtx"></param>
        /// <param name="taskId"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public ResultInfo SetExcuteCommadResult(Context mgCtx, string taskId, ResultInfo<String> result)
        {
            return HealthCenterServiceHelper.SetExcuteCommadResult(mgCtx, taskId, result);
        }

        private Dictionary<string, string> DeserializeDictionary(String strJsonParamters)
        {
            // Only the top-level members are read; each value is stored as its ToString text, so
            // for example {"id":15} gives the entry id = "15".
            JSONObject json = JSONObject.Parse(strJsonParamters);//串行化的参数
            if (json.Count < 1)
            {
                return null;
            }
            Dictionary<string, string> paramters = new Dictionary<string, string>();

            foreach (var kvp in json)
            {
                // The indexer assignment keeps the last value for a repeated key where Add would
                // throw.
                paramters[kvp.Key] = kvp.Value.ToString();
            }

            return paramters;
        }


    }
}
