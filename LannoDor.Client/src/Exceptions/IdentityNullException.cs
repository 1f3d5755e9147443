namespace LannoDor.Client.Exceptions
{
    /// <summary>
    /// An id that must name an entity is missing (null or empty).
    /// </summary>
    public class IdentityNullException : Exception
    {
        public IdentityNullException(string message) : base(message)
        {
        }
    }
}
