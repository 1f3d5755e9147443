/*
 * Lists every defined feature flag as an on/off preference, links mutually exclusive flags, and on
 * close stores only the flags the user changed.
 */
using System.Collections.Generic;
using System.Windows.Input;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Messages;
using LannoDor.Core.Services;
using LannoDor.Core.Interfaces;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Preferences
{
	public class FeaturesViewModel : BasePreferencesViewModel
	{
		private readonly IFeatureService _featureService;

		private ICommand? _closeCommand;

		public string Title => Localize("menu_item_developer_tools");

		public FeaturesViewModel(IFeatureService featureService)
		{
			_featureService = featureService;
		}

		public override async Task Initialize()
		{
			await base.Initialize();

			var itemsByFlag = new Dictionary<FeatureFlags, PreferencesItem>();
			foreach (var feature in Features.Definitions)
			{
				var enabled = await _featureService.IsFeatureEnabled(feature.Identifier);

				// A disabled definition shows as on and cannot be toggled, and the flag name kept
				// in AccessibilityIdentifier is what Save later parses back into a flag.
				var item = new PreferencesItem(feature.Disabled || enabled)
				{
					IsBoolean = true,
					AccessibilityIdentifier = feature.Identifier.ToString(),
					Name = Localize($"feature_flag_{feature.Identifier}"),
					IsEnabled = !feature.Disabled
				};
				PreferencesItems.Add(item);
				itemsByFlag[feature.Identifier] = item;
			}

			// A second pass is needed because the partner item of a pair may come later in the
			// list; switching an item on sets its partner off, and the change is always accepted.
			foreach (var feature in Features.Definitions)
			{
				if (feature.MutuallyExclusiveWith is { } exclusiveWith
					&& itemsByFlag.TryGetValue(exclusiveWith, out var otherItem))
				{
					var item = itemsByFlag[feature.Identifier];
					item.EnablingValidation = async newValue =>
					{
						if ((bool)newValue)
							await otherItem.SetValue(false);
						return true;
					};
				}
			}
		}

		private async Task Save()
		{
			foreach (var item in PreferencesItems)
			{
				// Non-editable items are skipped, and a flag is written only when its value
				// differs from the stored one; a value that is not a bool counts as false.
				if (!item.IsEnabled) continue;

				if (System.Enum.TryParse<FeatureFlags>(item.AccessibilityIdentifier, true, out var flag))
				{
					var previousValue = await _featureService.IsFeatureEnabled(flag);
					var actualValue = (item.Value as bool?).GetValueOrDefault();
					if (previousValue != actualValue)
					{
						_featureService.SaveFlag(flag, actualValue);
					}
				}
			}
		}

		public override ICommand CloseCommand => _closeCommand ??= new MvvmCross.Commands.MvxAsyncCommand(async () =>
		{
			await Save();
			Close(null);
		});
	}
}
