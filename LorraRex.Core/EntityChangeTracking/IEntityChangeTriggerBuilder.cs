/*
 * Collects the settings for one entity type's change trigger and exposes the result as
 * EntityChangeTrigger. The configuring members are hidden from editor completion by
 * EditorBrowsable(Never) and are reached through the fluent extensions in
 * EntityChangeTriggerBuilderExtensions.
 */
using System.ComponentModel;
using LorraRex.Core.Support;
using System;

namespace LorraRex.Core.EntityChangeTracking
{
	/// <summary>
	/// Builds the entity change trigger to send to the detector
	/// </summary>
	public interface IEntityChangeTriggerBuilder<TEntity> where TEntity : class
	{ 
		IEntityChangeTrigger EntityChangeTrigger { get; }

		[EditorBrowsable(EditorBrowsableState.Never)]
		void AddState(EntityChangeState state);

		[EditorBrowsable(EditorBrowsableState.Never)]
		void IncludeProperties(IExpressionCollection<TEntity> includedProperties);

		[EditorBrowsable(EditorBrowsableState.Never)]
		void ExcludeProperties(IExpressionCollection<TEntity> excludedProperties);

		[EditorBrowsable(EditorBrowsableState.Never)]
		void IncludeTrigger<TOther>(IEntityChangeTriggerBuilder<TOther> triggerFromOtherEntity, Func<TOther, TEntity> entitySelector) where TOther : class;
	}
}
