using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LorraRex.Core.Repository
{
	/// <summary>
	/// Information and methods by which application code can interact with a database entity type.
	/// </summary>
	public interface IRepository
	{
		/// <summary>
		/// The entities in this database that this repository represents.
		/// </summary>
		IQueryable Entities { get; }

		/// <summary>
		/// The locally loaded versions of the entities this repository represents, if available.
		/// </summary>
		IEnumerable LocalEntities { get; }

		/// <summary>
		/// Entities that can be updated by the current user.
		/// </summary>
		IQueryable UpdateableEntities { get; }

		/// <summary>
		/// The entities in this database that this repository represents.
		/// This does not account for security permissions.
		/// </summary>
		IQueryable EntitiesWithoutPermissions { get; }

		/// <summary>
		/// Retrieve the entity with the specified primary key.
		/// </summary>
		object Find<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Retrieve the entity with the specified primary key without performing any permission checks.
		/// </summary>
		object FindWithoutPermissions<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Create a new but partially initialized entity, i.e. that will only be stored if passed
		/// to Add[New] or another entity.
		/// </summary>
		object CreateNew();

		/// <summary>
		/// True when the entity has not yet been stored.
		/// </summary>
		bool IsNew(object entity);

		/// <summary>
		/// Creates a new, fully initialized entity and stores it in the database.
		/// </summary>
		object AddNew();

		/// <summary>
		/// Stores the entity in the database.
		/// </summary>
		void Add(object newEntity);

		/// <summary>
		/// Stores a set of entities in the database.
		/// </summary>
		void Add(IEnumerable newEntities);

		/// <summary>
		/// Deletes the given entity from the database.
		/// </summary>
		void Delete(object entity);

		/// <summary>
		/// Deletes the entity with the given primary key from the database.
		/// </summary>
		void DeleteKey<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Marks the entity as uninitialized, forcing it to be reloaded from the database upon its
		/// next read.
		/// </summary>
		void Reload(object entity);
	}
}
