/*
 * Fixed colour values for the core layer as static fields of a nested Colors class; the issue
 * state and action entries reuse the base palette instead of defining new values.
 */
using System.Drawing;

namespace LannoDor.Core.Style
{
	public class Theme
	{
		public class Colors
		{
			public static Color Primary700 = Color.FromArgb(0, 142, 74);
			public static Color Grey800 = Color.FromArgb(57, 57, 57);
			public static Color Grey200 = Color.FromArgb(239, 238, 238);
			public static Color Grey500 = Color.FromArgb(158, 158, 158);
			public static Color Grey900 = Color.FromArgb(33, 33, 33);
			public static Color Success = Color.FromArgb(41, 173, 89);
			public static Color OrangyRed = Color.FromArgb(223, 32, 32);
			public static Color Red = Color.FromArgb(199, 1, 1);
			public static Color Warning = Color.FromArgb(245, 166, 40);
			public static Color Grey600 = Color.FromArgb(117, 117, 117);

			/// <summary>
			/// The first argument is alpha, so 77 of 255 makes these two colours about 30% opaque.
			/// </summary>
			public static Color HighlightYellow = Color.FromArgb(77, 255, 234, 0);
			/// <summary>
			/// Static fields initialise in textual order, so Primary700 must stay declared above
			/// this line or its channels would read as zero.
			/// </summary>
			public static Color Hyperlink = Color.FromArgb(77, Primary700.R, Primary700.G, Primary700.B);

			/// <summary>
			/// Color is a struct, so each alias holds a copy taken at type initialisation;
			/// reassigning a base colour later does not change it.
			/// </summary>
			public static Color IssueStateNone = OrangyRed;
			public static Color IssueStateClosed = Color.Black;
			public static Color IssueStateOpen = OrangyRed;
			public static Color IssueStateInProgress = Warning;
			public static Color IssueStateInValidation = Success;
			public static Color IssueActionAccept = Warning;
			public static Color IssueActionValidate = Color.Black;
			public static Color IssueActionReject = OrangyRed;
			public static Color IssueActionRetract = Warning;
			public static Color IssueActionSendback = OrangyRed;
			public static Color IssueActionComplete = Success;
			public static Color IssueActionReopen = OrangyRed;
			public static Color IssueActionClose = Color.Black;
		}
	}
}
