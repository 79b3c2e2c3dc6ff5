using System;
using System.Linq.Expressions;

namespace LorraRex.Core.Permissions
{
	/// <summary>
	/// Describes a filter to add to a query of type IQuerable&lt;TEntity&gt;
	/// </summary>
	public interface IEntityAccessPermissionFilter
	{
		/// <summary>
		/// When true, no filtering is applied.
		/// </summary>
		bool AllAccess { get; }
		/// <summary>
		/// Combines this filter with another and returns the result.
		/// </summary>
		IEntityAccessPermissionFilter AlsoFilter(IEntityAccessPermissionFilter other);
	}

	/// <summary>
	/// Describes a filter to add to a query of type IQuerable&lt;TEntity&gt;
	/// </summary>
	public interface IEntityAccessPermissionFilter<TEntity> : IEntityAccessPermissionFilter where TEntity : class
	{
		/// <summary>
		/// Applied to queries as a Where predicate.
		/// </summary>
		Expression<Func<TEntity, bool>> EntityFilterExpression { get; }
	}
}
