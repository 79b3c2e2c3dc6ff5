/*
 * Identifies a schedule by its action name plus an optional numeric instance ID; equality and
 * hashing go through BasicScheduleKeyEqualityComparer, so keys work in dictionaries.
 */
using System;

namespace LorraRex.Core.Schedule {
	public class BasicScheduleKey : IScheduleKey, IEquatable<IScheduleKey> {
		public string ActionName { get; private set; }
		public int? ActionInstanceID { get; private set; }

		public virtual string LogName {
			// For example, name Backup with ID 3 logs as "Backup - 3", and with no ID just as
			// "Backup".
			get { return ActionInstanceID == null ? ActionName : ActionName + " - " + ActionInstanceID.Value; }
		}

		public BasicScheduleKey(string actionName, int? actionID) {
			ActionName = actionName;
			ActionInstanceID = actionID;
		}

		public BasicScheduleKey(Type actionType, int? actionID)
			: this(actionType.Name, actionID) {
		}

		/// <summary>
		/// Any other IScheduleKey implementation becomes null here, so it never equals this key.
		/// </summary>
		public virtual bool Equals(IScheduleKey other) {
			return BasicScheduleKeyEqualityComparer.Default.Equals(this, other as BasicScheduleKey);
		}

		public override bool Equals(object obj) {
			return Equals(obj as IScheduleKey);
		}

		public override int GetHashCode() {
			return BasicScheduleKeyEqualityComparer.Default.GetHashCode(this);
		}
	}
}
