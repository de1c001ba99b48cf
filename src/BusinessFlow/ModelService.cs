/*
 * Handles business flow models. Validation, saving, and reading by model id or by model and
 * version go through the business flow helper with the session's application context. The saved
 * designer and write-back lists are read as plain form loads, and no state is held between calls.
 */
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using System;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.BusinessFlow
{
    public class ModelService : KDBaseService
    {
        public ModelService(KDServiceContext context)
            : base(context)
        { 
        }

        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="bfModel"></param>
        /// <returns></returns>
        public string[] ValidateConvert(BusinessflowModel bfModel)
        {
            // Returns the validation messages produced by the helper as a string array.
            return BusinessFlowServiceHelper.ValidateConvert(this.KDContext.Session.AppContext, bfModel);
        }

        /// <summary>
        /// 保存流程模型
        /// </summary>
        /// <param name="bfModel"></param>
        /// <returns></returns>
        public string SaveModel(BusinessflowModel bfModel)
        {
            // Returns the string the helper gives back after saving the model.
            return BusinessFlowServiceHelper.SaveModel(this.KDContext.Session.AppContext, bfModel);
        }

        /// <summary>
        /// 读取流程模型
        /// </summary>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public BusinessflowModel GetModelById(string modelId)
        {
            return BusinessFlowServiceHelper.GetModelById(this.KDContext.Session.AppContext, modelId);
        }

        /// <summary>
        /// 读取流程模型
        /// </summary>
        /// <param name="modelId"></param>
        /// <param name="versionId"></param>
        /// <returns></returns>
        public BusinessflowModel GetDummyModel(string modelId, string versionId)
        {
            // Reads the model for the given model id together with a version id.
            return BusinessFlowServiceHelper.GetDummyModel(this.KDContext.Session.AppContext, modelId, versionId);
        }

        /// <summary>
        /// 获取已保存的流程设计器列表
        /// </summary>
        /// <returns></returns>
        public DynamicObject[] GetModels()
        {
            // Loads every record of form BOS_BFDesigner, with no filter or field selection.
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_BFDesigner");
        }
        /// <summary>
        /// 获取已保存的流程回写列表
        /// </summary>
        /// <returns></returns>
        public DynamicObject[] GetWriteBackModels()
        {
            // Same as GetModels, but for form BOS_BFWriteBack.
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_BFWriteBack");
        }
    }
}
