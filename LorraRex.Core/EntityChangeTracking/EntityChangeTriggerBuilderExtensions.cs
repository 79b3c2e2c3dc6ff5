/*
 * Fluent helpers over IEntityChangeTriggerBuilder that turn readable calls into the builder's
 * hidden members and return the same builder, so calls chain, as in builder.Added().WithModified(e
 * => e.Name). States accumulate through AddState, property lists are gathered by an
 * ExpressionsCollectionBuilder before being passed on, and WithOther links in a trigger built for
 * another entity type.
 */
using LorraRex.Core.Support;
using System;
using System.Linq.Expressions;

namespace LorraRex.Core.EntityChangeTracking
{
	public static class EntityChangeTriggerBuilderExtensions
	{
		public static IEntityChangeTriggerBuilder<TEntity> AllChanges<TEntity>(this IEntityChangeTriggerBuilder<TEntity> builder) where TEntity : class
		{
			// Sets all three change bits at once, flag value 7.
			builder.AddState(EntityChangeState.Added | EntityChangeState.Modified | EntityChangeState.Deleted);
			return builder;
		}

		public static IEntityChangeTriggerBuilder<TEntity> Added<TEntity>(this IEntityChangeTriggerBuilder<TEntity> builder) where TEntity : class
		{
			builder.AddState(EntityChangeState.Added);
			return builder;
		}

		public static IEntityChangeTriggerBuilder<TEntity> Deleted<TEntity>(this IEntityChangeTriggerBuilder<TEntity> builder) where TEntity : class
		{
			builder.AddState(EntityChangeState.Deleted);
			return builder;
		}

		public static IEntityChangeTriggerBuilder<TEntity> WithModified<TEntity>(this IEntityChangeTriggerBuilder<TEntity> builder, params Expression<Func<TEntity, object>>[] modifiedProperties) where TEntity : class
		{
			builder.AddState(EntityChangeState.Modified);
			builder.IncludeProperties(new ExpressionsCollectionBuilder<TEntity>().Add(modifiedProperties));
			return builder;
		}

		public static IEntityChangeTriggerBuilder<TEntity> Ignore<TEntity>(this IEntityChangeTriggerBuilder<TEntity> builder, params Expression<Func<TEntity, object>>[] ignoredProperties) where TEntity : class
		{
			// Ignore also switches on Modified, so calling it alone still subscribes to
			// modifications, with the listed properties passed as exclusions.
			builder.AddState(EntityChangeState.Modified);
			builder.ExcludeProperties(new ExpressionsCollectionBuilder<TEntity>().Add(ignoredProperties));
			return builder;
		}

		public static IEntityChangeTriggerBuilder<TEntity> WithOther<TEntity, TOther>(this IEntityChangeTriggerBuilder<TEntity> builder, IEntityChangeTriggerBuilder<TOther> otherTriggerBuilder, Func<TOther, TEntity> entitySelector) where TEntity : class where TOther : class
		{
			// entitySelector maps a TOther instance to a TEntity instance; the other builder is
			// passed on as it is.
			builder.IncludeTrigger<TOther>(otherTriggerBuilder, entitySelector);
			return builder;
		}
	}
}
