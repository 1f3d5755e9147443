/*
 * Implements ICommandFactory with MvvmCross commands, so view models obtain ICommand instances
 * without touching MvvmCross types. Each method returns a new command wrapping the given delegate
 * and, where supplied, a can-execute check.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.ViewModels
{
    public class MvxCommandFactory : ICommandFactory
    {
        public ICommand CreateCommand(Action execute)
        {
            return new MvxCommand(execute);
        }

        public ICommand CreateCommand(Action execute, Func<bool> canExecute)
        {
            return new MvxCommand(execute, canExecute);
        }

        /// <summary>
        /// Typed variants hand the command parameter, as T, to both execute and canExecute.
        /// </summary>
        public ICommand CreateCommand<T>(Action<T> execute)
        {
            return new MvxCommand<T>(execute);
        }

        public ICommand CreateCommand<T>(Action<T> execute, Func<T, bool> canExecute)
        {
            return new MvxCommand<T>(execute, canExecute);
        }

        /// <summary>
        /// Async variants take a delegate that returns a Task, which MvxAsyncCommand runs when the
        /// command executes.
        /// </summary>
        public ICommand CreateAsyncCommand(Func<Task> execute)
        {
            return new MvxAsyncCommand(execute);
        }

        public ICommand CreateAsyncCommand(Func<Task> execute, Func<bool> canExecute)
        {
            return new MvxAsyncCommand(execute, canExecute);
        }

        public ICommand CreateAsyncCommand<T>(Func<T, Task> execute)
        {
            return new MvxAsyncCommand<T>(execute);
        }

        public ICommand CreateAsyncCommand<T>(Func<T, Task> execute, Func<T, bool> canExecute)
        {
            return new MvxAsyncCommand<T>(execute, canExecute);
        }
    }
}
