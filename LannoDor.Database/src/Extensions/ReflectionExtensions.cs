/*
 * Reads sqlite-net mapping metadata through reflection: table and column names, the primary key
 * property and attributes. Repository uses GetPrimaryKey with GetColumnName to build its delete
 * statements, and GetTableName for their table name. Only properties with a public instance getter
 * and setter take part in property searches.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Database.Extensions
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Returns the first attribute of type T, inherited ones included, or null when there is
        /// none.
        /// </summary>
        public static T GetAttribute<T>(this Type type) where T : Attribute
        {
            T result = default(T);
            T[] attributes = (T[])type.GetTypeInfo().GetCustomAttributes(typeof(T), true);
            if (attributes.Length > 0)
            {
                result = attributes[0];
            }

            return result;
        }

        /// <summary>
        /// Same lookup as the type overload, on a property, also searching inherited attributes.
        /// </summary>
        public static T GetAttribute<T>(this PropertyInfo property) where T : Attribute
        {
            T result = default(T);
            T[] attributes = (T[])property.GetCustomAttributes(typeof(T), true);
            if (attributes.Length > 0)
            {
                result = attributes[0];
            }

            return result;
        }

        public static object GetDefault(this Type type)
        {
            // For value types Activator gives the boxed zero value (0 for int, Guid.Empty for
            // Guid); reference types get null.
            return type.GetTypeInfo().IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Only works for a direct member access, which may be wrapped in a conversion, such as a
        /// boxed value type property.
        /// </summary>
        public static PropertyInfo GetProperty<T>(Expression<Func<T, object>> expression)
        {
            Type type = typeof(T);
            // A value-type property such as x => x.Id of type Guid arrives wrapped in a Convert
            // UnaryExpression, so the member is read from its Operand.
            MemberExpression member = (expression.Body as MemberExpression) ?? ((expression.Body as UnaryExpression)?.Operand as MemberExpression);
            string name = member.Member.Name;
            // The property is looked up by name on T, so it is found on T even when the
            // expression's member came from a base type.
            return type.GetRuntimeProperty(name);
        }

        public static PropertyInfo GetPrimaryKey(this Type type)
        {
            // The first public read-write property marked PrimaryKey, or null when T has none.
            return type.GetRuntimeProperties().Where(property => property.IsPublicInstance() && property.GetAttribute<PrimaryKeyAttribute>() != null).FirstOrDefault();
        }

        /// <summary>
        /// Returns the property carrying attribute T, not the attribute itself.
        /// </summary>
        public static PropertyInfo GetCustomAttribute<T> (this Type type) where T: Attribute
        {
            return type.GetRuntimeProperties().Where(property => property.IsPublicInstance() && property.GetAttribute<T>() != null).FirstOrDefault();
        }

        public static string GetTableName(this Type type)
        {
            string result = type.Name;
            TableAttribute displayAttribute = GetAttribute<TableAttribute>(type);
            // A Table attribute with a null Name falls back to the CLR type name.
            if (displayAttribute?.Name != null)
            {
                result = displayAttribute.Name;
            }

            return result;
        }

        public static string GetColumnName(this PropertyInfo property)
        {
            string result = property.Name;
            ColumnAttribute displayAttribute = GetAttribute<ColumnAttribute>(property);
            // As with table names, a missing Column name keeps the property name.
            if (displayAttribute?.Name != null)
            {
                result = displayAttribute.Name;
            }

            return result;
        }

        private static bool IsPublicInstance(this PropertyInfo propertyInfo)
        {
            // Both accessors must exist, be public and not be static, so get-only properties such
            // as User.FullName never match.
            return propertyInfo != null && propertyInfo.GetMethod != null && !propertyInfo.GetMethod.IsStatic && propertyInfo.GetMethod.IsPublic && propertyInfo.SetMethod != null && !propertyInfo.SetMethod.IsStatic && propertyInfo.SetMethod.IsPublic;
        }
    }
}
