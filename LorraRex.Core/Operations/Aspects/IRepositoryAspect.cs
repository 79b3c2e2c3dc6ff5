/*
 * Operation aspect giving access to repositories by runtime type or generically, to change
 * detectors and trigger builders per entity type, and to a nullable command timeout and
 * transaction start; Commit and Dispose come from IOperationAspect.
 */
using System;
using LorraRex.Core.EntityChangeTracking;
using LorraRex.Core.Operations.Aspects;
using LorraRex.Core.Repository;

namespace LorraRex.Core.Operations.Aspects
{
	/// <summary>
	/// The repository aspect provides the appropriate repository to access database objects.
	/// </summary>
	public interface IRepositoryAspect : IOperationAspect
	{
		IRepository GetRepository(Type entityType);
		IRepository<TEntity> GetRepository<TEntity>() where TEntity : class;

		IEntityChangeDetector<TEntity> GetChangeDetector<TEntity>() where TEntity : class;
		IEntityChangeTriggerBuilder<TEntity> GetChangeTriggerBuilder<TEntity>() where TEntity : class;

		int? CommandTimeout { get; set; }
		void BeginTransaction();
	}
}
