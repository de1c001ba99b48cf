/*
 * Exposes conversion-rule operations as a service stub. Each public method adds the application
 * context from the current session (KDContext.Session.AppContext) as the first argument and
 * forwards its own arguments to the matching static ConvertServiceHelper method, returning that
 * result unchanged. The class has no fields of its own. The only state it reads is the
 * KDServiceContext given to the base class in the constructor. No call order is needed between
 * methods, because each one looks up the context again on every call.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Metadata
{
    /// <summary>
    /// 转换服务
    /// </summary>
    public class ConvertService : KDBaseService
    {
        /// <summary>
        /// The context goes to KDBaseService, which exposes it as KDContext. Every method below
        /// reads KDContext.Session.AppContext on each call, so this context decides which session
        /// all calls act in.
        /// </summary>
        public ConvertService(KDServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 指定转换规则是否已存在
        /// </summary>
        /// <param name="convertRuleId"></param>
        /// <returns></returns>
        public bool IsExistConvertRuleID(string convertRuleId)
        {
            return ConvertServiceHelper.IsExistConvertRuleID(this.KDContext.Session.AppContext, convertRuleId);
        }

        /// <summary>
        /// 获取提交操作对应的单据转换数据
        /// </summary>
        /// <param name="op"></param>
        /// <param name="formID"></param>
        /// <param name="isOnlyDefault">是否只要默认单据</param>
        /// <returns></returns>
        public List<ConvertBillElement> GetConvertBills(FormOperationEnum op, string formID, bool isOnlyDefault = true)
        {
            // isOnlyDefault is true when the caller leaves it out, and it is passed on as is.
            // Callers that want more than the default bills must pass false.
            return ConvertServiceHelper.GetConvertBills(this.KDContext.Session.AppContext, op, formID, isOnlyDefault);
        }

        /// <summary>
        /// 获取系统中所有的规则链
        /// </summary>
        /// <returns></returns>
        public List<ConvertRulePath> GetAllPaths()
        {
            return ConvertServiceHelper.GetAllPaths(this.KDContext.Session.AppContext);
        }

        /// <summary>
        /// 获取某一条转换规则
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public ConvertRuleMetaData GetConvertRule(string Id)
        {
            return ConvertServiceHelper.GetConvertRule(this.KDContext.Session.AppContext, Id);
        }

        /// <summary>
        /// 获取转换规则
        /// </summary>
        /// <param name="Id">转换规则ID</param>
        /// <param name="runTime">是否获取运行时状态</param>
        /// <returns>转换规则</returns>
        public ConvertRuleMetaData GetConvertRuleByRunTime(string Id, bool runTime)
        {
            // Calls the same helper method name as GetConvertRule, but with the extra runTime
            // flag. GetConvertRule calls the form without the flag, so whatever the helper does
            // when the flag is absent applies there.
            return ConvertServiceHelper.GetConvertRule(this.KDContext.Session.AppContext, Id, runTime);
        }

        /// <summary>
        /// 获取两个单据之间的规则
        /// </summary>
        /// <param name="sourceFormId">转换源单</param>
        /// <param name="targetFormId">转换目标单</param>
        /// <returns></returns>
        public List<ConvertRuleMetaData> GetRulesByFormId(string sourceFormId, string targetFormId)
        {
            return ConvertServiceHelper.GetRulesByFormId(this.KDContext.Session.AppContext, sourceFormId, targetFormId);
        }

        /// <summary>
        /// 获取所有的转换规则
        /// </summary>
        /// <returns></returns>
        public DynamicObjectCollection GetRules()
        {
            return ConvertServiceHelper.GetRules(this.KDContext.Session.AppContext);
        }

        /// <summary>
        /// 保存转换规则
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="oldIds"></param>
        /// <param name="isv"></param>
        public void SaveRules(List<ConvertRuleMetaData> rules, string[] oldIds, ISV isv)
        {
            // The rules list, the oldIds array and the isv value go to the helper together in one
            // call. Nothing here checks them for null or empty.
            ConvertServiceHelper.SaveRules(this.KDContext.Session.AppContext, rules, oldIds, isv);
        }

        /// <summary>
        /// 删除转换规则
        /// </summary>
        /// <param name="sourceFormId"></param>
        /// <param name="targetFormId"></param>
        public void DeleteRules(string sourceFormId, string targetFormId)
        {
            // Deletes by a source and target form pair, whereas DeleteRule below deletes by a
            // single rule id.
            ConvertServiceHelper.DeleteRules(this.KDContext.Session.AppContext, sourceFormId, targetFormId);
        }

        /// <summary>
        /// 判断当前规则是否已经存在
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool IsConvertRuleExist(string id)
        {
            // Forwards to a different helper method than IsExistConvertRuleID above, although both
            // take one id string and return a bool.
            return ConvertServiceHelper.IsConvertRuleExist(this.KDContext.Session.AppContext, id);
        }

        /// <summary>
        /// 执行校验、转换、生成下游单据并保存
        /// </summary>
        /// <param name="serviceArgs"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        public ConvertOperationResult Push(PushArgs serviceArgs, OperateOption option = null)
        {
            // A null option, the default, is passed through unchanged; this stub adds no default
            // options of its own.
            return ConvertServiceHelper.Push(this.KDContext.Session.AppContext, serviceArgs, option);
        }

        /// <summary>
        /// 获取上下游关系数据
        /// </summary>
        /// <param name="sourceFormId"></param>
        /// <param name="targetFormId"></param>
        /// <returns></returns>
        public DynamicObjectCollection GetRuleDatas(string sourceFormId, string targetFormId)
        {
            return ConvertServiceHelper.GetRuleDatas(this.KDContext.Session.AppContext, sourceFormId, targetFormId);
        }

        /// <summary>
        /// 删除转化规则
        /// </summary>
        /// <param name="ruleId"></param>
        public void DeleteRule(string ruleId)
        {
            // Takes one rule id, unlike DeleteRules, which takes a source and target form pair.
            ConvertServiceHelper.DeleteRule(this.KDContext.Session.AppContext, ruleId);
        }
    }
}
