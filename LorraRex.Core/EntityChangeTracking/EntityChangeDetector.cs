/*
 * Static shortcuts to the detector and trigger builder for TEntity, read from Operation.Current
 * anew on each access, so they follow whichever operation is current.
 */
using LorraRex.Core.Operations;

namespace LorraRex.Core.EntityChangeTracking
{
	public class EntityChangeDetector<TEntity> where TEntity : class
	{
        public static IEntityChangeDetector<TEntity> Current
		{
			get { return Operation.Current.ChangeDetector<TEntity>(); }
		}

		public static IEntityChangeTriggerBuilder<TEntity> TriggerBuilder
		{
			get { return Operation.Current.ChangeTriggerBuilder<TEntity>(); }
		}
	}
}
