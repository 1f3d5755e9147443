using System;

namespace SimpleHashing.Net
{
    /// <summary>
    /// Declares password hashing: compute a hash, optionally with an iteration count, verify a
    /// password against a hash string, and estimate a duration.
    /// </summary>
    public interface ISimpleHash
    {
        string Compute(string password);

        string Compute(string password, int iterations);

        bool Verify(string password, string passwordHashString);

        TimeSpan Estimate(string password, int iterations);
    }
}
