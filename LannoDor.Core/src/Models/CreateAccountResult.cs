namespace LannoDor.Core.Models
{
    /// <summary>
    /// The answer to a sign-up: whether the account was created, and the server's error codes
    /// for the fields it refused.
    /// </summary>
    public class CreateAccountResult
    {
        public bool IsSuccessful { get; set; }

        public string[] ErrorCodes { get; set; }
    }
}
