/*
 * Treats a signature as valid only while its expiration lies at least expiringSoonDelay beyond the
 * current local time; with a 5-minute delay and 3 minutes left, it is invalid.
 */
using System;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Services.Entities
{
    public static class UserSharedAccessSignatureExtensions
    {
        public static bool IsValid(this SharedAccessSignature sas, TimeSpan expiringSoonDelay)
        {
            var now = DateTimeOffset.Now;
            if (sas.Expiration < now || sas.Expiration - now < expiringSoonDelay)
            {
                return false;
            }

            return true;
        }
    }
}
