using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace LorraRex.Core.Support
{
	/// <summary>
	/// Member selectors of T, as built by ExpressionsCollectionBuilder.
	/// </summary>
	public interface IExpressionCollection<T> : IEnumerable<Expression<Func<T, object>>>
	{
	}
}
