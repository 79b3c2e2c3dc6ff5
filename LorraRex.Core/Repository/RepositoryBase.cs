using LorraRex.Core.Permissions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace LorraRex.Core.Repository
{
	/// <summary>
	/// Defines a basic implementation of IRepository base for repositories.
	/// </summary>
	/// <remarks>
	/// <para>The Repository pattern is a way of adding an abstraction to the persisting of entities 
	/// that would otherwise require data-store specific CRUD operations.  The idea is to provide 
	/// a repository for entities rather than direct access to a data store.</para>
	/// <para>The repository can be utilized in a context that focuses on the problem domain rather 
	/// than the data persistence implementation concerns.  This makes test driven development 
	/// easier and more effective, and allows developers to simulate the final integrated 
	/// operation of the application with data specificttyy to the problem domain.</para>
	/// </remarks>
	/// <typeparam name="TEntity">Entity type</typeparam>
	public abstract class RepositoryBase<TEntity> : IRepository<TEntity>
		where TEntity : class
	{
		/// <summary>
		/// Holds a reference to a permissions filter expression used with Lambda Expressions for use by descendants.
		/// </summary>
		protected Expression<Func<TEntity, Boolean>> accessPermissionFilterExpression;

		/// <summary>
		/// Returns an IQueryable representation of the repository.
		/// </summary>
		public abstract IQueryable<TEntity> Entities { get; }

		/// <summary>
		/// Returns an IEnumerable representation of the locally know entities of the repository.
		/// </summary>
		/// <remarks>
		/// This property has no meaning if the repository does not directly support local context.
		/// Only local entities are returned in the IEnumerable collection - no lookup on the database is made.
		/// </remarks>
		public abstract IEnumerable<TEntity> LocalEntities { get; }

		/// <summary>
		/// Expose the <see cref="Entities"/>, disregarding any permission restrictions.
		/// </summary>
		public abstract IQueryable<TEntity> EntitiesWithoutPermissions { get; }

		/// <summary>
		/// Find an item by its key, disregarding any permission restrictions.
		/// </summary>
		public abstract TEntity FindWithoutPermissions<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Create an empty new instance of the entity
		/// </summary>
		public abstract TEntity CreateNew();

		/// <summary>
		/// Create an empty new instance of the derived entity
		/// </summary>
		public abstract TDerived CreateNew<TDerived>() where TDerived : class, TEntity;

		/// <summary>
		/// Query if an entity is newly created and not yet persisted.
		/// </summary>
		public abstract bool IsNew(TEntity entity);

		/// <summary>
		/// Add a new entity to the repository but may not yet be persisted
		/// </summary>
		/// <param name="entity">entity to add</param>
		public abstract void Add(TEntity newEntity);

		/// <summary>
		/// Persist the changes to an entity in the repository
		/// </summary>
		/// <param name="entity">entity to modify</param>
		public abstract void Delete(TEntity entity);

		/// <summary>
		/// Persist the changes of deleting an item by its key
		/// </summary>
		public abstract void DeleteKey<TPrimaryKey>(TPrimaryKey primaryKey);

		/// <summary>
		/// Any changes made to the entity locally is discarded.  The entity is reloaded from datastore again.
		/// </summary>
		/// <param name="entity"></param>
		public abstract void Reload(TEntity entity);

		/// <summary>
		/// Tell EF to update the row attached to the entity, even if no fields changed.  Primarily used to update Last Modified dates.
		/// </summary>
		/// <param name="entity"></param>
		public abstract void Touch(TEntity entity);

		#region IRepository<TEntity> Members

		/// <summary>
		/// Consult the default user permissions provider
		/// and return all the <see cref="TEntity"/> instances for which the user has <see cref="PermissionsProvider.UserPermissions.Edit"/> permissions. 
		/// </summary>
		public virtual IQueryable<TEntity> UpdateableEntities
		{
			// The filter is applied to EntitiesWithoutPermissions, so any filtering Entities does
			// on its own is not part of this result.
			get
			{
				return ApplyPermissionsFilter(EntitiesWithoutPermissions);
			}
		}

		/// <summary>
		/// Find returns the match for the <paramref name="primaryKey"/> only if accessible under the current view permissions.
		/// </summary>
		public virtual TEntity Find<TPrimaryKey>(TPrimaryKey primaryKey)
		{
			// The lookup ignores permissions first, then the compiled filter is tested in memory
			// on the one entity found; null and a denied match both return default.
			var result = FindWithoutPermissions(primaryKey);
			if (result != null && AccessPermissionFilter.Invoke(result))
				return result;

			// No match, or no permission to match
			return default(TEntity);
		}


		/// <summary>
		/// Create a new instance of an entity and staged for addition to the collection.
		/// </summary>
		public virtual TEntity AddNew()
		{
			// A null from CreateNew is passed back as is and nothing is staged.
			TEntity entity = CreateNew();
			if (entity != null)
			{
				Add(entity);
			}
			return entity;
		}

		/// <summary>
		/// Create a new instance of an entity and staged for addition to the collection.
		/// </summary>
		public virtual TDerived AddNew<TDerived>() where TDerived : class, TEntity
		{
			// Same rule as the non-generic overload: a null from CreateNew is returned without
			// calling Add.
			TDerived entity = CreateNew<TDerived>();
			if (entity != null)
			{
				Add(entity);
			}
			return entity;
		}

		/// <summary>
		/// Add a range of new entities to the repository.
		/// </summary>
		/// <param name="entity"></param>
		public virtual void Add(IEnumerable<TEntity> newEntities)
		{
			// Items are added one by one through the abstract Add, so an exception partway leaves
			// the earlier items already staged.
			foreach (var entity in newEntities)
			{
				Add(entity);
			}
		}

		/// <summary>
		/// Delete a range of new entities from the repository.
		/// </summary>
		/// <param name="entity"></param>
		public virtual void Delete(IEnumerable<TEntity> entitiesToDelete)
		{
			// Items are deleted one by one; a failure partway leaves the earlier deletions already
			// made.
			foreach (var entity in entitiesToDelete)
			{
				Delete(entity);
			}
		}

		#endregion

		/// <summary>
		/// Initialize is virtual and runs here, before any derived constructor body, so an override
		/// must not depend on fields a derived constructor sets.
		/// </summary>
		protected RepositoryBase()
		{
			Initialize();
		}

		/// <summary>
		/// Initialize the basic semantics of the instance
		/// </summary>
		protected virtual void Initialize()
		{
			// Get the access permission where clause from the permission provider and remember it
			var filter = PermissionsProvider.GetAccessPermissionFilter<TEntity>();
			// A null filter means no restriction; the expression stays null and
			// ApplyPermissionsFilter returns the source unchanged.
			if (filter != null)
			{
				// The filter is read once per repository instance, for whichever user is current
				// at construction; later changes of user or role do not reach this instance.
				accessPermissionFilterExpression = filter.EntityFilterExpression;
			}
		}

		/// <summary>
		/// Holds the <see cref="accessPermissionFilterExpression"/> on a by default basis.
		/// </summary>
		protected Func<TEntity, Boolean> AccessPermissionFilter
		{
			get
			{
				// Compiled lazily and kept, since compiling an expression tree is costly; the
				// cached delegate follows the expression as it stood at first use.
				if (accessPermissionFilter == null)
				{
					if (accessPermissionFilterExpression != null)
					{
						accessPermissionFilter = accessPermissionFilterExpression.Compile();
					}
					else
					{
						// No restrictions
						accessPermissionFilter = (e) => true;
					}
				}
				return accessPermissionFilter;
			}
		}

		Func<TEntity, Boolean> accessPermissionFilter;

		/// <summary>
		/// Apply permissions rules on a queryable source and return sources matching user permissions.
		/// </summary>
		protected IQueryable<TEntity> ApplyPermissionsFilter(IQueryable<TEntity> entities)
		{
			// The expression itself is passed to Where so a query provider can translate it to the
			// data store instead of filtering in memory.
			if (accessPermissionFilterExpression != null)
			{
				return entities.Where(accessPermissionFilterExpression);
			}
			return entities;
		}
	}
}
