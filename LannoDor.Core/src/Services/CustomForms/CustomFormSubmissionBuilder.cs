/*
 * Turns a submitted custom-form result into a CustomFormSubmission, which holds named text fields
 * plus file attachments, or into a failure carrying a short code. Build checks the outcome and
 * payload, parses the JSON once, and hands the object to one of two builders chosen by payload
 * format. The SDK-response builder reads a closed submission and rewrites its responses so that
 * file answers become content guid references to local paths. The web-form builder turns each
 * top-level property into a text field or, when it is marked as a blob, into an in-memory file.
 * Both builders emit guid, form and responses as the leading fields, and no mutable state is
 * shared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LannoDor.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LannoDor.Core.Services.CustomForms
{
    public static class CustomFormSubmissionBuilder
    {
        /// <summary>
        /// These names are read as keys from the incoming JSON and reused as the names of the
        /// emitted fields; OrderFields ranks them in this order.
        /// </summary>
        public const string GuidField = "guid";
        public const string FormField = "form";
        public const string ResponsesField = "responses";

        private const string DefaultContentType = "application/octet-stream";
        /// <summary>
        /// Matches 1 to 128 ASCII letters, digits, underscores or hyphens; \z rather than $ keeps a
        /// trailing newline from matching.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SafeIdentifier =
            new System.Text.RegularExpressions.Regex(
                @"^[A-Za-z0-9_-]{1,128}\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Reports problems as failure codes instead of throwing: not_submitted, empty_payload,
        /// invalid_json, invalid_shape, or whatever code the chosen builder returns.
        /// </summary>
        public static CustomFormSubmissionBuildResult Build(CustomFormShowResult result)
        {
            if (result == null || result.Outcome != CustomFormShowOutcome.Submitted)
            {
                return CustomFormSubmissionBuildResult.Failure("not_submitted");
            }
            if (string.IsNullOrWhiteSpace(result.Payload))
            {
                return CustomFormSubmissionBuildResult.Failure("empty_payload");
            }

            JObject root;
            try
            {
                // A top-level array or scalar parses without error but fails the cast, so it
                // reaches the null check below.
                root = Parse(result.Payload) as JObject;
            }
            catch (JsonException)
            {
                return CustomFormSubmissionBuildResult.Failure("invalid_json");
            }
            if (root == null)
            {
                return CustomFormSubmissionBuildResult.Failure("invalid_json");
            }

            // Format, cast and overflow errors raised while reading the structure, such as
            // malformed base64, become invalid_shape rather than escaping.
            try
            {
                return result.PayloadFormat == CustomFormPayloadFormat.WebFormData
                    ? BuildFromWebFormData(root)
                    : BuildFromSdkResponse(root);
            }
            catch (Exception exc) when (exc is JsonException || exc is FormatException
                || exc is InvalidCastException || exc is OverflowException)
            {
                return CustomFormSubmissionBuildResult.Failure("invalid_shape");
            }
        }

        private static CustomFormSubmissionBuildResult
            BuildFromSdkResponse(JObject root)
        {
            // Either key marks an envelope; when both are absent, the root itself is the
            // submission data. An error that is present but JSON null is not a failure.
            bool hasEnvelope = root.ContainsKey("data") || root.ContainsKey("error");
            JToken error = hasEnvelope ? root["error"] : null;
            if (error != null && error.Type != JTokenType.Null)
            {
                return CustomFormSubmissionBuildResult.Failure("sdk_error");
            }

            // Inside an envelope, data must be an object, so a missing or null data gives
            // missing_data.
            JObject data = hasEnvelope ? root["data"] as JObject : root;
            if (data == null)
            {
                return CustomFormSubmissionBuildResult.Failure("missing_data");
            }
            // Only a closed status (any case) builds; an open or missing status gives not_closed.
            if (!string.Equals(data.Value<string>("status"), "closed",
                StringComparison.OrdinalIgnoreCase))
            {
                return CustomFormSubmissionBuildResult.Failure("not_closed");
            }

            string guid = data.Value<string>(GuidField);
            if (!IsSafeIdentifier(guid))
            {
                return CustomFormSubmissionBuildResult.Failure("invalid_guid");
            }

            JObject form = data[FormField] as JObject;
            long formId;
            // The id may be a JSON integer or an integer string such as "42"; a float or any other
            // type gives missing_form.
            if (form == null || !TryReadLong(form["id"], out formId))
            {
                return CustomFormSubmissionBuildResult.Failure("missing_form");
            }
            long formVersion;
            // Version is optional: when it is absent or unreadable, TryReadLong leaves 0 and 0 is
            // emitted.
            TryReadLong(form["version"], out formVersion);

            JArray responses = data[ResponsesField] as JArray;
            if (responses == null)
            {
                return CustomFormSubmissionBuildResult.Failure("missing_responses");
            }

            var entries = new JArray();
            var files = new List<CustomFormSubmissionFile>();
            // Non-object items are skipped; each object becomes one entry, in the same order.
            foreach (JObject response in responses.OfType<JObject>())
            {
                var entry = new JObject();
                CopyIfPresent(response, entry, "entry_id");
                CopyIfPresent(response, entry, "displayed");
                string multiKey = response.Value<string>("multi_key");
                if (!string.IsNullOrEmpty(multiKey))
                {
                    entry["multi_key"] = multiKey;
                }

                string contentGuid = response.Value<string>("content_guid");
                // A content_guids array takes precedence over a single content_guid when both are
                // present.
                JArray contentGuids = response["content_guids"] as JArray;
                if (contentGuids != null)
                {
                    string[] guids = contentGuids.Select(g => g.Value<string>()).ToArray();
                    string[] paths = SplitPaths(response.Value<string>("value"));
                    // A count mismatch or any unsafe guid rejects the whole submission. An empty
                    // array with an empty value passes and adds no files.
                    if (guids.Length != paths.Length || guids.Any(g => !IsSafeIdentifier(g)))
                    {
                        return CustomFormSubmissionBuildResult.Failure("invalid_content_guids");
                    }
                    for (int i = 0; i < guids.Length; i++)
                    {
                        files.Add(FileFromPath(guids[i], paths[i]));
                    }
                    // The entry keeps only the guid references; the paths from value are not
                    // copied into the responses field.
                    entry["content_guids"] = new JArray(guids.Cast<object>().ToArray());
                }
                else if (!string.IsNullOrEmpty(contentGuid))
                {
                    string path = response.Value<string>("value");
                    // The single-guid case needs a non-empty value, which also keeps null out of
                    // ToLocalPath.
                    if (!IsSafeIdentifier(contentGuid) || string.IsNullOrEmpty(path))
                    {
                        return CustomFormSubmissionBuildResult.Failure("invalid_content_guid");
                    }
                    files.Add(FileFromPath(contentGuid, path));
                    entry["content_guid"] = contentGuid;
                }
                else
                {
                    CopyIfPresent(response, entry, "value");
                }

                entries.Add(entry);
            }

            var formObject = new JObject { ["id"] = formId, ["version"] = formVersion };
            // The field order here is fixed to match what OrderFields produces on the web-form
            // path.
            var formFields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(GuidField, guid),
                new KeyValuePair<string, string>(FormField,
                    formObject.ToString(Formatting.None)),
                new KeyValuePair<string, string>(ResponsesField,
                    entries.ToString(Formatting.None))
            };
            return CustomFormSubmissionBuildResult.Success(new CustomFormSubmission(
                guid, formId, formVersion, formFields, files));
        }

        private static CustomFormSubmissionBuildResult
            BuildFromWebFormData(JObject root)
        {
            string guid = root.Value<string>(GuidField);
            if (!IsSafeIdentifier(guid))
            {
                return CustomFormSubmissionBuildResult.Failure("invalid_guid");
            }

            // In this format, form and responses arrive as JSON-encoded strings and are parsed a
            // second time; empty strings skip parsing and fail as missing.
            string formJson = root.Value<string>(FormField);
            JObject form = string.IsNullOrEmpty(formJson) ? null : Parse(formJson) as JObject;
            long formId;
            if (form == null || !TryReadLong(form["id"], out formId))
            {
                return CustomFormSubmissionBuildResult.Failure("missing_form");
            }
            long formVersion;
            TryReadLong(form["version"], out formVersion);

            string responsesJson = root.Value<string>(ResponsesField);
            JArray responses = string.IsNullOrEmpty(responsesJson)
                ? null
                : Parse(responsesJson) as JArray;
            // The responses array is only checked for type; its text is passed on unchanged as the
            // responses field below.
            if (responses == null)
            {
                return CustomFormSubmissionBuildResult.Failure("missing_responses");
            }

            // Only an explicit finalize of "false" (any case) stops the build; a missing finalize
            // counts as final.
            if (string.Equals(root.Value<string>("finalize"), "false",
                StringComparison.OrdinalIgnoreCase))
            {
                return CustomFormSubmissionBuildResult.Failure("not_finalized");
            }

            var fields = new List<KeyValuePair<string, string>>();
            var files = new List<CustomFormSubmissionFile>();
            // Every top-level property, including guid, form, responses and finalize, goes to
            // either fields or files.
            foreach (JProperty property in root.Properties())
            {
                var field = property.Value as JObject;
                // An object without isBlob set to true falls through and is emitted as compact
                // JSON text.
                if (field != null && (field.Value<bool?>("isBlob") ?? false))
                {
                    // The property name serves as the file's content guid, so it must pass the
                    // same identifier check.
                    if (!IsSafeIdentifier(property.Name))
                    {
                        return CustomFormSubmissionBuildResult.Failure("invalid_content_guid");
                    }
                    string contentType = field.Value<string>("contentType");
                    contentType = string.IsNullOrWhiteSpace(contentType)
                        ? DefaultContentType
                        : contentType;
                    string filename = field.Value<string>("filename");
                    filename = string.IsNullOrWhiteSpace(filename)
                        ? property.Name + ExtensionFor(contentType)
                        : filename;
                    // A missing base64 value yields an empty byte array; malformed base64 throws
                    // FormatException, which Build maps to invalid_shape.
                    byte[] bytes = Convert.FromBase64String(field.Value<string>("base64") ?? string.Empty);
                    files.Add(new CustomFormSubmissionFile(property.Name, null, bytes,
                        contentType, filename));
                }
                else
                {
                    fields.Add(new KeyValuePair<string, string>(
                        property.Name, ToFieldText(property.Value)));
                }
            }

            return CustomFormSubmissionBuildResult.Success(new CustomFormSubmission(
                guid, formId, formVersion, OrderFields(fields), files));
        }

        /// <summary>
        /// OrderBy is stable, so after the three leading names all other fields keep their relative
        /// order. For example, finalize, responses, x, guid, form becomes guid, form, responses,
        /// finalize, x.
        /// </summary>
        private static IReadOnlyList<KeyValuePair<string, string>> OrderFields(
            List<KeyValuePair<string, string>> fields)
        {
            string[] leading = { GuidField, FormField, ResponsesField };
            return fields
                .OrderBy(f => LeadingRank(leading, f.Key))
                .ToArray();
        }

        private static int LeadingRank(string[] leading, string name)
        {
            // Names outside the list all share rank 3, one past the last leading index.
            int index = Array.IndexOf(leading, name);
            return index >= 0 ? index : leading.Length;
        }

        /// <summary>
        /// Dates stay as strings so their original text reaches the fields, and decimals are read
        /// as double.
        /// </summary>
        internal static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                return JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// Strings pass through raw and null becomes empty. Booleans are lowercased, where
        /// bool.ToString would give True. Numbers use the invariant culture, so 1.5 never becomes
        /// 1,5, and anything else becomes compact JSON.
        /// </summary>
        private static string ToFieldText(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.String:
                    return value.Value<string>();
                case JTokenType.Null:
                    return string.Empty;
                case JTokenType.Boolean:
                    return value.Value<bool>() ? "true" : "false";
                case JTokenType.Integer:
                case JTokenType.Float:
                    return Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture);
                default:
                    return value.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Builds a path-backed file with no bytes. For example, "/tmp/scan.PDF" keeps its path, is
        /// named scan.PDF and, because the extension is lowercased, gets application/pdf. A path
        /// ending in a separator has no file name, so the content guid is used as the name.
        /// </summary>
        private static CustomFormSubmissionFile FileFromPath(string contentGuid, string value)
        {
            string path = ToLocalPath(value);
            string name = Path.GetFileName(path);
            string contentType = ContentTypeFor(Path.GetExtension(name));
            return new CustomFormSubmissionFile(
                contentGuid,
                path,
                null,
                contentType,
                string.IsNullOrEmpty(name) ? contentGuid : name);
        }

        internal static string ToLocalPath(string value)
        {
            Uri uri;
            return value.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                   && Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.IsFile
                ? uri.LocalPath
                : value;
        }

        /// <summary>
        /// Null gives an empty array. The text is split on CRLF or LF (a lone CR does not split),
        /// then each part is trimmed and blanks are dropped, so "a\r\n\r\n b \n" gives [a, b].
        /// </summary>
        internal static string[] SplitPaths(string value)
        {
            return (value ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToArray();
        }

        /// <summary>
        /// A key present with a JSON null value is still copied as null; an absent key adds
        /// nothing.
        /// </summary>
        private static void CopyIfPresent(JObject source, JObject target, string name)
        {
            JToken value;
            if (source.TryGetValue(name, out value))
            {
                target[name] = value.DeepClone();
            }
        }

        /// <summary>
        /// Value is set to 0 on every failure path, so callers may ignore the return value.
        /// NumberStyles.Integer allows a sign and surrounding whitespace, so " -7 " reads as -7,
        /// while "7.0" fails.
        /// </summary>
        internal static bool TryReadLong(JToken token, out long value)
        {
            value = 0;
            if (token == null)
            {
                return false;
            }
            if (token.Type == JTokenType.Integer)
            {
                value = token.Value<long>();
                return true;
            }
            return token.Type == JTokenType.String
                && long.TryParse(token.Value<string>(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The emptiness check runs first because Regex.IsMatch throws on null.
        /// </summary>
        private static bool IsSafeIdentifier(string value)
        {
            return !string.IsNullOrEmpty(value) && SafeIdentifier.IsMatch(value);
        }

        private static string ContentTypeFor(string extension)
        {
            switch ((extension ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".heic":
                    return "image/heic";
                case ".webp":
                    return "image/webp";
                case ".pdf":
                    return "application/pdf";
                default:
                    return DefaultContentType;
            }
        }

        /// <summary>
        /// This reverses ContentTypeFor, but .jpeg maps to image/jpeg and back to .jpg, so file
        /// names do not round-trip exactly.
        /// </summary>
        private static string ExtensionFor(string contentType)
        {
            switch ((contentType ?? string.Empty).ToLowerInvariant())
            {
                case "image/jpeg":
                    return ".jpg";
                case "image/png":
                    return ".png";
                case "image/gif":
                    return ".gif";
                case "image/heic":
                    return ".heic";
                case "image/webp":
                    return ".webp";
                case "application/pdf":
                    return ".pdf";
                default:
                    return string.Empty;
            }
        }
    }
}
