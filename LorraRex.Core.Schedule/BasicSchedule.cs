/*
 * Abstract base for a schedule: it holds the key, action and logger given at construction, and
 * subclasses work out the next action time.
 */
using System;

namespace LorraRex.Core.Schedule {
	public abstract class BasicSchedule : ISchedule {
		public IScheduleKey Key { get; private set; }
		public IScheduledAction ScheduledAction { get; private set; }
		public IScheduleLogger Log { get; private set; }

		public BasicSchedule(IScheduleKey key, IScheduledAction action, IScheduleLogger logger) {
			Key = key;
			ScheduledAction = action;
			Log = logger;
		}

		public abstract DateTime GetNextActionTime(DateTime now);
	}
}
