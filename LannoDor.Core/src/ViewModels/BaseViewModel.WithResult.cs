using System.Threading;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using LannoDor.Core.Messages;
using LannoDor.Core.MvxFix;
using LannoDor.Core.Navigation;

namespace LannoDor.Core.ViewModels
{
	/// <summary>
	/// A view model that has to return a result after the View has been closed.
	/// </summary>
	public abstract class BaseViewModel<TParameter, TResult> : BaseViewModel, LannoDor.Core.MvxFix.IMvxViewModel<TParameter, NavigationResult<TResult>>
	{
		public TaskCompletionSource<object>? CloseCompletionSource { get; set; }

		public virtual void Prepare(TParameter parameter) { }

		public override void ViewDestroy(bool viewFinishing = true)
		{
			// if view model is destroy then we need to mark the task as done or canceled so we don't create a deadlock
			// the usual way if the navigation canceled by the vm and use viewmodel.CanncelRequest()
			// if the view finish must be called when android view is removed from the stack, not from the android activty.Finishing as this
			// won't be called in case user click back or close the window like in XAM.
			if (CloseCompletionSource != null && !CloseCompletionSource.Task.IsCompleted && !CloseCompletionSource.Task.IsFaulted) 
			{
				// TrySetCanceled is used because it returns false rather than throwing if the task
				// finished between the check and this call.
				CloseCompletionSource?.TrySetCanceled();               
			}
			base.ViewDestroy(viewFinishing);
		}

		/// <summary>
		/// The result message is published only after the navigation close has finished, so
		/// listeners never see a result while this view is still open.
		/// </summary>
		protected virtual async Task Close(TResult result)
		{
			await NavigationService.Close(this, CancellationToken.None).ConfigureAwait(true);
			_messenger.Publish(new NavigationResultMessage<TResult>(this)
			{
				NavigationResult = result,
			});
		}

		/// <summary>
		/// Any modal children close first, then this view closes and the result is published.
		/// </summary>
		protected async Task CloseModal(TResult result)
		{
			await CloseModalChildren();
			await Close(result);
		}
	}
}
