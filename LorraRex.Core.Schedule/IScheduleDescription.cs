/*
 * Text view of a schedule, as returned by Scheduler.GetSchedule.
 */
namespace LorraRex.Core.Schedule {
	public interface IScheduleDescription {
		string ActionName { get; }
		string ActionInstanceID { get; }
	}
}
