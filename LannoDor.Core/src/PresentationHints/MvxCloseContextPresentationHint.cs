/*
 * Presentation hint naming one context to close; the name cannot change after construction.
 */
using MvvmCross.ViewModels;

namespace LannoDor.Core.PresentationHints;

public class MvxCloseContextPresentationHint : MvxPresentationHint
{
	public MvxCloseContextPresentationHint(string contextToClose)
	{
		ContextToClose = contextToClose;
	}

	public string ContextToClose { get; private set; }
}
