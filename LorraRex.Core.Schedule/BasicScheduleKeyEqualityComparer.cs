/*
 * Value equality for BasicScheduleKey: the same reference, or both non-null with equal name and
 * instance ID.
 */
using System.Collections.Generic;
using LorraRex.Core.Support;

namespace LorraRex.Core.Schedule {
	public class BasicScheduleKeyEqualityComparer : IEqualityComparer<BasicScheduleKey> {
		private static IEqualityComparer<BasicScheduleKey> defaultInstance = new BasicScheduleKeyEqualityComparer();

		public static IEqualityComparer<BasicScheduleKey> Default {
			get { return defaultInstance; }
		}

		public bool Equals(BasicScheduleKey x, BasicScheduleKey y) {
			if (ReferenceEquals(x, y)) return true;
			if (x == null || y == null) return false;
			return x.ActionName == y.ActionName && x.ActionInstanceID == y.ActionInstanceID;
		}

		public int GetHashCode(BasicScheduleKey obj) {
			if (obj == null) return 0;
			// A null instance ID hashes like ID 0, so those two keys share a hash, but Equals
			// still tells them apart.
			return HashAccumulator.AccumulateHash(HashAccumulator.AccumulateHash(0, obj.ActionName), obj.ActionInstanceID ?? 0);
		}
	}
}
