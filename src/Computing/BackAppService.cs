/*
 * Runs background compute tasks on a worker pool and tracks them in a static in-memory dictionary
 * keyed by ComputeId, shared by all service instances. SubmitTask registers a task and queues
 * ExecuteTask, and the completion callback then sets progress to 100. ExecuteTask saves status
 * changes through the repository before and after running the executor. Progress queries clone the
 * in-memory entry and drop it once it reaches 100. List queries read the persisted tasks and
 * overlay the in-memory copies, and cancellation signals the task's token and removes it from
 * memory.
 */
using Kingdee.BOS.Computing;
using Kingdee.BOS.Computing.Framework;
using Kingdee.BOS.Computing.Repositories;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;
using Kingdee.BOS.Web.Counter;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Kingdee.BOS.ServiceFacade.ServicesStub.Computing
{
    public class BackAppService : KDBaseService
    {
        /// <summary>
        /// 简单任务类型
        /// </summary>
        private static readonly IDataEntityType SIMPLE_TASK_TYPE =
            OrmUtils.GetDataEntityType(typeof(SimpleBackAppTask));
        /// <summary>
        /// Starts at 0; the first SubmitTask in the process sets it to 1 after updating leftover
        /// tasks, so that update runs only on the first submission.
        /// </summary>
        private static int isFirstStart = 0;
        /// <summary>
        /// 存放异步任务内存变量
        /// </summary>
        private static Dictionary<string, AsyncComputeTask> tasks =
            new Dictionary<string, AsyncComputeTask>();

        /// <summary>
        /// 锁对象
        /// </summary>
        private static object lockobject = new object();

        public BackAppService(KDServiceContext context)
            : base(context)
        {
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="taskId">任务标识</param>
        /// <returns>总是返回true</returns>
        public bool CancelTask(Kingdee.BOS.Context ctx, string taskId)
        {
            AsyncComputeTask computeTask = null;
            // An unknown taskId is ignored, and the method still returns true.
            if (tasks.TryGetValue(taskId, out computeTask))
            {
                // 取消任务
                computeTask.CTS.Cancel();
                // Removing right away means later GetTask calls for this id return null, even
                // while the worker is still winding down.
                RemoveTask(computeTask);
            }
            return true;
        }

        /// <summary>
        /// 提交异步任务（线程池线程执行）
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="task">异步任务实例</param>
        public void SubmitTask(Kingdee.BOS.Context ctx, ComputeTask task)
        {
            // A task that is not a BackAppTask becomes null here and is rejected with
            // ArgumentNullException, the same as a null task.
            task = task as BackAppTask;
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            //没有执行过就查看是否有研遗留的任务，有就改状态
            if (isFirstStart == 0)
            {
                // Uses the submitted task's context to update tasks left over from an earlier run
                // before any new task starts.
                BackAppTaskRepository backAppTaskRepository = new BackAppTaskRepository(task.BOSContext);
                //更新历史遗留的运行中的任务
                backAppTaskRepository.UpdateExceptionTask();
                //计数加1
                isFirstStart = 1;
            }
            
            AsyncComputeTask asyncTask = new AsyncComputeTask(task);
            // ComputeId must be unique among the tasks in memory, because Dictionary.Add throws on
            // a duplicate key.
            AddTask(asyncTask);

            // The token comes from the registered entry, so the queued work and CancelTask share
            // the same cancellation source.
            var ct = asyncTask.CTS.Token;
            MainWorker.QuequeTask(() =>
                                      {
                                          ExecuteTask(asyncTask.ComputeTask, ct);
                                      },
                                        result =>
                                        {
                                            // Runs after the queued work ends and sets progress to
                                            // 100, which lets the next GetTask remove the entry.
                                            DoAsynResult(result, asyncTask);
                                        });
        }

        /// <summary>
        /// 根据任务Id取任务信息实体
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="taskId">任务Id</param>
        /// <returns></returns>
        public ComputeTask GetComputeTask(Kingdee.BOS.Context ctx, string taskId)
        {
            // Returns null when the id is not in memory or the clone is not a ComputeTask.
            return GetDetailTask(ctx, taskId) as ComputeTask;
        }

        /// <summary>
        /// 取任务进度
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="taskId">任务标识</param>
        /// <returns>当前任务进度或者任务完成标识，50表示任务进度50%，100表示任务已完成</returns>
        public SimpleComputeTask GetTask(Kingdee.BOS.Context ctx, string taskId)
        {
            // Reads only the in-memory entry, so a task already removed or one from an earlier run
            // yields null.
            return GetDetailTask(ctx, taskId);
        }

        public SimpleComputeTask[] GetTaskByUser(Kingdee.BOS.Context ctx, long userId)
        {
            // Persisted tasks for the user are loaded first, keyed by ComputeId.
            var queryService = new BackAppQueryRepository(ctx);
            var dict = queryService.GetSimpleTaskDictionaryByUserId(userId);

            ComputeTask[] actvieTask;
            if (TryGetTaskByUser(userId, out actvieTask))
            {
                // 替换为新数据
                foreach (var task in actvieTask)
                {
                    // A task still in memory replaces the stored entry with the same ComputeId,
                    // cloned to the simple task type so the list shows its in-memory status and
                    // progress.
                    dict[task.ComputeId] = OrmUtils.Clone(task, SIMPLE_TASK_TYPE, true, false) as SimpleBackAppTask;
                }
            }

            return dict.Values.ToArray();
        }

        public SimpleComputeTask[] GetTasks(Kingdee.BOS.Context ctx)
        {
            var queryService = new BackAppQueryRepository(ctx);
            // Same merge as GetTaskByUser, but over all persisted tasks instead of one user's.
            var dict = queryService.GetSimpleTaskDictionary();

            ComputeTask[] actvieTask;
            if (TryGetTasks(out actvieTask))
            {
                // 替换为新数据
                foreach (var task in actvieTask)
                {
                    dict[task.ComputeId] = OrmUtils.Clone(task, SIMPLE_TASK_TYPE, true, false) as SimpleBackAppTask;
                }

            }



            return dict.Values.ToArray();
        }

        /// <summary>
        /// 更新任务状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="task"></param>
        public void UpdateTask(Kingdee.BOS.Context ctx, ComputeTask task, bool CompleteAfter = false)
        {
        }

        /// <summary>
        /// 插入新任务，方便查看
        /// </summary>
        /// <param name="task"></param>
        private static void AddTask(AsyncComputeTask task)
        {
            // Adding and removing take the lock because the dictionary is shared by every service
            // instance and the worker callbacks.
            lock (lockobject)
            {
                tasks.Add(task.ComputeTask.ComputeId, task);
            }
        }

        /// <summary>
        /// 移除任务
        /// </summary>
        /// <param name="task"></param>
        private static void RemoveTask(AsyncComputeTask task)
        {
            lock (lockobject)
            {
                tasks.Remove(task.ComputeTask.ComputeId);
            }
        }

        /// <summary>
        /// 取得任务详细属相字段
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        /// <returns></returns>
        private SimpleComputeTask GetDetailTask(Kingdee.BOS.Context ctx, string taskId)
        {
            AsyncComputeTask computeTask = null;
            SimpleComputeTask taskinfo = null;
            if (tasks.TryGetValue(taskId, out computeTask))
            {
                // The clone uses the task's own entity type, and ProgressDescri is copied across
                // separately afterwards.
                taskinfo = OrmUtils.Clone(
                    computeTask.ComputeTask,
                    computeTask.ComputeTask.GetDataEntityType(), true, false) as SimpleComputeTask;
                taskinfo.ProgressDescri = computeTask.ComputeTask.ProgressDescri;

                // Once progress reaches 100, the first poll returns the final snapshot and removes
                // the entry, so a second poll returns null.
                if (computeTask.ComputeTask.Progress == 100)
                {
                    // 如果已经完成了，则移除队列
                    RemoveTask(computeTask);
                }

            }

            return taskinfo;
        }

        /// <summary>
        /// 异步执行任务完成后回调
        /// </summary>
        /// <param name="result"></param>
        /// <param name="task"></param>
        private void DoAsynResult(AsynResult result, AsyncComputeTask task)
        {
            // Set for every outcome ExecuteTask records, cancellation and exceptions included,
            // because those are caught inside ExecuteTask.
            task.ComputeTask.Progress = 100;
        }

        /// <summary>
        /// 在后台线程池线程执行异步任务
        /// </summary>
        /// <param name="state"></param>
        private void ExecuteTask(object state, System.Threading.CancellationToken token)
        {
            // state is the task queued by SubmitTask, which has already checked that it is a
            // BackAppTask.
            BackAppTask task = state as BackAppTask;

            var repository
                = new BackAppTaskRepository(task.BOSContext);
            // 反序列化后台任务属性
            task.DeserializeProperties();

            // Performance counting is turned on only for the one executor type named in
            // countedExecutorType.
            bool isNeedSaveCountLog = false;
            string countedExecutorType = "Kingdee.K3.FIN.App.Core.OutAcctg.AcctgStencilService";
            //如果是对应功能 创建计算程序记日志
            if (task.ExecutorType.FullName == countedExecutorType)
            {
                isNeedSaveCountLog = true;
            }
            else
            {
                isNeedSaveCountLog = false;
            }

            #region 计算性能日志准备

            CounterInfo counterInfo = null;
            UECounter ueCounter = null;
            if (isNeedSaveCountLog)
            {
                counterInfo = new CounterInfo();
                ueCounter = new UECounter(task.BOSContext);
                ueCounter.Add(counterInfo);
                counterInfo.BeginCount();
                // The function key keeps only the first 50 characters of the executor type name,
                // which for the counted type is longer than that.
                counterInfo.FunctionKey = "BOS_ComputeTask_" + task.ExecutorType.FullName.Substring(0, 50);
            }

            #endregion
            try
            {
                task.Status = ComputeStatus.Executing;
                // Status Executing is saved before the executor runs; the second argument is false
                // here and true in the final save.
                repository.Update(task, false);

                // Applies the language of the task's context to the worker thread before the
                // executor runs.
                CultureInfoUtils.SetCurrentLanguage(task.BOSContext);

                // 创建类型的实例
                if (!typeof(IComputeTaskExecutor).IsAssignableFrom(task.ExecutorType)
                    || task.ExecutorType.IsAbstract)
                {
                    throw new InvalidOperationException(
                        "Type " + task.ExecutorType.FullName + " is not a compute task executor.");
                }
                // Activator.CreateInstance needs a public parameterless constructor on the
                // executor type.
                var executor = Activator.CreateInstance(task.ExecutorType) as IComputeTaskExecutor;
                // The compute context carries both the task and the cancellation token, so the
                // executor can observe CancelTask.
                var context = new ComputeContext(task, token);

                // 执行类型
                executor.Execute(context);

                task.Status = ComputeStatus.Completed;
            }
            catch (OperationCanceledException)
            {
                // 任务被取消
                task.Status = ComputeStatus.Cancelled;
                // On OperationCanceledException, the task is marked Cancelled and gets a localized
                // cancellation message instead of an exception text.
                task.Logs.Add(new ComputeLog(ResManager.LoadKDString("任务被取消", "002455030014530", SubSystemType.BOS)));
            }
            catch (Exception ex)
            {
                // 任务执行异常
                task.Status = ComputeStatus.Exception;
                // Any other failure sets status Exception and stores the full exception text,
                // stack trace included, as a log entry.
                task.Logs.Add(new ComputeLog(ex.ToString()));
            }
            finally
            {
                // 保存后台任务的执行情况
                repository.Update(task, true);
            }

            #region 计算性能日志记录

            // The counter stops and commits only after the final save in finally, so the measured
            // span includes both saves.
            if (isNeedSaveCountLog && counterInfo != null)
            {
                counterInfo.EndCount();
                ueCounter.Commit();
            }

            #endregion
        }

        private bool TryGetTaskByUser(long userId, out ComputeTask[] tasksout)
        {
            // Keeps the in-memory tasks whose OriginatorId equals userId, and returns false when
            // none match.
            tasksout = tasks.Values
                .Where(act => act.ComputeTask.OriginatorId == userId)
                .Select(act => act.ComputeTask).ToArray();

            return tasksout.Length > 0;
        }

        private bool TryGetTasks(out ComputeTask[] tasksout)
        {
            // Returns false when no task is in memory, which leaves the persisted list unchanged.
            tasksout = tasks.Values.Select(act => act.ComputeTask).ToArray();

            return tasksout.Length > 0;
        }
    }
}
