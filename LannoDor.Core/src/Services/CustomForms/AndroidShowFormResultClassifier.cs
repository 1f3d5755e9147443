using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LannoDor.Core.Models;

namespace LannoDor.Core.Services.CustomForms;

/// <summary>
/// Classification of the Android SDK's <c>showForm</c> callback, as a pure function so that it
/// is unit-testable.
/// </summary>
public static class AndroidShowFormResultClassifier
{
    private const string ClosedStatus = "closed";
    private const string OpenStatus = "open";

    /// <param name="errorMessage">The message that goes with <paramref name="errorNumber"/>.</param>
    /// <param name="response">The raw JSON result exactly as the SDK returned it.</param>
    public static CustomFormShowResult Classify(bool isResultOk, string errorNumber, string errorMessage, string response)
    {
        // An SDK error number wins over anything in the payload, which is not read at all in that
        // case.
        if (!string.IsNullOrEmpty(errorNumber))
            return CustomFormShowResult.Failed(errorNumber + ": " + errorMessage);

        // Android wraps the payload as {"data":{...},"error":null}.
        var envelope = ParseEnvelope(response);
        JToken error = envelope?["error"];
        // A JSON null error means no error; an object gives its message, any other token its text.
        if (error != null && error.Type != JTokenType.Null)
        {
            string message = error is JObject errorObject ? errorObject["message"]?.ToString() : error.ToString();
            return CustomFormShowResult.Failed(string.IsNullOrEmpty(message)
                ? "The form SDK reported an error without a message."
                : message);
        }

        var data = envelope?["data"] as JObject;
        string status = data?["status"]?.ToString();

        // Submitted needs both an OK result and status closed; closed without OK falls through to
        // cancelled.
        if (isResultOk && status == ClosedStatus)
            return CustomFormShowResult.Submitted(response, CustomFormPayloadFormat.SdkResponse);
        // Open counts as saved whatever isResultOk says; any other or missing status, or a payload
        // that does not parse, counts as cancelled.
        if (status == OpenStatus)
            return CustomFormShowResult.Saved(response);
        return CustomFormShowResult.Cancelled();
    }

    private static JObject ParseEnvelope(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
            return null;
        try
        {
            // Valid JSON that is not an object, such as an array, also yields null.
            return JToken.Parse(response) as JObject;
        }
        catch (JsonReaderException)
        {
            return null;
        }
    }
}
