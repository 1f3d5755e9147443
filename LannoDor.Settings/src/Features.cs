namespace LannoDor.Settings
{
	/// <summary>
	/// The comment on Features.Definition.Disabled relies on these names and ordinal positions
	/// matching the server and the other clients. Only append new members, and never reorder or
	/// remove existing ones.
	/// </summary>
	public enum FeatureFlags
	{
		ForceOffline,

		Community,

		SmartPath2,
		WorkflowPins,
		StackAgent,
		SmartPath3,

		CustomFormsLocal,
		CustomFormsSync,
		WorkflowsAndroidWpf,
		DailyReportsAndroidWpf,
		Plan,
		UndoRedo,
		MarkupLineStyles,
		CustomMarkupColors,
	}

	/// <summary>
	/// This is a list of server-side features that may need to be queried.
	///
	/// Note that this list is NOT the same as the FeatureFlags,
	/// as only "real" features have this distinction. In other words,
	/// flags for development purposes only (such as Community, or
	/// platform specific features like WorkflowsAndroidWpf, must
	/// remain purely a client-side flag)
	/// </summary>
	public static class Features
	{
		public class Definition
		{
			/// <summary>
			/// The definition is immutable once constructed.
			/// </summary>
			public FeatureFlags Identifier { get; }

			/// <summary>
			/// Hard-off overriding the server.
			///
			/// Regrettably this can be difficult on the server as there is a strong dependency/need
			/// to have Kotlin/Java/Swift/C# enums match the client.
			///
			/// If this turns out to be an issue, we can revisit server-side "feature flag" entities. (b/2102)
			/// So long as the client-side enums match the names/indexes for the feature flags, we should(!)
			/// still be able to introduce a server side list and leave the clients
			/// unaware of any changes.
			/// </summary>
			public bool Disabled { get; }

			/// <summary>
			/// Cannot be used in conjunction with the other feature
			/// </summary>
			public FeatureFlags? MutuallyExclusiveWith { get; }

			public Definition (FeatureFlags identifier, bool disabled = false, FeatureFlags? mutuallyExclusiveWith = null)
			{
				Identifier = identifier;
				Disabled = disabled;
				MutuallyExclusiveWith = mutuallyExclusiveWith;
			}
		}

		/// <summary>
		/// Each definition is listed once, in enum order. Disabled forces a flag off whatever the
		/// server says, and a definition with no arguments is enabled.
		/// </summary>
		public static Definition[] Definitions { get; } =
		{
			new Definition (FeatureFlags.ForceOffline, false),
			new Definition (FeatureFlags.Community, true),
			new Definition (FeatureFlags.SmartPath2, true),
			new Definition (FeatureFlags.WorkflowPins, true),
			new Definition (FeatureFlags.StackAgent),
			new Definition (FeatureFlags.SmartPath3, true),
			new Definition (FeatureFlags.CustomFormsLocal, true, FeatureFlags.CustomFormsSync),
			new Definition (FeatureFlags.CustomFormsSync, false, FeatureFlags.CustomFormsLocal),
			new Definition (FeatureFlags.WorkflowsAndroidWpf, true),
			new Definition (FeatureFlags.DailyReportsAndroidWpf, true),
			new Definition (FeatureFlags.Plan, true),
			new Definition (FeatureFlags.UndoRedo, true),
			new Definition (FeatureFlags.MarkupLineStyles, true),
			new Definition (FeatureFlags.CustomMarkupColors, true),
		};
	}
}
