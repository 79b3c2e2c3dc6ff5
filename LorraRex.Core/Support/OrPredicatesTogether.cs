/*
 * Joins predicates on T with short-circuit OrElse into one lambda whose single parameter is shared
 * by every rewritten body.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace LorraRex.Core.Support
{
    public class OrPredicatesTogether<T> : PredicatesCombiner
    {
        public OrPredicatesTogether(IEnumerable<Expression<Func<T, bool>>> predicates) : base(predicates)
        {

        }
        public System.Linq.Expressions.Expression<Func<T, bool>> GetCombinedExpression()
        {
            // GetExpression is evaluated first, so combinedParameterExpression is already set when
            // it is read as the lambda's parameter. With no predicates the body is null and
            // Expression.Lambda throws.
            return Expression.Lambda<Func<T, bool>>(this.GetExpression(typeof(T)), this.combinedParameterExpression);
        }
        protected override BinaryExpression CombineExpressions(Expression currentCombination, Expression nextPredicate)
        {
            return Expression.OrElse(currentCombination, nextPredicate);
        }
    }
}
