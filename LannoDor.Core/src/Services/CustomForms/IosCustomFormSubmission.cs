using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LannoDor.Core.Models;

namespace LannoDor.Core.Services.CustomForms
{
    /// <summary>
    /// The classified result of an iOS SDK submission callback.
    /// </summary>
    public sealed class IosCustomFormSubmission
    {
        public IosCustomFormSubmission(CustomFormShowResult result, string guid, IReadOnlyList<string> filePaths)
        {
            Result = result;
            Guid = guid;
            FilePaths = filePaths;
        }

        /// <summary>The classified outcome.</summary>
        public CustomFormShowResult Result { get; }

        /// <summary>The submission guid; null when the submission had none.</summary>
        public string Guid { get; }

        /// <summary>Distinct file paths found in the responses; empty for any non-Submitted outcome.</summary>
        public IReadOnlyList<string> FilePaths { get; }
    }

    /// <summary>
    /// Sorts an iOS SDK submission callback into Submitted, Saved, Cancelled or Failed.
    /// </summary>
    public static class IosCustomFormSubmissionClassifier
    {
        private const string ClosedStatus = "closed";
        private const string OpenStatus = "open";

        /// <summary>
        /// Classifies a submission callback body (already converted to Json).
        /// Closed submissions are the only Submitted outcome; open means the
        /// user saved in-progress; an envelope whose data and error are both
        /// null means the form was dismissed with no submission. Everything
        /// else is a logged failure.
        /// </summary>
        public static IosCustomFormSubmission Classify(string submissionJson)
        {
            if (string.IsNullOrWhiteSpace(submissionJson))
            {
                return Failed("The SDK returned an empty submission.");
            }

            JObject root;
            try
            {
                root = JObject.Parse(submissionJson);
            }
            catch (JsonException exc)
            {
                // Only the exception type name is logged, not the message, which may quote the
                // payload.
                return Failed("The SDK returned a submission that is not a JSON object (" + exc.GetType().Name + ").");
            }

            JObject submission = root["data"] as JObject;
            if (submission == null)
            {
                // An error without data is a failure even if the data key is present.
                if (HasValue(root["error"]))
                {
                    return Failed("The SDK returned an error envelope with no submission data.");
                }
                // Cancelled needs both keys present and explicitly null; an empty object {} falls
                // through and fails as having no status.
                if (root.TryGetValue("data", out JToken data)
                    && data.Type == JTokenType.Null
                    && root.TryGetValue("error", out JToken error)
                    && error.Type == JTokenType.Null)
                {
                    return new IosCustomFormSubmission(CustomFormShowResult.Cancelled(), null, Array.Empty<string>());
                }
                // The submission may arrive unwrapped; fall back to the root
                // for status detection.
                submission = root;
            }

            string status = submission.Value<string>("status");
            string guid = submission.Value<string>("guid");

            if (string.Equals(status, ClosedStatus, StringComparison.OrdinalIgnoreCase))
            {
                return new IosCustomFormSubmission(
                    CustomFormShowResult.Submitted(submissionJson, CustomFormPayloadFormat.SdkResponse),
                    guid,
                    ExtractFilePaths(submission));
            }
            if (string.Equals(status, OpenStatus, StringComparison.OrdinalIgnoreCase))
            {
                return new IosCustomFormSubmission(CustomFormShowResult.Saved(submissionJson), guid, Array.Empty<string>());
            }
            // The unexpected status is cut to 32 characters to bound the log message.
            return Failed(status == null
                ? "The SDK returned a submission with no status."
                : "The SDK returned a submission with unexpected status '" + Truncate(status, 32) + "'.");
        }

        /// <summary>
        /// Distinct file paths in the submitted responses, in order of
        /// first appearance; line-separated values count as multiple paths.
        /// </summary>
        public static IReadOnlyList<string> ExtractFilePaths(JObject response)
        {
            JArray responses = response["responses"] as JArray;
            if (responses == null)
            {
                return Array.Empty<string>();
            }

            return responses
                .OfType<JObject>()
                .Select(entry => entry["value"])
                .Where(value => value != null && value.Type == JTokenType.String)
                .SelectMany(value => ((string)value).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(line => ToLocalPath(line.Trim()))
                .Where(path => path != null)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        // file:// URIs and absolute paths starting with "/" are file paths;
        // anything else is not.
        private static string ToLocalPath(string candidate)
        {
            string localPath;
            Uri uri;
            if (candidate.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(candidate, UriKind.Absolute, out uri) && uri.IsFile)
            {
                localPath = uri.LocalPath;
                return localPath;
            }
            // Unlike the builder's ToLocalPath, non-path strings give null instead of being passed
            // through.
            return candidate.StartsWith("/", StringComparison.Ordinal) ? candidate : null;
        }

        /// <summary>
        /// An empty error string counts as no error.
        /// </summary>
        private static bool HasValue(JToken token) =>
            token != null
            && token.Type != JTokenType.Null
            && (token.Type != JTokenType.String || !string.IsNullOrEmpty((string)token));

        private static string Truncate(string value, int maxLength) =>
            value.Length <= maxLength ? value : value.Substring(0, maxLength);

        private static IosCustomFormSubmission Failed(string logOnlyMessage)
        {
            return new IosCustomFormSubmission(CustomFormShowResult.Failed(logOnlyMessage), null, Array.Empty<string>());
        }
    }
}
