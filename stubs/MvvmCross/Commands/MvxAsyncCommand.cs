// Replaces MvvmCross for this project: commands that run an async delegate. Unless concurrent
// runs are allowed, the command cannot execute while a run is still going.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MvvmCross.Commands
{
    /// <summary>
    /// Unlike MvvmCross, this base keeps no CancellationTokenSource and has no Cancel, so once a
    /// run has started, the command cannot stop it.
    /// </summary>
    public abstract class MvxAsyncCommandBase : MvxCommandBase
    {
        private readonly bool _allowConcurrentExecutions;
        private int _concurrentExecutions;

        protected MvxAsyncCommandBase(bool allowConcurrentExecutions)
        {
            _allowConcurrentExecutions = allowConcurrentExecutions;
        }

        public bool IsRunning => Volatile.Read(ref _concurrentExecutions) > 0;

        protected bool CanStart => _allowConcurrentExecutions || !IsRunning;

        /// <summary>
        /// Runs the delegate, counting the run so CanExecute can turn false meanwhile; listeners
        /// hear CanExecuteChanged when a run starts and when it ends.
        /// </summary>
        protected async Task Run(Func<Task> execute)
        {
            if (Interlocked.Increment(ref _concurrentExecutions) > 1 && !_allowConcurrentExecutions)
            {
                Interlocked.Decrement(ref _concurrentExecutions);
                return;
            }

            RaiseCanExecuteChanged();
            try
            {
                await execute();
            }
            finally
            {
                Interlocked.Decrement(ref _concurrentExecutions);
                RaiseCanExecuteChanged();
            }
        }
    }

    public class MvxAsyncCommand : MvxAsyncCommandBase, IMvxAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// Only a plain Func&lt;Task&gt; is accepted here, while MvvmCross also has constructors
        /// whose delegate receives a CancellationToken.
        /// </summary>
        public MvxAsyncCommand(Func<Task> execute, Func<bool> canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => CanExecute();

        public bool CanExecute() => CanStart && (_canExecute == null || _canExecute());

        public Task ExecuteAsync(object parameter = null)
        {
            return CanExecute(parameter) ? Run(_execute) : Task.CompletedTask;
        }

        /// <summary>
        /// Starts the run without waiting for it (ICommand's Execute returns nothing).
        /// </summary>
        public void Execute(object parameter)
        {
            _ = ExecuteAsync(parameter);
        }

        public void Execute() => Execute(null);
    }

    public class MvxAsyncCommand<T> : MvxAsyncCommandBase, IMvxAsyncCommand<T>
    {
        private readonly Func<T, Task> _execute;
        private readonly Func<T, bool> _canExecute;

        public MvxAsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        bool System.Windows.Input.ICommand.CanExecute(object parameter) => CanExecute(ParameterAs<T>(parameter));

        public bool CanExecute(T parameter) => CanStart && (_canExecute == null || _canExecute(parameter));

        public bool CanExecute() => CanExecute(default(T));

        public Task ExecuteAsync(T parameter)
        {
            return CanExecute(parameter) ? Run(() => _execute(parameter)) : Task.CompletedTask;
        }

        void System.Windows.Input.ICommand.Execute(object parameter) => Execute(ParameterAs<T>(parameter));

        public void Execute(T parameter)
        {
            _ = ExecuteAsync(parameter);
        }

        public void Execute() => Execute(default(T));
    }
}
