using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels.Preferences
{
    /// <summary>
    /// One row of a preferences list: a switch (IsBoolean), a number (IsInteger) or a text value
    /// that runs Action when tapped.
    /// </summary>
    public class PreferencesItem : MvxNotifyPropertyChanged
    {
        private object? _value;
        private string _name;
        private bool _isEnabled = true;

        public PreferencesItem(object? value)
        {
            _value = value;
        }

        public Guid Id { get; set; }

        public string Group { get; set; }

        public string AccessibilityIdentifier { get; set; }

        public bool IsBoolean { get; set; }

        public bool IsInteger { get; set; }

        public int MinIntegerValue { get; set; }

        public int MaxIntegerValue { get; set; }

        public Action Action { get; set; }

        /// <summary>
        /// Asked before a new value is taken; a false answer keeps the old value.
        /// </summary>
        public Func<object, Task<bool>>? EnablingValidation { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        public object? Value => _value;

        public async Task SetValue(object? value)
        {
            if (EnablingValidation != null && !await EnablingValidation(value))
            {
                // The shown value goes back to the kept one.
                await RaisePropertyChanged(nameof(Value));
                return;
            }

            _value = value;
            await RaisePropertyChanged(nameof(Value));
        }
    }
}
