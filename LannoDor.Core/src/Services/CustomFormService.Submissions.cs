using System.Globalization;
using System.Net;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Models;
using LannoDor.Core.Services.CustomForms;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public partial class CustomFormService : ICustomFormService
    {
        /// <summary>
        /// These statuses mean the upload itself is rejected and a retry cannot help, so the
        /// submission is failed at once.
        /// </summary>
        static readonly System.Net.HttpStatusCode[] FinalFailureStatusCodes =
        [
            System.Net.HttpStatusCode.BadRequest,
            System.Net.HttpStatusCode.Forbidden,
            System.Net.HttpStatusCode.NotFound,
            System.Net.HttpStatusCode.RequestEntityTooLarge,
            System.Net.HttpStatusCode.UnprocessableEntity,
        ];

        enum UploadOutcome
        {
            Uploaded,
            Retry,
            Failed,
            Unauthorized,
            Cancelled,
        }

        /// <summary>
        /// Spools the SDK's submission into the local queue and returns without waiting for the upload.
        /// </summary>
        public Task<bool> SubmitForm(Guid organizationId, long formId, CustomFormShowResult result) =>
            Task.Run(() => QueueSubmission(organizationId, formId, result));

        async Task<bool> QueueSubmission(Guid organizationId, long formId, CustomFormShowResult result)
        {
            try
            {
                var build = CustomFormSubmissionBuilder.Build(result);
                if (!build.IsSuccessful)
                {
                    _logger.Warn($"Custom form submission for form {formId} was not accepted: {build.FailureReason}");
                    return false;
                }

                var submission = build.Submission;
                if (submission.FormId != formId)
                {
                    _logger.Warn($"Custom form submission names form {submission.FormId} but form {formId} was shown");
                    return false;
                }

                var account = _accountService.Account;
                if (account == null)
                    return false;

                var repo = await GetSubmissionRepository(account);
                // A submission Guid already queued is overwritten in place: its state and retry
                // count are reset, and it keeps its DateAdded.
                var existing = await repo.Find(submission.Guid);

                var folder = GetSubmissionFolder(account, submission.Guid);
                try
                {
                    await StoreFiles(folder, submission.Files);
                }
                catch (Exception spoolException)
                {
                    // The files could not be stored – a new submission leaves no folder behind.
                    _logger.Warn($"Could not store the files of a custom form submission for form {formId}: {spoolException.GetType().Name}");
                    // An existing row's folder may still hold its earlier artifacts, so only a new
                    // submission's folder is removed.
                    if (existing == null)
                        DeleteFolder(folder);
                    return false;
                }

                // The row is written only after every file is stored, so a pending row never
                // points at files that were never spooled.
                await repo.InsertOrUpdate(new CustomFormSubmissionUpload
                {
                    Guid = submission.Guid,
                    OrganizationId = organizationId,
                    FormId = formId,
                    State = CustomFormSubmissionUploadState.Pending,
                    RetryCount = 0,
                    LastError = null,
                    // A retried row keeps its original place in the queue.
                    DateAdded = existing?.DateAdded ?? DateTime.UtcNow,
                    Fields = submission.Fields.Select(f => new CustomFormSubmissionUploadField { Name = f.Key, Value = f.Value }).ToList(),
                    Files = submission.Files.Select(f => new CustomFormSubmissionUploadFile
                    {
                        ContentGuid = f.ContentGuid,
                        ContentType = f.ContentType,
                        FileName = f.FileName,
                    }).ToList(),
                });

                // The submission now lives under our own spool folder, so the copy the SDK made is freed.
                await _customFormsService.DeleteSubmissionArtifacts(submission.Guid)
                    .Safe(null, e => _logger.Warn($"Could not delete the SDK's copy of a custom form submission: {e.GetType().Name}"));

                // Offline submissions simply wait for a later upload trigger.
                if (_connectivityService.IsConnected)
                    UploadPendingSubmissions().FireAndForget();

                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Could not queue a custom form submission for form {formId}: {e.GetType().Name}");
                return false;
            }
        }

        /// <summary>
        /// Uploads pending submissions, oldest first. Concurrent calls share the current run and
        /// never upload a submission twice.
        /// </summary>
        public Task UploadPendingSubmissions(CancellationToken cancellationToken = default)
        {
            lock (_uploadLock)
            {
                // Only one run exists at a time. A caller arriving during a run shares that run,
                // and its own cancellation token is ignored.
                if (_currentUpload == null || _currentUpload.IsCompleted)
                    _currentUpload = UploadPendingSubmissionsInternal(cancellationToken);
                return _currentUpload;
            }
        }

        async Task UploadPendingSubmissionsInternal(CancellationToken cancellationToken)
        {
            try
            {
                // Snapshot the account this run serves – it can change (account switch, logout) while
                // the run is uploading, and the run must then stop instead of hitting the new account's
                // database or uploading the old account's artifacts.
                var account = _accountService.Account;
                if (account == null || !_connectivityService.IsConnected || !await IsCustomFormsEnabled())
                    return;

                var repo = await GetSubmissionRepository(account);

                // Rows that could not be uploaded this run stay pending in the database, so a failed
                // submission would head the queue forever – never uploading the new submissions behind it.
                // Walk past the ones already attempted instead of stopping at the first of them.
                var attempted = new HashSet<string>();
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The queue is reread on each pass so submissions added during the run are
                    // picked up, oldest DateAdded first.
                    var pending = (await repo.List(r => r.State == CustomFormSubmissionUploadState.Pending))
                        .Where(r => !attempted.Contains(r.Guid))
                        .OrderBy(r => r.DateAdded)
                        .ToList();
                    if (pending.Count == 0)
                        break;

                    foreach (var row in pending)
                    {
                        // Stops as soon as the signed-in account differs from the one this run
                        // started with.
                        if (cancellationToken.IsCancellationRequested || _accountService.Account?.Id != account.Id)
                            return;

                        attempted.Add(row.Guid);

                        UploadOutcome outcome;
                        try
                        {
                            outcome = await UploadSubmission(account, repo, row, cancellationToken);
                        }
                        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                        {
                            _logger.Warn($"Custom form submission upload for form {row.FormId} threw {e.GetType().Name}");
                            outcome = await RecordRetry(repo, row, "exception");
                        }

                        // Unauthorized and Cancelled end the run; Retry and Failed move on to the
                        // next row.
                        if (outcome is UploadOutcome.Unauthorized or UploadOutcome.Cancelled)
                            return;
                    }
                }
            }
            catch (Exception e)
            {
                // Leave the queue intact; the next trigger retries.
                _logger.Error("Uploading pending custom form submissions stopped: " + e.GetType().Name);
            }
        }

        async Task<UploadOutcome> UploadSubmission(Account account, IRepository<CustomFormSubmissionUpload> repo, CustomFormSubmissionUpload row, CancellationToken cancellationToken)
        {
            var folder = GetSubmissionFolder(account, row.Guid);

            var files = new List<CustomFormSubmissionRequestFile>();
            foreach (var file in row.Files)
            {
                var path = Path.Combine(folder, file.ContentGuid);
                // One missing file fails the whole submission at once, with no retries.
                if (!File.Exists(path))
                {
                    // The upload artifacts are gone – this submission can never be uploaded.
                    return await MarkFailed(repo, row, "missing_file");
                }

                files.Add(new CustomFormSubmissionRequestFile(file.ContentGuid, await File.ReadAllBytesAsync(path, cancellationToken), file.ContentType, file.FileName));
            }

            var request = new CustomFormSubmissionRequest(
                row.Fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).ToArray(),
                files);

            var result = await _customFormServiceClient.SubmitForm(row.OrganizationId, row.FormId, request, cancellationToken);

            if (result.IsSuccessful)
            {
                await repo.Delete(row);
                // The row is deleted before its folder, so a crash in between leaves only an
                // orphaned folder, not a row without files.
                DeleteFolder(folder);
                _logger.Info($"Uploaded a custom form submission for form {row.FormId}");
                return UploadOutcome.Uploaded;
            }

            if (result.Exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                return UploadOutcome.Cancelled;

            if (result.IsUnauthorized)
            {
                // The user needs to sign in again – keep the row pending and all of its artifacts,
                // and stop the run, since every upload would fail the same way.
                _logger.Warn($"Custom form submission upload for form {row.FormId} was unauthorized; leaving it pending");
                return UploadOutcome.Unauthorized;
            }

            // An exception means the server did not answer, not that the upload is bad – it takes
            // the network failure path and can never fail a submission.
            if (result.Exception != null)
                return await RecordTransientFailure(repo, row, "network");

            // The status code as text, for example "413", is stored as LastError.
            var code = ((int)result.StatusCode).ToString(CultureInfo.InvariantCulture);

            // 503 and gateway outages keep the submission pending without touching RetryCount, so
            // an outage never fails it.
            if (result.IsServiceUnavailable || IsGatewayOutage(result))
                return await RecordTransientFailure(repo, row, code);

            if (FinalFailureStatusCodes.Contains(result.StatusCode))
                return await MarkFailed(repo, row, code);

            return await RecordRetry(repo, row, code);
        }

        /// <summary>
        /// A 504 is the proxy giving up on the server, and a 502 is the proxy having no answer from
        /// the server – the form application returns <see cref="SubmissionFailedErrorCode"/> with its
        /// own 502s, and those are not treated as outages.
        /// </summary>
        static bool IsGatewayOutage(ServerResult result) =>
            result.StatusCode == HttpStatusCode.GatewayTimeout ||
            (result.StatusCode == HttpStatusCode.BadGateway && result.ErrorMessage != SubmissionFailedErrorCode);

        async Task<UploadOutcome> RecordTransientFailure(IRepository<CustomFormSubmissionUpload> repo, CustomFormSubmissionUpload row, string code)
        {
            // Network and infrastructure hiccups are retried without using up the retry count.
            row.LastError = code;
            await repo.Update(row);
            _logger.Warn($"Custom form submission upload for form {row.FormId} could not reach the server ({code}); leaving it pending");
            return UploadOutcome.Retry;
        }

        async Task<UploadOutcome> RecordRetry(IRepository<CustomFormSubmissionUpload> repo, CustomFormSubmissionUpload row, string code)
        {
            row.RetryCount++;
            row.LastError = code;

            // The 20th counted failure fails the submission for good; only failures passed to this
            // method count towards it.
            if (row.RetryCount >= 20)
                return await MarkFailed(repo, row, code);

            await repo.Update(row);
            _logger.Warn($"Custom form submission upload for form {row.FormId} failed with {code}; attempt {row.RetryCount}");
            return UploadOutcome.Retry;
        }

        async Task<UploadOutcome> MarkFailed(IRepository<CustomFormSubmissionUpload> repo, CustomFormSubmissionUpload row, string code)
        {
            // A Failed row is never selected again by the upload run, which only reads Pending
            // rows.
            row.State = CustomFormSubmissionUploadState.Failed;
            row.LastError = code;
            await repo.Update(row);
            _logger.Error($"Custom form submission upload for form {row.FormId} failed permanently with {code}");
            return UploadOutcome.Failed;
        }

        async Task StoreFiles(string folder, IReadOnlyList<CustomFormSubmissionFile> files)
        {
            Directory.CreateDirectory(folder);

            foreach (var file in files)
            {
                var destination = Path.Combine(folder, file.ContentGuid);

                // In-memory files are saved through the file manager; files on disk are copied.
                if (file.Content != null)
                    _fileManager.SaveFile(destination, file.Content);
                else
                    await _fileManager.CopyFile(file.LocalPath, destination);
            }
        }

        void DeleteFolder(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            catch (Exception e)
            {
                _logger.Warn("Could not delete a custom form submission folder: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Spool area for submission artifacts waiting to be uploaded.
        /// </summary>
        string GetSubmissionFolder(Account account, string submissionGuid) =>
            Path.Combine(_storageLocationService.GetPersistentDataPath(), SubmissionsFolder, account.Id.ToString(), submissionGuid);

        async Task<IRepository<CustomFormSubmissionUpload>> GetSubmissionRepository(Account account)
        {
            var db = await _databaseService.GetUserDatabase(account, autoCreate: true);
            return await db.GetRepository<CustomFormSubmissionUpload>();
        }
    }
}
