// Replaces MvvmCross for this project: what every command shares, the CanExecuteChanged event.
using System;

namespace MvvmCross.Commands
{
    public abstract class MvxCommandBase
    {
        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A bound parameter as T; a missing parameter gives default(T), also for value types.
        /// </summary>
        protected static T ParameterAs<T>(object parameter)
        {
            return parameter == null ? default : (T)parameter;
        }
    }
}
