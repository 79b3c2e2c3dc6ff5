/*
 * Callbacks the Scheduler makes when a schedule starts, is skipped, is rescheduled, throws, or has
 * a next time before now.
 */
using System;

namespace LorraRex.Core.Schedule {
	public interface IScheduleLogger {
		void ActionStarted(DateTime actionTime, IScheduleKey scheduleKey);
		void ActionSkipped(DateTime actionTime, IScheduleKey scheduleKey);
		void Rescheduled(DateTime nextScheduledTime, IScheduleKey scheduleKey);
		void UnhandledException(IScheduleKey scheduleKey, Exception e);
		void NextScheduleTimeBeforeNow(IScheduleKey scheduleKey);
	}
}
