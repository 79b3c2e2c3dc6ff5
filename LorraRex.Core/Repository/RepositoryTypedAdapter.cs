/*
 * Lets code that knows an entity's Type only at run time use a strongly typed IRepository<TEntity>
 * through the untyped IRepository interface. The static Create method builds the generic adapter
 * for entityType by reflection and passes the repository to its constructor. The constructor casts
 * the repository once and keeps it. Each member then forwards to that typed repository, casting
 * object arguments to TEntity on the way in and returning typed results as object, IQueryable or
 * IEnumerable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorraRex.Core.Repository
{
    public class RepositoryTypedAdapter
    {
        /// <summary>
        /// Creates a typed adapter of <see cref="IRepository{TEntity}"/> to a untyped <see cref="IRepository"/>.
        /// </summary>
        public static IRepository Create(object repository, Type entityType)
        {
            // If repository does not implement IRepository<entityType>, the constructor's cast
            // fails and Activator reports it wrapped in a TargetInvocationException.
            return (IRepository)Activator.CreateInstance(typeof(RepositoryTypedAdapter<>).MakeGenericType(entityType), repository);
        }
    }

    /// <summary>
    /// Generic <see cref="IRepository{TEntity}"/> to <see cref="IRepository"/> adapter.
    /// </summary>
    internal class RepositoryTypedAdapter<TEntity> : IRepository where TEntity : class
    {
        private IRepository<TEntity> typedRepository;  // Strongly typed repository

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RepositoryTypedAdapter(object repository)
        {
            // The cast happens here once, so a mismatched repository fails at creation rather than
            // on first use.
            this.typedRepository = (IRepository<TEntity>)repository;
        }

        #region IRepository Members

        public IQueryable Entities
        {
            get
            {
                return typedRepository.Entities; 
            }
        }

        public System.Collections.IEnumerable LocalEntities
        {
            get
            {
                return typedRepository.LocalEntities;
            }
        }

        public IQueryable EntitiesWithoutPermissions
        {
            get
            {
                return typedRepository.EntitiesWithoutPermissions;
            }
        }

        public IQueryable UpdateableEntities
        {
            get
            {
                return typedRepository.UpdateableEntities;
            }
        }

        public object Find<TPrimaryKey>(TPrimaryKey primaryKey)
        {
            return typedRepository.Find(primaryKey);
        }

        public object FindWithoutPermissions<TPrimaryKey>(TPrimaryKey primaryKey)
        {
            return typedRepository.FindWithoutPermissions(primaryKey);
        }

        public object CreateNew()
        {
            return typedRepository.CreateNew();
        }

        public bool IsNew(object entity)
        {
            // A null entity passes this cast unchanged, while an object of another type throws
            // InvalidCastException before the typed repository is called.
            return typedRepository.IsNew((TEntity)entity);
        }

        public object AddNew()
        {
            return typedRepository.AddNew();
        }

        public void Add(object newEntity)
        {
            typedRepository.Add((TEntity)newEntity);
        }

        /// <summary>
        /// Cast is lazy, so a wrong element throws only when the typed Add enumerates it, after
        /// earlier elements may already have been handed over.
        /// </summary>
        public void Add(System.Collections.IEnumerable newEntities)
        {
            // Each element is cast, so a plain ArrayList of entities works too.
            typedRepository.Add(newEntities.Cast<TEntity>());
        }

        public void Delete(object entity)
        {
            typedRepository.Delete((TEntity)entity);
        }

        public void DeleteKey<TPrimaryKey>(TPrimaryKey primaryKey)
        {
            typedRepository.DeleteKey(primaryKey);
        }

        public void Reload(object entity)
        {
            typedRepository.Reload((TEntity)entity);
        }
        #endregion
    }
}
