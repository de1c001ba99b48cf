/*
 * Holds a warning message for mobile display: its id, title and content, plus a list of style
 * items that each pair a key and value with display settings (title flag, style key, colour, font
 * size, tag).
 */
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Message
{
    /// <summary>
    /// 移动端预警消息
    /// </summary>
    public class WarnMobileMessage
    {
        /// <summary>
        /// The styles list is stored as given, not copied; the id, title and content are set
        /// afterwards through their properties.
        /// </summary>
        public WarnMobileMessage(List<WarnMobileMessageStyle> styles)
        {
            Styles = styles;
        }

        public string Id { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public List<WarnMobileMessageStyle> Styles { get; set; }
    }

    /// <summary>
    /// 预警消息的样式项
    /// </summary>
    public class WarnMobileMessageStyle
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public bool IsTitle { get; set; }

        public string StyleKey { get; set; }

        public string ForeColor { get; set; }

        public string FontSize { get; set; }

        public string Tag { get; set; }
    }
}
