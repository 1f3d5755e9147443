namespace LannoDor.Client
{
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// The sequence itself, or an empty one for null, so callers can enumerate an optional
        /// collection without a null check.
        /// </summary>
        public static IEnumerable<T> Safe<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();
    }
}
