/*
 * Presentation hint to pop a number of views. It can name a context and ask to clear all views
 * except the first.
 */
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Globalization;

namespace LannoDor.Core.PresentationHints;

public class PopViewHint : MvxPresentationHint
{
	/// <summary>
	/// Parameter key under which the constructor stores the pop count.
	/// </summary>
	public static string NumberOfViewsToPop = "numberOfViewsToPop";

	public PopViewHint(int numberOfViewsToPop, string context = null, bool clearAllExceptFirst = false)
	{
		Context = context;
		ClearAllExceptFirst = clearAllExceptFirst;
		// The count is stored as an invariant-culture string, so 3 becomes "3". Readers must parse
		// it back.
		MvxViewModelRequest = new MvxViewModelRequest
		{
			ParameterValues = new Dictionary<string, string>
			{
				{ NumberOfViewsToPop, numberOfViewsToPop.ToString(CultureInfo.InvariantCulture) }
			}
		};
	}

	public string Context { get; protected set; }
	public bool ClearAllExceptFirst { get; set; }
	public MvxViewModelRequest MvxViewModelRequest { get; protected set; }
}
