/*
 * Untyped base, so callers can subscribe to ChangesDetected without knowing the entity type.
 */
using System;

namespace LorraRex.Core.EntityChangeTracking
{
	public interface IEntityChangeDetector
	{
		event EventHandler ChangesDetected;
	}
}
