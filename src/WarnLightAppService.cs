/*
 * Serves the warning-message light app: it builds mobile views of a warning message's detail rows
 * and marks rows as processed. GetMobileMessageInfo combines the stored mobile variable setting
 * with each detail row's saved format. Each style's foreground colour comes either from the row or
 * from the setting's defaults. When the setting has no variable items, it proposes up to six,
 * taken from the first row that has a format. GetMsgItem builds a typed message from the same
 * rows, with styles parsed by GetStyles, and GetValue is the shared lookup that turns absent keys
 * into empty strings.
 */
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.ServicesStub.Message;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System.Collections.Generic;
using Kingdee.BOS.Core.Warn.Message;
using Newtonsoft.Json;
using Kingdee.BOS.Core.Warn;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// 轻应用：预警消息
    /// </summary>
    public class WarnLightAppService : LightAppBaseService
    {
        /// <summary>
        /// Created on first use by LoadData and kept for the life of this service instance.
        /// </summary>
        private WarnMainPageData mainPageData;
        public WarnLightAppService(KDServiceContext context) : base(context)
        {

        }
        #region 预警消息

       
        protected void LoadData()
        {


            // Created only once, so repeated GetMainPage calls on the same instance return the
            // same object.
            if (mainPageData == null)
            {
                mainPageData = new WarnMainPageData();
            }

        }

        public WarnMainPageData GetMainPage()
        {
            LoadData();
            return mainPageData;
        }
        public JSONObject GetMobileMessageInfo(string msgid, string warnObjcetid)
        {
            // Used only for the debug log line; a missing context is reported in the text instead
            // of being read.
            string ctxInfo = this.KDContext.Session.AppContext == null ? "can not get ctx" : string.Format("the applite ctx db id:{0}", this.KDContext.Session.AppContext.DBId);
            Logger.Debug("BOS", string.Format("warnlightappservice get moblie message msg id:{0},ctx msg:{1}", msgid, ctxInfo));
            DynamicObjectCollection datas = WarnServiceHelper.GetWarnMessageDetails(this.KDContext.Session.AppContext, msgid);
            JSONObject variableSetting = WarnServiceHelper.GetMobileVariableSetting(this.KDContext.Session.AppContext, msgid);
            // A message without a stored setting still yields an object, so the Details array can
            // be attached to it.
            if (variableSetting == null)
            {
                variableSetting = new JSONObject();
            }
            JSONArray details = new JSONArray();//预警消息
            // The array is attached first and then filled in place by the row loop below.
            variableSetting["Details"] = details;
            object variableItemsValue;
            // A missing key, or a value that is not a JSONArray, ends up null and is replaced by
            // an empty array.
            JSONArray variableItems = (variableSetting.TryGetValue("VariableItems", out variableItemsValue) ? variableItemsValue : null) as JSONArray;//预警体字段配置
            if (variableItems == null)
            {
                variableItems = new JSONArray();
            }
            // No configured items means the returned setting gets a generated VariableItems list,
            // taken from the first row that has a format.
            bool needGenerated = variableItems.Count == 0;//是否需要保存
            JSONArray savevariableitem = new JSONArray();
            if (needGenerated)
            {
                // Replaces the key with the array that the row loop fills; it is returned inside
                // variableSetting, and nothing is stored here.
                variableSetting["VariableItems"] = savevariableitem;
            }
            //整理默认配置的字体颜色
            Dictionary<string, string> foreColor = new Dictionary<string, string>();
            string key;
            string color;
            // Builds key-to-colour defaults used when a row's style has no colour of its own; when
            // items are being generated this loop sees an empty array, so there are no defaults.
            foreach (Newtonsoft.Json.Linq.JObject item in variableItems)
            {
               key= GetValue(item, "Key");
                color = GetValue(item, "ForeColor");
                // A nine-character colour containing a hash is cut to seven characters by dropping
                // characters 1 and 2, e.g. "#FFAABBCC" becomes "#AABBCC"; other lengths pass
                // through unchanged.
                if (color.Length==9&&color.Contains("#"))
                {
                    color = "#" + color.Substring(3,6);
                }
                foreColor[key] = color;
            }
          
                foreach (BOS.Orm.DataEntity.DynamicObject item in datas)
                {
                    JSONObject itemObj = new JSONObject();
                    details.Add(itemObj);
                    itemObj["Id"] = ((item)["FID"]).ToString();//预警消息主键
                    // A null status counts as not processed; only the text "1" means processed.
                    itemObj["IsProcess"] = ((item["FProcessStatus"] ?? "").ToString())=="1";
                    itemObj["KeyValue"] = ((item["FKEYVALUE"]).ToString());//预警消息主键
                    JSONArray itemStyles = new JSONArray();
                    itemObj["Styles"] = itemStyles;
                    string format = ((item["FFORMATVALUE"] ?? "").ToString());
                    // Rows without a format get an empty Styles array and do not end the
                    // generation of variable items.
                    if (!string.IsNullOrWhiteSpace(format))
                    {
                        JSONObject formats = (JSONObject)JsonConvert.DeserializeObject(format, typeof(JSONObject), new List<JSONObjectConverter>() { new JSONObjectConverter() }.ToArray());
                        // Each entry of the row's Styles array is cast to JObject; index restarts
                        // at 0 for every row.
                        JSONArray styles = formats["Styles"] as JSONArray;
                    int index=0;
                        foreach (Newtonsoft.Json.Linq.JObject style in styles)
                        {
                            //样式项
                            JSONObject newStyle = new JSONObject();
                            string styleKey = GetValue(style, "Key");
                            newStyle["Key"] = styleKey;
                            newStyle["Value"] =  GetValue(style, "Value");
                            // IsTitle is added only when the stored text is "true" in any letter
                            // case; otherwise the key is left out.
                            if (GetValue(style, "IsTitle").ToLower() == "true")
                            {
                                newStyle["IsTitle"] = true;
                            }
                            string styleValue = GetValue(style, "ForeColor");
                            // A colour on the style itself wins and is normalised as above;
                            // otherwise the default for the same key is used; if neither exists,
                            // ForeColor is left off.
                            if (!string.IsNullOrWhiteSpace(styleValue))
                            {
                                if (styleValue.Length==9&&styleValue.Contains("#"))
                                {
                                    styleValue = "#" + styleValue.Substring(3,6);
                                }
                                newStyle["ForeColor"] = styleValue;
                            }
                            else  if( foreColor.ContainsKey(styleKey))
                            {
                                newStyle["ForeColor"] = foreColor[styleKey];
                            }
                            // FontSize, Tag and StyleKey are copied only when they are not blank,
                            // so the output carries no empty entries for them.
                            styleValue = GetValue(style, "FontSize");
                            if (!string.IsNullOrWhiteSpace(styleValue))
                            {
                                newStyle["FontSize"] = styleValue;
                            }
                            styleValue = GetValue(style, "Tag");
                            if (!string.IsNullOrWhiteSpace(styleValue))
                            {
                                newStyle["Tag"] = styleValue;
                            }
                            styleValue = GetValue(style, "StyleKey");
                            if (!string.IsNullOrWhiteSpace(styleValue))
                            {
                                newStyle["StyleKey"] = styleValue;
                            }
                            itemStyles.Add(newStyle);
                            if (needGenerated)
                            {
                                // At most six items are generated, and their Index values run 0,
                                // 1, 2 and then stay at 100: after the third item index becomes 3,
                                // which is reset to 100, and each later increment is reset again.
                                if (savevariableitem.Count < 6)
                                {
                                    Newtonsoft.Json.Linq.JObject saveitem = new Newtonsoft.Json.Linq.JObject();
                                    saveitem["Key"] = GetValue(style, "Key");
                                    // The raw colour text is saved here, without the
                                    // nine-character normalisation applied to the display style.
                                    saveitem["ForeColor"] = GetValue(style, "ForeColor");
                                    saveitem["Caption"] = GetValue(style, "Caption");
                                    saveitem["Index"] = index;
                                    index++;
                                    if (index > 2) { index = 100;
                                    }
                                    savevariableitem.Add(saveitem);
                                }
                                
                            }
                        }
                        // Set after the first row that has a format, so later rows never add
                        // items, even when that row gave fewer than six.
                        needGenerated = false;

                    }

                }

            return variableSetting;
        }

        public WarnMsgItem GetMsgItem(string msgid, string warnObjcetid, string warnName, string timeString)
        {
            // Each detail row becomes one WarnMsgItemDetail, appended to Details in query order;
            // the name and time strings are copied as given.
            BOS.Orm.DataEntity.DynamicObjectCollection datas = WarnServiceHelper.GetWarnMessageDetails(this.KDContext.Session.AppContext, msgid);

            WarnMsgItem msgitem = new WarnMsgItem();
            msgitem.MsgId = msgid;
            msgitem.WarnSolutionName = warnName;
            msgitem.CreateTimeString = timeString;
            foreach (BOS.Orm.DataEntity.DynamicObject item in datas)
            {
                WarnMsgItemDetail msg = new WarnMsgItemDetail()
                {
                    Id = ((item)["FID"]).ToString(),
                    Title = ((item)["FTitle"]).ToString(),
                    Content = ((item)["FContent"]).ToString(),
                    WarnLevel = ((item)["FWARNLEVEL"]).ToString(),
                    IsProcess = ((item)["FProcessStatus"]).ToString() == "1",
                    KeyValue = ((item)["FKEYVALUE"]).ToString(),
                    Styles = GetStyles(((item)["FFORMATVALUE"]).ToString())
                };
                msgitem.Details.Add(msg);
            }
            return msgitem;
        }

        private string GetValue(Newtonsoft.Json.Linq.JObject item, string key)
        {

            Newtonsoft.Json.Linq.JToken vToken = null;
            // Absent keys give an empty string, so callers can compare or test for blank text
            // without null checks.
            if (item.TryGetValue(key, out vToken))
            {
                return (vToken??"").ToString();
            }

            return "";
        }

        private List<WarnMobileMessageStyle> GetStyles(string value)
        {
            List<WarnMobileMessageStyle> result = new List<WarnMobileMessageStyle>();
            // A blank format yields an empty list without parsing.
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }
            // Any failure while parsing or reading styles is swallowed; the list then holds the
            // styles read before the failure, possibly none.
            try
            {
                JSONObject formats = (JSONObject)JsonConvert.DeserializeObject(value, typeof(JSONObject), new List<JSONObjectConverter>() { new JSONObjectConverter() }.ToArray());
                JSONArray styles = formats["Styles"] as JSONArray;
                foreach (Newtonsoft.Json.Linq.JObject style in styles)
                {
                    WarnMobileMessageStyle newStyle = new WarnMobileMessageStyle();
                    newStyle.Key = GetValue(style, "Key");
                    newStyle.Value = GetValue(style, "Value");
                    // Unlike the JSON view, IsTitle is always set, false unless the text is "true"
                    // in any letter case, and colours are copied without normalisation.
                    newStyle.IsTitle = GetValue(style, "IsTitle").ToLower() == "true";
                    newStyle.StyleKey = GetValue(style, "StyleKey");
                    newStyle.ForeColor = GetValue(style, "ForeColor");
                    newStyle.FontSize = GetValue(style, "FontSize");
                    newStyle.Tag = GetValue(style, "Tag");
                    result.Add(newStyle);
                }
            }
            catch
            {

            }


            return result;
        }

   

        public LightAppResult ProcessWarnMessage(string detailids,string warnObjcetid)
        {
            LightAppResult result = new LightAppResult();
            string message = string.Empty;
            // The helper reports a failure through its out message, which becomes the result text;
            // success gets a fixed English text instead.
            result.Sucess = WarnServiceHelper.ProcessWarnMessage(this.KDContext.Session.AppContext, detailids, warnObjcetid, out message);
            if (result.Sucess)
            {
                result.Message = "process sucess";
            }
            else
            {
                result.Message = message;
            }
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Adds the fields the mobile view needs on top of the base message; a new empty style list is
    /// handed to the base constructor.
    /// </summary>
    public class WarnMsgItemDetail : WarnMobileMessage
    {
        public string CreateTimeString { get; set; }
        public string ProcessLinkUrl { get; set; }

      
        public string WarnLevel { get; set; }
        public string Status { get; set; }
        public bool IsProcess { get; set; }
        public string KeyValue { get; set; }
        public WarnMsgItemDetail() : base(new List<WarnMobileMessageStyle>())
        {

        }

    }
}
