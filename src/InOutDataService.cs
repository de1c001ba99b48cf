/*
 * Exposes import and export of form data, with every call running under the session's application
 * context. Template and export requests go straight to the import/export helper. ImportData loads
 * the form's metadata by id and applies a function-permission gate for non-admin users on
 * permission-controlled forms. It then runs the import engine and returns both the operation
 * result and the rows that failed. A separate entry writes function-permission states for a role.
 */
using System;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.InputOutput;
using Kingdee.BOS.Business.DynamicForm.PlugIn.Import;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceFacade.ServicesStub.Metadata;
using Kingdee.BOS.Core.Permission;
using System.Collections.Generic;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// ExportDataToExcelService——Excel模块的导入导出服务
    /// </summary>
    public class InOutDataService : KDBaseService
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="context"></param>
        public InOutDataService(KDServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 根据表单源数据获得导入模板的空数据
        /// </summary>
        /// <param name="businessInfo"></param>
        /// <returns></returns>
        public DataSet GetImportTemplateData(BusinessInfo businessInfo)
        {
            return InOutDataServiceHelper.GetImportTemplateData(this.KDContext.Session.AppContext, businessInfo);
        }

      
        /// <summary>
        /// 获取导出数据
        /// </summary>
        /// <param name="businessInfo"></param>
        /// <param name="datas"></param>
        /// <returns></returns>
        public DataSet GetImportOutData(BusinessInfo businessInfo, DynamicObject[] datas)
        {
            // Rows are shaped by the import template of businessInfo; the trailing true is
            // forwarded to the helper unchanged.
            return InOutDataServiceHelper.GetExportDataByImportTemplate(this.KDContext.Session.AppContext, businessInfo, datas, true);
        }

        /// <summary>
        /// 导入数据
        /// </summary>
        /// <param name="parameter">导入参数：表单元数据、数据提供者类型（excel、local/文件名，还是数据库）、其它特定参数</param>
        /// <returns>导入返回结果，是否成功，导入错误记录的记录集</returns>
        public InputOutputRetParameter ImportData(InputOutputParameter parameter)
        {
            // Checked before any metadata load, so an empty FormId fails at once with a localized
            // ArgumentNullException.
            if (StringUtils.IsEmpty(parameter.FormId))
            {
                throw new ArgumentNullException(ResManager.LoadKDString("参数“FormId”不能为空！", "002099030015553", SubSystemType.BOS));
            }
            //服务器端尽量写完整的逻辑，以便第三方可以调用
            InputOutputRetParameter retParameter = new InputOutputRetParameter();
            // 获取表单元数据
            MetadataService service = new MetadataService(this.KDContext);
            // The loaded metadata supplies both the permission flag tested below and the
            // BusinessInfo handed to the import engine.
            FormMetadata formMetadata = service.Load(parameter.FormId, true) as FormMetadata;

            if (formMetadata.BusinessInfo.GetForm().SupportPermissionControl == 1) // 业务对象支持权限控制
            {
                List<UserType> lstUserType = PermissionServiceHelper.AbtainUserType(this.KDContext.Session.AppContext);
                // Only a user whose type list is exactly one Admin entry skips the check; for
                // example [Admin] skips it, while [Admin, another type] or an empty list still
                // goes through the permission test.
                if (!(lstUserType.Count == 1 && lstUserType[0] == UserType.Admin))
                {
                    // The check is made against this form id with permission control switched on,
                    // using the fixed item key as given.
                    PermissionAuthResult result = PermissionServiceHelper.FuncPermissionAuth(this.KDContext.Session.AppContext,
                        new Core.Permission.BusinessObject() { Id = parameter.FormId, PermissionControl = 1 },
                           "e74ced203de9497f84724e86b17fde13");
                    if (!result.Passed)
                    {
                        // Denial is reported as data, not as an exception: the caller gets one
                        // failed message naming the form in the user's locale, and FailDataSet
                        // stays unset.
                        IOperationResult operationResult = new OperationResult();
                        operationResult.OperateResult.Add(new OperateResult()
                                                                            {
                                                                                Message = string.Format(ResManager.LoadKDString("没有“{0}”的引入权限。", "002099030022871", SubSystemType.BOS), formMetadata.BusinessInfo.GetForm().Name[this.KDContext.Session.AppContext.UserLocale.LCID]),
                                                                                SuccessStatus = false,
                                                                                MessageType = MessageType.Normal,
                                                                                Name = ResManager.LoadKDString("权限验证", "002099030022872", SubSystemType.BOS)
                                                                            }
                                                                            );

                        retParameter.Result = operationResult;
                        return retParameter;
                    }
                }
            }

            ImportEngine importEngine = new ImportEngine();
            DataSet failDataSet = null;
            // The loaded BusinessInfo is put on the parameter before it reaches the engine,
            // overwriting any value the caller set.
            parameter.Info = formMetadata.BusinessInfo;
            IOperationResult importResult;
            try
            {
                // The second argument is null; failDataSet is filled through the out parameter
                // with the records that could not be imported.
                importResult = importEngine.ImportData(this.KDContext.Session.AppContext, null, formMetadata, parameter, out failDataSet);//这个导入接口是复用平常的导入接口
            }
            finally
            {
                // Dispose runs in finally, so the engine is released even when the import throws;
                // the exception then propagates and no result object is returned.
                importEngine.Dispose();
            }
            retParameter.FailDataSet = failDataSet;
            retParameter.Result = importResult;
            return retParameter;
        }


        /// <summary>
        /// 根据映射关系导入功能权限数据
        /// </summary>
        /// <param name="strRoleId">角色内码</param>
        /// <param name="strObjectTypeId">业务对象标识</param>
        /// <param name="dctPermissionStatus">功能权限项权限状态集合</param>
        /// <returns>true:成功，false:失败</returns>
        public bool ImportFuncPermissionData(string strRoleId, string strObjectTypeId, Dictionary<string, string> dctPermissionStatus)
        {
            // The helper's outcome is not inspected: the method returns true whenever the call
            // completes, and any exception reaches the caller.
            PermissionInnerServiceHelper.ImportFuncPermissionData(this.KDContext.Session.AppContext, strRoleId, strObjectTypeId, dctPermissionStatus);
            return true;
        }
    }
}
