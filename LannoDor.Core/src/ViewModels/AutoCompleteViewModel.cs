/*
 * Backs a tag entry field with suggestions. Typed text filters the suggestions, which are ordered
 * by last use with the newest first. Adding a tag stores a copy of it and either marks its
 * existing suggestion as used now or appends a new suggestion. Reading FilteredSuggestions also
 * sets HideSuggestions, so the flag follows the latest read of the filtered list.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels
{
    public class AutoCompleteViewModel : MvxViewModel
    {
        private ObservableList<ISuggestion> _suggestions = new ObservableList<ISuggestion>();
        private string _searchQuery;
        private ObservableList<ITag> _tags = new ObservableList<ITag>();

        public AutoCompleteViewModel()
        {
            AddTagCommand = new MvxCommand<ResourceViewModel>(AddTag);
        }

        public ObservableList<ISuggestion> Suggestions
        {
            get => _suggestions;
            private set => SetProperty(ref _suggestions, value);
        }

        public IEnumerable<ISuggestion> FilteredSuggestions
        {
            get
            {
                // Matching is a substring test on both strings in lower case, and suggestions with
                // null Text are skipped. For example, the query "Ab" matches "cab" and "ABC".
                var suggestions = string.IsNullOrEmpty(SearchQuery)
                                      ? Suggestions.Safe().OrderByDescending(s => s.LastUsedDate)
                                      : Suggestions.Safe()
                                                   .Where(s => s.Text != null && s.Text.ToLowerInvariant().Contains(SearchQuery.ToLowerInvariant()))
                                                   .OrderByDescending(s => s.LastUsedDate);

                // Hidden when the query is empty, even though every suggestion is returned then,
                // or when nothing matches.
                HideSuggestions = string.IsNullOrEmpty(SearchQuery) || suggestions.None();

                return suggestions;
            }
        }

        public ObservableList<ITag> Tags
        {
            get => _tags;
            private set => SetProperty(ref _tags, value);
        }

        public ICommand AddTagCommand { get; }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                if (SetProperty(ref _searchQuery, value))
                {
                    // Makes the view re-read FilteredSuggestions, and that read updates
                    // HideSuggestions.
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

        private void AddTag(ResourceViewModel resourceViewModel)
        {
            // Stores a new instance with the same Id and Text, not the instance that was passed
            // in.
            var newTag = new ResourceViewModel
            {
                Id = resourceViewModel.Id,
                Text = resourceViewModel.Text
            };

            Tags.Add(newTag);

            // Matched by Id. An existing suggestion only gets its last-used time set to now, which
            // moves it to the front of the ordering; otherwise a new suggestion is appended. Tags
            // is not checked, so adding the same tag twice adds it twice.
            var existingTagInSuggestion = Suggestions.FirstOrDefault(s => s.Id == resourceViewModel.Id);
            if (existingTagInSuggestion != null)
            {
                existingTagInSuggestion.LastUsedDate = DateTimeOffset.Now;
            }
            else
            {
                Suggestions.Add(new NewTagSuggestionViewModel
                {
                    Id = newTag.Id,
                    Text = newTag.Text,
                    LastUsedDate = DateTimeOffset.Now
                });
            }
        }
    }

    /// <summary>
    /// Suggestion that AddTag creates for a tag that had no suggestion yet.
    /// </summary>
    public class NewTagSuggestionViewModel : MvxViewModel, ISuggestion
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public DateTimeOffset? LastUsedDate { get; set; }
    }
}
