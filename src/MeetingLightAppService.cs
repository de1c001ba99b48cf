/*
 * Serves the meeting light app with department and user lists built from the platform's user data,
 * and forwards meeting invitations. Every query returns a DepartmentList whose groups come from
 * one shared routine that walks the rows the helper returns. User queries also attach each row's
 * user to its group. Paging counts arrive as strings and are converted to integers before they
 * reach the helper.
 */
using Kingdee.BOS.Authentication;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.ServicesStub.Message;
using Kingdee.BOS.ServiceFacade.ServicesStub.User;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.DataCenter;
using Kingdee.BOS.ServiceHelper.Message;
using Kingdee.BOS.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{  
    /// <summary>
    /// 轻应用：组织会议
    /// </summary>
    public class MeetingLightAppService : LightAppBaseService
    {

        public MeetingLightAppService(KDServiceContext context) : base(context)
        {

        }


        #region 微协作功能
        /// <summary>
        /// 获取部门树状列表
        /// </summary>
        /// <returns></returns>
        public DepartmentList GetXTDeptList()
        {

            DepartmentList mDepts = new DepartmentList();
            // Rows are only grouped into departments here; no users are attached for this call.
            DynamicObjectCollection results = UserXunTongServiceHelper.GetXTDeptList(this.KDContext.Session.AppContext);

            BuildXTDeptList(mDepts, results);

            return mDepts;
        }


       
        #region 构建用户对象
        private void BuildXTDeptList(DepartmentList depts, DynamicObjectCollection result, bool buildUser = false)
        {
            // Each call starts a fresh list, so a DepartmentList holds only the rows passed in.
            depts.items = new List<DeptItems>();
            string deptId;
            foreach (DynamicObject item in result)
            {
                // A blank department name becomes a fixed fallback name, so rows without a
                // department are gathered into one group.
                string deptName = Convert.ToString(item["FDeptName"]) == "" ? "其他" : Convert.ToString(item["FDeptName"]);

                deptId = Convert.ToString(item["FDeptId"]);
                // Groups are keyed by department name, not by id: when two rows share a name but
                // have different ids, the first row's id is kept and later users join that group.
                if (!depts.items.Exists(x => x.DeptName == deptName))
                {
                    depts.items.Add(new DeptItems { DeptId = deptId, DeptName = deptName, userItems = new List<UserItems>() });
                }


                // The group for deptName exists at this point, because it was added above if it
                // was missing, so the lookup in BuildXTUserList finds it.
                if (buildUser) BuildXTUserList(depts, item, deptName);
            }
        }

        /// <summary>
        /// 构建部门用户
        /// </summary>
        /// <param name="depts"></param>
        /// <param name="item"></param>
        /// <param name="deptName"></param>
        private void BuildXTUserList(DepartmentList depts, DynamicObject item, string deptName)
        {

            UserItems user = new UserItems();

            user.UserId = Convert.ToString(item["FUSERID"]);
            user.UserName = Convert.ToString(item["FNAME"]);

            // Matches by name, the same key used for grouping; users keep the order of the query
            // rows.
            depts.items.First(x => x.DeptName == deptName).userItems.Add(user);


        }

        #endregion

        /// <summary>
        /// 获取部门用户
        /// </summary>
        /// <param name="deptID">部门ID</param>
        /// <param name="queryCount">个数-1全部</param>
        /// <returns></returns>
        public DepartmentList GetXTUsersByDeptID(string deptID, string queryCount = "-1")
        {
            DepartmentList mUsers = new DepartmentList();
            // A department id of "0" is sent as an empty string; the start count is 0, and
            // queryCount must parse as an integer or Convert.ToInt32 throws a FormatException.
            DynamicObjectCollection results = UserXunTongServiceHelper.GetMoreXTUserByDeptId(this.KDContext.Session.AppContext, deptID == "0" ? "" : deptID, 0, Convert.ToInt32(queryCount));
            BuildXTDeptList(mUsers, results, true);

            return mUsers;
        }

        /// <summary>
        ///  获取更多用户列表
        /// </summary>
        /// <param name="deptID">部门ID</param>
        /// <param name="currentCount">当前已获取个数</param>
        /// <param name="queryCount">查询总个数-1全部</param>
        /// <returns></returns>
        public DepartmentList GetXTUsersByClickMore(string deptID, string currentCount, string queryCount)
        {
            DepartmentList mUsers = new DepartmentList();
            // Same query as above but starting from currentCount; for example, currentCount "20"
            // and queryCount "10" pass 20 and 10 to the helper.
            DynamicObjectCollection results = UserXunTongServiceHelper.GetMoreXTUserByDeptId(this.KDContext.Session.AppContext, deptID == "0" ? "" : deptID, Convert.ToInt32(currentCount), Convert.ToInt32(queryCount));
            BuildXTDeptList(mUsers, results, true);

            return mUsers;

        }
        /// <summary>
        /// 根据用户ID列表获取微协作帐号列表
        /// </summary>
        /// <param name="userids">用户ID</param>
        public DepartmentList GetXTUserListByUserIDs(string userids)
        {
            DepartmentList mUsers = new DepartmentList();
            Context ctx = this.KDContext.Session.AppContext;
            
                // Empty entries are dropped, so "3,,5" yields ids 3 and 5; a non-numeric entry
                // makes int.Parse throw.
                string[] ids = userids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                 var results = UserXunTongServiceHelper.GetXTUserListByUserIDs(ctx, ids.Select(s => int.Parse(s)).ToList());
            BuildXTDeptList(mUsers, results, true);


            return mUsers;
        }
       
       
        /// <summary>
        ///  发送会议单据
        /// </summary>
        /// <param name="deptIds">选择部门ID</param>
        /// <param name="userids">选择指定成员ID</param>
        /// <param name="meetingSender">会议发起人</param>
        /// <param name="meetingMsg">会议信息</param>
        public bool SendHuiyi(string deptIds,string userids, string meetingSender, string meetingMsg)
        {
            UserXunTongServiceHelper userXunTong = new UserXunTongServiceHelper();
            // Department ids, user ids, sender and meeting text are passed unchanged; the helper's
            // flag is returned as is.
            return userXunTong.SendMeetingToXTUser(this.KDContext.Session.AppContext, deptIds, userids, meetingSender, meetingMsg);

        }

        #endregion
    }

    /// <summary>
    /// Result shape returned to the client: departments, each with its users.
    /// </summary>
    public class DepartmentList
    {
        public List<DeptItems> items;
    }

    public class DeptItems
    {
        public string DeptId;
        public string DeptName;

        /// <summary>
        /// Set when BuildXTDeptList creates the group; it stays an empty list when users are not
        /// requested.
        /// </summary>
        public List<UserItems> userItems;
    }

    public class UserItems
    {
        public string UserId;
        public string UserName;
    }
}
