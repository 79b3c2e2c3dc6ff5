/*
 * Bit flags, so states combine: Added | Modified gives 3, and Unchanged sets no bits.
 */
using System;

namespace LorraRex.Core.EntityChangeTracking
{
	[Flags]
	public enum EntityChangeState
	{
		Unchanged = 0,
		Added = 1,
		Modified = 2,
		Deleted = 4
	}
}
