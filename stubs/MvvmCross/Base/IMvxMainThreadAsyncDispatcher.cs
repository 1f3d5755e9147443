// Replaces MvvmCross for this project: running work on the UI (main) thread.
using System;
using System.Threading.Tasks;

namespace MvvmCross.Base
{
    public interface IMvxMainThreadAsyncDispatcher
    {
        bool IsOnMainThread { get; }

        Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true);

        Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true);
    }

    public static class MvxMainThreadAsyncDispatcherExtensions
    {
        /// <summary>
        /// Completes on the main thread, so the code after the await runs there; the returned handle
        /// ends that stretch of code.
        /// </summary>
        public static Task<IDisposable> EnsureMainThread(this IMvxMainThreadAsyncDispatcher dispatcher)
        {
            if (dispatcher.IsOnMainThread)
                return Task.FromResult<IDisposable>(new MainThreadScope());

            var completion = new TaskCompletionSource<IDisposable>();
            dispatcher.ExecuteOnMainThreadAsync(() => completion.TrySetResult(new MainThreadScope()), false)
                .ContinueWith(t => completion.TrySetException(t.Exception!.InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);
            return completion.Task;
        }

        private sealed class MainThreadScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
