/*
 * Wraps one custom issue field with its candidate values and the chosen one, and exposes flat Id,
 * Name and Value properties for binding. Setting Field or SelectedValue also raises change
 * notifications for the read-only properties derived from them, so bound views refresh those too.
 */
using System;
using System.Collections.Generic;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueCustomFieldItemViewModel : MvxNotifyPropertyChanged
    {
        #region Private properties

        private IssueCustomField _field;
        private IssueCustomValue _selectedValue;
        private List<IssueCustomValue> _values;
        #endregion

        #region Public properties

        /// <summary>
        /// Id and Name read through Field without a null check, so Field must be set before they
        /// are read.
        /// </summary>
        public Guid Id => Field.Id;
        public string Name => Field.Title;
        /// <summary>
        /// Null while no value is selected.
        /// </summary>
        public string Value => SelectedValue?.Title;

        public IssueCustomField Field
        {
            get => _field;
            set
            {
                // SetProperty returns true only when the value actually changed, so the derived
                // notifications fire only on real changes.
                if (SetProperty(ref _field, value))
                {
                    RaisePropertyChanged(nameof(Id));
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        public IssueCustomValue SelectedValue
        {
            get => _selectedValue;
            set
            {
                if (SetProperty(ref _selectedValue, value))
                {
                    RaisePropertyChanged(nameof(Value));
                }
            }
        }

        public List<IssueCustomValue> Values
        {
            get => _values;
            set => SetProperty(ref _values, value);
        }
        #endregion
    }
}
