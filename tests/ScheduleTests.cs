/*
 * Drives the library's Scheduler with a test action whose schedules answer preset times, then
 * reads back its queue through GetSchedule, along with NextDueTime, IsEnabled and TimerInterval.
 * QueuedTimesAction is both the action and the schedule logger, so the logger calls made after a
 * run release its Done semaphore and let a test wait for that run. Every scheduler test calls
 * Start before ReloadSchedules and mostly uses times an hour away, so nothing fires on its own
 * unless a test sets a time half a second out. The last test checks the message format of
 * ScopelessScheduleLogger through RecordingLogger's shared entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using LorraRex.Core.Logging;
using LorraRex.Core.Operations;
using LorraRex.Core.Schedule;
using Xunit;

namespace IQRetail.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Each schedule answers the times in its queue one after another (the last one again and
        /// again), and its action answers the given result.
        /// </summary>
        class QueuedTimesAction : IScheduledAction, IScheduleLogger
        {
            /// <summary>
            /// The list is public so a test can remove a schedule and reload, as
            /// AReloadDropsTheSchedulesItsActionNoLongerHas does.
            /// </summary>
            public readonly List<ISchedule> Schedules = new List<ISchedule>();
            public ScheduleActionResult Result = ScheduleActionResult.Reschedule;
            /// <summary>
            /// Starts at zero; Rescheduled and NextScheduleTimeBeforeNow each release one count, so
            /// each successful Wait stands for one run whose next time has been decided.
            /// </summary>
            public readonly SemaphoreSlim Done = new SemaphoreSlim(0);
            /// <summary>When set, DoAction waits for it, so the job stays running.</summary>
            public SemaphoreSlim Gate;

            public QueuedTimesAction Add(string name, params DateTime[] times)
            {
                // Every key uses 1 as its second value, so a test addresses a schedule by name
                // with new BasicScheduleKey(name, 1).
                Schedules.Add(new QueuedTimesSchedule(new BasicScheduleKey(name, 1), this, times));
                return this;
            }

            public ICollection<ISchedule> GetSchedules() { return Schedules; }
            /// <summary>
            /// While Gate is set the run blocks until the test releases it; Result then tells the
            /// scheduler whether to keep the schedule.
            /// </summary>
            public ScheduleActionResult DoAction(IScheduleKey key, DateTime actionTime) { if (Gate != null) Gate.Wait(); return Result; }
            public IScheduleDescription GetDescription(IScheduleKey key) { return new BasicScheduleDescription(key); }

            public void ActionStarted(DateTime actionTime, IScheduleKey scheduleKey) { }
            public void ActionSkipped(DateTime actionTime, IScheduleKey scheduleKey) { }
            public void Rescheduled(DateTime nextScheduledTime, IScheduleKey scheduleKey) { Done.Release(); }
            public void UnhandledException(IScheduleKey scheduleKey, Exception e) { }
            public void NextScheduleTimeBeforeNow(IScheduleKey scheduleKey) { Done.Release(); }
        }

        class QueuedTimesSchedule : BasicSchedule
        {
            private readonly Queue<DateTime> times;

            public QueuedTimesSchedule(IScheduleKey key, QueuedTimesAction action, DateTime[] times)
                : base(key, action, action)
            {
                this.times = new Queue<DateTime>(times);
            }

            public override DateTime GetNextActionTime(DateTime now)
            {
                // Dequeues while more than one time is left, then keeps peeking at the last. For
                // example, times (t1, t2) answer t1, then t2, t2 and so on. In these tests the
                // first answer is the one seen at load and the next is the one seen after a run.
                // An empty array makes Peek throw.
                return times.Count > 1 ? times.Dequeue() : times.Peek();
            }
        }

        static DateTime InAnHour()
        {
            // Truncates to whole milliseconds by dividing the ticks by TicksPerMillisecond and
            // multiplying back. For example, a time ending .1234567 seconds becomes .1230000, so
            // adding fewer than 10000 ticks stays inside the same millisecond.
            return new DateTime(DateTime.Now.AddHours(1).Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond);
        }

        static IEnumerable<string> Names(IDictionary<DateTime, IList<IScheduleDescription>> queue, DateTime slot)
        {
            // Names are sorted so the comparison does not depend on the order inside a slot; a
            // slot that is not in the queue gives an empty sequence.
            return queue.ContainsKey(slot) ? queue[slot].Select(d => d.ActionName).OrderBy(n => n) : Enumerable.Empty<string>();
        }

        [Fact]
        public void SchedulesDueInTheSameMillisecondShareOneSlot()
        {
            // Traced: a at +100 ticks and b at +9000 ticks both fall in the millisecond that
            // starts at slot, and c at +1 ms falls in the next one. NextDueTime is the slot's
            // truncated time, not a's exact time.
            var slot = InAnHour();
            var action = new QueuedTimesAction()
                .Add("a", slot.AddTicks(100))
                .Add("b", slot.AddTicks(9000))
                .Add("c", slot.AddMilliseconds(1));

            using (var scheduler = new Scheduler())
            {
                scheduler.Start();
                scheduler.ReloadSchedules(action);
                var queue = scheduler.GetSchedule();

                Assert.Equal(new[] { "a", "b" }, Names(queue, slot));
                Assert.Equal(new[] { "c" }, Names(queue, slot.AddMilliseconds(1)));
                Assert.Equal(slot, scheduler.NextDueTime);
            }
        }

        [Fact]
        public void AfterARunTheNextTimeDecidesWhetherTheScheduleStaysQueued()
        {
            // Both schedules load at later plus an hour. After its run, "again" answers later and
            // is queued there, while "past" answers an hour ago and is dropped. Each outcome
            // releases Done once, hence the two waits.
            var later = InAnHour();
            var action = new QueuedTimesAction()
                .Add("again", later.AddHours(1), later)
                .Add("past", later.AddHours(1), DateTime.Now.AddHours(-1));

            using (var scheduler = new Scheduler())
            {
                scheduler.Start();
                scheduler.ReloadSchedules(action);
                scheduler.RunNow(new BasicScheduleKey("again", 1));
                scheduler.RunNow(new BasicScheduleKey("past", 1));
                Assert.True(action.Done.Wait(5000) && action.Done.Wait(5000));

                var queue = scheduler.GetSchedule();
                Assert.Equal(new[] { "again" }, queue.Values.SelectMany(s => s).Select(d => d.ActionName));
                Assert.Equal(new[] { "again" }, Names(queue, later));
            }
        }

        [Fact]
        public void DoNotRescheduleRemovesTheSchedule()
        {
            var action = new QueuedTimesAction { Result = ScheduleActionResult.DoNotReschedule }
                .Add("once", InAnHour());

            using (var scheduler = new Scheduler())
            {
                scheduler.Start();
                scheduler.ReloadSchedules(action);
                Assert.Single(scheduler.GetSchedule());

                scheduler.RunNow(new BasicScheduleKey("once", 1));
                // Polls up to 5 seconds for the run to finish and the schedule to leave the queue.
                for (var i = 0; i < 50 && scheduler.GetSchedule().Count > 0; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Empty(scheduler.GetSchedule());
            }
        }

        [Fact]
        public void TheTimerIsArmedAfterAStopAndStartAndForASlotMonthsAway()
        {
            var slot = InAnHour();
            var action = new QueuedTimesAction().Add("hourly", slot);

            using (var scheduler = new Scheduler())
            {
                scheduler.Start();
                scheduler.ReloadSchedules(action);
                // After Stop, a new Start and reload must arm the timer again for the same slot.
                scheduler.Stop();
                scheduler.Start();
                scheduler.ReloadSchedules(action);
                Assert.True(scheduler.IsEnabled);
                Assert.Equal(slot, scheduler.NextDueTime);
            }

            using (var scheduler = new Scheduler())
            {
                scheduler.Start();
                // Sixty days is more milliseconds than an int holds, and int.MaxValue ms is about
                // 24.8 days, so the interval is expected to be capped at int.MaxValue with the
                // timer still enabled.
                scheduler.ReloadSchedules(new QueuedTimesAction().Add("monthly", slot.AddDays(60)));
                Assert.True(scheduler.IsEnabled);
                Assert.Equal(int.MaxValue, scheduler.TimerInterval);
            }
        }

        [Fact]
        public void AReloadDropsTheSchedulesItsActionNoLongerHas()
        {
            var slot = InAnHour();
            var action = new QueuedTimesAction().Add("kept", slot).Add("removed", slot.AddMinutes(1));

            using (var scheduler = new Scheduler())
            {
                scheduler.Start();
                scheduler.ReloadSchedules(action);
                // Drops "removed" from the action's own list; the next reload has to take it out
                // of the queue too, not just add what is new.
                action.Schedules.RemoveAt(1);
                scheduler.ReloadSchedules(action);

                Assert.Equal(new[] { "kept" }, scheduler.GetSchedule().Values.SelectMany(s => s).Select(d => d.ActionName));
            }
        }

        [Fact]
        public void ASlotThatFiresWhileItsJobStillRunsSkipsItAndArmsTheNextSlot()
        {
            var later = InAnHour();
            var busy = new QueuedTimesAction { Gate = new SemaphoreSlim(0) };
            // Traced: the first reload answers later. The reload after RunNow answers the
            // half-second time while the run is held on Gate. When that slot fires, the skip asks
            // again and gets later plus an hour, so NextDueTime falls back to other's later.
            busy.Add("busy", later, DateTime.Now.AddMilliseconds(500), later.AddHours(1));
            var other = new QueuedTimesAction().Add("later", later);

            using (var scheduler = new Scheduler())
            {
                scheduler.Start();
                scheduler.ReloadSchedules(other);
                scheduler.ReloadSchedules(busy);
                scheduler.RunNow(new BasicScheduleKey("busy", 1));
                // The running job is queued again, in a slot that fires 2.5 seconds from now.
                scheduler.ReloadSchedules(busy);
                var slot = scheduler.NextDueTime;
                // Polls up to 10 seconds for NextDueTime to move off the slot the running job was
                // put in.
                for (var i = 0; i < 100 && scheduler.NextDueTime == slot; i++)
                {
                    Thread.Sleep(100);
                }

                Assert.Equal(later, scheduler.NextDueTime);
                Assert.True(scheduler.IsEnabled);
                // Lets the blocked DoAction return, so no run is left blocked on the gate.
                busy.Gate.Release();
            }
        }

        [Fact]
        public void AnUnhandledExceptionIsLoggedWithItsInnerExceptionAndNoStackTrace()
        {
            Exception exception;
            try
            {
                // Throwing the exception, rather than only constructing it, gives it a stack
                // trace, so the test can show the message leaves it out.
                throw new InvalidOperationException("outer fault", new ArgumentException("inner fault"));
            }
            catch (Exception e)
            {
                exception = e;
            }

            using (Operation.CreateOperationFor(new GenericPrincipal(new GenericIdentity("scheduler"), new string[0])))
            {
                new ScopelessScheduleLogger("schedule-test").UnhandledException(new BasicScheduleKey(typeof(ScheduleTests), 7), exception);
            }

            LogEntry entry;
            // Entries is a shared static list, so it is read under a lock on itself, and the last
            // entry with this test's tag is taken.
            lock (RecordingLogger.Entries)
            {
                entry = RecordingLogger.Entries.Last(e => e.Tag == "schedule-test");
            }
            Assert.Equal(LogLevel.Error, entry.Level);
            // The first line ends with a bare \n and the inner exception follows
            // Environment.NewLine; nothing comes after the inner message, so stack trace lines
            // would make the comparison fail.
            Assert.Equal("Unhandled exception from action ScheduleTests - 7\n"
                + "System.InvalidOperationException: outer fault" + Environment.NewLine
                + "---> System.ArgumentException: inner fault", entry.Message);
        }
    }
}
