/*
 * Holds the state of a folder navigation modal in Rx subjects: search query, hyperlink title,
 * selected document, selected page, a navigation-ended flag and a one-shot selection result. The
 * value subjects are BehaviorSubjects seeded with empty strings, no document, page 1 and false, so
 * observers get the current value on subscribing. SelectionComplete ties the two outcomes
 * together: it marks navigation ended, then hands the selection decision to
 * AwaitSelectionCompleted.
 */
using LannoDor.Client.Entities;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace LannoDor.Core.Services.Modals
{
    public class ModalFolderNavigationService
    {
        private readonly ISubject<String> _searchQuerySubject = new BehaviorSubject<String>(String.Empty);
        private readonly ISubject<String> _hyperlinkTitleSubject = new BehaviorSubject<String>(String.Empty);
        private readonly ISubject<Document> _selectedDocumentSubject = new BehaviorSubject<Document>(null);
        private readonly ISubject<Int32> _selectedPageSubject = new BehaviorSubject<Int32>(1);
        private readonly ISubject<Boolean> _navigationEndedSubject = new BehaviorSubject<Boolean>(false);
        /// <summary>
        /// A plain Subject: a SelectionComplete made before AwaitSelectionCompleted subscribes is
        /// lost.
        /// </summary>
        private readonly ISubject<Boolean> _executeCompareSubject = new Subject<Boolean>();
        public ModalFolderNavigationService()
        {
        }

        public Task<Boolean> AwaitSelectionCompleted()
            => _executeCompareSubject.Take(1).ToTask();

        public void NavigationComplete(Boolean shouldNavigate)
            => _navigationEndedSubject.OnNext(shouldNavigate);

        /// <summary>
        /// Navigation-ended observers see true before the awaiting task receives
        /// shouldExecuteSelection, and the flag is true even when the selection is cancelled.
        /// </summary>
        public void SelectionComplete(Boolean shouldExecuteSelection)
        {
            NavigationComplete(true);
            _executeCompareSubject.OnNext(shouldExecuteSelection);
        }
        public IObservable<Boolean> GetAndObserveNavigationEnded()
            => _navigationEndedSubject;

        /// <summary>
        /// UpdateSearchQuery(null) still stores null, which observers here skip; a later update to
        /// an empty string then emits, since null differs from it.
        /// </summary>
        public IObservable<String> GetAndObserveSearchQuery()
            => _searchQuerySubject
                .Where(x => x != null);

        public IObservable<String> GetAndObserveHyperlinkTitle()
            => _hyperlinkTitleSubject
                .Where(x => x != null);

        public IObservable<Document> GetAndObserveSelectedDocument()
            => _selectedDocumentSubject;

        public IObservable<Int32> GetAndObserveSelectedPage()
             => _selectedPageSubject;

        /// <summary>
        /// Skips repeats by ordinal string equality: setting "abc" twice in a row emits once.
        /// </summary>
        public async Task UpdateSearchQuery(String value)
        {
            var existingValue = await _searchQuerySubject.Take(1);
            if (existingValue != value)
            {
                _searchQuerySubject.OnNext(value);
            }
        }

        /// <summary>
        /// Unlike UpdateSearchQuery, this emits even when the title is unchanged.
        /// </summary>
        public void UpdateHyperlinkTitle(String value)
            => _hyperlinkTitleSubject.OnNext(value);

        public void UpdateSelectedDocument(Document value)
        {
            _selectedDocumentSubject.OnNext(value);
        }

        public void UpdateSelectedPage(Int32 value)
        {
            _selectedPageSubject.OnNext(value);
        }
    }
}
