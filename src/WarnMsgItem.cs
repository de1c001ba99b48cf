using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// 预警消息
    /// </summary>
    public class WarnMsgItem
    {
        /// <summary>
        /// 消息Id
        /// </summary>
        public string MsgId { get; set; }

        /// <summary>
        /// 预警标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 预警原因
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTimeString { get; set; }

        /// <summary>
        /// 连接地址
        /// </summary>
        public string LinkUrl { get; set; }

        /// <summary>
        /// 预警方案
        /// </summary>
        public string WarnSolutionName { get; set; }

        /// <summary>
        /// 预警等级
        /// </summary>
        public string WarnLevelName { get; set; }

        /// <summary>
        /// 查看状态
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 合并数量
        /// </summary>
        public int DetailCount { get; set; }

        /// <summary>
        /// 明细
        /// </summary>
        public List<WarnMsgItemDetail> Details { get; set; }

        public WarnMsgItem()
        {
            // Details starts as an empty list so callers can add to it without a null check.
            // DetailCount is a separate property, and nothing here keeps it equal to
            // Details.Count.
            Details = new List<WarnMsgItemDetail>();
        }
    }
}
