/*
 * Merges lambda predicates into one expression over a fresh parameter. GetExpression visits each
 * predicate's body, swapping its own parameter for the shared one, then folds the results with a
 * subclass's CombineExpressions. The two parameter fields are state shared between GetExpression
 * and VisitParameter, so substitution only happens during that loop. Each call creates a new
 * shared parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace LorraRex.Core.Support
{
    public abstract class PredicatesCombiner : ExpressionVisitor
    {
        protected ParameterExpression combinedParameterExpression;
        private ParameterExpression currentParameterExpression;
        private IEnumerable<LambdaExpression> predicates;
        protected abstract BinaryExpression CombineExpressions(Expression currentCombination, Expression nextPredicate);

        protected PredicatesCombiner(IEnumerable<LambdaExpression> predicates)
        {
            this.predicates = predicates;
        }

        protected Expression GetExpression(Type parameterType)
        {
            combinedParameterExpression = Expression.Parameter(parameterType, "a");
            Expression exp = null;
            // Folded as combine(accumulated, next), so the predicates keep their given order: for
            // p1,p2,p3 the result is (p1 op p2) op p3, and an earlier guard is evaluated first.
            foreach (var predicate in predicates)
            {
                // Only the first parameter is replaced; any others are left as they are.
                currentParameterExpression = predicate.Parameters[0];
                var rewrittenPredicate = this.Visit(predicate.Body);
                if (exp == null)
                {
                    exp = rewrittenPredicate;
                }
                else
                {
                    exp = CombineExpressions(exp, rewrittenPredicate);
                }
            }
            // Null when there are no predicates; a single predicate is returned rewritten but not
            // combined.
            return exp;
        }
        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Reference comparison: only the parameter of the predicate being visited is replaced.
            if (node == currentParameterExpression)
                return combinedParameterExpression;
            return base.VisitParameter(node);
        }
    }
}
