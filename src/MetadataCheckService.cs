/*
 * Exposes the lifecycle of a metadata check task as service calls: start, stop, progress, detail
 * and automatic repair. Each call forwards to MetadataCheckServiceHelper with the session's
 * application context, and the calls after BeginCheck identify the task by its task id.
 */
using Kingdee.BOS.Core.BosCheck;
using Kingdee.BOS.Core.BosCheck.Dto;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    public class MetadataCheckService : KDBaseService
    {
        public MetadataCheckService(KDServiceContext context) : base(context)
        {
        }

        public ResponseDto BeginCheck(MetadataCheckSettings checkSettings)
        {
            return MetadataCheckServiceHelper.BeginCheck(KDContext.Session.AppContext, checkSettings);
        }

        public ResponseDto StopCheck(string taskId)
        {
            return MetadataCheckServiceHelper.StopCheck(KDContext.Session.AppContext, taskId);
        }

        /// <summary>
        /// A null checkResultTypes is passed through unchanged, leaving any filtering to the
        /// helper.
        /// </summary>
        public BosCheckResultResponseDto GetTaskProgress(string taskId, string[] checkResultTypes = null)
        {
            return MetadataCheckServiceHelper.GetTaskProgress(KDContext.Session.AppContext, taskId,
                checkResultTypes);
        }

        /// <summary>
        /// taskEntryId defaults to an empty string and checkResultTypes to null; both reach the
        /// helper as given.
        /// </summary>
        public BosCheckResultDetailResponseDto GetCheckResultDetail(string taskId, string taskEntryId = "",
            string[] checkResultTypes = null)
        {
            return MetadataCheckServiceHelper.GetCheckResultDetail(KDContext.Session.AppContext, taskId,
                taskEntryId, checkResultTypes);
        }

        /// <summary>
        /// A null taskDetailIds is forwarded as is; which details get repaired in that case is
        /// decided by the helper.
        /// </summary>
        public AutoRepairResponseDto AutoRepair(string taskId, string[] taskDetailIds = null)
        {
            return MetadataCheckServiceHelper.AutoRepair(KDContext.Session.AppContext, taskId, taskDetailIds);
        }
    }
}
