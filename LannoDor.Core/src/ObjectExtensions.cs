using MvvmCross;
using MvvmCross.Base;

namespace LannoDor.Core;

public static class ObjectExtensions
{
    /// <summary>
    /// Resolves the converter on every call, so IoC must be set up before any serialization.
    /// </summary>
    public static string Serialize<T>(this T source)
    {
        var jsonConverter = Mvx.IoCProvider.Resolve<IMvxJsonConverter>();
        return jsonConverter.SerializeObject(source);
    }

    /// <summary>
    /// Null or empty input yields default(T), for example null for classes and 0 for int, without
    /// calling the converter.
    /// </summary>
    public static T Deserialize<T>(this string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return default;
        }

        var jsonConverter = Mvx.IoCProvider.Resolve<IMvxJsonConverter>();
        return jsonConverter.DeserializeObject<T>(source);
    }

    /// <summary>
    /// In case they are both null, return true, if one is null return false
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="T2"></typeparam>
    /// <returns></returns>
    public static bool SafeEquals<T, T2>(this T first, T2 second)
    {
        // For value types first is never null, so comparison goes straight to Equals, which boxes
        // second.
        if (first == null && second == null)
        {
            return true;
        }
        if (first == null)
        {
            return false;
        }
        return first.Equals(second);
    }
}
