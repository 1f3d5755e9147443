// Replaces MvvmCross for this project: reading a property name from a `() => Property` expression.
using System;
using System.Linq.Expressions;

namespace MvvmCross.Base
{
    public static class MvxPropertyNameExtensions
    {
        public static string GetPropertyNameFromExpression<T>(this object target, Expression<Func<T>> expression)
        {
            var body = expression.Body;
            // A value-type property reached through a boxing conversion: () => (object)IntProperty.
            if (body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
                body = unary.Operand;

            if (body is MemberExpression member)
                return member.Member.Name;

            throw new ArgumentException($"The expression must name a property, as in () => Property; got {expression}", nameof(expression));
        }
    }
}
