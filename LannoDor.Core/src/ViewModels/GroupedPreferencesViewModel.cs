/*
 * Groups preferences under a title so lists can use them as an IGrouping keyed by that title. The
 * constructor puts the given items into a new ObservableList, and both enumerators walk that list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Preferences;

namespace ViewModels
{
    public class GroupedPreferencesViewModel : IGrouping<string, PreferencesItem>
    {
        public GroupedPreferencesViewModel(string title, IList<PreferencesItem> preferences)
        {
            Title = title;
            // Later changes to the caller's list are not tracked; bindings watch Preferences
            // instead.
            Preferences = new ObservableList<PreferencesItem>(preferences);
        }

        public ObservableList<PreferencesItem> Preferences { get; set; }

        public IEnumerator<PreferencesItem> GetEnumerator()
        {
            return Preferences.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public string Title { get; set; }

        /// <summary>
        /// Key always mirrors Title, so setting Title also changes the group key.
        /// </summary>
        public string Key => Title;
    }
}
