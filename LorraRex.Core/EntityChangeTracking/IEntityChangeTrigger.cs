namespace LorraRex.Core.EntityChangeTracking
{
	/// <summary>
	/// The trigger an IEntityChangeTriggerBuilder builds and an IEntityChangeDetector enables.
	/// </summary>
	public interface IEntityChangeTrigger
	{
	}
}
