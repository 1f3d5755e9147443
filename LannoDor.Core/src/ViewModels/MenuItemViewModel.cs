/*
 * Holds the bindable data for one menu entry: name, icon, styling flags, and an optional command
 * with its parameter. Only the four SetProperty-backed properties notify bindings when changed;
 * the others, including the derived HasCommand, do not.
 */
using System.Windows.Input;
using MvvmCross.ViewModels;

namespace LannoDor.Core.ViewModels
{
    public class MenuItemViewModel : MvxViewModel
    {
        private bool _hideDividerBelow;
        public bool HideDividerBelow
        {
            get => _hideDividerBelow;
            set => SetProperty(ref _hideDividerBelow, value);
        }

        private bool _isDestructive;
        public bool IsDestructive
        {
            get => _isDestructive;
            set => SetProperty(ref _isDestructive, value);
        }

        private string _iconUrl;
        public string IconUrl
        {
            get => _iconUrl;
            set => SetProperty(ref _iconUrl, value);
        }

        private string _name;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        /// <summary>
        /// Defaults to true, so an entry is treated as closing the menu unless set otherwise.
        /// </summary>
        public bool ShouldCloseOnCommand { get; set; } = true;
        public bool IsHeader { get; set; }
        public ICommand Command { get; set; }
        public object CommmandParameter { get; set; }
        public bool HasCommand => Command != null;
    }
}
