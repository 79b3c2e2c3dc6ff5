/*
 * A plain, settable description of a scheduled action, with the instance ID kept as text.
 */
namespace LorraRex.Core.Schedule {
	public class BasicScheduleDescription : IScheduleDescription {
		public string ActionName { get; set; }
		public string ActionInstanceID { get; set; }

		public BasicScheduleDescription() {
		}

		public BasicScheduleDescription(string actionName, string actionInstanceID) {
			ActionName = actionName;
			ActionInstanceID = actionInstanceID;
		}

		/// <summary>
		/// A key with no instance ID gives a null ActionInstanceID; otherwise the number is
		/// converted to a string.
		/// </summary>
		public BasicScheduleDescription(IScheduleKey scheduleKey)
			: this(scheduleKey.ActionName, scheduleKey.ActionInstanceID.HasValue ? scheduleKey.ActionInstanceID.Value.ToString() : null) {
		}
	}
}
