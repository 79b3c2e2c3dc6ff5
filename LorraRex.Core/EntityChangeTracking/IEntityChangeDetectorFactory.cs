/*
 * Creates a typed change detector and trigger builder per entity type from a database object
 * passed as a plain object.
 */
namespace LorraRex.Core.EntityChangeTracking
{
	public interface IEntityChangeDetectorFactory
	{
		IEntityChangeDetector<TEntity> GetEntityChangeDetector<TEntity>(object db) where TEntity : class;
		IEntityChangeTriggerBuilder<TEntity> GetEntityChangeTriggerBuilder<TEntity>(object db) where TEntity : class;
    }
}
