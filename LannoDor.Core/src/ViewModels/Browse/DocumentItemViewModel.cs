/*
 * Wraps one Document as a selectable, downloadable list item for browsing and search results,
 * exposing status flags, thumbnail location, revision text and a command that opens the document
 * detail screen. The static Create methods build items, layering download state, thumbnail size
 * and search-match data over what the constructor reads from the document. The four status flags
 * feed HasEmptyStatus, and the workflow flag plus the pins setting feed IsWorkflowBadgeVisible, so
 * their setters raise change notifications for those computed properties. ThumbnailUrl is computed
 * on first read and cached in _thumbnailUrl.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using Diacritics;
using Extensions;
using Models.Navigation;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.ViewModels.Browse
{
    public class DocumentItemViewModel : SelectableDownloadableItemViewModel, ISearchableItem
    {
        /// <summary>
        /// Used by ShareFileName: a Name of "A101" and RevisionName of "3" give "A101_Rev3".
        /// </summary>
        private const string FileNameRevFormat = "{0}_Rev{1}";

        private readonly StorageInfo _storageInfo;
        private int _thumbnailSize;
        private bool _displayDescription;
        private bool _hasAnnotations;
        private bool _hasIssues;
        private bool _hasTakeoffs;
        private bool _hasWorkflows;
        private bool _isWorkflowPinsEnabled;

        /// <summary>
        /// Cache behind ThumbnailUrl; while null, the next read computes it again.
        /// </summary>
        protected string _thumbnailUrl;

        /// <summary>
        /// Set only through the DocumentSearchResult overload of Create; null for items built from
        /// a plain Document.
        /// </summary>
        private IEnumerable<SheetTextWithKeyword> _contentSearchResults;
        private bool _keywordMatchInName;

        /// <summary>
        /// Object initializer values run after the constructor, so the download item's status (or
        /// None) replaces the status read from the document, and the caller's thumbnailSize
        /// replaces the 3 passed to the constructor.
        /// </summary>
        public static DocumentItemViewModel Create(Document doc, 
            StorageInfo storageInfo, 
            DownloadedItem downloadItem = null, 
            int thumbnailSize = 3)
        {
            try
            {
                return new DocumentItemViewModel(doc, storageInfo, 3)
                {
                    _thumbnailSize = thumbnailSize,
                    IsOffline = downloadItem?.RootId != null,
                    DownloadStatus = downloadItem?.Status ?? DownloadStatus.None,
                    HasAnnotations = doc.HasAnnotations,
                    HasTakeoffs = doc.HasTakeoffs,
                    HasWorkflows = doc.HasWorkflows,
                    HasIssues = Mvx.IoCProvider.Resolve<IIssueTrackingService>().DocumentHasIssues(doc.RevisionOf ?? doc.Id)
                };
            }
            catch (Exception e)
            {
                // Any failure, including resolving the issue tracking service, is logged and
                // yields null instead of an item.
                e.LogException("Failed to construct DocumentItemViewModel");
                return null;
            }
        }

        /// <summary>
        /// Builds the item as for a plain document, then attaches the sheet-text matches and
        /// whether the keyword matched the name, for search result display.
        /// </summary>
        public static DocumentItemViewModel Create(DocumentSearchResult doc,
            StorageInfo storageInfo,
            DownloadedItem downloadItem = null,
            int thumbnailSize = 3)
        {
            var item = Create(doc.Document, storageInfo, downloadItem, thumbnailSize);
            item.ContentSearchResults = doc.ContentMatches;
            item.KeywordMatchInName = doc.MatchIsInName;

            return item;
        }

        /// <summary>
        /// Uses StorageInfo.Empty and no download item, then awaits LoadPathIfRequired so the
        /// returned item already has its path.
        /// </summary>
        public static async Task<DocumentItemViewModel> CreateDocumentItemViewModelWithPath(Document document)
        {
            var result = Create(document, StorageInfo.Empty);
            await result.LoadPathIfRequired();
            return result;
        }

        /// <summary>
        /// A null document leaves Document null and every flag false; IsViewerSupported stays
        /// false, so ThumbnailUrl then returns null.
        /// </summary>
        protected DocumentItemViewModel(Document document, 
            StorageInfo storageInfo, 
            int thumbnailSize = 3)
        {
            _thumbnailSize = thumbnailSize;
            _storageInfo = storageInfo;

            if (document != null)
            {
                Document = document;
                DownloadStatus = document.DownloadStatus;
                HasAnnotations = document.HasAnnotations;
                HasTakeoffs = document.HasTakeoffs;
                HasWorkflows = document.HasWorkflows;
                // Issues are looked up by the id this document is a revision of, or its own id
                // when RevisionOf is null.
                HasIssues = Mvx.IoCProvider.Resolve<IIssueTrackingService>().DocumentHasIssues(document.RevisionOf ?? document.Id);
                IsViewerSupported = document.IsViewerSupported();
            }
        }
        
        public bool IsViewerSupported { get; protected set; }
        
        public Document Document { get; set; }

        public string ThumbnailUrl
        {
            get
            {
                // Only viewer-supported documents get a thumbnail; later reads reuse the cached
                // value.
                if (IsViewerSupported && _thumbnailUrl == null)
                {
                    // A downloaded document uses the page 1 thumbnail file from its local archive;
                    // otherwise a page 1 URL is built from the storage info.
                    _thumbnailUrl = IsDownloaded
                        ? Mvx.IoCProvider.Resolve<DocumentDownloadService>()
                            .GetFilePathFromArchive(Document.Id, Document.GetDocumentThumbnailFileName(1, _thumbnailSize))
                        : GetThumbnailUrl(1, _thumbnailSize);
                }

                return _thumbnailUrl;
            }
        }

        public bool DisplayTitle => !string.IsNullOrEmpty(Document.Title);

        public bool DisplayDescription
        {
            get => _displayDescription;
            set => SetProperty(ref _displayDescription, value);
        }

        public bool HasAnnotations
        {
            get => _hasAnnotations;
            set
            {
                // SetProperty returns true only when the value changed, so HasEmptyStatus is
                // re-announced only on a real change; the other three flags follow the same rule.
                if (SetProperty(ref _hasAnnotations, value))
                {
                    RaisePropertyChanged(nameof(HasEmptyStatus));
                }
            }
        }

        public bool HasIssues
        {
            get => _hasIssues;
            set
            {
                if (SetProperty(ref _hasIssues, value))
                {
                    RaisePropertyChanged(nameof(HasEmptyStatus));
                }
            }
        }

        public bool HasTakeoffs
        {
            get => _hasTakeoffs;
            set
            {
                if (SetProperty(ref _hasTakeoffs, value))
                {
                    RaisePropertyChanged(nameof(HasEmptyStatus));
                }
            }
        }

        public bool HasWorkflows
        {
            get => _hasWorkflows;
            set
            {
                if (SetProperty(ref _hasWorkflows, value))
                {
                    RaisePropertyChanged(nameof(HasEmptyStatus));
                    // The badge depends on this flag and on IsWorkflowPinsEnabled, so both setters
                    // announce it.
                    RaisePropertyChanged(nameof(IsWorkflowBadgeVisible));
                }
            }
        }

        public bool IsWorkflowPinsEnabled
        {
            get => _isWorkflowPinsEnabled;
            set
            {
                if (SetProperty(ref _isWorkflowPinsEnabled, value))
                {
                    RaisePropertyChanged(nameof(IsWorkflowBadgeVisible));
                }
            }
        }

        public bool IsWorkflowBadgeVisible => HasWorkflows && IsWorkflowPinsEnabled;

        /// <summary>
        /// True only when none of issues, annotations, takeoffs or workflows is present.
        /// </summary>
        public bool HasEmptyStatus => !HasIssues && !HasAnnotations && !HasTakeoffs && !HasWorkflows;

        /// <summary>
        /// A null Document shows the "not_current" text.
        /// </summary>
        public string IsCurrentFormatted => Document != null && Document.IsCurrentRevision ? TextProvider.GetText("current") : TextProvider.GetText("not_current");

        public IEnumerable<SheetTextWithKeyword> ContentSearchResults
        {
            get => _contentSearchResults;
            set => SetProperty(ref _contentSearchResults, value);
        }

        public bool KeywordMatchInName
        {
            get => _keywordMatchInName;
            set => SetProperty(ref _keywordMatchInName, value);
        }

        public string GetThumbnailUrl(int page, int size)
        {
            return Document.GetDocumentThumbnailUrl(page, size, _storageInfo);
        }

        public string SheetNameAndRevision => DocumentHelper.GetSheetNameAndRevision(Document);
        
        public string FormattedRevision => DocumentHelper.GetFormattedRevision(Document);
        
        public ICommand ShowDetailCommand { get; private set; }

        protected override void InitCommands()
        {
            base.InitCommands();

            // The bool command parameter is passed on as the detail screen's permission to
            // navigate on to the viewer.
            ShowDetailCommand = CommandFactory.CreateAsyncCommand<bool>(ShowDetail);
        }

        private async Task ShowDetail(bool shouldAllowNavigationToViewer)
        {
            // Awaits only the first value of the multi-selection stream, so a tap while
            // multi-selection is on does nothing here.
            var multiSelectionIsActive = await Mvx.IoCProvider.Resolve<ProjectBrowseService>().GetAndObserveMultiSelectionActivated().Take(1);
            
            if (multiSelectionIsActive) return;

            // Documents the viewer cannot show never open the detail screen.
            if (IsViewerSupported)
                ShowViewModel<DocumentDetailViewModel, DocumentDetailNavModel>(new DocumentDetailNavModel { DocumentId = Document.Id, ShowAllowNavigationToViewer = shouldAllowNavigationToViewer });

        }

        public override string GetName()
        {
            return Document?.DisplayName;
        }

        public override Guid GetId()
        {
            // Unlike GetName and GetParentFolderId, this needs Document to be set.
            return Document.Id;
        }

        public override Guid? GetParentFolderId()
        {
            return Document?.ParentFolderId;
        }

        public override ItemType ItemType => ItemType.Document;
        public string ShareFileName => string.Format(FileNameRevFormat, Document.Name, Document.RevisionName);

        /// <summary>
        /// Name and file extension are both passed through LowerizedNoDiacritics so search can
        /// compare them with text normalized the same way.
        /// </summary>
        public string[] SearchableText => new[]
        {
            Document.Name.LowerizedNoDiacritics(),
            Document.FileExtension.LowerizedNoDiacritics()
        };

        public override bool Equals(object obj)
        {
            // Equal only when the base comparison holds and both documents also have the same
            // height and width.
            return (base.Equals(obj) && obj is DocumentItemViewModel doc && Document.Height == doc.Document.Height && Document.Width == doc.Document.Width);
        }

        public override int GetHashCode()
        {
            // XORs the base hash with the hashes of the same height and width that Equals
            // compares, so equal items give equal hashes.
            return base.GetHashCode() ^ Document.Height.GetHashCode() ^ Document.Width.GetHashCode();
        }
    }
}
