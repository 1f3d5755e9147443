namespace LannoDor.Core.Navigation;

/// <summary>
/// Contains the result to be returned by navigation Completer.
/// </summary>
/// <typeparam name="T"></typeparam>
public class NavigationResult<T>
{
    /// <summary>
    /// Gets or sets the Result.
    /// </summary>
    public T Result { get; set; }
}
