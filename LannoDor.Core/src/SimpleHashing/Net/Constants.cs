namespace SimpleHashing.Net
{
    /// <summary>
    /// Shared values for building and parsing hash strings in this helper.
    /// </summary>
    internal class Constants
    {
        /// <summary>
        /// Character splitter (not base 64 compliant)
        /// </summary>
        public const char Splitter = '$';

        /// <summary>
        /// Rfc2898DeriveBytes is the .NET PBKDF2 implementation.
        /// </summary>
        public const string Algorithm = "Rfc2898DeriveBytes";
    }
}
