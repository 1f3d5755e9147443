/*
 * Keeps a list of suggestions, filters it by a search query for display, and records suggestions
 * the user picks. Changing SearchQuery raises a change for FilteredSuggestions. That getter both
 * computes the filtered list and sets HideSuggestions as a side effect. AddSelectedValueCommand
 * either refreshes the last-used date of a suggestion with the same Id or appends a new one dated
 * now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services.Entities;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels
{
    public class SuggestionsViewModel : MvxViewModel
    {
        private ObservableList<ISuggestion> _suggestions = new ObservableList<ISuggestion>();
        public ObservableList<ISuggestion> Suggestions
        {
            get => _suggestions;
            private set => SetProperty(ref _suggestions, value);
        }

        private string _searchQuery;
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                if (SetProperty(ref _searchQuery, value))
                {
                    RaisePropertyChanged(() => FilteredSuggestions);
                }
            }
        }

        private bool _hideSuggestions;
        public bool HideSuggestions
        {
            get => _hideSuggestions;
            set => SetProperty(ref _hideSuggestions, value);
        }

        public IEnumerable<ISuggestion> FilteredSuggestions
        {
            get
            {
                // Matching is a case-insensitive substring test, and entries with null Text never
                // match; both branches sort by most recent use first. Example: the query "ab"
                // matches "Tab" and "ABC".
                var result = string.IsNullOrEmpty(SearchQuery)
                    ? Suggestions.Safe()
                        .OrderByDescending(s => s.LastUsedDate) 
                    : Suggestions.Safe()
                        .Where(s =>
                            s.Text != null && s.Text.ToLowerInvariant().Contains(SearchQuery.ToLowerInvariant()))
                        .OrderByDescending(s => s.LastUsedDate);
                
                // Suggestions are hidden when the query is empty, even though the full list was
                // computed, or when nothing matches.
                HideSuggestions = string.IsNullOrEmpty(SearchQuery) ||result.None();
                
                return result;
            }
        }

        private ISuggestion _selectedSuggestion;

        public ISuggestion SelectedSuggestion
        {
            get => _selectedSuggestion;
            set => SetProperty(ref _selectedSuggestion, value);
        }

        public ICommand AddSelectedValueCommand { get; }

        public SuggestionsViewModel()
        {
            AddSelectedValueCommand = new MvxCommand<NewItemFromSuggestionViewModel>(AddItem);
        }
        
        private void AddItem(NewItemFromSuggestionViewModel suggestionViewModel)
        {
            SelectedSuggestion = suggestionViewModel;

            if (SelectedSuggestion != null)
            {
                // Matches by Id only; the existing entry keeps its own Text.
                var existingTag = Suggestions.FirstOrDefault( s => s.Id == SelectedSuggestion.Id);
                
                if (existingTag is { })
                {
                    // The picked item's LastUsedDate is copied as it is, so it may be null.
                    existingTag.LastUsedDate = SelectedSuggestion.LastUsedDate;
                }
                else
                {
                    // New entries get the current time instead of the picked item's date, so they
                    // sort ahead of older entries.
                    Suggestions.Add(new NewTagSuggestionViewModel
                    {
                        Id = suggestionViewModel.Id,
                        Text = suggestionViewModel.Text,
                        LastUsedDate = DateTimeOffset.Now
                    });
                }
            }
        }
    }
    
    /// <summary>
    /// Plain ISuggestion holder that AddSelectedValueCommand receives, with three settable
    /// properties and no behaviour of its own.
    /// </summary>
    public class NewItemFromSuggestionViewModel : MvxViewModel, ISuggestion
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public DateTimeOffset? LastUsedDate { get; set; }
    }
}
