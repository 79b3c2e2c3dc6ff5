namespace LorraRex.Core.EntityChangeTracking
{
	/// <summary>
	/// The context a trigger is enabled in.
	/// </summary>
	public interface IEntityChangeDetectionContext
	{
	}
}
