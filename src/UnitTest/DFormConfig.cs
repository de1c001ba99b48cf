/*
 * Turns a form's JSON settings and its launch parameters into one typed configuration object.
 * GetIns either builds a new instance from the settings or reloads them into an existing one, then
 * always applies the parameters with LoadParams. LoadConfig fills the URL, page, size and
 * display-flag properties. LoadParams decides whether the parameters describe an action or carry
 * column, key, menu, bill and group-tree metadata. Both methods return the same instance, so calls
 * can be chained, and each stores its raw JSON in OriginConfig or OriginParam.
 */
using Kingdee.BOS;
using Kingdee.BOS.JSON;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest
{
    class DFormConfig
    {
        /// <summary>
        /// When cfg is given, its DefLocalId and any value that LoadConfig and LoadParams do not
        /// overwrite stay as they were. When cfg is null and config is null, the new instance is
        /// left with a null IintData list.
        /// </summary>
        public static DFormConfig GetIns(JSONObject config, JSONObject paras = null, DFormConfig cfg = null)
        {
            var formConfig = cfg == null ? new DFormConfig(config) : cfg.LoadConfig(config);
            formConfig.LoadParams(paras);
            return formConfig;
        }

        /// <summary>
        /// Form动态表单配置类
        /// </summary>
        public DFormConfig()            
        {     
            // A new instance always has a null DefLocalId, so this check always sets the default
            // here.
            if (string.IsNullOrWhiteSpace(this.DefLocalId))
                this.DefLocalId = "2052";
        }

        /// <summary>
        /// Form动态表单配置类
        /// </summary>
        /// <param name="config"></param>
        public DFormConfig(JSONObject config, string defLocalId = "2052")
        {
            // The language ID is set before LoadConfig runs, and LoadConfig never changes it.
            this.DefLocalId = defLocalId;
            LoadConfig(config);   
        }

        /// <summary>
        /// 动态表单的默认语言ID的选择
        /// </summary>
        public string DefLocalId { get; set; }




        /// <summary>
        /// 初始化配置
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public DFormConfig LoadConfig(JSONObject config)
        {
            // With a null config, every property keeps its current value, but OriginConfig is
            // still set to null below.
            if (config != null)
            {
                object tmp;
                // A key that is present but holds a value of another type makes these casts throw.
                // A missing key resets the property to its default.
                this.LoadUrl = config.TryGetValue("loadUrl", out tmp) ? (string)tmp : string.Empty;
                this.ProxyUrl = config.TryGetValue("proxyUrl", out tmp) ? (string)tmp : string.Empty;
                this.ServiceUrl = config.TryGetValue("serviceUrl", out tmp) ? (string)tmp : string.Empty;
                this.ServiceName = config.TryGetValue("serviceName", out tmp) ? (string)tmp : string.Empty;
                this.PageId = config.TryGetValue("pageId", out tmp) ? (string)tmp : string.Empty;                
                this.FlexPageId = config.TryGetValue("flexpageid", out tmp) ? (string)tmp : string.Empty;
                this.FlexData = config.TryGetValue("flexdata", out tmp) ? tmp : null;

                this.Xtype = config.TryGetValue("xtype", out tmp) ? (string)tmp : string.Empty;
                this.Width = config.TryGetValue("width", out tmp) ? Convert.ToDouble(tmp) : 0;
                this.Height = config.TryGetValue("height", out tmp) ? Convert.ToDouble(tmp) : 0;
                this.AllowEidtGroup = config.TryGetValue("AllowEidtGroup", out tmp) ? (bool)tmp : false;
                // These three flags default to true when the key is missing, while AllowEidtGroup
                // defaults to false.
                this.HiddenSideBar = config.TryGetValue("hiddenSideBar", out tmp) ? (bool)tmp : true;
                this.HiddenReferTabs = config.TryGetValue("hiddenReferTabs", out tmp) ? (bool)tmp : true;
                this.HiddenQuickFilter = config.TryGetValue("hiddenQuickFilter", out tmp) ? (bool)tmp : true;

                // The list is rebuilt on every load, so entries from an earlier config do not
                // carry over.
                this.IintData = new List<KeyValuePair<string, string>>();
                if (config.TryGetValue("InitData", out tmp))
                {
                    var ja = tmp as JSONArray;
                    if (ja != null)
                        foreach (var jobj in ja)
                        {
                            var initItem = jobj as JSONObject;
                            if (initItem != null)
                            {
                                // Only the first key of each InitData object is kept. An object
                                // such as {"a":"1","b":"2"} adds only ("a","1"). An empty object
                                // throws at keys[0], and a non-string value throws at the cast.
                                string[] keys = new string[initItem.Count];
                                initItem.Keys.CopyTo(keys, 0);
                                string ikey = keys[0];
                                string ivalue = (string)initItem[keys[0]];
                                IintData.Add(new KeyValuePair<string, string>(ikey, ivalue));
                            }
                        }
                }
            }

            // This runs even when config is null, so the stored source always matches the last
            // call.
            OriginConfig = config;
            return this;
        }


        public DFormConfig LoadParams(object paras)
        {
            if (paras == null)
                return this;

            JSONObject jo = null;
            if (paras is JSONArray)
            {
                // For an array, only the first element is read, and it must be a JSONObject. An
                // empty array becomes an empty object. Any other non-null type fails the cast in
                // the else branch.
                jo = ((JSONArray)paras).Count > 0 ? (JSONObject)((JSONArray)paras)[0] : new JSONObject();
            }
            else
            {
                jo = (JSONObject)paras;
            }

            object tmp;
            // An object with an "actionname" key is kept whole as the action, and the method
            // returns at once. In that case no key metadata is read and OriginParam keeps its
            // earlier value.
            if (jo.TryGetValue("actionname", out tmp))
            {
                this.isAction = true;
                this.Action = jo;
                return this;
            }
            if (jo.TryGetValue("columns", out tmp))
            {
                // A "columns" value that is an object is treated as an action, unlike the early
                // return above, so key and metadata parsing still go on. An array value becomes
                // Columns.
                if (tmp is JSONObject)
                {
                    this.isAction = true;
                    this.Action = (JSONObject)tmp;

                }
                else
                { 
                    this.Columns = (JSONArray)tmp; 
                }
            }
            if (jo.TryGetValue("primaryKey", out tmp))
                this.PrimaryKey = (string)tmp;
            if (jo.TryGetValue("identityKey", out tmp))
                this.IdentityKey = (string)tmp;


            if (jo.TryGetValue("menuMetaData", out tmp))
            {
                this.MenuMetaData = (JSONObject)tmp;
                // ExistMenu is only ever set to true here, so a later call without menu metadata
                // leaves it true.
                this.ExistMenu = true;
            }
            // Unlike the keys and menu above, BillMetaData is reset to null when the key is
            // missing.
            this.BillMetaData = jo.TryGetValue("billMetaData", out tmp) ? (JSONObject)tmp : null;


            if (jo.TryGetValue("listGroupTreeMetaData", out tmp))
            {
                this.ListGroupTreeMetaData = (JSONObject)tmp;
                // A tree without "dataUrl" sets the URL to empty. A missing tree leaves both
                // properties unchanged.
                this.GroupTreeDataUrl = this.ListGroupTreeMetaData.TryGetValue("dataUrl", out var tmpGrpTree) ? (string)tmpGrpTree : string.Empty;
            }

            OriginParam = jo;
            return this;
        }

        /// <summary>
        /// 源数据
        /// </summary>
        public JSONObject OriginConfig { get; set; }
        /// <summary>
        /// Action可以为空
        /// </summary>
        public JSONObject Action { get; set; }
        /// <summary>
        /// 主键，基础资料，表头对象标识，单据Id
        /// </summary>
        public string PrimaryKey { get; set; }
        /// <summary>
        /// 映射主键，场景资源库，普通单据表体主键Id，物料BomId
        /// </summary>
        public string IdentityKey { get; set; }


        public string ServiceUrl { get; set; }
        public string ProxyUrl { get; set; }
        public string LoadUrl { get; set; }
        public string ServiceName { get; set; }    

        /// <summary>
        /// 打开表单的标识Id
        /// </summary>
        public string PageId { get; set; }
        /// <summary>
        /// 弹性域获取数据标识Id
        /// </summary>
        public string FlexPageId { get; set; }
        /// <summary>
        /// 弹性域数据 
        /// </summary>
        public object FlexData { get; set; }

        /// <summary>
        /// 类型选择
        /// </summary>
        public string Xtype { get; set; }        

        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// 是否存在菜单配置
        /// </summary>
        public bool ExistMenu { get; set; }
        public JSONObject MenuMetaData { get; set; }

        public JSONObject BillMetaData { get; set; }

        /// <summary>
        /// 初始化参数
        /// </summary>
        public List<KeyValuePair<string, string>> IintData { get; set; }


        public JSONObject OriginParam { get; set; }

        public JSONArray Columns { get; set; }
        public bool AllowEidtGroup { get; set; }
        public bool HiddenSideBar { get; set; }
        public bool HiddenReferTabs { get; set; }
        public bool HiddenQuickFilter { get; set; }
        public JSONObject Openstyle { get; set; }       

        public JSONArray BillTitle { get; set; }

      

        public JSONObject ListGroupMetaData { get; set; }
        public JSONObject ListGroupTreeMetaData { get; set; }
        public string GroupDefValue { get; set; }
        public JSONArray GroupLabels { get; set; }
        public string GroupLabel { get; set; }
        public JSONArray GroupItems { get; set; }
        public string GroupTreeDataUrl { get; set; }

        public bool isAction { get; set; }
    }
}
