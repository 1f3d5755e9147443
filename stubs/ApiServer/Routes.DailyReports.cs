// Stand-in for the backend's daily report weather (DailyReportClient, under
// project/{projectId}/daily-reports/{dailyReportId}/weather): one weather row per report, kept in
// the "daily-reports/daily-weathers" collection that the module sync sends back. The backend asks
// a weather service for the site's weather on the report's day; the stand-in has no such service
// and reads the day's weather from the seed's "weather" collection ({ ProjectId, Date: yyyy-MM-dd,
// WeatherData }), so a day the seed does not hold has no weather data.
using System.Text.Json.Nodes;

namespace LannoDor.ApiServer;

public static partial class Routes
{
    private const string Weathers = "daily-reports/daily-weathers";

    private static JsonObject? DailyReportOf(Store store, Guid projectId, Guid dailyReportId)
        => store.Find("daily-reports/reports", dailyReportId.ToString()) is { } report && InProject(report, projectId.ToString()) ? report : null;

    private static JsonObject? WeatherOfReport(Store store, Guid dailyReportId)
        => store.List(Weathers, w => Store.Matches(w, "DailyReportId", dailyReportId)).LastOrDefault();

    /// <summary>Asks for the weather of the report's day again: the request date and the day's data.</summary>
    private static void RequestWeather(Store store, JsonObject weather, JsonObject report)
    {
        var day = DateTimeOffset.TryParse(Store.Get(report, "DateReport"), out var date) ? date.ToString("yyyy-MM-dd") : null;
        var seeded = store.List("weather", w => InProject(w, Store.Get(report, "ProjectId")!) && Store.Matches(w, "Date", day)).LastOrDefault();
        weather["DateRequested"] = DateTimeOffset.UtcNow;
        weather["WeatherData"] = seeded?["WeatherData"]?.DeepClone();
    }

    /// <summary>A new weather row of the report, with the weather of its day; a report made through the API gets one at once.</summary>
    internal static JsonObject CreateWeather(Store store, JsonObject report, bool isPublished)
    {
        var weather = new JsonObject
        {
            ["ProjectId"] = Store.Get(report, "ProjectId"),
            ["DailyReportId"] = Store.Get(report, "Id"),
            ["IsPublished"] = isPublished,
            ["IsDeleted"] = false,
        };
        RequestWeather(store, weather, report);
        return store.Put(Weathers, weather);
    }

    private static void MapDailyReports(WebApplication app)
    {
        const string weather = "project/{projectId:guid}/daily-reports/{dailyReportId:guid}/weather";

        // The report's weather; 404 when the report or its weather is not known yet.
        app.MapGet(weather, (Guid projectId, Guid dailyReportId, Store store) =>
            DailyReportOf(store, projectId, dailyReportId) is not null && WeatherOfReport(store, dailyReportId) is { } found
                ? Json(found) : Results.NotFound()).RequireAuthorization();

        // CreateWeatherRequest { IsPublished }: a report has one weather row; asking again answers the one it has.
        app.MapPost(weather, async (Guid projectId, Guid dailyReportId, HttpRequest request, Store store) =>
        {
            if (DailyReportOf(store, projectId, dailyReportId) is not { } report) return Results.NotFound();
            var body = await Body(request);
            return Json(WeatherOfReport(store, dailyReportId) ?? CreateWeather(store, report, body["IsPublished"]?.GetValue<bool>() ?? true));
        }).RequireAuthorization();

        // UpdateWeatherRequest { Id, IsPublished, IsDeleted }: the row is published or deleted as
        // asked, and its weather is requested again.
        app.MapPut(weather, async (Guid projectId, Guid dailyReportId, HttpRequest request, Store store) =>
        {
            if (DailyReportOf(store, projectId, dailyReportId) is not { } report) return Results.NotFound();
            var body = await Body(request);
            if (store.Find(Weathers, Store.Get(body, "Id") ?? "") is not { } found || !Store.Matches(found, "DailyReportId", dailyReportId))
            {
                return Results.NotFound();
            }
            found["IsPublished"] = body["IsPublished"]?.DeepClone() ?? found["IsPublished"]?.DeepClone();
            found["IsDeleted"] = body["IsDeleted"]?.DeepClone() ?? false;
            RequestWeather(store, found, report);
            return Json(store.Put(Weathers, found));
        }).RequireAuthorization();
    }
}
