using System;
using System.Linq.Expressions;
using System.Reflection;

namespace LorraRex.Core.Support.Extensions
{
	public static class ReflectionExtensions
	{
		/// <summary>
		/// The property the lambda's body selects (x => x.Name); null when it selects no property.
		/// </summary>
		public static PropertyInfo ToPropertyInfo<T, TMember>(this Expression<Func<T, TMember>> expression)
		{
			var body = expression.Body;
			// A value-typed member boxed to object arrives wrapped in a conversion.
			if (body is UnaryExpression unary && body.NodeType == ExpressionType.Convert)
			{
				body = unary.Operand;
			}
			return (body as MemberExpression)?.Member as PropertyInfo;
		}

		public static TDelegate CreateDelegate<TDelegate>(this MethodInfo method) where TDelegate : class
		{
			return (TDelegate)(object)method.CreateDelegate(typeof(TDelegate));
		}
	}
}
