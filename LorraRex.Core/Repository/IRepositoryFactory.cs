/*
 * Maps entity types to database types, obtains a database object by type, and builds typed
 * repositories over a given database object; AvailableDBsChanged signals that the set of databases
 * changed.
 */
using System;
using System.Linq.Expressions;
using System.Security.Principal;
using LorraRex.Core.EntityChangeTracking;
using LorraRex.Core.Operations;

namespace LorraRex.Core.Repository
{
	/// <summary>
	/// Creates IRepository instances to allow basic operations. 
	/// </summary>
	public interface IRepositoryFactory
	{
		Type GetEntityDBType(Type entityType);
		object GetDB(Type dbType);
		void AvailableDBsChanged();
		IRepository<TEntity> GetRepository<TEntity>(object db) where TEntity : class;
	}
}
