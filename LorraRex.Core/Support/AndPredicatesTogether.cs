/*
 * Joins predicate expressions over T into one lambda using short-circuit AND. The base
 * PredicatesCombiner takes the predicates and supplies GetExpression and
 * combinedParameterExpression, and this class picks AndAlso as the joining operator.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace LorraRex.Core.Support
{
	public class AndPredicatesTogether<T> : PredicatesCombiner
	{
		public AndPredicatesTogether(params Expression<Func<T, bool>>[] predicates)
			: base(predicates)
		{ }

		public AndPredicatesTogether(IEnumerable<Expression<Func<T, bool>>> predicates)
			: base(predicates)
		{ }

		public Expression<Func<T, bool>> GetCombinedExpression()
		{ 
			return Expression.Lambda<Func<T,bool>>(GetExpression(typeof(T)), combinedParameterExpression);
		}

		protected override BinaryExpression CombineExpressions(Expression currentCombination, Expression nextPredicate)
		{
			return Expression.AndAlso(currentCombination, nextPredicate);
		}
	}
}
