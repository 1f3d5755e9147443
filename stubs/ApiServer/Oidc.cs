// Stand-in for the backend's OpenID Connect authorization server: discovery, keys, authorize
// (a sign-in form checked against the seeded users), token (authorization code with PKCE, refresh
// token), user info and end session, with tokens it signs itself (RS256).
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.IdentityModel.Tokens;

namespace LannoDor.ApiServer;

public class Oidc
{
    public const string ClientId = "lannodor-app";
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    private readonly RsaSecurityKey _key;
    private readonly SigningCredentials _credentials;
    private readonly ConcurrentDictionary<string, AuthorizationCode> _codes = new();
    private readonly Users _users;

    public string Issuer { get; }

    public Oidc(string issuer, Users users)
    {
        Issuer = issuer.TrimEnd('/');
        _users = users;
        _key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        _credentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256);
    }

    public TokenValidationParameters ValidationParameters => new()
    {
        ValidIssuer = Issuer,
        ValidateAudience = false,
        IssuerSigningKey = _key,
        ValidateLifetime = true,
        ClockSkew = TimeSpan.FromMinutes(1),
    };

    private record AuthorizationCode(SeedUser User, string ClientId, string RedirectUri, string? Nonce, string? CodeChallenge, DateTime Expires);

    public void Map(WebApplication app, string basePath)
    {
        app.MapGet($"{basePath}/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer,
            ["authorization_endpoint"] = $"{Issuer}/connect/authorize",
            ["token_endpoint"] = $"{Issuer}/connect/token",
            ["userinfo_endpoint"] = $"{Issuer}/connect/userinfo",
            ["end_session_endpoint"] = $"{Issuer}/connect/endsession",
            ["jwks_uri"] = $"{Issuer}/.well-known/jwks",
            ["response_types_supported"] = new[] { "code" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            ["scopes_supported"] = new[] { "openid", "profile", "email", "offline_access", "api" },
            ["token_endpoint_auth_methods_supported"] = new[] { "none", "client_secret_post", "client_secret_basic" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            ["code_challenge_methods_supported"] = new[] { "S256", "plain" },
            ["claims_supported"] = new[] { "sub", "email", "name", "given_name", "family_name" },
        }));

        app.MapGet($"{basePath}/.well-known/jwks", () =>
        {
            var parameters = _key.Rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new
                    {
                        kty = "RSA", use = "sig", alg = "RS256", kid = _key.KeyId,
                        n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent),
                    }
                }
            });
        });

        // The browser shows a sign-in form; posting it with the right password sends the browser
        // back to the redirect URI with a code.
        app.MapGet($"{basePath}/connect/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            var hidden = string.Concat(q.Select(p =>
                $"<input type=\"hidden\" name=\"{HtmlEncoder.Default.Encode(p.Key)}\" value=\"{HtmlEncoder.Default.Encode(p.Value.ToString())}\"/>"));
            var html = $"<html><body><form method=\"post\">{hidden}" +
                       $"<input name=\"email\" value=\"{HtmlEncoder.Default.Encode(q["login_hint"].ToString())}\"/>" +
                       "<input name=\"password\" type=\"password\"/><button type=\"submit\">Sign in</button></form></body></html>";
            return Results.Content(html, "text/html");
        });

        app.MapPost($"{basePath}/connect/authorize", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string F(string name) => form[name].ToString();
            var redirectUri = F("redirect_uri");
            if (F("client_id") != ClientId || string.IsNullOrEmpty(redirectUri) || F("response_type") != "code")
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }
            var email = string.IsNullOrEmpty(F("email")) ? F("login_hint") : F("email");
            var user = _users.Check(email, F("password"));
            var separator = redirectUri.Contains('?') ? "&" : "?";
            if (user is null)
            {
                return Results.Redirect($"{redirectUri}{separator}error=access_denied&state={Uri.EscapeDataString(F("state"))}");
            }
            var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            _codes[code] = new AuthorizationCode(user, F("client_id"), redirectUri, F("nonce"), F("code_challenge"), DateTime.UtcNow.AddMinutes(5));
            return Results.Redirect($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(F("state"))}");
        });

        app.MapPost($"{basePath}/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string F(string name) => form[name].ToString();
            switch (F("grant_type"))
            {
                case "authorization_code":
                    if (!_codes.TryRemove(F("code"), out var code) || code.Expires < DateTime.UtcNow || code.RedirectUri != F("redirect_uri"))
                    {
                        return Results.BadRequest(new { error = "invalid_grant" });
                    }
                    if (!string.IsNullOrEmpty(code.CodeChallenge))
                    {
                        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(F("code_verifier"))));
                        if (challenge != code.CodeChallenge && F("code_verifier") != code.CodeChallenge)
                        {
                            return Results.BadRequest(new { error = "invalid_grant" });
                        }
                    }
                    return Results.Json(IssueTokens(code.User, code.ClientId, code.Nonce));
                case "refresh_token":
                    var principal = Validate(F("refresh_token"));
                    var user = principal?.FindFirst("token_use")?.Value == "refresh"
                        ? _users.Find(principal.FindFirst(JwtRegisteredClaimNames.Email)?.Value)
                        : null;
                    if (user is null)
                    {
                        return Results.BadRequest(new { error = "invalid_grant" });
                    }
                    return Results.Json(IssueTokens(user, F("client_id"), null));
                default:
                    return Results.BadRequest(new { error = "unsupported_grant_type" });
            }
        });

        app.MapGet($"{basePath}/connect/userinfo", (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            var principal = auth.StartsWith("Bearer ") ? Validate(auth["Bearer ".Length..]) : null;
            var user = _users.Find(principal?.FindFirst(JwtRegisteredClaimNames.Email)?.Value);
            if (user is null) return Results.Unauthorized();
            return Results.Json(new { sub = user.Id, email = user.Email, given_name = user.FirstName, family_name = user.LastName, name = $"{user.FirstName} {user.LastName}" });
        });

        app.MapGet($"{basePath}/connect/endsession", (HttpRequest request) =>
        {
            var redirect = request.Query["post_logout_redirect_uri"].ToString();
            if (string.IsNullOrEmpty(redirect)) return Results.Content("<html><body>Signed out</body></html>", "text/html");
            var state = request.Query["state"].ToString();
            return Results.Redirect(string.IsNullOrEmpty(state) ? redirect : $"{redirect}{(redirect.Contains('?') ? "&" : "?")}state={Uri.EscapeDataString(state)}");
        });
    }

    public ClaimsPrincipal? Validate(string token)
    {
        try
        {
            return new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, ValidationParameters, out _);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A token for the stats API, signed like the access tokens.</summary>
    public (string Token, DateTimeOffset Expires) StatsToken(SeedUser user)
    {
        var expires = DateTime.UtcNow.Add(AccessTokenLifetime);
        var jwt = new JwtSecurityToken(Issuer, "stats", new[]
        {
            new Claim(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new Claim(JwtRegisteredClaimNames.Email, user.Email),
        }, DateTime.UtcNow, expires, _credentials);
        return (new JwtSecurityTokenHandler().WriteToken(jwt), expires);
    }

    private object IssueTokens(SeedUser user, string clientId, string? nonce)
    {
        var now = DateTime.UtcNow;
        string Token(string audience, TimeSpan lifetime, params Claim[] extra)
        {
            var claims = new List<Claim>
            {
                new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
                new(JwtRegisteredClaimNames.Email, user.Email),
                new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N")),
            };
            claims.AddRange(extra);
            var jwt = new JwtSecurityToken(Issuer, audience, claims, now, now.Add(lifetime), _credentials);
            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }

        var idClaims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.GivenName, user.FirstName),
            new(JwtRegisteredClaimNames.FamilyName, user.LastName),
            new(JwtRegisteredClaimNames.Iat, new DateTimeOffset(now).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
        };
        if (!string.IsNullOrEmpty(nonce)) idClaims.Add(new Claim(JwtRegisteredClaimNames.Nonce, nonce));

        return new Dictionary<string, object>
        {
            ["access_token"] = Token("api", AccessTokenLifetime, new Claim("scope", "openid profile email offline_access api")),
            ["id_token"] = Token(string.IsNullOrEmpty(clientId) ? ClientId : clientId, AccessTokenLifetime, idClaims.ToArray()),
            ["refresh_token"] = Token(Issuer, RefreshTokenLifetime, new Claim("token_use", "refresh")),
            ["token_type"] = "Bearer",
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
        };
    }
}
