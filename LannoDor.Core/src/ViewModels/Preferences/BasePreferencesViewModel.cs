/*
 * Base for preference lists. Views bind to PreferencesItems and send taps through
 * PreferencesItemSelected, which runs the tapped item's Action.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class BasePreferencesViewModel : BaseViewModel
    {
        //required for binding
        // ReSharper disable once InconsistentNaming
        public ObservableCollection<PreferencesItem> PreferencesItems
        {
            get => _preferencesItems;
            // Replacing the whole collection raises a change notification through SetProperty.
            // Edits inside the collection notify through ObservableCollection itself.
            set => SetProperty(ref _preferencesItems, value);
        }

        private ObservableCollection<PreferencesItem> _preferencesItems = new ObservableCollection<PreferencesItem>();
        private ICommand _preferencesItemSelected;

        // ReSharper disable once InconsistentNaming
        public ICommand PreferencesItemSelected
        {
            get
            {
                // Created once on first read. A tap on an item whose IsEnabled is false is ignored
                // rather than running its Action.
                return _preferencesItemSelected ??= new MvxCommand<PreferencesItem>(preferenceItem =>
                {
                    if (preferenceItem.IsEnabled)
                    {
                        preferenceItem.Action.Invoke();
                    }
                });
            }
        }
    }
}
