/*
 * Translates the body of a predicate lambda into SQL WHERE text by walking the expression tree
 * recursively. Members read directly off the lambda parameter become quoted column names found
 * through sqlite-net's TableMapping. Anything that does not touch the row is evaluated here and
 * becomes a "?" appended to the caller's args list. Several steps rewrite or remove the last
 * appended argument, so they depend on args order matching placeholder order. Operators and
 * methods the switches do not recognise throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SQLite;

namespace LannoDor.Database.Builders
{
    /// <summary>
    /// Turns a predicate on T into the text of a SQL WHERE clause over T's table; every value is
    /// a "?" placeholder whose value is appended to the argument list in placeholder order.
    /// </summary>
    public class ExpressionSqlQueryBuilder<T>
    {
        /// <summary>
        /// Built once per builder from T's attributes. It maps property names to the column names
        /// used when a member of the parameter is compiled.
        /// </summary>
        public TableMapping TableMapping { get; } = new TableMapping(typeof(T));

        /// <summary>
        /// args is owned by the caller and only appended to, so the same list must go with
        /// CommandText to the query. Example: x =&gt; x.Age &gt; limit, with limit = 3 and a column
        /// named Age, gives "(\"Age\" &gt; ?)" and args [3].
        /// </summary>
        public CompileResult CompileExpression(Expression<Func<T, bool>> predicate, List<object> args)
        {
            return Compile(predicate.Body, args);
        }

        private CompileResult Compile(Expression expression, List<object> args)
        {
            // Only NOT and conversion unary nodes are handled as such. Any other unary node falls
            // to default and is evaluated as a whole.
            switch (expression)
            {
                case BinaryExpression binary:
                    return CompileBinary(binary, args);

                case UnaryExpression unary when unary.NodeType == ExpressionType.Not:
                    CompileResult operand = Compile(unary.Operand, args);
                    return new CompileResult { CommandText = "NOT(" + operand.CommandText + ")" };

                case UnaryExpression unary when unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked:
                    CompileResult converted = Compile(unary.Operand, args);
                    // The cast is applied only when the operand became a single bound value; for a
                    // column the cast is dropped and the column text is kept. That value was the
                    // last one appended, so args[Count - 1] is it. Example: an int 5 cast to long
                    // becomes 5L in both places.
                    if (converted.Value != null && converted.CommandText == "?")
                    {
                        // The converted value replaces the one already bound.
                        object value = ConvertTo(converted.Value, unary.Type);
                        args[args.Count - 1] = value;
                        converted.Value = value;
                    }
                    return converted;

                case MethodCallExpression call:
                    return CompileCall(call, args);

                // Only one-level members such as x.Name count as columns.
                case MemberExpression member when IsParameterMember(member):
                    TableMapping.Column column = TableMapping.FindColumnWithPropertyName(member.Member.Name)
                        ?? throw new NotSupportedException($"{member.Member.Name} is not a column of {TableMapping.TableName}");
                    // Double quotes are SQL identifier quoting, so reserved words used as column
                    // names still work.
                    return new CompileResult { CommandText = "\"" + column.Name + "\"" };

                default:
                    // Constants, captured variables and computed expressions without the row all
                    // become one bound value.
                    return Parameter(Evaluate(expression), args);
            }
        }

        private CompileResult CompileBinary(BinaryExpression binary, List<object> args)
        {
            // Comparisons with null become IS NULL / IS NOT NULL, which "= ?" with a null value
            // would never match.
            if (binary.NodeType == ExpressionType.Equal || binary.NodeType == ExpressionType.NotEqual)
            {
                // This catches literal nulls before compiling, so no argument is added.
                // IsNullConstant looks through Convert, so x.Count == null on a nullable int is
                // caught too.
                Expression other = IsNullConstant(binary.Right) ? binary.Left : IsNullConstant(binary.Left) ? binary.Right : null;
                if (other != null)
                {
                    CompileResult side = Compile(other, args);
                    return new CompileResult { CommandText = "(" + side.CommandText + (binary.NodeType == ExpressionType.Equal ? " IS NULL)" : " IS NOT NULL)") };
                }
            }

            // Left is compiled before right so that appended arguments follow the order of the
            // placeholders in the text.
            CompileResult left = Compile(binary.Left, args);
            CompileResult right = Compile(binary.Right, args);
            string text;
            if (binary.NodeType == ExpressionType.Equal && right.CommandText == "?" && right.Value == null)
            {
                // The null just bound for the right side is the last argument. Removing it keeps
                // the placeholder count equal to args.Count once the "?" leaves the text.
                args.RemoveAt(args.Count - 1);
                text = "(" + left.CommandText + " IS NULL)";
            }
            else if (binary.NodeType == ExpressionType.NotEqual && right.CommandText == "?" && right.Value == null)
            {
                args.RemoveAt(args.Count - 1);
                text = "(" + left.CommandText + " IS NOT NULL)";
            }
            else
            {
                // Every binary node is wrapped in parentheses, so the tree's grouping survives.
                // Example: x.A == 1 && x.B != "b" gives "((\"A\" = ?) AND (\"B\" != ?))" with args
                // [1, "b"].
                text = "(" + left.CommandText + " " + GetSqlOperator(binary.NodeType) + " " + right.CommandText + ")";
            }

            return new CompileResult { CommandText = text };
        }

        private CompileResult CompileCall(MethodCallExpression call, List<object> args)
        {
            // A call that does not touch the row is a value computed here.
            if (!ReferencesParameter(call))
            {
                // Example: DateTime.Now.AddDays(-1) is computed once here and bound as one value.
                return Parameter(Evaluate(call), args);
            }

            string name = call.Method.Name;
            if (name == "Contains")
            {
                // list.Contains(x.Column) or Enumerable.Contains(list, x.Column): an IN list.
                Expression collection = call.Object ?? call.Arguments[0];
                // For list.Contains(x) the list is call.Object; for the static
                // Enumerable.Contains(list, x) it is the first argument.
                Expression item = call.Object != null ? call.Arguments[0] : call.Arguments[1];
                // A string collection is left to the LIKE branch below, because string.Contains is
                // a substring test.
                if (collection.Type != typeof(string) && !ReferencesParameter(collection))
                {
                    CompileResult column = Compile(item, args);
                    // A null collection is treated as empty, so it yields "(0)".
                    IEnumerable values = (IEnumerable)Evaluate(collection) ?? Array.Empty<object>();
                    List<string> placeholders = new List<string>();
                    // Example: ids [4, 7] give "(\"Id\" IN (?,?))" and append 4 then 7.
                    foreach (object value in values)
                    {
                        args.Add(value);
                        placeholders.Add("?");
                    }

                    // An empty list matches no row.
                    return new CompileResult
                    {
                        CommandText = placeholders.Count == 0 ? "(0)" : "(" + column.CommandText + " IN (" + string.Join(",", placeholders) + "))"
                    };
                }

                // x.Column.Contains(text): a LIKE pattern.
                CompileResult target = Compile(call.Object, args);
                // The pattern is assembled in SQL with ||, so the bound text itself carries no %
                // signs.
                CompileResult part = Compile(call.Arguments[0], args);
                return new CompileResult { CommandText = "(" + target.CommandText + " LIKE ('%' || " + part.CommandText + " || '%'))" };
            }

            // Equals with one argument maps to plain "=".
            if (call.Object != null && call.Arguments.Count == 1 && (name == "StartsWith" || name == "EndsWith" || name == "Equals"))
            {
                CompileResult target = Compile(call.Object, args);
                CompileResult part = Compile(call.Arguments[0], args);
                string text = name == "StartsWith"
                    ? "(" + target.CommandText + " LIKE (" + part.CommandText + " || '%'))"
                    : name == "EndsWith"
                        ? "(" + target.CommandText + " LIKE ('%' || " + part.CommandText + "))"
                        : "(" + target.CommandText + " = " + part.CommandText + ")";
                return new CompileResult { CommandText = text };
            }

            // These map to SQLite's lower() and upper() functions on the compiled target.
            if (call.Object != null && call.Arguments.Count == 0 && (name == "ToLower" || name == "ToUpper"))
            {
                CompileResult target = Compile(call.Object, args);
                return new CompileResult { CommandText = (name == "ToLower" ? "lower(" : "upper(") + target.CommandText + ")" };
            }

            // Any other method that references the row cannot be translated.
            throw new NotSupportedException($"{name} cannot be turned into SQL");
        }

        /// <summary>
        /// Value is kept alongside "?" so the conversion and null branches can inspect the value
        /// just bound.
        /// </summary>
        private static CompileResult Parameter(object value, List<object> args)
        {
            args.Add(value);
            return new CompileResult { CommandText = "?", Value = value };
        }

        private static bool IsParameterMember(MemberExpression member)
        {
            // A static member has no Expression, so it is never a column.
            return member.Expression != null && member.Expression.NodeType == ExpressionType.Parameter;
        }

        private static bool IsNullConstant(Expression expression)
        {
            // The compiler wraps null in Convert when comparing it with a nullable value type, so
            // these wrappers are stripped first.
            while (expression is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
            {
                expression = unary.Operand;
            }

            return expression is ConstantExpression constant && constant.Value == null;
        }

        private static bool ReferencesParameter(Expression expression)
        {
            // The visitor walks the whole subtree. A nested lambda's own parameter also counts as
            // found.
            ParameterFinder finder = new ParameterFinder();
            finder.Visit(expression);
            return finder.Found;
        }

        /// <summary>
        /// Constants and field or property chains, which is how captured variables appear, are read
        /// by reflection without compiling.
        /// </summary>
        private static object Evaluate(Expression expression)
        {
            if (expression is ConstantExpression constant)
            {
                return constant.Value;
            }

            if (expression is MemberExpression member)
            {
                // A static member has no owner expression, so null is passed to GetValue.
                object owner = member.Expression == null ? null : Evaluate(member.Expression);
                switch (member.Member)
                {
                    case FieldInfo field:
                        return field.GetValue(owner);
                    case PropertyInfo property:
                        return property.GetValue(owner);
                }
            }

            // Every other shape is compiled into a delegate and invoked, which costs more than the
            // reflection paths above.
            return Expression.Lambda(expression).Compile().DynamicInvoke();
        }

        private static object ConvertTo(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            // Nullable targets are unwrapped first. Enum values and enum targets, object targets,
            // and values already of the target type are returned unchanged.
            if (target.IsEnum || value.GetType().IsEnum || target == typeof(object) || target.IsInstanceOfType(value))
            {
                return value;
            }

            // Example: int 5 to long gives 5L. A value outside the target's range makes
            // Convert.ChangeType throw OverflowException.
            return value is IConvertible ? Convert.ChangeType(value, target) : value;
        }

        private static string GetSqlOperator(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.Equal: return "=";
                case ExpressionType.NotEqual: return "!=";
                case ExpressionType.GreaterThan: return ">";
                case ExpressionType.GreaterThanOrEqual: return ">=";
                case ExpressionType.LessThan: return "<";
                case ExpressionType.LessThanOrEqual: return "<=";
                // The bitwise & and | on bools are mapped the same as && and ||.
                case ExpressionType.AndAlso:
                case ExpressionType.And: return "AND";
                case ExpressionType.OrElse:
                case ExpressionType.Or: return "OR";
                case ExpressionType.Add: return "+";
                case ExpressionType.Subtract: return "-";
                case ExpressionType.Multiply: return "*";
                case ExpressionType.Divide: return "/";
                case ExpressionType.Modulo: return "%";
                default: throw new NotSupportedException($"{type} cannot be turned into SQL");
            }
        }

        private class ParameterFinder : ExpressionVisitor
        {
            /// <summary>
            /// Found never resets, and a new finder is made for each check.
            /// </summary>
            public bool Found { get; private set; }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }
    }
}
