/*
 * Wraps tasks so that failures are caught, logged with the caller's file, member and line, and
 * passed to callbacks or replaced by default values. It also adds timeout, cancellable wait-all
 * and array conversion helpers. FireAndForget and SafeWait both go through Safe, which holds the
 * try/catch/finally, and SafeOrDefault is its counterpart that returns a value. Timeout races the
 * task against a delay, and WhenAll races the combined task against a cancellation-bound delay in
 * WhenAllInternal.
 */
using LannoDor.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Declared async void so callers can start work without awaiting it. Safe catches the task's
    /// own failures, so only an exception thrown by onException or onFinally can escape here.
    /// </summary>
    public static async void FireAndForget(
        this Task task,
        string message = null,
        Action<Exception> onException = null,
        Action onFinally = null,
        bool logException = true,
        [CallerFilePath] string callerPath = "Unknown",
        [CallerMemberName] string callerMethod = "Unknown",
        [CallerLineNumber] int callerLineNumber = -1)
    {
        await Safe(task, message, onException, onFinally, logException, callerPath, callerMethod, callerLineNumber);
    }

    public static async Task Safe(this Task task,
                                  string message = null,
                                  Action<Exception> onException = null,
                                  Action onFinally = null,
                                  bool logException = true,
                                  [CallerFilePath] string callerPath = "Unknown",
                                  [CallerMemberName] string callerMethod = "Unknown",
                                  [CallerLineNumber] int callerLineNumber = -1)
    {

        try
        {
            await task;
        }
        catch (OperationCanceledException e)
        {
            // Cancellation reaches onException but is never logged, even when logException is
            // true.
            onException?.Invoke(e);
        }
        catch (Exception e)
        {
            // onException runs before logging. If it throws, the log call is skipped and the
            // exception leaves Safe, although onFinally still runs.
            onException?.Invoke(e);
            if (logException)
                _ = e.LogException(message, callerPath, callerMethod, callerLineNumber);
        }
        finally
        {
            onFinally?.Invoke();
        }
    }

    public static async Task<T> SafeOrDefault<T>(
        this Task<T> task,
        T defaultValue = default,
        string onFailMessage = null,
        [CallerFilePath] string callerpath = "Unknown",
        [CallerMemberName] string callerMethod = "Unknown",
        [CallerLineNumber] int callerLineNumber = -1)
    {
        try
        {
            return await task;
        }
        catch (Exception e)
        {
            // Every exception, cancellation included, is logged and swallowed, so a failure looks
            // the same as a real result equal to defaultValue.
            _ = e.LogException(onFailMessage, callerpath, callerMethod, callerLineNumber);
            return defaultValue;
        }
    }

    public static void SafeWait(this Task task,
                                TimeSpan? timeout = null,
                                string message = null,
                                Action<Exception> onException = null,
                                Action onFinally = null,
                                bool logException = true,
                                [CallerFilePath] string callerPath = "Unknown",
                                [CallerMemberName] string callerMethod = "Unknown",
                                [CallerLineNumber] int callerLineNumber = -1)
    {
        try
        {
            // Blocks the calling thread for up to the timeout, 15 seconds by default. The bool
            // from Wait is discarded, so if the timeout passes the method returns quietly while
            // the task keeps running.
            _ = (timeout == null ? Safe(task, message, onException, onFinally, logException, callerPath, callerMethod, callerLineNumber) : Safe(task, message, onException, onFinally, logException, callerPath, callerMethod, callerLineNumber)).Wait(timeout ?? TimeSpan.FromSeconds(15));
        }
        catch (AggregateException e)
        {
            // Only exceptions from the onException or onFinally callbacks get past Safe. Wait
            // wraps them in an AggregateException, and each inner exception is logged separately.
            foreach (var innerEx in e.InnerExceptions)
                _ = innerEx.LogException(null, callerPath, callerMethod, callerLineNumber);
        }
        catch (Exception e)
        {
            _ = e.LogException(null, callerPath, callerMethod, callerLineNumber);
        }
    }

    public async static Task Timeout(this Task task, TimeSpan timeout)
    {
        var timeoutCancellationTokenSource = new CancellationTokenSource();

        // If the delay wins, the task is left running and TimeoutException is thrown. Example: a 2
        // s task with a 1 s timeout throws after 1 s.
        var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
        if (completedTask == task)
        {
            // Cancels the pending delay so its timer stops once the task has won.
            timeoutCancellationTokenSource.Cancel();
            await task;  // Very important in order to propagate exceptions
        }
        else
        {
            throw new TimeoutException("The operation has timed out.");
        }
    }

    public async static Task<TResult> Timeout<TResult>(this Task<TResult> task, TimeSpan timeout)
    {
        var timeoutCancellationTokenSource = new CancellationTokenSource();

        var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
        if (completedTask == task)
        {
            timeoutCancellationTokenSource.Cancel();
            return await task;  // Very important in order to propagate exceptions
        }
        else
        {
            throw new TimeoutException("The operation has timed out.");
        }
    }

    public async static Task WhenAll(this IEnumerable<Task> tasks, CancellationToken token)
    {
        // Combining the tasks first lets WhenAllInternal wait on a single task. Awaiting allTasks
        // afterwards rethrows the first failure when no cancellation happened.
        var allTasks = Task.WhenAll(tasks);
        await WhenAllInternal(allTasks, token);
        await allTasks;
    }

    public async static Task<TResult[]> WhenAll<TResult>(this IEnumerable<Task<TResult>> tasks, CancellationToken token)
    {
        var allTasks = Task.WhenAll(tasks);
        await WhenAllInternal(allTasks, token);
        return await allTasks;
    }

    private async static Task WhenAllInternal(Task allTasks, CancellationToken token)
    {
        // An infinite delay that completes only when the token is cancelled, and that serves as
        // the cancellation side of the race.
        var tokenTask = Task.Delay(System.Threading.Timeout.Infinite, token);
        await Task.WhenAny(allTasks, tokenTask);
        // Checks the token rather than which task won, so cancellation is reported even when both
        // tasks have finished.
        if (token.IsCancellationRequested)
        {
            // Reads Exception if the abandoned combined task later faults, which marks that
            // failure as observed.
            allTasks.ContinueWith(task => task.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            token.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// IsCompleted is already true for canceled and faulted tasks, so the result equals
    /// IsCompleted.
    /// </summary>
    public static bool HasFinished(this Task task)
    {
        return task.IsCanceled || task.IsCompleted || task.IsFaulted;
    }

    public static Task<TResult[]> ToArrayAsync<TResult>(this Task<IEnumerable<TResult>> source)
    {
        // The continuation runs only on success. If the source faults or is canceled, the returned
        // task is canceled instead of carrying the original exception.
        return source.ContinueWith(task => task.Result.Safe().ToArray(), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public static Task<TResult[]> ToArrayAsync<TResult>(this Task<List<TResult>> source)
    {
        return source.ContinueWith(task => task.Result.Safe().ToArray(), TaskContinuationOptions.OnlyOnRanToCompletion);
    }
}
