/*
 * Remote wrapper over network control definitions, their mutex definitions, and runtime control.
 * Each call is forwarded to NetworkCtrlServiceHelper with the session's application context.
 * Definitions and mutexes follow a create, get, update, delete and list pattern, selected by id,
 * id list or filter text. At runtime a caller starts control with BeginNetCtrl or
 * BatchBeginNetCtrl, keeps the NetworkCtrlResult values returned, and passes them to CommitNetCtrl
 * or BatchCommitNetCtrl. CommitNetCtrlByUser takes no result and passes only the session context.
 */
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.NetworkCtrl;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.NetworkCtrl
{
    public class NetworkCtrlService : KDBaseService
    {
        public NetworkCtrlService(KDServiceContext context) : base(context)
        {
        }

        public void UpdateNetCtrl(NetworkCtrlObject netCtrlObj)
        {
            NetworkCtrlServiceHelper.UpdateNetCtrl(this.KDContext.Session.AppContext, netCtrlObj);
        }

        /// <summary>
        /// The returned object comes from the helper, not from the argument passed in.
        /// </summary>
        public NetworkCtrlObject CreateNetCtrl(NetworkCtrlObject netCtrlObj)
        {
            return NetworkCtrlServiceHelper.CreateNetCtrl(this.KDContext.Session.AppContext, netCtrlObj);
        }

        public NetworkCtrlObject GetNetCtrl(string id)
        {
            return NetworkCtrlServiceHelper.GetNetCtrl(this.KDContext.Session.AppContext, id);
        }

        /// <summary>
        /// objectOperationID defaults to a single space rather than null or empty, and that value
        /// reaches the helper's lookup by object id and control type.
        /// </summary>
        public NetworkCtrlObject GetNetCtrlByObjectID(string metaObjectID, NetworkCtrlType netCtrlType,string objectOperationID=" ")
        {
            return NetworkCtrlServiceHelper.GetNetCtrl(this.KDContext.Session.AppContext, metaObjectID, netCtrlType, objectOperationID);
        }

        public void DelNetCtrl(List<string> ids)
        {
            NetworkCtrlServiceHelper.DelNetCtrl(this.KDContext.Session.AppContext, ids);
        }

        /// <summary>
        /// filter is passed to the helper as raw text.
        /// </summary>
        public List<NetworkCtrlObject> GetNetCtrlList(string filter)
        {
            return NetworkCtrlServiceHelper.GetNetCtrlList(this.KDContext.Session.AppContext, filter);
        }

        /// <summary>
        /// type is forwarded to the list variant used by the IDE.
        /// </summary>
        public List<NetworkCtrlObject> GetNetCtrlList4IDE(string type)
        {
            return NetworkCtrlServiceHelper.GetNetCtrlList4IDE(this.KDContext.Session.AppContext, type);
        }

        public List<NetworkCtrlObject> GetNetCtrlListByIds(List<string> ids)
        {
            return NetworkCtrlServiceHelper.GetNetCtrlListByIds(this.KDContext.Session.AppContext, ids);
        }

        public NetworkCtrlMutexObject GetNetCtrlMutex(string id)
        {
            return NetworkCtrlServiceHelper.GetNetCtrlMutex(this.KDContext.Session.AppContext, id);
        }

        public void UpdateNetCtrlMutex(NetworkCtrlMutexObject netCtrlMutexObj)
        {
            NetworkCtrlServiceHelper.UpdateNetCtrlMutex(this.KDContext.Session.AppContext, netCtrlMutexObj);
        }

        public NetworkCtrlMutexObject CreateNetCtrlMutex(NetworkCtrlMutexObject netCtrlMutexObj)
        {
            return NetworkCtrlServiceHelper.CreateNetCtrlMutex(this.KDContext.Session.AppContext, netCtrlMutexObj);
        }

        /// <summary>
        /// Creates all the given mutex objects in one helper call and returns the helper's list.
        /// </summary>
        public List<NetworkCtrlMutexObject> BatchCreateNetCtrlMutex(List<NetworkCtrlMutexObject> netCtrlMutexObjs)
        {
            return NetworkCtrlServiceHelper.BatchCreateNetCtrlMutex(this.KDContext.Session.AppContext, netCtrlMutexObjs);
        }

        public void DelNetCtrlMutex(List<string> ids)
        {
            NetworkCtrlServiceHelper.DelNetCtrlMutex(this.KDContext.Session.AppContext, ids);
        }

        public List<NetworkCtrlMutexObject> GetNetCtrlMutexList(string filter)
        {
            return NetworkCtrlServiceHelper.GetNetCtrlMutexList(this.KDContext.Session.AppContext, filter);
        }

        public List<NetworkCtrlMutexObject> GetNetCtrlMutexListByIds(List<string> ids)
        {
            return NetworkCtrlServiceHelper.GetNetCtrlMutexListByIds(this.KDContext.Session.AppContext, ids);
        }

        public NetworkCtrlResult BeginNetCtrl(NetworkCtrlObject networkCtrlObj, NetWorkRunTimeParam para)
        {
            return NetworkCtrlServiceHelper.BeginNetCtrl(this.KDContext.Session.AppContext, networkCtrlObj, para);
        }

        /// <summary>
        /// The helper's last argument is fixed to false, so remote callers cannot set it. The same
        /// control object is used for every runtime parameter in lsPara.
        /// </summary>
        public List<NetworkCtrlResult> BatchBeginNetCtrl(NetworkCtrlObject networkCtrlObj, List<NetWorkRunTimeParam> lsPara)
        {
            return NetworkCtrlServiceHelper.BatchBeginNetCtrl(this.KDContext.Session.AppContext, networkCtrlObj, lsPara,false);
        }

        /// <summary>
        /// Takes a result produced by BeginNetCtrl and returns the helper's boolean unchanged.
        /// </summary>
        public bool CommitNetCtrl(NetworkCtrlResult neworkCtrlResult)
        {
            return NetworkCtrlServiceHelper.CommitNetCtrl(this.KDContext.Session.AppContext, neworkCtrlResult);
        }

        /// <summary>
        /// Batch counterpart of CommitNetCtrl for the results returned by BatchBeginNetCtrl.
        /// </summary>
        public bool BatchCommitNetCtrl(List<NetworkCtrlResult> neworkCtrlResults)
        {
            return NetworkCtrlServiceHelper.BatchCommitNetCtrl(this.KDContext.Session.AppContext, neworkCtrlResults);
        }

        /// <summary>
        /// Takes no result, so only the session context determines what the helper commits.
        /// </summary>
        public void CommitNetCtrlByUser()
        {
            NetworkCtrlServiceHelper.CommitNetCtrlByUser(this.KDContext.Session.AppContext);
        }
    }
}
