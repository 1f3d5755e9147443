/*
 * Wraps a parsed hyperlink for the document viewer and tracks whether it is hidden, whether it is
 * temporary and whether it shows a warning icon. After SubscribeForUpdate, SmartLinkUpdated
 * messages with a matching Id replace the hyperlink, until UnsubscribeFromUpdate is called. The
 * viewer view model and the view are held only by weak references. The ShowPopup and Delete
 * commands reach the viewer through that reference.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using System;
using System.Linq.Expressions;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer
{
	public class HyperlinkViewModel : MvxNotifyPropertyChanged
	{
		public const int DefaultHyperlinkCircleDiameter = 74;
		public const int DefaultHyperlinkAnnotationSize = 24;

		private MvxSubscriptionToken _token;

		private bool _hidden;
		private bool _isTemporary;

		private ParsedHyperlink _hyperlink;
		private ICommand _showPopup;
		private ICommand _delete;

		public HyperlinkViewModel(ParsedHyperlink hyperlink, DocumentViewerViewModel caller, bool isTemporary = false)
		{
			Hyperlink = hyperlink;
			WeakDocumentViewerViewModel = new WeakReference<DocumentViewerViewModel>(caller);
			// A non-temporary link that cannot navigate starts hidden. For example, isTemporary
			// false and CanNavigate false give Hidden true, while a temporary link always starts
			// visible.
			Hidden = !isTemporary && !hyperlink.CanNavigate;
			IsTemporary = isTemporary;
		}

		public void SubscribeForUpdate()
		{
			_token = Mvx.IoCProvider.Resolve<IMvxMessenger>().Subscribe<SmartLinkUpdated>(updated =>
			{
				// Messages for other links are ignored. On a match the whole hyperlink is replaced
				// and ShowWarningIcon is raised, since its value is derived from the hyperlink.
				if (updated.UpdatedHyperlink.Id != Hyperlink.Id) return;

				Hyperlink = updated.UpdatedHyperlink;
				RaisePropertyChanged(() => ShowWarningIcon);
			});
		}

		public void UnsubscribeFromUpdate()
		{
			// Calling this before SubscribeForUpdate does nothing.
			if (_token == null) return;

			Mvx.IoCProvider.Resolve<IMvxMessenger>().Unsubscribe<SmartLinkUpdated>(_token);
		}

		public bool Hidden {
			get => _hidden;
			set => SetProperty(ref _hidden, value);
		}

		public bool IsTemporary {
			get => _isTemporary;
			set => SetProperty(ref _isTemporary, value);
		}

		public bool ShowWarningIcon => !_hyperlink.CanNavigate;

		public ParsedHyperlink Hyperlink {
			get => _hyperlink;
			set => SetProperty(ref _hyperlink, value);
		}

		protected WeakReference<DocumentViewerViewModel?> WeakDocumentViewerViewModel { get; set; }
		public DocumentViewerViewModel? DocumentViewerViewModel => WeakDocumentViewerViewModel.TryGetTarget(out var viewModel) ? viewModel : null;

		protected WeakReference<object?>? WeakView { get; set; }

		public object? View {
			get {
				return WeakView?.TryGetTarget(out var target) == true ? target : null;
			}
			set {
				WeakView = new WeakReference<object?>(value);
			}
		}

		/// <summary>
		/// The sender is recorded as View before the viewer's popup command is run with this view
		/// model.
		/// </summary>
		public ICommand ShowPopup => _showPopup ??= new MvxCommand<object>(sender =>
		{
			View = sender;
			DocumentViewerViewModel.ShowSmartLinkPopup.Execute(this);
		});

		public ICommand Delete => _delete ??= new MvxCommand(() =>
		{
			var alert = Mvx.IoCProvider.Resolve<IAsyncAlert>();
			var service = Mvx.IoCProvider.Resolve<SmartlinkService>();
			var localization = Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
			var messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

			// Without a connection, only an alert is shown, and nothing is deleted or published.
			if (!DocumentViewerViewModel.IsConnected)
			{
				alert.ShowSystem(localization.GetText("error"), localization.GetText("edit_hyperlink_no_connection"), localization.GetText("ok")).FireAndForget();
				return;
			}

			try
			{
				// The deletion is started without being awaited, and SmartLinkDeleted is published
				// straight after it.
				service.DeleteSmartlink(Hyperlink.Id).FireAndForget();
				messenger.Publish(new SmartLinkDeleted(this, Hyperlink, true));
			}
			catch (Exception)
			{
				alert.ShowSystem(localization.GetText("error"), localization.GetText("cannot_delete_smartlink"), localization.GetText("ok")).FireAndForget();
			}
		});
	}
}
