/*
 * Handles issue tracking for the loaded project: it creates issue categories, drafts and finalizes
 * new issues, deletes issue files, updates a description and applies status actions (send back,
 * retract, reject, close, reopen). Each public operation runs its body inside
 * WrapWithErrorHandling and passes SyncOrQueue two delegates: one uploads the change, and the
 * other adds an IssueSyncQueue entry and updates the local copy to the state the server would
 * produce. A null result from SyncOrQueue ends the operation with false, null or no further work.
 * Otherwise the shared state (IssueCategories, CurrentIssue) is updated and a messenger message is
 * published. New issues are built in two calls: StartNewIssueCreation stores a draft in
 * CurrentIssue, and FinalizeNewIssueCreation later sends it.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client;
using MvvmCross.Base;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Localization;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Extensions;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using MvvmCross.ViewModels;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Core.Services.IssueSyncQueue;
using LannoDor.Client.Exceptions;
using System.Reactive.Disposables;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Client.Interfaces;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        private const string _errorKeyFormat = "{0}_title_must_be_unique";
        private readonly IDatabaseService _db;
        private readonly IIssueTrackingServiceClient _serviceClient;
        private readonly IDocumentServiceClient _documentServiceClient;
        private readonly IAccountService _accountService;
        private readonly IMvxMainThreadAsyncDispatcher _dispatcher;
        private readonly IProjectService _projectService;
        private readonly IAsyncAlert _asyncAlert;
        private readonly IMvxLanguageBinder _localize;
        private readonly IDocumentService _documentService;
        private readonly IMvxMessenger _messenger;
        private readonly IAnnotationService _annotationService;
        private readonly IGenericClient _genericClient;
        private readonly IConnectivityService _connectivityService;
        private MvxSubscriptionToken _issueAddedMesssageToken;
        private MvxSubscriptionToken _issueUpdatedMesssageToken;
        private MvxSubscriptionToken _issueDeletedMesssageToken;
        private MvxSubscriptionToken _issueCommentAddedMesssageToken;
        private MvxSubscriptionToken _issueCategoryUpdatedMessageToken;
        private MvxSubscriptionToken _issueTypeUpdatedMessageToken;
        private readonly ILogger _logger;
        private IDatabaseConnection _userDb;
        private Project _loadedProject;
        private ImmutableArray<User> _usersInProject;
        /// <summary>
        /// When set, StartNewIssueCreation uses this id to preselect the issue type of a new draft.
        /// An id that is no longer in IssueTypes gives a null type.
        /// </summary>
        private Guid? _lastIssueTypeId;
        /// <summary>
        /// When set, StartNewIssueCreation uses this id to preselect the draft's location from
        /// IssueLocations, in the same way as _lastIssueTypeId.
        /// </summary>
        private Guid? _lastIssueLocationId;
        /// <summary>
        /// Draft or opened issue. The parameterless file methods and every status action read this
        /// field, so it must be set before they are called.
        /// </summary>
        private IssueModel _currentIssue;
        private bool _isRunning;
        private int _changesCount;
        private Task _currentSyncDown;
        private readonly IFeatureService _featureService;

        private const string _relationIdAlreadyExistsError = "issue_custom_field_value_relation_id_already_exists";

        public Task<bool> CreateIssueCategory(IssueCategory category)
        {
            return WrapWithErrorHandling(async () =>
            {
                // The permission check runs before anything is uploaded or queued, so a user
                // without the role changes nothing, even offline.
                if (!_loadedProject.ProjectRole.CanManageIssueCategories())
                    throw new UnauthorizedException("user_cannot_create_or_modify_an_issue_category");

                // Both delegates run the duplicate check first, so a clashing title is rejected
                // whether the category is uploaded or queued.
                var result = await SyncOrQueue(category, async item =>
                {
                    await ThrowIfDuplicateExists(item);
                    return await UploadNewIssueCategory(item, true);
                },
                async item =>
                {
                    await ThrowIfDuplicateExists(item);
                    await AddToQueue(IssueSyncQueue.ActionType.Create, StateType.IssueCategory, item);
                    return item;
                },
                "CreateIssueCategory").ConfigureAwait(false);

                // A null result means neither path produced a category. The local list and
                // subscribers are then left unchanged and the caller gets false.
                if (result == null) 
                    return false;

                // Keeps the in-memory list ordered by Title, so views bound to it need no re-sort.
                IssueCategories.InsertSorted(result, c => c.Title, false);
                _messenger.Publish(new IssueCategoryAddedMessage(this, result));
                return true;
            });
        }

        /// <summary>
        /// Throws when another active category in the same project has the same title. The Id
        /// comparison lets an existing category be saved again under its own title. For example,
        /// saving category A titled "Electrical" again does not clash with itself, but a new
        /// category B titled "Electrical" does.
        /// </summary>
        private async Task ThrowIfDuplicateExists(IssueCategory category)
        {
            await ThrowIfDuplicateExists<IssueCategory>(c =>
                c.Id != category.Id &&
                c.Title == category.Title &&
                c.ProjectId == category.ProjectId &&
                c.IsActive);
        }

        public Task AddFiles(IssueFile[] files) => AddFiles(CurrentIssue, files);

        public Task DeleteFiles(IssueFile[] filesToRemove) => DeleteFiles(CurrentIssue, filesToRemove);

        public async Task DeleteFiles(IssueModel issueModel, IssueFile[] filesToRemove)
        {
            await WrapWithErrorHandling(async () =>
            {
                // The files are marked inactive before the operation is built, so both the upload
                // and the queued entry carry them as deactivated.
                Array.ForEach(filesToRemove, f => f.IsActive = false);

                // One operation object is shared by both delegates, so the online and queued paths
                // send the same project, issue and file set.
                var operation = new IssueFilesOperation { ProjectId = issueModel.Project.Id, IssueId = issueModel.Id, IssueFiles = filesToRemove };

                var result = await SyncOrQueue(filesToRemove, async item =>
                    {
                        // Online, the files are deleted on the server.
                        await UploadDeletedFiles(operation, true);

                        return item;
                    },
                    async item =>
                    {
                        await AddToQueue(IssueSyncQueue.ActionType.Delete, StateType.IssueFiles, operation);

                        return item;
                    }, nameof(DeleteFiles));

                if (result == null)
                    return;

                // Matches by Id rather than by reference, because the model's Files list may hold
                // different instances for the same file. ToArray takes a snapshot of the matches
                // before RemoveRange changes the list that the Where is reading.
                foreach (IssueFile fileToRemove in result)
                {
                    issueModel.Files.RemoveRange(issueModel.Files.Where(file => file.Id.Equals(fileToRemove.Id)).ToArray());
                }

                // Subscribers get the issue id and the removed files, so they can update their
                // views without reloading the issue.
                _messenger.Publish(new IssueFilesDeletedMessage(this, issueModel.Id, result));
            });
        }

        public async Task StartNewIssueCreation(Guid categoryId, Guid? documentId = null)
        {
            await WrapWithErrorHandling(async () =>
            {
                // The in-memory category list is checked first. The user database repository is
                // only queried when the category is not cached there.
                var category = IssueCategories.FirstOrDefault(c => c.Id == categoryId) ??
                               await (await _userDb.GetRepository<IssueCategory>()).Find(categoryId);

                if (category == null)
                {
                    throw new IdentityNullException($"{nameof(categoryId)}: '{categoryId}'");
                }

                Document document = null;

                // A document is optional. An id is given only when the issue is created from a
                // document, and an id that cannot be resolved throws instead of leaving a silently
                // unlinked issue.
                if (documentId != null)
                {
                    document = await _documentService.GetDocument(documentId.Value);

                    if (document == null)
                    {
                        throw new IdentityNullException($"{nameof(documentId)}: '{documentId}'");
                    }
                }

                var createdBy = await GetOrCreateActiveUser();

                // The draft gets a client-side Guid and the Unsuspecting status, which
                // UpdateDescription treats as not yet created and so never syncs. All collections
                // start empty so later code can add to them without null checks.
                var issueModel = new IssueModel
                {
                    Id = Guid.NewGuid(),
                    Category = category,
                    Description = string.Empty,
                    Document = document,
                    Project = _loadedProject,
                    Status = IssueStatus.Unsuspecting,
                    CreatedBy = createdBy,
                    Photos = new System.Collections.Generic.List<Client.Entities.Photo>(),
                    Files = new ObservableList<IssueFile>(),
                    Comments = new ObservableList<IssueComment>(),
                    History = new System.Collections.Generic.List<IssueHistoryModel>(),
                    IssueType = _lastIssueTypeId != null ? IssueTypes.FirstOrDefault(t => t.Id == _lastIssueTypeId.Value) : null,
                    IssueLocation = _lastIssueLocationId != null ? IssueLocations.FirstOrDefault(l => l.Id == _lastIssueLocationId.Value) : null,
                    IssuePriority = DefaultIssuePriority,
                    IsActive = true
                };
                // The handler stays attached to the draft so that later location changes made in
                // the UI are logged.
                issueModel.PropertyChanged += ReportIssueLocationChangedDetails;

                // Nothing is uploaded or queued here. The draft exists only in CurrentIssue until
                // FinalizeNewIssueCreation is called.
                CurrentIssue = issueModel;
            });
        }

        public Task<IssueModel> FinalizeNewIssueCreation(IssueModel issueModel = null)
        {
            return WrapWithErrorHandling(async () =>
            {
                // With no argument, the draft from StartNewIssueCreation is finalized.
                // CreateIssueCopy passes its own model instead.
                issueModel = issueModel ?? CurrentIssue;
                var issue = issueModel.ToIssue();
                // The status moves from the draft's Unsuspecting to Planned, and the time stamp is
                // set just before sending, on the entity actually uploaded or queued.
                issue.LastModified = DateTimeOffset.Now;
                issue.Status = IssueStatus.Planned;
                issue.IsActive = true;

                var serverIssue = await SyncOrQueue(issue, item => UploadNewIssue(item, true),
                async item =>
                {
                    await AddToQueue(IssueSyncQueue.ActionType.Create, StateType.Issue, item);
                    return item; },
                "FinalizeNewIssueCreation");

                if (serverIssue == null)
                    return null;

                // The returned entity holds ids, so it is mapped back to a model using the
                // category, type, location, priority and document objects from the model that was
                // finalized, plus the project's cached users and custom fields.
                var newIssue = serverIssue.ToIssueModel(_loadedProject, _usersInProject, issueModel.Category,
                    issueModel.IssueType, issueModel.IssueLocation, issueModel.IssuePriority, IssueCustomFields, issueModel.Document);
                _messenger.Publish(new IssueAddedMessage(this, newIssue));
                return newIssue;
            });
        }

        /// <summary>
        /// Copies the description, category, type, location and priority of the annotation's issue
        /// onto a new issue in the given document. Photos, files, comments and history start empty.
        /// The copy then goes through FinalizeNewIssueCreation and gets the same null-on-failure
        /// result.
        /// </summary>
        public async Task<IssueModel> CreateIssueCopy(AnnotationViewModel annotation, Document document)
        {
            var sourceIssue = annotation.Issue;

            var issue = new IssueModel
            {
                Id = Guid.NewGuid(),
                Description = sourceIssue.Description,
                Document = document,
                Project = _loadedProject,
                Status = IssueStatus.Unsuspecting,
                CreatedBy = await GetOrCreateActiveUser(),
                Category = sourceIssue.Category,
                Photos = new System.Collections.Generic.List<Photo>(),
                Files = new ObservableList<IssueFile>(),
                Comments = new ObservableList<IssueComment>(),
                History = new System.Collections.Generic.List<IssueHistoryModel>(),
                IssueType = sourceIssue.IssueType,
                IssueLocation = sourceIssue.IssueLocation,
                IsActive = true,
                IssuePriority = sourceIssue.IssuePriority
            };

            var issueCopy = await FinalizeNewIssueCreation(issue);
            return issueCopy;
        }

        /// <summary>
        /// Uses the current account's project user entry when one exists. Otherwise it builds an
        /// unsaved User from the account fields, so a creator is always available even if the
        /// project user list does not contain the account.
        /// </summary>
        private async Task<User> GetOrCreateActiveUser()
        {
            var users = await _projectService.GetUsers(_loadedProject.Id, false, false, false);
            var user = users.FirstOrDefault(u => u.UserId == _accountService.Account.Id) ?? new User
            {
                UserId = _accountService.Account.Id,
                Email = _accountService.Account.Email,
                FirstName = _accountService.Account.FirstName,
                LastName = _accountService.Account.LastName,
                ProjectId = _loadedProject.Id,
                IsActive = true
            };
            return user;
        }

        /// <summary>
        /// Logs the location chosen for the issue being created.
        /// </summary>
        private void ReportIssueLocationChangedDetails(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other property changes are ignored. A cleared location is logged as "none".
            if (e.PropertyName == nameof(IssueModel.IssueLocation) && sender is IssueModel issue)
                _logger.Info($"Issue {issue.Id}: location set to {issue.IssueLocation?.Title ?? "none"}");
        }

        public async Task UpdateDescription(string value)
        {
            await WrapWithErrorHandling(async () =>
            {
                // No issue is open, so the call does nothing.
                if (CurrentIssue == null)
                    return;

                var issue = CurrentIssue.ToIssue();

                // A draft has not been created on the server or in the queue yet. Its description
                // travels with FinalizeNewIssueCreation instead of as a separate update.
                if (issue.Status == Client.Entities.IssueTracking.IssueStatus.Unsuspecting)
                    return;

                // Debounce: each call stores its own cancellation holder. If the holder disposes
                // the one it replaces, an earlier call is cancelled, throws at
                // ThrowIfCancellationRequested after its 500 ms wait, and only the latest typed
                // value is sent.
                var disposable = new CancellationDisposable();
                _updateDescriptionDisposable.Disposable = disposable;

                var token = disposable.Token;

                await Task.Delay(500);
                token.ThrowIfCancellationRequested();

                // The result is discarded. The online path sends a single-property update for
                // Description, and the offline path queues the same property and value.
                _ = await SyncOrQueue(issue,
                        item => UploadModifiedIssue(item, item.ProjectId, item.Id, "Description", value, null, true),
                        async item =>
                        {
                            await QueueUpdateIssue(new IssueUpdateOperation
                            {
                                IssueId = item.Id,
                                ProjectId = item.ProjectId,
                                Property = "Description",
                                Value = value
                            });
                            return item;
                        }, nameof(UpdateDescription));
            });
        }

        public Task<bool> SendBackIssue(string reason)
        {
            return WrapWithErrorHandling(async () =>
            {
                var issue = CurrentIssue.ToIssue();

                // Offline, the queued entry holds the action together with the reason. The local
                // copy and all its tasks are set to Audited, the status the send-back is expected
                // to produce on the server.
                var result = await SyncOrQueue(issue, item => UploadSendBack(item, reason, true),
                    async item =>
                    {
                        await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueStatusActionWithComment,
                            new IssueStatusActionWithInfo
                            {
                                Action = IssueStatusAction.SendBack,
                                Issue = item,
                                Comment = reason
                            });
                        item.Status = LannoDor.Client.Entities.IssueTracking.IssueStatus.Audited;
                        item.Tasks.Safe().Do(t => t.Status = LannoDor.Client.Entities.IssueTracking.IssueStatus.Audited);
                        return item; }, nameof(SendBackIssue));

                if (result == null)
                    return false;

                return true;
            });
        }

        public async Task<bool> RetractIssue(string comment)
        {
            if (CurrentIssue == null)
            {
                return false;
            }

            // All five status actions share this shape: upload the action, or queue it with its
            // comment and set the local issue and task statuses to match. True is returned
            // whenever a result comes back.
            return await WrapWithErrorHandling(async () =>
            {
                var issue = CurrentIssue.ToIssue();

                var result = await SyncOrQueue(issue, item => UploadRetract(item, comment, true),
                    async item =>
                    {
                        await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueStatusActionWithComment,
                            new IssueStatusActionWithInfo
                            {
                                Action = IssueStatusAction.Retract,
                                Issue = issue,
                                Comment = comment
                            });
                        // A retracted issue and its tasks return to Planned locally until the
                        // queued action is sent.
                        item.Status = IssueStatus.Planned;
                        item.Tasks.Safe().Do(t => t.Status = IssueStatus.Planned);
                        return item;
                    }, nameof(RetractIssue));

                if (result == null)
                    return false;

                return true;
            });
        }

        public async Task<bool> RejectIssue(string comment)
        {
            if (CurrentIssue == null)
            {
                return false;
            }

            return await WrapWithErrorHandling(async () =>
            {
                var issue = CurrentIssue.ToIssue();

                var result = await SyncOrQueue(issue, item => UploadReject(item, comment, true),
                                async item =>
                                {
                                    await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueStatusActionWithComment, new IssueStatusActionWithInfo
                                    {
                                        Action = IssueStatusAction.Reject,
                                        Issue = item,
                                        Comment = comment
                                    });
                                    // Rejection also puts the issue and its tasks back to Planned.
                                    // Unlike retraction, subscribers are told through
                                    // IssueUpdatedMessage.
                                    item.Status = IssueStatus.Planned;
                                    item.Tasks.Safe().Do(t => t.Status = IssueStatus.Planned);
                                    return item; }, nameof(RejectIssue));

                if (result == null)
                    return false;
                _messenger.Publish(new IssueUpdatedMessage(this, result));
                return true;
            });
        }

        public async Task<bool> CloseIssue(string reason)
        {
            if (CurrentIssue == null)
            {
                return false;
            }

            return await WrapWithErrorHandling(async () =>
            {
                var issue = CurrentIssue.ToIssue();
                var result = await SyncOrQueue(issue, issue => UploadClose(issue, reason, true),
                                async issue =>
                                {
                                    await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueStatusActionWithComment, new IssueStatusActionWithInfo
                                    {
                                        Action = IssueStatusAction.Close,
                                        Issue = issue,
                                        Comment = reason
                                    });
                                    // Closing marks the issue and every task Closed locally, so
                                    // lists show it as closed before synchronization.
                                    issue.Status = IssueStatus.Closed;

                                issue.Tasks.Safe().Do(t => t.Status = IssueStatus.Closed);
                                    return issue; }, nameof(CloseIssue));

                if (result == null)
                    return false;

                _messenger.Publish(new IssueUpdatedMessage(this, result));
                return true;
            });
        }

        public async Task<bool> ReopenIssue(string reason)
        {
            if (CurrentIssue == null)
            {
                return false;
            }

            return await WrapWithErrorHandling(async () =>
            {
                var issue = CurrentIssue.ToIssue();

                var result = await SyncOrQueue(issue, issue => UploadReopen(issue, reason, true),
                                async issue =>
                                {
                                    await AddToQueue(IssueSyncQueue.ActionType.Update, StateType.IssueStatusActionWithComment,
                            new IssueStatusActionWithInfo
                            {
                                                Action = IssueStatusAction.Reopen,
                                                Issue = issue,
                                                Comment = reason
                                            });

                                    issue.Status = IssueStatus.Planned;

                                    // While reopening offline, the issue's creator is checked
                                    // against the project users. If the creator is no longer
                                    // listed, the current account becomes CreatedBy, so the
                                    // reopened issue has a creator who is a project member.
                                    var users = await _projectService.GetUsers(issue.ProjectId, false, false, true);
                                    var user = users.FirstOrDefault(u => u.UserId == issue.CreatedBy);

                                    if (user == null)
                                    {
                                        issue.CreatedBy = _accountService.Account.Id;
                                    }

                                    // The tasks are cleared rather than reset, so the reopened
                                    // issue starts with no tasks.
                                    issue.Tasks = new IssueTask[0];

                                    //create comment about reopening
                                    var issueComment = new IssueComment
                                    {
                                        Comment = reason,
                                        CreatedBy = _accountService.Account.Id,
                                        Date = DateTimeOffset.Now,
                                        IssueId = CurrentIssue.Id,
                                        ProjectId = CurrentIssue.Project.Id
                                    };
                                    // The reason is appended to the existing comments as a new
                                    // comment by the current account, so it shows in the issue's
                                    // comment list before synchronization.
                                    issue.Comments = issue.Comments.Concat(new[] { issueComment }).ToArray();

                                    // The issue's annotation is reopened both in its view model
                                    // and in its stored entity, so the drawing no longer shows the
                                    // issue as closed.
                                    var issueAnnotationView = await _annotationService.FindIssueAnnotation(issue.Id);

                                    if (issueAnnotationView != null)
                                    {
                                        issueAnnotationView.IsClosed = false;
                                        var annotationEntity = await _annotationService.GetAnnotation(issueAnnotationView.Id);

                                        if (annotationEntity != null)
                                        {
                                            annotationEntity.IsClosed = false;
                                        }
                                    }

                                    return issue; }, nameof(ReopenIssue));

                if (result == null)
                    return false;

                // Subscribers receive the locally updated issue in the offline case, or the
                // server's result when the upload path ran.
                _messenger.Publish(new IssueUpdatedMessage(this, result));
                return true;
            });
        }
    }
}
