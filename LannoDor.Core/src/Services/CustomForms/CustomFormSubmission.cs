using System.Collections.Generic;

namespace LannoDor.Core.Services.CustomForms
{
    /// <summary>
    /// A submitted form ready to upload: its fields in upload order and its files.
    /// </summary>
    public sealed class CustomFormSubmission
    {
        public CustomFormSubmission(string guid, long formId, long formVersion, IReadOnlyList<KeyValuePair<string, string>> fields, IReadOnlyList<CustomFormSubmissionFile> files)
        {
            Guid = guid;
            FormId = formId;
            FormVersion = formVersion;
            Fields = fields;
            Files = files;
        }

        public string Guid { get; }

        public long FormId { get; }

        public long FormVersion { get; }

        public IReadOnlyList<KeyValuePair<string, string>> Fields { get; }

        public IReadOnlyList<CustomFormSubmissionFile> Files { get; }
    }

    /// <summary>
    /// A file of a submission: either its bytes (Content) or the local file that holds them.
    /// </summary>
    public sealed class CustomFormSubmissionFile
    {
        public CustomFormSubmissionFile(string contentGuid, string localPath, byte[] content, string contentType, string fileName)
        {
            ContentGuid = contentGuid;
            LocalPath = localPath;
            Content = content;
            ContentType = contentType;
            FileName = fileName;
        }

        public string ContentGuid { get; }

        public string LocalPath { get; }

        public byte[] Content { get; }

        public string ContentType { get; }

        public string FileName { get; }
    }

    /// <summary>
    /// The submission, or the short reason code why none could be built.
    /// </summary>
    public sealed class CustomFormSubmissionBuildResult
    {
        private CustomFormSubmissionBuildResult(CustomFormSubmission submission, string failureReason)
        {
            Submission = submission;
            FailureReason = failureReason;
        }

        public bool IsSuccessful => Submission != null;

        public CustomFormSubmission Submission { get; }

        public string FailureReason { get; }

        public static CustomFormSubmissionBuildResult Success(CustomFormSubmission submission) => new CustomFormSubmissionBuildResult(submission, null);

        public static CustomFormSubmissionBuildResult Failure(string reason) => new CustomFormSubmissionBuildResult(null, reason);
    }
}
