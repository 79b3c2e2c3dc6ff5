/*
 * Typed change-detection contract for one entity type: per-entity and per-property state queries,
 * navigation comparisons, original values, and a way to attach a trigger with its handler.
 * Properties are named by lambda expressions rather than strings, so the compiler checks them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace LorraRex.Core.EntityChangeTracking
{
	/// <summary>
	/// Detects changes to entities of the given type and gives access to their original values.
	/// </summary>
	public interface IEntityChangeDetector<TEntity> : IEntityChangeDetector where TEntity : class
	{ 
		/// <summary>
		/// Pairs a trigger, of the kind an IEntityChangeTriggerBuilder exposes, with the handler to
		/// run and a detection context.
		/// </summary>
		void EnableTrigger(IEntityChangeTrigger trigger, EntityChangeHandler<TEntity> changeHandler, IEntityChangeDetectionContext context);
		bool IsNew(TEntity entity);
		bool IsDeleted(TEntity entity);
		bool IsModified(TEntity entity);
		bool IsModified(TEntity entity, Expression<Func<TEntity, object>> propertyExpression);

		bool IsLoaded<TOtherEntity>(TEntity entity, Expression<Func<TEntity, TOtherEntity>> navigationPropertyExpression)
			where TOtherEntity : class;

		bool IsNavigationEntitiesModified<TOtherEntity>(TEntity entity, Expression<Func<TEntity, TOtherEntity>> navigationPropertyExpression) where TOtherEntity : class;

		/// <summary>
		/// Single-reference form: added and removed are each one entity of the navigation type.
		/// </summary>
		void GetNavigationChanges<TOtherEntity>(TEntity entity, Expression<Func<TEntity, TOtherEntity>> navigationPropertyExpression, out TOtherEntity added, out TOtherEntity removed) where TOtherEntity : class;
		/// <summary>
		/// Collection form for one entity: added and removed are sequences.
		/// </summary>
		void GetNavigationChanges<TOtherEntity>(TEntity entity, Expression<Func<TEntity, ICollection<TOtherEntity>>> navigationPropertyExpression, out IEnumerable<TOtherEntity> added, out IEnumerable<TOtherEntity> removed) where TOtherEntity : class;
		/// <summary>
		/// No entity argument: results are dictionaries keyed by owning entity, each mapping to its
		/// added or removed sequence.
		/// </summary>
		void GetNavigationChanges<TOtherEntity>(Expression<Func<TEntity, ICollection<TOtherEntity>>> navigationPropertyExpression, out IDictionary<TEntity, IEnumerable<TOtherEntity>> added, out IDictionary<TEntity, IEnumerable<TOtherEntity>> removed) where TOtherEntity : class;

		TProperty GetOriginalValue<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> propertyExpression);
	}
}
