/*
 * A change handler receives an entity and its change state and may return an after-save handler of
 * the same shape.
 */
namespace LorraRex.Core.EntityChangeTracking
{
	public delegate void AfterSaveHandler<TEntity>(TEntity entity, EntityChangeState state) where TEntity : class;
	public delegate AfterSaveHandler<TEntity> EntityChangeHandler<TEntity>(TEntity entity, EntityChangeState state) where TEntity : class;
}
