/*
 * Exposes database table operations to callers as direct forwards to DBServiceHelper. IsExistTable
 * uses the context bound to the current session, while the temporary-table and bulk-insert methods
 * take a Context from the caller, so those act on whichever data center that context names.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.Authentication;
using System.Data;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.KDServiceFx.Security;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.DB
{
    /// <summary>
    /// 数据库服务类
    /// </summary>
    public class DBService : KDBaseService
    {
        /// <summary>
        /// 数据库服务构造函数
        /// </summary>
        /// <param name="context">KD服务上下文对象</param>
        public DBService(KDServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 判断表名是否存在
        /// </summary>
        /// <returns>存在返回true</returns>
        public bool IsExistTable(string tableName)
        {
            // The lookup runs against the session's AppContext, not a caller-supplied context.
            return DBServiceHelper.IsExistTable(this.KDContext.Session.AppContext, tableName);
        }
        
        #region 表的相关服务
        #region 创建临时表
        /// <summary>
        /// 创建临时表...
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <returns>临时表名称</returns>
        public string CreateTemporaryTableName(Context ctx)
        {
            // The table name is produced by the helper and returned to the caller unchanged.
            return DBServiceHelper.CreateTemporaryTableName(ctx);
        }
        #endregion

        #region 删除临时表
        /// <summary>
        /// 删除临时表
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="tablename">临时表名集合</param>
        /// <returns>执行结果标识</returns>
        public bool DeleteTemporaryTableName(Context ctx,string[] tablename)
        {
            // All names in the array go to the helper in one call, and its single flag is returned
            // for the whole batch.
            return DBServiceHelper.DeleteTemporaryTableName(ctx, tablename);
        }
        #endregion

        #region 高性能批量插入数据
        /// <summary>
        /// 高性能批量插入数据
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="InsertstrSql">插入</param>
        /// <param name="CreateSql">Sql语句</param>
        /// <param name="dt">数据表</param>
        public void BulkInserts(Context ctx,string InsertstrSql,string CreateSql, DataTable dt)
        {
            // Both SQL strings and the DataTable are passed through unchanged, and the method
            // returns nothing, so callers receive no result value.
            DBServiceHelper.BulkInserts(ctx, InsertstrSql, CreateSql, dt);
        }

        #endregion
        #endregion
    }
}
