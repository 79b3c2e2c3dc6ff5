/*
 * An action supplies its schedules, runs for a key, and its result says whether the scheduler
 * queues that key again.
 */
using System;
using System.Collections.Generic;

namespace LorraRex.Core.Schedule {
	public interface IScheduledAction {
		ICollection<ISchedule> GetSchedules();
		ScheduleActionResult DoAction(IScheduleKey key, DateTime actionTime);
		IScheduleDescription GetDescription(IScheduleKey key);
	}

	public enum ScheduleActionResult {
		Reschedule,
		DoNotReschedule
	}
}
