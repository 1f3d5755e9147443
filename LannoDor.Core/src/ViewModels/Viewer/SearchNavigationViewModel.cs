/*
 * Tracks a 1-based position within a set of sheet text search results and raises
 * NavigateToResultRequested with the result at that position whenever it changes. Assigning
 * SearchResults resets the count and moves to the first result. The previous and next commands
 * step the index within 1..ResultCount, and their enabled states follow the Can properties.
 */
using System;
using System.Collections.Generic;
using LannoDor.Client.Entities.SheetText;

namespace LannoDor.Core.ViewModels.Viewer
{
    using System;
    using System.Linq;
    using MvvmCross.Commands;
    using MvvmCross.ViewModels;

    public class SearchNavigationViewModel : MvxViewModel
    {
        private bool _canGoToPreviousResult;
        private bool _canGoToNextResult;
        private int _currentResultIndex;
        private int _resultCount;
        private IEnumerable<SheetText> _searchResults;

        private IMvxCommand _goToPreviousResultCommand;
        private IMvxCommand _goToNextResultCommand;

        public event EventHandler<SheetText> NavigateToResultRequested;

        public bool CanGoToPreviousResult
        {
            get => _canGoToPreviousResult;
            set
            {
                if (SetProperty(ref _canGoToPreviousResult, value))
                {
                    GoToPreviousResultCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool CanGoToNextResult
        {
            get => _canGoToNextResult;
            set
            {
                if (SetProperty(ref _canGoToNextResult, value))
                {
                    GoToNextResultCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public int CurrentResultIndex
        {
            get => _currentResultIndex;
            set
            {
                if (SetProperty(ref _currentResultIndex, value))
                {
                    // Index 0 means no result. With 3 results, index 1 disables previous and
                    // enables next, and index 3 does the reverse.
                    CanGoToPreviousResult = CurrentResultIndex > 1;
                    CanGoToNextResult = CurrentResultIndex < ResultCount;
                    // The index is 1-based, hence the minus one. When it drops to 0, the event is
                    // raised with null, since ElementAtOrDefault(-1) yields the default value.
                    NavigateToResultRequested?.Invoke(this, SearchResults?.ElementAtOrDefault(CurrentResultIndex - 1));
                }
            }
        }

        public int ResultCount
        {
            get => _resultCount;
            private set
            {
                if (SetProperty(ref _resultCount, value))
                {
                    CanGoToNextResult = CurrentResultIndex < ResultCount;
                }
            }
        }

        public IEnumerable<SheetText> SearchResults
        {
            get => _searchResults;
            set
            {
                if (SetProperty(ref _searchResults, value))
                {
                    // Resetting to 0 first makes the assignment below a real change even if the
                    // index was already 1. Navigation to the new first result is therefore raised
                    // whenever the new set is non-empty.
                    CurrentResultIndex = 0;
                    // Count() enumerates the whole sequence once, and a null sequence counts as
                    // zero.
                    ResultCount = SearchResults?.Count() ?? 0;
                    CurrentResultIndex = ResultCount > 0 ? 1 : 0;
                }
            }
        }

        public IMvxCommand GoToPreviousResultCommand => _goToPreviousResultCommand
            ?? (_goToPreviousResultCommand = new MvxCommand(GoToPreviousResult, () => CanGoToPreviousResult));

        public IMvxCommand GoToNextResultCommand => _goToNextResultCommand
            ?? (_goToNextResultCommand = new MvxCommand(GoToNextResult, () => CanGoToNextResult));

        private void GoToPreviousResult()
        {
            CurrentResultIndex = Math.Max(1, CurrentResultIndex - 1);
        }

        private void GoToNextResult()
        {
            CurrentResultIndex = Math.Min(ResultCount, CurrentResultIndex + 1);
        }
    }
}
