// Stand-in for the backend's sign-in and account routes: AuthorizationServerServiceClient,
// CookiesAuthenticationServiceClient, AccountServiceClient and OrganizationServiceClient.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    public static readonly Guid CookieServerId = Guid.Parse("6d1c7b52-5d0e-4f37-9b8e-2f0a1c3e4b51");
    public static readonly Guid OidcServerId = Guid.Parse("0b6f3e2a-8c4d-4a1b-a7e5-3d9c2b1f6e70");

    /// <summary>The authorization server that the user's sign-in kind names, as AuthorizationServer carries it.</summary>
    private static JsonObject AuthorizationServer(SeedUser user, Oidc oidc)
    {
        if (!string.Equals(user.SignIn, "oidc", StringComparison.OrdinalIgnoreCase))
        {
            return new JsonObject
            {
                ["Id"] = CookieServerId,
                ["Name"] = "LannoDor",
                ["UsesCookies"] = true,
                ["Apps"] = new JsonArray(),
            };
        }
        return new JsonObject
        {
            ["Id"] = OidcServerId,
            ["Name"] = "LannoDor SSO",
            ["UsesCookies"] = false,
            ["Authority"] = oidc.Issuer,
            ["Scopes"] = "openid profile email offline_access api",
            ["ResourceScheme"] = 0,
            ["SessionTimeout"] = 0,
            ["Apps"] = new JsonArray(new JsonObject
            {
                ["Id"] = Guid.Parse("9a3e5c1d-2b4f-4e6a-8c7d-1f0e2d3c4b5a"),
                ["AuthorizationServerId"] = OidcServerId,
                ["ClientId"] = Oidc.ClientId,
                ["RequireAccessTokenHash"] = false,
                ["SupportsLogout"] = true,
            }),
        };
    }

    /// <summary>The account of a user, as Account carries it; what the user changed is kept in the "accounts" collection.</summary>
    internal static JsonObject Account(Store store, Blobs blobs, SeedUser user)
    {
        var account = new JsonObject
        {
            ["Id"] = user.Id,
            ["Email"] = user.Email,
            ["EmailConfirmed"] = true,
            ["FirstName"] = user.FirstName,
            ["LastName"] = user.LastName,
            ["PreferredLanguage"] = user.PreferredLanguage,
            ["TimezoneId"] = Guid.Empty,
            ["OrganizationId"] = Store.Get(store.Seed.Organization, "Id"),
            ["OrganizationName"] = Store.Get(store.Seed.Organization, "Name"),
            ["StorageUrl"] = blobs.StorageUri.ToString(),
            ["Trial"] = null,
            ["TrialExpiration"] = null,
            ["DocumentNavigationVisible"] = true,
            ["NewMarkupsArePublic"] = false,
            ["NewLayersArePublic"] = false,
        };
        var stored = store.Find("accounts", user.Id.ToString());
        if (stored is not null)
        {
            foreach (var (key, value) in stored)
            {
                if (key is "Id" or "Email" or "RowVersion" or "IsActive" || value is null) continue;
                account[key] = value?.DeepClone();
            }
        }
        return account;
    }

    internal static JsonObject NoLicensedModules() => new()
    {
        ["DailyReport"] = false, ["Workflow"] = false, ["CustomForms"] = false, ["Scheduler"] = false, ["ChatWithPlans"] = false,
        ["OrganizationDailyReport"] = false, ["OrganizationWorkflow"] = false, ["OrganizationCustomForms"] = false, ["OrganizationScheduler"] = false,
    };

    private static void MapAuthentication(WebApplication app)
    {
        // AuthorizationServerServiceClient.GetAuthorizationServers: an unknown email gets none.
        app.MapGet("authorization-servers", (string? email, Users users, Oidc oidc) =>
        {
            var user = users.Find(email);
            return Json(user is null ? new JsonArray() : new JsonArray(AuthorizationServer(user, oidc)));
        });

        // CookiesAuthenticationServiceClient.SignIn: the email and password checked against the seed.
        app.MapPost("auth/signin", async (HttpContext context, Users users, Store store, Blobs blobs) =>
        {
            var body = await Body(context.Request);
            var user = users.Check(Store.Get(body, "Email"), Store.Get(body, "Password"));
            if (user is null)
            {
                return Error(401, "Invalid email or password.");
            }
            await SignInWithCookie(context, user);
            return Json(Account(store, blobs, user));
        });

        app.MapPost("auth/sign-out", async (HttpContext context) =>
        {
            await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Ok();
        });

        // A reset mail would go out here; the stand-in sends none and only answers.
        app.MapPost("auth/forgotten-password", () => Results.Ok());

        app.MapPost("auth/change-password", async (HttpContext context, Users users) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            var body = await Body(context.Request);
            if (Store.Get(body, "CurrentPassword") != user.Password)
            {
                return Error(400, "The current password is wrong.");
            }
            users.SetPassword(user, Store.Get(body, "NewPassword") ?? "");
            return Results.Ok();
        }).RequireAuthorization();
    }

    private static void MapAccount(WebApplication app)
    {
        app.MapGet("account", (HttpContext context, Store store, Blobs blobs) =>
        {
            var user = CurrentUser(context);
            return user is null ? Results.Unauthorized() : Json(Account(store, blobs, user));
        }).RequireAuthorization();

        // AccountServiceClient.CreateAccount: the new user signs in with cookies.
        app.MapPost("account", async (HttpContext context, Users users, Store store, Blobs blobs) =>
        {
            var body = await Body(context.Request);
            var email = Store.Get(body, "Email") ?? "";
            if (users.Find(email) is not null)
            {
                return Results.Json(new JsonObject
                {
                    ["message"] = "An account with this email already exists.",
                    ["fieldErrors"] = new JsonObject { ["50001"] = new JsonArray("An account with this email already exists.") },
                }, (System.Text.Json.JsonSerializerOptions?)null, statusCode: 400);
            }
            var user = users.Add(new SeedUser
            {
                Email = email,
                Password = Store.Get(body, "Password") ?? "",
                FirstName = Store.Get(body, "FirstName") ?? "",
                LastName = Store.Get(body, "LastName") ?? "",
                PreferredLanguage = Store.Get(body, "PreferredLanguage") ?? "en",
                SignIn = "cookies",
            });
            return Results.Ok();
        });

        app.MapPut("account", async (HttpContext context, Store store, Blobs blobs) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            var body = await Body(context.Request);
            user.FirstName = Store.Get(body, "FirstName") ?? user.FirstName;
            user.LastName = Store.Get(body, "LastName") ?? user.LastName;
            user.PreferredLanguage = Store.Get(body, "PreferredLanguage") ?? user.PreferredLanguage;
            var changes = new JsonObject { ["Id"] = user.Id, ["TimezoneId"] = body["TimezoneId"]?.DeepClone() };
            store.Put("accounts", changes);
            return Json(Account(store, blobs, user));
        }).RequireAuthorization();

        app.MapPut("account/settings", async (HttpContext context, Store store, Blobs blobs) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            var body = await Body(context.Request);
            body["Id"] = user.Id;
            // UpdateAccountSettingsRequest names the account's NewMarkupsArePublic DefaultLayerIsPublic.
            body["NewMarkupsArePublic"] = body["DefaultLayerIsPublic"]?.DeepClone();
            body.Remove("DefaultLayerIsPublic");
            store.Put("accounts", body);
            return Json(Account(store, blobs, user));
        }).RequireAuthorization();

        app.MapDelete("account", async (HttpContext context, Users users) =>
        {
            var user = CurrentUser(context);
            if (user is null) return Results.Unauthorized();
            users.Remove(user);
            await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.Ok();
        }).RequireAuthorization();

        // OrganizationServiceClient.GetOrganizations: the seeded organization, no trial.
        app.MapGet("organizations", (Store store) =>
        {
            var organization = store.Seed.Organization.DeepClone().AsObject();
            organization["IsTrial"] = false;
            return Json(new JsonArray(organization));
        }).RequireAuthorization();

        // OrganizationServiceClient.GetPaymentUsed: nothing was ever paid.
        app.MapGet("organizations/payment", () => Json(0)).RequireAuthorization();

        // OrganizationServiceClient.GetLicensedModules: the stand-in grants no licensed module.
        app.MapGet("organization/{organizationId:guid}/licensed-modules", () => Json(NoLicensedModules())).RequireAuthorization();
    }
}
