// Stand-in for the backend's REST routes: the ones the project's own client classes call
// (LannoDor.Client), answered from the in-memory Store. Each group below names the client it
// serves.
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    private const int SyncPageSize = 500;

    public static void Map(WebApplication app, Uri baseUrl)
    {
        MapAuthentication(app);
        MapAccount(app);
        MapProjects(app);
        MapModules(app);
        MapIssues(app);
        MapResources(app);
        MapDocuments(app);
        MapDailyReports(app);
        MapWorkflows(app);
        MapPlan(app);

        // Anything else: logged, so a route a client calls and this stand-in lacks shows up.
        app.MapFallback((HttpContext context) =>
        {
            Console.Error.WriteLine($"api stand-in: no route for {context.Request.Method} {context.Request.Path}{context.Request.QueryString}");
            return Results.NotFound(new { message = $"No route {context.Request.Method} {context.Request.Path}" });
        });
    }

    // ----- helpers -----

    private static async Task<JsonNode?> ReadBody(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    /// <summary>The request's JSON object (an empty one for an empty body).</summary>
    internal static async Task<JsonObject> Body(HttpRequest request) => await ReadBody(request) as JsonObject ?? new JsonObject();

    internal static async Task<JsonArray> BodyArray(HttpRequest request) => await ReadBody(request) as JsonArray ?? new JsonArray();

    internal static IResult Json(object? value) => Results.Json(value, (JsonSerializerOptions?)null);

    internal static IResult Error(int status, string message) => Results.Json(new { message }, (JsonSerializerOptions?)null, statusCode: status);

    /// <summary>
    /// A row-version sync page of a collection: rows written after startRowVersion (or after
    /// currentRowVersion, where the previous page ended) up to endRowVersion, oldest first.
    /// </summary>
    internal static IResult Sync(Store store, HttpRequest request, string collection, Func<JsonObject, bool> filter)
    {
        var start = Store.ParseRowVersion(request.Query["startRowVersion"]) ?? 0;
        var current = Store.ParseRowVersion(request.Query["currentRowVersion"]);
        var end = Store.ParseRowVersion(request.Query["endRowVersion"]) ?? store.CurrentRowVersion;
        var after = current ?? start;
        var rows = store.List(collection, filter, after, end, includeDeleted: start > 0 || current is not null);
        var page = rows.Take(SyncPageSize).ToList();
        var completed = rows.Count <= SyncPageSize;
        var next = page.Count > 0 ? Store.ParseRowVersion(Store.Get(page[^1], "RowVersion"))!.Value : end;
        return Json(new JsonObject
        {
            ["Data"] = new JsonArray(page.Select(r => (JsonNode)r).ToArray()),
            ["IsSyncCompleted"] = completed,
            ["NextRowVersion"] = Store.RowVersionToBase64(completed ? end : next),
            ["EndRowVersion"] = Store.RowVersionToBase64(end),
        });
    }

    /// <summary>One page (1-based) of a list, as PaginatedResponse&lt;T&gt; carries it.</summary>
    internal static IResult Page(IEnumerable<JsonObject> items, int page, int pageSize)
    {
        var list = items.ToList();
        page = Math.Max(page, 1);
        pageSize = pageSize <= 0 ? 100 : pageSize;
        var data = list.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        return Json(new JsonObject
        {
            ["Data"] = new JsonArray(data.Select(r => (JsonNode)r).ToArray()),
            ["IsCompleted"] = page * pageSize >= list.Count,
        });
    }

    internal static SeedUser? CurrentUser(HttpContext context) => context.RequestServices.GetRequiredService<Users>().Current(context.User);

    internal static async Task SignInWithCookie(HttpContext context, SeedUser user)
    {
        var identity = new ClaimsIdentity(new[]
        {
            new Claim("sub", user.Id.ToString()),
            new Claim("email", user.Email),
        }, CookieAuthenticationDefaults.AuthenticationScheme);
        await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
    }
}
