using System;
using System.Linq.Expressions;

namespace LorraRex.Core.Permissions
{
	/// <summary>
	/// Defines an access permission object that controls
	/// access to <see cref="IRepository{TSource}"/> instances of type <typeparamref name="TEntity"/>.
	/// </summary>
	/// <typeparam name="TEntity"></typeparam>
	public class EntityAccessPermissionFilterBase<TEntity> : IEntityAccessPermissionFilter<TEntity> where TEntity : class
	{
		/// <summary>
		/// Protected so subclasses can set or replace the predicate after construction; AlsoFilter
		/// reads whatever value it holds at call time.
		/// </summary>
		protected Expression<Func<TEntity, Boolean>> filterExpression;

		/// <summary>
		/// Combined linq filter to select only allowed TEntities
		/// </summary>
		public Expression<Func<TEntity, Boolean>> EntityFilterExpression
		{
			get { return filterExpression; }
		}

		/// <summary>
		/// Default is false.
		/// </summary>
		public virtual Boolean AllAccess
		{
			// False means the predicate limits access; a filter that reports true is dropped from
			// a user's set rather than combined.
			get { return false; }
		}

		/// <summary>
		/// Joins the other filter's predicate to the current one.
		/// </summary>
		/// <remarks>
		/// The predicates are joined through a logical AND operation.
		/// </remarks>
		public IEntityAccessPermissionFilter AlsoFilter(IEntityAccessPermissionFilter other)
		{
			// Only filters for the same entity type can be combined; a filter for another type, or
			// the all-access singleton, is rejected.
			var _other = other as IEntityAccessPermissionFilter<TEntity>;
			if(_other == null)
			{
				throw new ArgumentException("Other must implement IEntityAccessPermissionFilter<" + typeof(TEntity).Name + ">");
			}

			var permConst = new Support.AndPredicatesTogether<TEntity>(filterExpression, _other.EntityFilterExpression);
			// A new filter is returned; neither operand is changed, so role definitions stay
			// reusable across users.
			return new EntityAccessPermissionFilterBase<TEntity>(permConst.GetCombinedExpression());
		}

		/// <summary>
		/// For generic implementations.
		/// </summary>
		protected EntityAccessPermissionFilterBase(Expression<Func<TEntity, Boolean>> filterExpression)
		{
			this.filterExpression = filterExpression;
		}
	}
}
