/*
 * Reads claims from a JWT that may be null. Every helper treats a null token as having no claims,
 * emails come from the standard email claim or else the "upn" claim, and expiry is judged from the
 * exp claim.
 */
#region Using Directives

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using IdentityModel;
using Microsoft.IdentityModel.Tokens;

#endregion

namespace LannoDor.Core.Extensions
{
    public static class JwtExtensions
    {
        /// <summary>
        /// Returns the first claim whose type equals the given name exactly, using case-sensitive
        /// string equality.
        /// </summary>
        public static Claim? GetClaim(this JwtSecurityToken? jwt, string claim)
        {
            return jwt?.Claims.FirstOrDefault(x => x.Type == claim);
        }

        public static bool HasClaim(this JwtSecurityToken? jwt, string claim)
        {
            return jwt?.GetClaim(claim) != null;
        }

        public static bool HasEmail(this JwtSecurityToken? jwt)
        {
            // True when either claim is present, which matches the two sources GetEmail falls back
            // between.
            return jwt?.GetClaim(JwtClaimTypes.Email) != null ||
                   jwt?.GetClaim(JwtClaimTypesExt.Upn) != null;
        }

        public static string? GetEmail(this JwtSecurityToken? jwt)
        {
            // When both claims exist, the email claim wins over upn.
            return jwt?.Claims.FirstOrDefault(x => x.Type == JwtClaimTypes.Email)?.Value ??
                   jwt?.Claims.FirstOrDefault(x => x.Type == JwtClaimTypesExt.Upn)?.Value;
        }

        /// <summary>
        /// A missing exp claim or a non-numeric one counts as expired. exp is read as Unix seconds,
        /// converted to local time and compared with the current local time.
        /// </summary>
        public static bool IsExpired(this JwtSecurityToken? jwt)
        {
            var exp = jwt?.GetClaim(JwtClaimTypes.Expiration);

            if (exp is null)
            {
                return true;
            }

            if (long.TryParse(exp.Value, out var time))
            {
                return DateTime.Now > DateTimeOffset.FromUnixTimeSeconds(time).ToLocalTime();
            }

            return true;
        }

        /// <summary>
        /// Holds the "upn" claim name used as the fallback email source.
        /// </summary>
        private static class JwtClaimTypesExt
        {
            public const string Upn = "upn";
        }
    }
}
