/*
 * Key identifying a schedule, with a name used in log lines.
 */
namespace LorraRex.Core.Schedule {
	public interface IScheduleKey {
		string ActionName { get; }
		int? ActionInstanceID { get; }
		string LogName { get; }
	}
}
