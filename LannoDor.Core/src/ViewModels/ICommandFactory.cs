/*
 * Builds ICommand instances from delegates through eight overloads: synchronous or async, with or
 * without a typed parameter, and with or without a canExecute check. The canExecute delegate's
 * shape matches the execute delegate, so Func<bool> pairs with parameterless commands and Func<T,
 * bool> with typed ones.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels
{
    /// <summary>
    /// Factory used to create <see cref="ICommand"/>.
    /// </summary>
    public interface ICommandFactory
    {
        ICommand CreateCommand(Action execute);
        ICommand CreateCommand(Action execute, Func<bool> canExecute);
        ICommand CreateCommand<T>(Action<T> execute);
        ICommand CreateCommand<T>(Action<T> execute, Func<T, bool> canExecute);
        ICommand CreateAsyncCommand(Func<Task> execute);
        ICommand CreateAsyncCommand(Func<Task> execute, Func<bool> canExecute);
        ICommand CreateAsyncCommand<T>(Func<T, Task> execute);
        ICommand CreateAsyncCommand<T>(Func<T, Task> execute, Func<T, bool> canExecute);
    }
}
