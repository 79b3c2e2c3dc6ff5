/*
 * Collects selector lambdas over T through chainable Add calls and enumerates them all as
 * Expression<Func<T, object>>. The list holds LambdaExpression, so selectors of any result type
 * fit. The conversion to object is redone each time the collection is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace LorraRex.Core.Support
{
    public class ExpressionsCollectionBuilder<T> : IExpressionCollection<T>, IEnumerable<Expression<Func<T, object>>>, IEnumerable
    {
        /// <summary>
        /// Typed as LambdaExpression so that Add&lt;TValue&gt; can store selectors whose result
        /// type is not object.
        /// </summary>
        protected List<LambdaExpression> expressions = new List<LambdaExpression>();
        public ExpressionsCollectionBuilder<T> Add(Expression<Func<T, object>>[] propertyExpressions)
        {
            // The array's lambdas are appended in order; a null array makes AddRange throw.
            this.expressions.AddRange(propertyExpressions);
            return this;
        }
        public ExpressionsCollectionBuilder<T> Add<TValue>(Expression<Func<T, TValue>> propertyExpression)
        {
            this.expressions.Add(propertyExpression);
            return this;
        }

        public IEnumerator<Expression<Func<T, object>>> GetEnumerator()
        {
            // A lambda added through Add<TValue> with TValue other than object is rebuilt with its
            // body converted to object, as the compiler writes such a selector.
            return this.expressions.Select(e => e as Expression<Func<T, object>> ?? Expression.Lambda<Func<T, object>>(Expression.Convert(e.Body, typeof(object)), e.Parameters)).GetEnumerator();
        }
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
