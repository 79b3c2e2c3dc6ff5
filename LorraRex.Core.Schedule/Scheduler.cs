/*
 * Runs scheduled actions from one one-shot timer armed for the earliest slot of a sorted queue.
 * ReloadSchedules builds the queue from the schedules of exported IScheduledAction parts and calls
 * SetTimer. timer_Elapsed starts each schedule in the armed slot as a Task, and CompleteTask then
 * puts it back through Reschedule. All shared state is guarded by sync, which nested calls take
 * again because Monitor is reentrant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using LorraRex.Core.Factory;
using LorraRex.Core.Logging;
using LorraRex.Core.Operations;
using LorraRex.Core.Support;
using LorraRex.Core.Support.Extensions;
using System.Threading.Tasks;
using System.Threading;
using Timer = System.Timers.Timer;

namespace LorraRex.Core.Schedule {
	public class Scheduler : IDisposable {
		public static readonly string LogTag = typeof(Scheduler).Name;

		private object sync = new object();
		private Timer timer;
		private IDictionary<IScheduleKey, ISchedule> allSchedules = new Dictionary<IScheduleKey, ISchedule>();
		/// <summary>
		/// Due-time slots in ascending order; each slot holds the schedules whose rounded next time
		/// is equal, and a schedule sits in at most one slot.
		/// </summary>
		private SortedList<DateTime, ISet<ISchedule>> scheduleQueue = new SortedList<DateTime, ISet<ISchedule>>();
		private IDictionary<IScheduleKey, IScheduleLogger> loggers = new Dictionary<IScheduleKey, IScheduleLogger>();
		/// <summary>
		/// A key with an entry here is running and is not started again until CompleteTask removes
		/// it.
		/// </summary>
		private IDictionary<IScheduleKey, Task> runningTasks = new Dictionary<IScheduleKey, Task>();
		/// <summary>
		/// default(DateTime) means no slot is armed.
		/// </summary>
		private DateTime currentTimerDueTime;
		/// <summary>
		/// Set while SetTimer loops, so the SetTimer calls made by Reschedule inside that loop
		/// return at once.
		/// </summary>
		private bool settingTimer;

		public bool IsEnabled { get { return timer != null && timer.Enabled; } }
		public DateTime LastReloadTime { get; private set; }
		public DateTime NextDueTime { get { return currentTimerDueTime; } }
		public DateTime LastIntervalSetTime { get; private set; }
		public long? TimerInterval { get { return timer == null ? null : (long?)timer.Interval; } }

		public IDictionary<DateTime, IList<IScheduleDescription>> GetSchedule() {
			lock (sync) {
				return scheduleQueue.ToDictionary(s => s.Key, s => (IList<IScheduleDescription>)s.Value.Select(a => a.ScheduledAction.GetDescription(a.Key)).ToList());
			}
		}

		public void Start() {
			lock (sync) {
				if (IsStopped) {
					var timer = new Timer();
					timer.Elapsed += timer_Elapsed;
					// AutoReset is off, so each firing is one-shot and SetTimer must arm the next
					// one.
					timer.AutoReset = false;

					this.timer = timer;
					ReloadSchedules(null);
				}
			}
		}

		public void Stop() {
			StopTimer();
		}

		/// <summary>
		/// A null action reloads every exported action; otherwise only that action's schedules are
		/// replaced, those it no longer returns are dropped, and the rest are kept.
		/// </summary>
		public void ReloadSchedules(IScheduledAction reloadScheduledAction) {
			lock (sync) {
				// Start reloads everything, so asking to reload one action while stopped loads all
				// exported actions.
				if (IsStopped) {
					Start();
					return;
				}

				var reloadTime = DateTime.Now;
				LastReloadTime = reloadTime;

				IDictionary<IScheduleKey, ISchedule> schedules;
				if (reloadScheduledAction != null) {
					var reloadedSchedules = reloadScheduledAction.GetSchedules().ToDictionary(s => s.Key);
					// Keeps the other actions' schedules whose keys the reload does not return,
					// then adds the reloaded ones.
					schedules = allSchedules.Where(s => s.Value.ScheduledAction != reloadScheduledAction && !reloadedSchedules.ContainsKey(s.Key)).Concat(reloadedSchedules).ToDictionary(s => s.Key, s => s.Value);
				} else {
					schedules = AppFactory.Instance.GetExportedValues<IScheduledAction>().SelectMany(a => a.GetSchedules()).ToDictionary(s => s.Key);
				}

				// Next times all come from one reload instant and pass through RoundDown to
				// milliseconds; grouping puts equal times in one slot, because SortedList keys
				// must be unique.
				var queue = new SortedList<DateTime, ISet<ISchedule>>(schedules.GroupBy(kv => kv.Value.GetNextActionTime(reloadTime).RoundDown(DateTimeUnit.Millisecond)).ToDictionary(g => g.Key, g => (ISet<ISchedule>)new HashSet<ISchedule>(g.Select(kv => kv.Value))));

				allSchedules = schedules;
				scheduleQueue = queue;
				// Cached wrappers are dropped, since the schedules and their Log may be new
				// objects.
				loggers = new Dictionary<IScheduleKey, IScheduleLogger>();
				SetTimer();
			}
		}

		public void RunNow(IScheduleKey scheduleKey) {
			lock (sync) {
				if (runningTasks.ContainsKey(scheduleKey)) {
					return;
				}

				// Taking the schedule out of its slot keeps the timer from starting it again; an
				// unknown key gives null, and nothing runs.
				var schedule = RemoveFromScheduleQueue(scheduleKey);

				if (schedule != null) {
					StartAction(DateTime.Now, schedule);
				}
			}
		}

		public void Dispose() {
			StopTimer();
		}

		private bool IsStopped {
			get { return timer == null; }
		}

		private void SetTimer() {
			// A nested call made during the loop below, or a call on a stopped scheduler, does
			// nothing.
			if (settingTimer || IsStopped) return;
			var lockTaken = false;
			try {
				Monitor.Enter(sync, ref lockTaken);
				if (scheduleQueue.Count == 0) return;
				settingTimer = true;

				while (scheduleQueue.Count > 0) {
					var timerDueTime = scheduleQueue.Keys[0];

					if (timerDueTime == currentTimerDueTime) {
						return;
					}

					// The timer fires two seconds after the slot time: a slot at 10:00:00.000 with
					// now at 09:59:58.500 gives 3500 ms. Zero or less means the slot is at least
					// two seconds past.
					var interval = (timerDueTime - DateTime.Now).TotalMilliseconds + 2000;

					// The timer takes at most int.MaxValue ms (about 24.8 days); a later slot gets
					// that interval with no due time armed, so the wake-up only re-arms.
					if (interval > 0) {
						timer.Stop();
						currentTimerDueTime = interval > int.MaxValue ? default(DateTime) : timerDueTime;
						timer.Interval = Math.Min(interval, int.MaxValue);
						timer.Start();
						LastIntervalSetTime = DateTime.Now;
						return;
					}

					// A past slot is not run: its schedules are logged as skipped, the slot is
					// removed and each key is handed to Reschedule, then the loop checks the new
					// first slot.
					var schedules = scheduleQueue.Values[0];

					foreach (var schedule in schedules) {
						GetLogger(schedule).ActionSkipped(timerDueTime, schedule.Key);
					}

					scheduleQueue.RemoveAt(0);
					Reschedule(schedules.Select(s => s.Key));
				}
			} finally {
				settingTimer = false;
				if (lockTaken) {
					Monitor.Exit(sync);
				}
			}
		}

		private void StopTimer() {
			lock (sync) {
				var timer = this.timer;
				this.timer = null;
				// The next Start makes a timer that is not armed, so no slot counts as armed.
				currentTimerDueTime = default(DateTime);

				if (timer != null) {
					timer.Stop();
					timer.Dispose();
				}
			}
		}

		/// <summary>
		/// Starts actions only if the first slot is the armed one; if the queue changed since
		/// arming, or the interval was capped, it only re-arms.
		/// </summary>
		private void timer_Elapsed(object sender, ElapsedEventArgs e) {
			lock (sync) {
				if (scheduleQueue.Count == 0) return;

				var timerDueTime = scheduleQueue.Keys[0];

				if (timerDueTime == currentTimerDueTime) {
					var schedules = scheduleQueue.Values[0];

					scheduleQueue.RemoveAt(0);

					foreach (var schedule in schedules) {
						StartAction(timerDueTime, schedule);
					}
				}

				SetTimer();
			}
		}

		private void StartAction(DateTime actionTime, ISchedule schedule) {
			var scheduleKey = schedule.Key;
			var operationContextTokenProvider = scheduleKey as IOperationContextTokenProvider;
			var scheduledAction = schedule.ScheduledAction;

			// A reload may queue a job that is still running; it is left out of this slot, and
			// its CompleteTask queues it again.
			if (runningTasks.ContainsKey(scheduleKey)) return;

			Action action = () => {
				// Stays Reschedule if DoAction throws, so the key is queued again; CompleteTask
				// runs in every case.
				var result = ScheduleActionResult.Reschedule;

				try {
					result = scheduledAction.DoAction(scheduleKey, actionTime);
				} catch (Exception e) {
					lock (sync) {
						GetLogger(schedule).UnhandledException(scheduleKey, e);
					}
				} finally {
					CompleteTask(scheduleKey, result);
				}
			};

			// For a key that provides an operation context token, the whole run, CompleteTask
			// included, is wrapped by Operation.WrapForContext.
			if (operationContextTokenProvider != null) {
				action = Operation.WrapForContext(action, operationContextTokenProvider);
			}

			var task = new Task(action);
			runningTasks.Add(scheduleKey, task);
			task.Start();
			GetLogger(schedule).ActionStarted(actionTime, schedule.Key);
		}

		private void CompleteTask(IScheduleKey scheduleKey, ScheduleActionResult actionResult) {
			lock (sync) {
				runningTasks.Remove(scheduleKey);

				// With the key gone from allSchedules, the Reschedule below finds nothing, so the
				// schedule stays idle until a reload returns it.
				if (actionResult == ScheduleActionResult.DoNotReschedule) {
					allSchedules.Remove(scheduleKey);
				}

				Reschedule(scheduleKey);
			}
		}

		private void Reschedule(IScheduleKey scheduleKey) {
			lock (sync) {
				// Taking the schedule out of any slot first keeps it from being in two slots.
				var schedule = RemoveFromScheduleQueue(scheduleKey);

				if (schedule == null) return;

				var now = DateTime.Now;
				var when = schedule.GetNextActionTime(now).RoundDown(DateTimeUnit.Millisecond);

				// A next time before now leaves the schedule unqueued but still in allSchedules,
				// so a reload or RunNow can start it.
				if (when >= now) {
					scheduleQueue.GetOrAdd(when, t => new HashSet<ISchedule>()).Add(schedule);
					GetLogger(schedule).Rescheduled(when, schedule.Key);
				} else {
					GetLogger(schedule).NextScheduleTimeBeforeNow(schedule.Key);
				}

				SetTimer();
			}
		}

		private void Reschedule(IEnumerable<IScheduleKey> schedules) {
			lock (sync) {
				foreach (var schedule in schedules) {
					Reschedule(schedule);
				}
			}
		}

		private ISchedule RemoveFromScheduleQueue(IScheduleKey scheduleKey) {
			ISchedule schedule;
			if (!allSchedules.TryGetValue(scheduleKey, out schedule)) {
				return null;
			}

			RemoveFromScheduleQueue(schedule);
			return schedule;
		}

		private void RemoveFromScheduleQueue(ISchedule schedule) {
			DateTime key = default(DateTime);
			// Stops at the first slot holding the schedule; only that slot's set changes inside
			// the loop, and an emptied slot is removed after it, so the enumeration stays valid.
			// Otherwise key stays default(DateTime).
			foreach (var entry in scheduleQueue) {
				if (entry.Value.Remove(schedule)) {
					if (entry.Value.Count == 0) {
						key = entry.Key;
					}

					break;
				}
			}

			scheduleQueue.Remove(key);
		}

		private IScheduleLogger GetLogger(ISchedule schedule) {
			return loggers.GetOrAdd(schedule.Key, key => new OperationScheduleLogger(schedule));
		}

		/// <summary>
		/// Forwards each call to the schedule's Log, wrapped with the key's operation context or
		/// with a provider whose Token is null; each wrapper is built on first use and then cached.
		/// </summary>
		private class OperationScheduleLogger : IScheduleLogger {
			private readonly IOperationContextTokenProvider operationContextProvider;
			private readonly IScheduleLogger log;
			private Action<DateTime, IScheduleKey> actionStarted;
			private Action<DateTime, IScheduleKey> actionSkipped;
			private Action<DateTime, IScheduleKey> reschedule;
			private Action<IScheduleKey, Exception> unhandledException;
			private Action<IScheduleKey> nextScheduleTimeBeforeNow;

			public OperationScheduleLogger(ISchedule schedule) {
				operationContextProvider = schedule.Key as IOperationContextTokenProvider ?? new NullOperationContextTokenProvider();
				log = schedule.Log;
			}

			public void ActionStarted(DateTime actionTime, IScheduleKey scheduleKey) {
				(actionStarted ?? (actionStarted = Operation.WrapForContext<DateTime, IScheduleKey>(log.ActionStarted, operationContextProvider)))(actionTime, scheduleKey);
			}

			public void ActionSkipped(DateTime actionTime, IScheduleKey scheduleKey) {
				(actionSkipped ?? (actionSkipped = Operation.WrapForContext<DateTime, IScheduleKey>(log.ActionSkipped, operationContextProvider)))(actionTime, scheduleKey);
			}

			public void Rescheduled(DateTime nextScheduledTime, IScheduleKey scheduleKey) {
				(reschedule ?? (reschedule = Operation.WrapForContext<DateTime, IScheduleKey>(log.Rescheduled, operationContextProvider)))(nextScheduledTime, scheduleKey);
			}

			public void UnhandledException(IScheduleKey scheduleKey, Exception exception) {
				(unhandledException ?? (unhandledException = Operation.WrapForContext<IScheduleKey, Exception>(log.UnhandledException, operationContextProvider)))(scheduleKey, exception);
			}

			public void NextScheduleTimeBeforeNow(IScheduleKey scheduleKey) {
				(nextScheduleTimeBeforeNow ?? (nextScheduleTimeBeforeNow = Operation.WrapForContext<IScheduleKey>(log.NextScheduleTimeBeforeNow, operationContextProvider)))(scheduleKey);
			}

			private class NullOperationContextTokenProvider : IOperationContextTokenProvider {
				public string Token { get { return null; }}
			}
		}
	}
}
