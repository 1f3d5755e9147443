/*
 * Holds one issue history entry: who changed what, when, and the old and new values. The
 * serialized properties carry the raw data, and the JSON-ignored ones are worked out again on
 * every read. They parse the text of NewValue as a comment or as solution info, depending on
 * ResourceType and Event. Any parse failure falls back to the raw text or to an empty
 * IssueSolutionInfo rather than throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class IssueHistoryModel
    {
        public Guid Id { get; internal set; }
        public Project Project { get; set; }
        public Photo[] Photos { get; set; }
        public User ByUser { get; set; }
        public IssueHistoryEvent Event { get; set; }
        /// <summary>
        /// Kept as object; the derived properties only use NewValue's ToString text.
        /// </summary>
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public IssueHistoryResourceType ResourceType { get; set; }
        public Guid? ResourceId { get; set; }
        public DateTimeOffset Date { get; set; }

        #region Not serialized properties
        /// <summary>
        /// Both Newtonsoft and System.Text.Json skip these, so they are never written to or read
        /// from JSON.
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string Comment => GetCommentFromValueIfPossible();

        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public IssueSolutionInfo SolutionInfo => GetSolutionInfo();

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the solution check applies only to CreatedSolution
        /// events. Reading it parses NewValue again each time.
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool HasDetails => ResourceType == IssueHistoryResourceType.Alert
                                  || ResourceType == IssueHistoryResourceType.Flag
                                  || Event == IssueHistoryEvent.Deleted
                                  || Event == IssueHistoryEvent.CreatedSolution && SolutionInfo.HasCommentOrPhotos;

        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool HasComment => ResourceType == IssueHistoryResourceType.Alert
                                  || Event == IssueHistoryEvent.CreatedSolution && SolutionInfo.HasComment;

        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public IssueCustomField CustomField { get; set; }
        #endregion

        private string GetCommentFromValueIfPossible()
        {
            var result = NewValue?.ToString();

            if (string.IsNullOrWhiteSpace(result))
            {
                return string.Empty;
            }

            try
            {
                // Alert text is parsed as a JSON comment only when it contains '{'. Plain text
                // such as "Pipe leaks" is returned unchanged by the final return.
                if (ResourceType == IssueHistoryResourceType.Alert && result.Contains("{"))
                {
                    return result.Deserialize<IssueComment>()?.Comment;
                }

                if (Event == IssueHistoryEvent.CreatedSolution)
                {
                    // May return null when the solution info carries no comment; the raw JSON is
                    // not returned in that case.
                    return GetSolutionInfo().Comment?.Comment;
                }
            }
            catch
            {
                // ignored
            }

            // Reached for other resource types and events, and after any deserialization
            // exception, so the caller gets the raw text.
            return result;
        }

        private IssueSolutionInfo GetSolutionInfo()
        {
            var result = NewValue?.ToString();

            if (string.IsNullOrWhiteSpace(result))
            {
                return new IssueSolutionInfo();
            }

            try
            {
                if (Event == IssueHistoryEvent.CreatedSolution)
                {
                    return result.Deserialize<IssueSolutionInfo>();
                }
            }
            catch
            {
                // ignored
            }

            // Events other than CreatedSolution, and unparsable text, yield an empty info object.
            return new IssueSolutionInfo();
        }
    }
}
