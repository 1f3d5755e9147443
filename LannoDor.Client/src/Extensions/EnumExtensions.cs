namespace LannoDor.Client.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The flags set in both values.
        /// </summary>
        public static T IntersectFlags<T>(this T value, T other) where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), Convert.ToInt64(value) & Convert.ToInt64(other));
        }
    }
}
