/*
 * Helpers that run commands only when they exist and allow execution, plus a way to raise
 * CanExecuteChanged on MvvmCross command types.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using LannoDor.Logging;

namespace LannoDor.Core.Extensions
{
    public static class ICommandExtensions
    {
        public static void Execute(
            this ICommand command)
        {
            // Runs the command with a null parameter.
            command.Execute(null);
        }

        public static void ExecuteIfPossible(
            this ICommand command,
            object parameter = null)
        {
            // A null command, or one whose CanExecute is false, is skipped without error.
            if (command != null
                && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }

        /// <summary>
        /// When the command is skipped, the returned task completes without running anything.
        /// </summary>
        public static async Task ExecuteAsyncIfPossible(
            this IMvxAsyncCommand command,
            object parameter = null)
        {
            if (command != null
                && command.CanExecute(parameter))
            {
                await command.ExecuteAsync(parameter);
            }
        }

        public static async Task ExecuteAsyncIfPossible<T>(
            this IMvxAsyncCommand<T> command,
            T parameter = default)
        {
            if (command != null
                && command.CanExecute(parameter))
            {
                await command.ExecuteAsync(parameter);
            }
        }

        public static void RaiseCanExecuteChanged(
            this ICommand command)
        {
            // The MvxCommandBase check comes before the IMvxCommand check. Any other command type
            // only logs a warning, through a logger that is resolved from the IoC container when
            // this runs.
            if (command is MvxCommandBase)
            {
                ((MvxCommandBase)command).RaiseCanExecuteChanged();
            }
            else if (command is IMvxCommand)
            {
                ((IMvxCommand)command).RaiseCanExecuteChanged();
            }
            else
            {
                Mvx.IoCProvider.Resolve<ILoggerFactory>()
                    .GetLogger<ICommand>()
                    .Warn($"No implementation found for RaiseCanExecuteChanged() on type {command.GetType()}");
            }
        }
    }
}
