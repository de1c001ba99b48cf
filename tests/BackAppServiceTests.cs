/*
 * Tests the background compute-task service. Submitted tasks run off the caller's thread, are held
 * in memory while running, and are saved to T_BAS_BACKAPPTASK with their status, progress and
 * logs. Three executors drive it: one notes the thread's UI culture and logs a line, one stops at
 * 50 until cancelled, and one throws. A class fixture submits the process's first task before any
 * test, so its effect on rows left Executing can be checked later. Runs end asynchronously, so the
 * helpers poll with a ten-second limit, and tests cancel the waiting tasks they start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.Computing;
using Kingdee.BOS.Computing.Framework;
using Kingdee.BOS.ServiceFacade.ServicesStub.Computing;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace Tests
{
    /// <summary>Notes the thread's language in the task, and a log line.</summary>
    public class LanguageExecutor : IComputeTaskExecutor
    {
        public void Execute(ComputeContext context)
        {
            // The culture is kept so a test can check which language the run used.
            context.Task.ProgressDescri = CultureInfo.CurrentUICulture.Name;
            context.Task.Logs.Add(new ComputeLog("ran"));
        }
    }

    /// <summary>Goes half way, then waits (at most ten seconds) until the task is cancelled.</summary>
    public class WaitingExecutor : IComputeTaskExecutor
    {
        public void Execute(ComputeContext context)
        {
            context.Task.Progress = 50;
            // If the wait times out, the next line does not throw and the task ends normally.
            context.CancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
            context.CancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Throws every time, so a test can see an executor's error end the task and get logged.
    /// </summary>
    public class FailingExecutor : IComputeTaskExecutor
    {
        public void Execute(ComputeContext context)
        {
            throw new InvalidOperationException("the ledger is closed");
        }
    }

    /// <summary>
    /// The first task of the process: the service then marks the tasks that an earlier process left
    /// Executing. No other test class submits tasks, and a class fixture is made before the class's tests.
    /// </summary>
    public class FirstBackAppTask
    {
        /// <summary>
        /// Made once for the class, before its tests. It seeds one row left Executing and one
        /// Completed, then submits a task as user 40.
        /// </summary>
        public FirstBackAppTask()
        {
            Session = new Session().LogIn(40, "ann");
            Session.Sql("INSERT INTO T_BAS_BACKAPPTASK (FCOMPUTEID, FORIGINATORID, FSTATUS, FPROGRESS, FLOGS) VALUES ('left', 40, 'Executing', 30, 'begun'), ('over', 40, 'Completed', 100, NULL)");
            new BackAppService(Session.KDContext).SubmitTask(Session.Context, BackAppServiceTests.Task(Session.Context, "first", typeof(LanguageExecutor)));
        }

        internal Session Session { get; }
    }

    public class BackAppServiceTests : IClassFixture<FirstBackAppTask>
    {
        private readonly FirstBackAppTask first;
        /// <summary>
        /// User 7 is the default originator for the tasks these tests start.
        /// </summary>
        private readonly Session session = new Session().LogIn(7, "ann");
        private readonly BackAppService service;

        public BackAppServiceTests(FirstBackAppTask first)
        {
            this.first = first;
            service = new BackAppService(session.KDContext);
        }

        internal static BackAppTask Task(Context ctx, string id, Type executor, long? userId = null)
        {
            // OriginatorId falls back to the context's user, so a task can be filed under another
            // user.
            return new BackAppTask { ComputeId = id, BOSContext = ctx, OriginatorId = userId ?? ctx.UserId, ExecutorType = executor };
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 10 ms and fails the test after ten seconds.
            DateTime until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>The task once its run is over (which removes it), or null if it is not held.</summary>
        private SimpleComputeTask Finished(string id)
        {
            SimpleComputeTask task = null;
            // The assignment inside the condition keeps the last task read. The loop ends once the
            // task is no longer held or reaches 100.
            WaitFor(() => (task = service.GetTask(session.Context, id)) == null || task.Progress == 100);
            return task;
        }

        /// <summary>The task's row: status, progress and logs.</summary>
        private static string Row(Session session, string id)
        {
            var rows = DBServiceHelper.ExecuteDynamicObject(session.Context, "SELECT FSTATUS, FPROGRESS, FLOGS FROM T_BAS_BACKAPPTASK WHERE FCOMPUTEID = @id",
                paramList: new SqlParam("@id", KDDbType.String, id));
            // The values are joined as status|progress|logs, so a row with no logs ends in "|", as
            // the expected values show.
            return rows.Count == 0 ? null : string.Join("|", rows[0]["FSTATUS"], rows[0]["FPROGRESS"], rows[0]["FLOGS"]);
        }

        private string Row(string id)
        {
            return Row(session, id);
        }

        /// <summary>Starts a waiting task and waits until its executor is running.</summary>
        private BackAppTask Running(string id, long userId = 7)
        {
            BackAppTask task = Task(session.Context, id, typeof(WaitingExecutor), userId);
            service.SubmitTask(session.Context, task);
            // Only WaitingExecutor sets progress 50, so reaching it shows the executor has
            // started.
            WaitFor(() => service.GetTask(session.Context, id).Progress == 50);
            return task;
        }

        private void Cancel(string id)
        {
            // CancelTask must return true. The wait then lasts until the run saves its Cancelled
            // row.
            Assert.True(service.CancelTask(session.Context, id));
            WaitFor(() => Row(id).StartsWith("Cancelled"));
        }

        [Fact]
        public void Runs_the_task_in_the_background_in_the_users_language_and_saves_it_completed()
        {
            session.Call("Computing.BackAppService.SubmitTask", session.Context, Session.Typed(Task(session.Context, "run", typeof(LanguageExecutor))));

            SimpleComputeTask done = Finished("run");
            // zh-CN shows the run took on the user's language.
            Assert.Equal(ComputeStatus.Completed + "|100|zh-CN", done.Status + "|" + done.Progress + "|" + done.ProgressDescri);
            Assert.Equal("Completed|100|ran", Row("run"));
            // After the run, the row holds the log line and the service no longer holds the task.
            Assert.Null(service.GetTask(session.Context, "run"));
        }

        [Fact]
        public void A_running_task_is_read_as_a_copy_and_stays_held()
        {
            BackAppTask task = Running("read");
            // The log added to the submitted object shows up when the task is read, while the
            // changes made to the read copy below do not.
            task.Logs.Add(new ComputeLog("half way"));

            var read = (BackAppTask)service.GetComputeTask(session.Context, "read");
            read.Logs.Clear();
            read.Progress = 0;

            var again = (BackAppTask)service.GetComputeTask(session.Context, "read");
            Assert.Equal("Executing|50|half way|" + typeof(WaitingExecutor), again.Status + "|" + again.Progress + "|" + again.Logs.Single().Message + "|" + again.ExecutorType);
            // The row written at submission is not updated while the task runs.
            Assert.Equal("Executing|0|", Row("read"));
            Assert.Null(service.GetComputeTask(session.Context, "unknown"));
            Cancel("read");
        }

        [Fact]
        public void Lists_the_saved_tasks_of_a_user_or_of_all_with_the_held_ones_over_them()
        {
            service.SubmitTask(session.Context, Task(session.Context, "saved-31", typeof(LanguageExecutor), 31));
            Finished("saved-31");
            Running("busy-31", 31);
            Running("busy-32", 32);
            // A saved Cancelled row for user 32 is added directly.
            session.Sql("INSERT INTO T_BAS_BACKAPPTASK (FCOMPUTEID, FORIGINATORID, FSTATUS, FPROGRESS) VALUES ('saved-32', 32, 'Cancelled', 100)");

            SimpleComputeTask[] mine = service.GetTaskByUser(session.Context, 31);
            Dictionary<string, SimpleComputeTask> all = service.GetTasks(session.Context).ToDictionary(t => t.ComputeId);

            // User 31 sees both its held task and its saved one, the held one at its live progress
            // of 50.
            Assert.Equal(new[] { "busy-31:Executing:50", "saved-31:Completed:100" }, mine.Select(t => t.ComputeId + ":" + t.Status + ":" + t.Progress).OrderBy(t => t));
            Assert.IsType<SimpleBackAppTask>(mine.Single(t => t.ComputeId == "busy-31"));
            // The list of every user's tasks gives held tasks at their live progress and saved
            // tasks from their rows.
            Assert.Equal(new[] { 50, 100, 50, 100 }, new[] { "busy-31", "saved-31", "busy-32", "saved-32" }.Select(id => all[id].Progress));
            Cancel("busy-31");
            Cancel("busy-32");
        }

        [Fact]
        public void Cancelling_drops_the_task_at_once_and_its_run_ends_cancelled()
        {
            Running("stop");
            Assert.Equal("Executing|0|", Row("stop"));

            Assert.True(service.CancelTask(session.Context, "stop"));

            // The task is dropped from memory at once, before its run has ended.
            Assert.Null(service.GetTask(session.Context, "stop"));
            // The run then saves Cancelled, progress 100 and the cancellation message as its log.
            WaitFor(() => Row("stop") == "Cancelled|100|任务被取消");
            // Cancelling an id that is not held still returns true.
            Assert.True(service.CancelTask(session.Context, "unknown"));
        }

        [Fact]
        public void A_failing_executor_or_a_class_that_is_none_ends_the_task_with_the_error_logged()
        {
            service.SubmitTask(session.Context, Task(session.Context, "fails", typeof(FailingExecutor)));
            // Session is not an executor, yet submitting it is accepted; the run ends with the
            // error logged.
            service.SubmitTask(session.Context, Task(session.Context, "none", typeof(Session)));

            Assert.Equal(ComputeStatus.Exception, Finished("fails").Status);
            Assert.Equal(ComputeStatus.Exception, Finished("none").Status);
            Assert.Contains("the ledger is closed", Row("fails"));
            Assert.Contains("Type Tests.Session is not a compute task executor.", Row("none"));
        }

        [Fact]
        public void Refuses_a_task_that_is_not_a_background_task_or_whose_id_is_held()
        {
            Running("twice");

            // A plain ComputeTask is refused with ArgumentNullException, and a second task with a
            // held id with ArgumentException.
            Assert.Throws<ArgumentNullException>(() => service.SubmitTask(session.Context, new ComputeTask { ComputeId = "plain", BOSContext = session.Context }));
            Assert.Throws<ArgumentException>(() => service.SubmitTask(session.Context, Task(session.Context, "twice", typeof(LanguageExecutor))));
            Cancel("twice");
        }

        [Fact]
        public void The_first_task_of_the_process_marks_the_tasks_left_executing_as_failed()
        {
            // The fixture's submission turned the row left Executing into Exception and added a
            // line to its log; the Completed row is unchanged.
            Assert.Equal("Exception|30|begun\nThe task was still running when its process ended.", Row(first.Session, "left"));
            Assert.Equal("Completed|100|", Row(first.Session, "over"));
            Assert.Equal(ComputeStatus.Completed, Finished("first").Status);
        }
    }
}

