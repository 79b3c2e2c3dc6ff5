using System.Collections.Generic;
using System.Linq;

namespace LorraRex.Core.Repository
{
	/// <summary>
	/// Represents the operations that are available for a given database entity type. 
	/// </summary>
	public interface IRepository<TEntity> where TEntity : class
	{
		/// <summary>
		/// The entities in this database that this repository represents.
		/// </summary>
		IQueryable<TEntity> Entities { get; }

		/// <summary>
		/// The locally loaded versions of the entities this repository represents, if available.
		/// </summary>
		IEnumerable<TEntity> LocalEntities { get; }

		/// <summary>
		/// Entities that can be updated by the current user.
		/// </summary>
		IQueryable<TEntity> UpdateableEntities { get; }

		/// <summary>
		/// The entities in this database that this repository represents.
		/// This does not account for security permissions.
		/// </summary>
		IQueryable<TEntity> EntitiesWithoutPermissions { get; }

		/// <summary>
		/// Retrieve the entity with the specified primary key.
		/// </summary>
		TEntity Find<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Retrieve the entity with the specified primary key without performing any permission checks.
		/// </summary>
		TEntity FindWithoutPermissions<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Create a new but partially initialized entity, i.e. that will only be stored if passed
		/// to Add[New] or another entity.
		/// </summary>
		TEntity CreateNew();
		/// <summary>
		/// Creates a derived entity type through this repository.
		/// </summary>
		TDerived CreateNew<TDerived>() where TDerived : class, TEntity;

		/// <summary>
		/// True when the entity has not yet been stored.
		/// </summary>
		bool IsNew(TEntity entity);

		/// <summary>
		/// Creates a new, fully initialized entity and stores it in the database.
		/// </summary>
		TEntity AddNew();
		/// <summary>
		/// Creates and stores a derived entity type.
		/// </summary>
		TDerived AddNew<TDerived>() where TDerived : class, TEntity;

		/// <summary>
		/// Stores the entity in the database.
		/// </summary>
		void Add(TEntity newEntity);

		/// <summary>
		/// Stores a set of entities in the database.
		/// </summary>
		void Add(IEnumerable<TEntity> newEntities);

		/// <summary>
		/// Deletes the given entity from the database.
		/// </summary>
		void Delete(TEntity entity);

		/// <summary>
		/// Deletes the given entities from the database.
		/// </summary>
		void Delete(IEnumerable<TEntity> entitiesToDelete);

		/// <summary>
		/// Deletes the entity with the given primary key from the database.
		/// </summary>
		void DeleteKey<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Marks the entity as uninitialized, forcing it to be reloaded from the database upon its
		/// next read.
		/// </summary>
		void Reload(TEntity entity);

		/// <summary>
		/// Marks the entity as touched so that it is written to the database again
		/// when the current work unit is commited.
		/// </summary>
		void Touch(TEntity entity);
	}
}
