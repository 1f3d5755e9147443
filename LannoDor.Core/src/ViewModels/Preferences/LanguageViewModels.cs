/*
 * Holds the language menu shown over another screen, plus a simple bindable language entry.
 */
using MvvmCross.ViewModels;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Preferences;

public class LanguageMenuViewModel(ResourceSyncService resourceSyncService) : SelectLanguageViewModel(resourceSyncService), IHasCallingViewModel<BaseViewModel>
{
	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		if (CallingViewModel != null)
		{
			// Resets the calling screen's flag when the menu goes away, so that flag matches the
			// closed menu.
			CallingViewModel.IsLanguageMenuShown = false;
		}
	}

	public BaseViewModel CallingViewModel { get; set; }
}

/// <summary>
/// A plain data holder whose properties raise no change notices.
/// </summary>
public class LanguageViewModel : MvxViewModel
{
	public string Name { get; set; }

	public string TwoLettersLanguageCode { get; set; }

	public string AccessibilityIdentifier { get; set; }
	
	public bool IsSelected { get; set; }
}
