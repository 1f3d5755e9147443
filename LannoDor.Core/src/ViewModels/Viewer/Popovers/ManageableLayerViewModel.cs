/*
 * Keeps one visibility flag for a group of layer view models in step with the layers themselves,
 * and toggles the whole group at once. Assigning Layers moves the PropertyChanged handler from the
 * old list to the new one and pushes the current editing state down, and IsEditing changes reach
 * the children the same way. SwitchVisibility inverts the group flag, saves the new state through
 * the services, updates the children and, when showing, resets the annotation document filters.
 * Dispose detaches the handlers from the current list.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
	public class ManageableLayerViewModel : MvxNotifyPropertyChanged
	{
		private List<LayerViewModel> _layers;
		/// <summary>
		/// Starts true, so a group reads as visible until a toggle or a child change says
		/// otherwise.
		/// </summary>
		private bool _visibility = true;
		private bool _isEditing;
		private ICommand _switchVisibility;
		private readonly IAnnotationService _annotationService;
		private readonly IAccountService _accountService;
		private readonly IDocumentSettingService _documentSettingService;
		private readonly IFolderLayerService _folderLayerService;

		public Guid OwnerId { get; set; }
		public string Name { get; set; }

		public bool Visibility
		{
			get => _visibility;
			set => SetProperty(ref _visibility, value);
		}

		public List<LayerViewModel> Layers
		{
			get => _layers;
			set
			{
				// Unsubscribe the outgoing layers first, otherwise their later changes would
				// recompute Visibility against the new list.
				if (Layers != null)
				{
					foreach (var layer in Layers)
					{
						layer.PropertyChanged -= LayerPropertyChanged;
					}
				}

				SetProperty(ref _layers, value);

				if (Layers != null)
				{
					foreach (var layer in Layers)
					{
						// New layers take on the group's current editing mode instead of waiting
						// for the next IsEditing change.
						layer.IsEditing = IsEditing;

						layer.PropertyChanged += LayerPropertyChanged;
					}
				}
			}
		}

		public bool IsEditing
		{
			get => _isEditing;
			set
			{
				// SetProperty returns true only when the value actually changes, so the children
				// are rewritten only on a real change.
				if (SetProperty(ref _isEditing, value) && Layers != null)
				{
					foreach (var layer in Layers)
					{
						layer.IsEditing = value;
					}
				}
			}
		}

		public ICommand SwitchVisibility
		{
			get
			{
				return _switchVisibility ?? (_switchVisibility = new MvxAsyncCommand(async () =>
				{
					// Only SmartPathLayerViewModel children are saved and updated in this branch,
					// and any other layers in the list keep their IsVisible.
					if (IsSmartPathLayer)
					{
						// The new state inverts the group flag, not any single layer. For example,
						// a group flag of false with one child visible makes every smart-path
						// child visible.
						var spLayerVisibility = !Visibility;
						var smartPathLayers = Layers.OfType<SmartPathLayerViewModel>().ToArray();
						var takeoffVisibilitySettings = new List<TakeoffSnapshotVisibilitySetting>();

						if (smartPathLayers.Any())
						{
							var takeoffLayerIds = smartPathLayers.Select(f => f.TakeoffSnapshotLayer.Id).ToArray();
							await _annotationService.UpdateSmartPathLayersVisibility(takeoffLayerIds, spLayerVisibility);
						}

						takeoffVisibilitySettings.AddRange(Layers.OfType<SmartPathLayerViewModel>()
								.Select(l => new TakeoffSnapshotVisibilitySetting
									(l.DocumentId, l.TakeoffSnapshotLayer.Id, spLayerVisibility)));

						await _documentSettingService.UpdateSmartPathLayerVisibility(takeoffVisibilitySettings);

						foreach (var layer in Layers)
						{
							if (layer is SmartPathLayerViewModel smartPathLayer)
							{
								smartPathLayer.IsVisible = spLayerVisibility;
							}
						}

						Visibility = spLayerVisibility;

						if (spLayerVisibility)
						{
							_annotationService.UpdateMeasureGroups();

							var isOwner = _accountService.Account.Id == OwnerId;

							// && binds tighter than ||, so the owner check applies only to the
							// except-mine filter.
							if (_annotationService.AnnotationFilterHideAll || _annotationService.AnnotationFilterHideAllExceptMine && !isOwner)
							{
								_annotationService.SetAnnotationDocumentFilters(false, false);
							}
						}

						return;
					}

					var visibility = !Visibility;

					// Folder layers are saved by their connected folder-layer id, and all other
					// layers are saved as per-document settings. This query is lazy and is
					// re-evaluated by Any, Select and Except.
					var folderLayers = Layers.OfType<LayerViewModel>()
						.Where(l => l.IsFolderLayer);

					var visibilitySettings = new List<LayerVisibilitySetting>();

					if (folderLayers.Any())
					{
						var layerIds = folderLayers.Select(f => f.ConnectedWithFolderLayerId.Value).ToArray();
						await _folderLayerService.UpdateLayersVisibility(layerIds, visibility);
					}

					visibilitySettings.AddRange(Layers.OfType<LayerViewModel>()
							.Except(folderLayers)
							.Select(l => new LayerVisibilitySetting(l.DocumentId, l.Id, visibility)));

					await _documentSettingService.UpdateLayerVisibility(visibilitySettings);

					// Each IsVisible change raises LayerPropertyChanged, which recomputes
					// Visibility, and the assignment after this loop sets the final value.
					Layers.Do(l => l.IsVisible = visibility);

					Visibility = visibility;

					if (visibility)
					{
						_annotationService.UpdateMeasureGroups();

						var isOwner = _accountService.Account.Id == OwnerId;

						if (_annotationService.AnnotationFilterHideAll || _annotationService.AnnotationFilterHideAllExceptMine && !isOwner)
						{
							_annotationService.SetAnnotationDocumentFilters(false, false);
						}
					}
				}));
			}
		}

		public ICommand LayerSelectedCommand { get; set; }
		public bool CanEdit { get; set; }
		public bool IsSmartPathLayer { get; set; }

		public ManageableLayerViewModel(IAnnotationService annotationService,
			IAccountService accountService,
			IDocumentSettingService documentSettingService,
			IFolderLayerService folderLayerService)
		{
			_annotationService = annotationService;
			_accountService = accountService;
			_documentSettingService = documentSettingService;
			_folderLayerService = folderLayerService;
		}

		public void Dispose()
		{
			if (Layers == null)
			{
				return;
			}

			foreach (var layer in Layers)
			{
				layer.PropertyChanged -= LayerPropertyChanged;
			}
		}

		private void LayerPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var layerViewModel = (LayerViewModel)sender;

			if (e.PropertyName == nameof(LayerViewModel.IsVisible))
			{
				// The group counts as visible only when every layer is, and All on an empty list
				// gives true.
				Visibility = Layers.All(l => l.IsVisible);
			}
		}
	}
}
