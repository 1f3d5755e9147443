/*
 * Lets one side await the outcome of a flow that another side ends with CompleteFlow or
 * CancelFlow.
 */
using System.Threading.Tasks;

namespace LannoDor.Core.Services;

public abstract class AwaitableWorkflowService
{
    protected AwaitableWorkflowService()
    {
    }
}

public class AwaitableWorkflowService<T> : AwaitableWorkflowService
    where T : class
{
    private readonly TaskCompletionSource<T?> _result = new();

    public Task<T?> Awaitable
    {
        get => _result.Task;
    }

    public void CompleteFlow(T result)
    {
        // TrySetResult keeps only the first outcome. Cancelling yields a null result rather than a
        // cancelled task.
        _result.TrySetResult(result);
    }

    public void CancelFlow()
    {
        _result.TrySetResult(null);
    }
}
