/*
 * Carries a settable AwaitableWorkflowService whose result type must be a reference type.
 */
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.ViewModels
{
    public interface IHasAwaitableWorkflowService<TResult> where TResult : class
    {
        public AwaitableWorkflowService<TResult> AwaitableWorkflowService { get; set; }
    }
}
