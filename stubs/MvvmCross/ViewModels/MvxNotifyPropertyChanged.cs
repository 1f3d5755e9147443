// Replaces MvvmCross for this project: INotifyPropertyChanged with the raising helpers that view
// models and services call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross.ViewModels
{
    public abstract class MvxNotifyPropertyChanged : IMvxNotifyPropertyChanged
    {
        private static readonly PropertyChangedEventArgs AllPropertiesChanged = new PropertyChangedEventArgs(string.Empty);

        private bool _shouldAlwaysRaiseInpcOnUserInterfaceThread;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When on, a change raised off the main thread is raised on it instead, through the
        /// registered IMvxMainThreadAsyncDispatcher. Off by default: changes are raised on the
        /// caller's thread.
        /// </summary>
        public void ShouldAlwaysRaiseInpcOnUserInterfaceThread(bool value)
        {
            _shouldAlwaysRaiseInpcOnUserInterfaceThread = value;
        }

        public Task RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            return RaisePropertyChanged(this.GetPropertyNameFromExpression(property));
        }

        public Task RaisePropertyChanged([CallerMemberName] string whichProperty = "")
        {
            return RaisePropertyChanged(new PropertyChangedEventArgs(whichProperty));
        }

        /// <summary>
        /// An empty property name tells listeners that every property may have changed.
        /// </summary>
        public Task RaiseAllPropertiesChanged()
        {
            return RaisePropertyChanged(AllPropertiesChanged);
        }

        /// <summary>
        /// Runs the action on the main thread through the registered dispatcher.
        /// </summary>
        protected Task InvokeOnMainThreadAsync(Action action, bool maskExceptions = true)
        {
            return Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(action, maskExceptions);
        }

        public Task RaisePropertyChanged(PropertyChangedEventArgs changedArgs)
        {
            if (_shouldAlwaysRaiseInpcOnUserInterfaceThread
                && Mvx.IoCProvider != null
                && Mvx.IoCProvider.TryResolve<IMvxMainThreadAsyncDispatcher>(out var dispatcher)
                && !dispatcher.IsOnMainThread)
            {
                return dispatcher.ExecuteOnMainThreadAsync(() => PropertyChanged?.Invoke(this, changedArgs));
            }

            PropertyChanged?.Invoke(this, changedArgs);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the value and raises the change, unless the value equals the stored one; the
        /// result says whether it changed.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// As SetProperty, then calls afterAction with whether the value changed.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, Action<bool> afterAction, [CallerMemberName] string propertyName = null)
        {
            var changed = SetProperty(ref storage, value, propertyName);
            afterAction?.Invoke(changed);
            return changed;
        }
    }
}
