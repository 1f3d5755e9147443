using System;
using System.Threading.Tasks;
using MvvmCross.Base;
using LannoDor.Logging;

namespace LannoDor.Core.Helpers
{
    // Runs an action on the main thread: inline when already there (or without a dispatcher),
    // otherwise through the dispatcher.
    public static class MainThreadGuard
    {
        public static Task RunAsync(IMvxMainThreadAsyncDispatcher dispatcher, ILogger logger, Action body, string callSite)
        {
            // With no dispatcher, the body runs inline on whatever thread called RunAsync.
            if (dispatcher == null || dispatcher.IsOnMainThread)
            {
                // already on the main thread — run inline. A throwing body is logged rather than
                // propagated.
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    // With a null logger, the exception is swallowed without a trace. The returned
                    // task still completes successfully.
                    logger?.Error(e, callSite);
                }
                return Task.CompletedTask;
            }

            logger?.Debug(callSite);
            // On this path the body's exceptions are not caught here. They surface only through
            // the dispatcher's returned task.
            return dispatcher.ExecuteOnMainThreadAsync(body);
        }
    }
}
