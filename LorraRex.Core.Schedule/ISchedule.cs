/*
 * Contract for a schedule: its key, owning action, logger and next action time.
 */
using System;

namespace LorraRex.Core.Schedule {
	public interface ISchedule {
		IScheduleKey Key { get; }
		IScheduledAction ScheduledAction { get; }
		IScheduleLogger Log { get; }
		DateTime GetNextActionTime(DateTime now);
	}
}
