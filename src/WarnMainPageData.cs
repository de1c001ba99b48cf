/*
 * Holds the warning-message summary for the work desktop: a total count and the list of message
 * items. The count is set on its own and is not computed from Items.
 */
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// 工作桌面的预警消息
    /// </summary>
    public class WarnMainPageData
    {
        /// <summary>
        /// 消息合计数
        /// </summary>
        public int SumWarnMsgCount { get; set; }

        /// <summary>
        /// 消息记录集
        /// </summary>
        public List<WarnMsgItem> Items { get; set; }

        public WarnMainPageData()
        {
            // Starts Items empty rather than null, so callers can add to it right away.
            Items = new List<WarnMsgItem>();
        }
    }
}
