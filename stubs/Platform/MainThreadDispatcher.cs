// Stands for the platform's IMvxMainThreadAsyncDispatcher: the UI thread is one dedicated thread
// that runs posted work in order, with a SynchronizationContext so awaits on it come back to it.
using System.Collections.Concurrent;
using MvvmCross.Base;

namespace LannoDor.Platform;

public class MainThreadDispatcher : SynchronizationContext, IMvxMainThreadAsyncDispatcher
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _work = new();
    private readonly Thread _thread;

    public MainThreadDispatcher()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "Main thread" };
        _thread.Start();
    }

    public bool IsOnMainThread => Thread.CurrentThread == _thread;

    private void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in _work.GetConsumingEnumerable())
        {
            callback(state);
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => _work.Add((d, state));

    /// <summary>
    /// The base SynchronizationContext runs Send on the calling thread; here a call from another
    /// thread waits for the dedicated thread to run it and rethrows its exception.
    /// </summary>
    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsOnMainThread)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ =>
        {
            try { d(state); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        }, null);
        done.Wait();
        if (error is not null) throw error;
    }

    /// <summary>
    /// The base class returns a new context; this returns itself.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    public Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true)
        => ExecuteOnMainThreadAsync(() => { action(); return Task.CompletedTask; }, maskExceptions);

    public Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        async void Execute(object? _)
        {
            try
            {
                await action();
                completion.SetResult();
            }
            catch (Exception e) when (maskExceptions)
            {
                Console.Error.WriteLine($"Main thread: {e}");
                completion.SetResult();
            }
            catch (Exception e)
            {
                completion.SetException(e);
            }
        }
        if (IsOnMainThread) Execute(null);
        else Post(Execute, null);
        return completion.Task;
    }
}
