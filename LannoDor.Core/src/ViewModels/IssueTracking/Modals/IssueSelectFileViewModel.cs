/*
 * Shows the current issue's attached files and lets the user add or remove them, with the shared
 * picking, download and selection behaviour coming from SelectFileViewModel. Initialize reads the
 * issue from the service, and ProjectId and both permission checks read it too, so they need
 * Initialize to have run. New files are saved as attachments, queued for upload and added to the
 * issue, while deleted ones are marked inactive and sent to the service.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Files;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueSelectFileViewModel : SelectFileViewModel<IssueFile>
    {
        /// <summary>
        /// The ability to update file is determined by project role
        /// and by issue role (author or assignee).
        /// </summary>
        public bool UserCanModify =>
            ((int) _issue.Project.ProjectRole > 3 || _issue.IsOwner) ||
            _issue.IsAssignee;

        /// <summary>
        /// The ability to delete file is determined by project role
        /// and by issue role (author or assignee).
        /// </summary>
        public bool UserCanDelete =>
            ((int) _issue.Project.ProjectRole >= 6 || _issue.IsOwner) ||
            _issue.IsAssignee;

        protected override Guid ProjectId => _issue.Project.Id;

        public IssueSelectFileViewModel(IFileManager fileManager, IAttachmentService attachmentService,
            ILannoDorFileDownloadCache downloadCache, IIssueTrackingService issueTrackingService) : base(fileManager,
            downloadCache, attachmentService)
        {
            _attachmentService = attachmentService;
            _issueTrackingService = issueTrackingService;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            _issue = _issueTrackingService.CurrentIssue;
            // Newest first; a file with no upload time sorts as MaxValue, so it comes before all
            // dated files.
            var files = _issue.Files.OrderByDescending(f => f.UploadedOn ?? DateTimeOffset.MaxValue)
                .Select(f => new SelectableIssueFileViewModel(f, DownloadCommand, OpenWithCommand, false));
            Files.ReplaceAll(files);
        }

        protected override async Task SaveFiles(SelectFileResult[] files)
        {
            var issueFiles = new List<IssueFile>();
            foreach (var file in files)
            {
                var issueFile = new IssueFile()
                {
                    Id = Guid.NewGuid(),
                    Filename = file.Filename,
                    Size = file.Size,
                    UploadedBy = CurrentAccount.Id,
                    UploadedOn = DateTimeOffset.Now
                };
                await _attachmentService.SaveAttachment(issueFile.Id, ProjectId, file);
                issueFiles.Add(issueFile);
            }

            // The upload is not awaited, so AddFiles proceeds whether or not it has finished. New
            // items go to the top to match the newest-first order.
            _attachmentService.UploadPendings().FireAndForget();
            await _issueTrackingService.AddFiles(issueFiles.ToArray());
            Files.InsertRange(0,
                issueFiles.Select(f => new SelectableIssueFileViewModel(f, DownloadCommand, OpenWithCommand, false)));
        }

        protected override async Task DeleteFiles()
        {
            var files = Files.Where(f => f.Selected).ToArray();
            if (files.None())
            {
                return;
            }

            // Items leave the list and select mode ends before the service call, so the screen
            // updates while the delete is still pending.
            Files.RemoveRange(files);
            SetSelectMode(false);
            var filesToDelete = files.Select(f =>
            {
                var issueFile = f.ToFile();
                issueFile.IsActive = false;
                return issueFile;
            }).ToArray();
            await _issueTrackingService.DeleteFiles(filesToDelete);
        }

        private IssueModel _issue;
        private readonly IAttachmentService _attachmentService;
        private readonly IIssueTrackingService _issueTrackingService;
    }
}
