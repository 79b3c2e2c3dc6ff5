/*
 * Writes each scheduler event as one line through ScopelessLogger.Log under the tag given at
 * construction: Info for the ordinary events, and Error with the formatted exception for unhandled
 * ones.
 */
using System;
using LorraRex.Core.Logging;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.Schedule {
	public class ScopelessScheduleLogger : IScheduleLogger {
		private string logTag;

		public ScopelessScheduleLogger(string logTag) {
			this.logTag = logTag;
		}

		public void ActionStarted(DateTime actionTime, IScheduleKey scheduleKey) {
			// Times are formatted to the minute, so two slots seconds apart log the same time.
			ScopelessLogger.Log.Info(logTag, "{0} started for scheduled time {1:yyyy/MM/dd HH:mm}", scheduleKey.LogName, actionTime);
		}

		public void ActionSkipped(DateTime actionTime, IScheduleKey scheduleKey) {
			ScopelessLogger.Log.Info(logTag, "{0} skipped scheduled time {1:yyyy/MM/dd HH:mm}", scheduleKey.LogName, actionTime);
		}

		public void Rescheduled(DateTime nextScheduledTime, IScheduleKey scheduleKey) {
			ScopelessLogger.Log.Info(logTag, "{0} next scheduled time {1:yyyy/MM/dd HH:mm}", scheduleKey.LogName, nextScheduledTime);
		}

		public void UnhandledException(IScheduleKey scheduleKey, Exception e) {
			ScopelessLogger.Log.Error(logTag, "Unhandled exception from action {0}\n{1}", scheduleKey.LogName, e.FormatForLog(false));
		}

		/// <summary>
		/// Scheduler.Reschedule leaves such a schedule out of the queue.
		/// </summary>
		public void NextScheduleTimeBeforeNow(IScheduleKey scheduleKey) {
			ScopelessLogger.Log.Info(logTag, "{0} disabled. Next scheduled time before now", scheduleKey.LogName);
		}
	}
}
