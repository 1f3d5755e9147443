/*
 * Fills a comment field and three tag and suggestion lists with fixed entries once the view model
 * is initialized, giving the autocomplete and suggestion controls content to render. The two child
 * view models are created with the instance and never replaced, so views bound to them see the
 * items added later in Initialize.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.ViewModels
{
    public class ComponentsViewModel : BaseViewModel
    {
        /// <summary>
        /// Created once per instance by the get-only property initializer.
        /// </summary>
        public AutoCompleteViewModel ResourcesViewModel { get; } = new AutoCompleteViewModel();
        public SuggestionsViewModel SuggestionsViewModel { get; } = new SuggestionsViewModel();

        /// <summary>
        /// Backing field for Comment; the setter only stores the value.
        /// </summary>
        string _comment;
        public string Comment {
            get => _comment;
            set { _comment = value; }
        }

        /// <summary>
        /// Fixed English text, not passed through Localize like the texts of the other screens.
        /// </summary>
        public string PlaceHolder => "Add a comment";

        /// <summary>
        /// Base initialization is awaited first, so anything it sets up is in place before the
        /// lists are filled.
        /// </summary>
        public override async Task Initialize()
        {
            await base.Initialize();
            // Long text built from one sentence repeated over and over.
            Comment = "This is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a commentThis is a comment";
            // Twelve suggestions go into the autocomplete list: six names followed by six entries
            // whose text grows one character at a time, from one to six letters.
            ResourcesViewModel.Suggestions.AddRange(new NewTagSuggestionViewModel[]
            {
                new NewTagSuggestionViewModel()
                {
                    // Guid.NewGuid gives each entry its own Id, different from every other entry
                    // and from any earlier run, so two entries with the same text, such as a
                    // suggestion and a tag, still have distinct ids.
                    Id = Guid.NewGuid(),
                    Text = "Avery Stone"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Casey Brooks"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Jordan Blake"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Riley Hart"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Taylor Reed"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Morgan Lane"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "i"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "ii"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "iii"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "iiii"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "iiiii"
                },
                new NewTagSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "iiiiii"
                }
            });
            // Five entries are added as tags, the last one with a long two-word text.
            ResourcesViewModel.Tags.AddRange(new ResourceViewModel[]
            {
                new ResourceViewModel()
                {
                    // Tag ids are new GUIDs too, so a tag never shares an Id with the suggestion
                    // of the same text.
                    Id = Guid.NewGuid(),
                    Text = "Avery Stone"
                },
                new ResourceViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Casey Brooks"
                },
                new ResourceViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Jordan Blake"
                },
                new ResourceViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Riley Hart"
                },
                new ResourceViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Supercalafragalistic Expialadocious"
                }
            });
            // Six entries go to the separate suggestions view model, reusing the first six names
            // of the autocomplete list as NewItemFromSuggestionViewModel items.
            SuggestionsViewModel.Suggestions.AddRange(new NewItemFromSuggestionViewModel[]
            {
                new NewItemFromSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Avery Stone"
                },
                new NewItemFromSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Casey Brooks"
                },
                new NewItemFromSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Jordan Blake"
                },
                new NewItemFromSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Riley Hart"
                },
                new NewItemFromSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Taylor Reed"
                },
                new NewItemFromSuggestionViewModel()
                {
                    Id = Guid.NewGuid(),
                    Text = "Morgan Lane"
                }
            });
        }
    }
}
