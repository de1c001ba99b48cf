// Stand-in for the host platform: background computing tasks (their summary and full forms, the status,
// logs and the context an executor runs in), the background-task repository (rows of T_BAS_BACKAPPTASK
// in the data centre's database), the ORM's copy of an object into another class by its type, and the
// user's language on the running thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using Kingdee.BOS.Computing.Framework;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Computing
{
    public enum ComputeStatus
    {
        Executing,
        Completed,
        Cancelled,
        Exception
    }

    /// <summary>A task's summary: its id, who started it, its status and progress (100 when it is over).</summary>
    public class SimpleComputeTask
    {
        public string ComputeId { get; set; }

        public long OriginatorId { get; set; }

        public ComputeStatus Status { get; set; }

        public int Progress { get; set; }

        public string ProgressDescri { get; set; }
    }

    /// <summary>A task in full: its summary, the data centre it works on and its log.</summary>
    public class ComputeTask : SimpleComputeTask
    {
        public Context BOSContext { get; set; }

        public List<ComputeLog> Logs { get; set; } = new List<ComputeLog>();

        /// <summary>The ORM type of the task's own class.</summary>
        public IDataEntityType GetDataEntityType()
        {
            return OrmUtils.GetDataEntityType(GetType());
        }
    }

    public class ComputeLog
    {
        public ComputeLog(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>What an executor runs with: the task, and the token that tells it the task is cancelled.</summary>
    public class ComputeContext
    {
        public ComputeContext(ComputeTask task, CancellationToken cancellationToken)
        {
            Task = task;
            CancellationToken = cancellationToken;
        }

        public ComputeTask Task { get; }

        public CancellationToken CancellationToken { get; }
    }

    /// <summary>The work of a task; a class with a parameterless constructor.</summary>
    public interface IComputeTaskExecutor
    {
        void Execute(ComputeContext context);
    }
}

namespace Kingdee.BOS.Computing.Framework
{
    /// <summary>A background task, run by an instance of its executor class.</summary>
    public class BackAppTask : ComputeTask
    {
        public Type ExecutorType { get; set; }

        /// <summary>The stand-in's task holds its properties as plain members, so there is nothing to decode.</summary>
        public void DeserializeProperties()
        {
        }
    }

    /// <summary>A background task's summary, as its repository row gives it.</summary>
    public class SimpleBackAppTask : SimpleComputeTask
    {
    }

    /// <summary>A task while it is held in memory, with the source of its cancellation.</summary>
    public class AsyncComputeTask
    {
        public AsyncComputeTask(ComputeTask computeTask)
        {
            ComputeTask = computeTask;
        }

        public ComputeTask ComputeTask { get; }

        public CancellationTokenSource CTS { get; } = new CancellationTokenSource();
    }
}

namespace Kingdee.BOS.Computing.Repositories
{
    /// <summary>Saves background tasks as rows of T_BAS_BACKAPPTASK, their logs one line each.</summary>
    public class BackAppTaskRepository
    {
        private readonly Context ctx;

        public BackAppTaskRepository(Context ctx)
        {
            this.ctx = ctx;
        }

        /// <summary>Inserts or updates the task's row; once its run is over, the row's progress is 100.</summary>
        public void Update(BackAppTask task, bool finished)
        {
            HostDb.Execute(ctx, "INSERT OR REPLACE INTO T_BAS_BACKAPPTASK (FCOMPUTEID, FORIGINATORID, FSTATUS, FPROGRESS, FPROGRESSDESCRI, FLOGS) VALUES (@id, @user, @status, @progress, @descri, @logs)", new[]
            {
                new SqlParam("@id", KDDbType.String, task.ComputeId), new SqlParam("@user", KDDbType.String, task.OriginatorId),
                new SqlParam("@status", KDDbType.String, task.Status.ToString()), new SqlParam("@progress", KDDbType.String, finished ? 100 : task.Progress),
                new SqlParam("@descri", KDDbType.String, task.ProgressDescri),
                new SqlParam("@logs", KDDbType.String, task.Logs.Count == 0 ? null : string.Join("\n", task.Logs.Select(l => l.Message)))
            });
        }

        /// <summary>Tasks whose rows still say Executing were left by a process that ended: they become Exception.</summary>
        public void UpdateExceptionTask()
        {
            HostDb.Execute(ctx, "UPDATE T_BAS_BACKAPPTASK SET FSTATUS = @exception, FLOGS = COALESCE(FLOGS || @newline, '') || @log WHERE FSTATUS = @executing", new[]
            {
                new SqlParam("@exception", KDDbType.String, ComputeStatus.Exception.ToString()), new SqlParam("@newline", KDDbType.String, "\n"),
                new SqlParam("@log", KDDbType.String, "The task was still running when its process ended."),
                new SqlParam("@executing", KDDbType.String, ComputeStatus.Executing.ToString())
            });
        }
    }

    /// <summary>Reads the rows of T_BAS_BACKAPPTASK back as task summaries, by ComputeId.</summary>
    public class BackAppQueryRepository
    {
        private readonly Context ctx;

        public BackAppQueryRepository(Context ctx)
        {
            this.ctx = ctx;
        }

        public Dictionary<string, SimpleBackAppTask> GetSimpleTaskDictionaryByUserId(long userId)
        {
            return Read("WHERE FORIGINATORID = @user", new SqlParam("@user", KDDbType.String, userId));
        }

        public Dictionary<string, SimpleBackAppTask> GetSimpleTaskDictionary()
        {
            return Read("");
        }

        private Dictionary<string, SimpleBackAppTask> Read(string where, params SqlParam[] paramList)
        {
            return HostDb.Query(ctx, "SELECT FCOMPUTEID, FORIGINATORID, FSTATUS, FPROGRESS, FPROGRESSDESCRI FROM T_BAS_BACKAPPTASK " + where, paramList).Rows.Cast<DataRow>()
                .Select(r => new SimpleBackAppTask
                {
                    ComputeId = (string)r[0], OriginatorId = Convert.ToInt64(r[1]), Status = (ComputeStatus)Enum.Parse(typeof(ComputeStatus), (string)r[2]),
                    Progress = Convert.ToInt32(r[3]), ProgressDescri = r[4] as string
                })
                .ToDictionary(t => t.ComputeId);
        }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    /// <summary>The ORM type of a class.</summary>
    public interface IDataEntityType
    {
    }
}

namespace Kingdee.BOS.Orm
{
    public static class OrmUtils
    {
        /// <summary>The stand-in's ORM type of a class is the class itself.</summary>
        private sealed class ClassType : IDataEntityType
        {
            public Type Class;
        }

        public static IDataEntityType GetDataEntityType(Type type)
        {
            return new ClassType { Class = type };
        }

        /// <summary>
        /// A new object of the type's class, with the values of the public properties that it and the object
        /// share. With newLists, a list value is copied into a new list; without copyNulls, a null value leaves
        /// the new object's own value.
        /// </summary>
        public static object Clone(object dataEntity, IDataEntityType dataEntityType, bool newLists, bool copyNulls)
        {
            Type type = ((ClassType)dataEntityType).Class;
            object clone = Activator.CreateInstance(type);
            foreach (PropertyInfo target in type.GetProperties().Where(p => p.CanWrite))
            {
                PropertyInfo source = dataEntity.GetType().GetProperty(target.Name);
                if (source == null || !source.CanRead || !target.PropertyType.IsAssignableFrom(source.PropertyType)) continue;
                object value = source.GetValue(dataEntity);
                if (value == null && !copyNulls) continue;
                target.SetValue(clone, newLists && value is IList ? Activator.CreateInstance(value.GetType(), value) : value);
            }
            return clone;
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class CultureInfoUtils
    {
        /// <summary>The thread's UI culture (the language of its texts) becomes the user's, when the context has one.</summary>
        public static void SetCurrentLanguage(Context ctx)
        {
            if (ctx.UserLocale != null)
            {
                Thread.CurrentThread.CurrentUICulture = ctx.UserLocale;
            }
        }
    }
}
