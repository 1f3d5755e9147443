/*
 * Drives a photo popover that switches between viewing photos and selecting deletable ones. The
 * photo list belongs to the injected PhotoService. Its collection changes and the select-mode flag
 * feed the visibility properties the view binds to. In select mode a tapped photo toggles its
 * selection; otherwise it opens full screen through the subclass's ShowPhotoFullScreen. Subclasses
 * decide whether the user may modify photos and supply the add, take, select and delete commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public abstract class BasePhotoViewModel : BaseViewModel<IList<Guid>, IList<Guid>>
{
    private bool _isSelectMode;
    private string _photoGroupName;
    private SelectablePhotoViewModel _tappedPhotoViewModel;
    private ICommand _displayFullScreen;
    private ICommand _photoSelected;
    private ICommand _displayFullScreenAndAnnotate;
    private IMvxCommand _showSelectPhotoSourceMenu;
    private ICommand _activateSelectMode;
    private ICommand _cancel;
    private ICommand _select;

    public abstract bool UserCanModify { get; }

    public PhotoService PhotoService { get; }

    public BasePhotoViewModel(PhotoService photoService)
    {
        PhotoService = photoService;
        // Recomputes HideSelectModeToggle on every change to the shared photo collection, because
        // the toggle depends on whether any photo is deletable.
        this.Observe(Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
            h => PhotoService.PhotoViewModels.CollectionChanged += h,
            h => PhotoService.PhotoViewModels.CollectionChanged -= h),
            obj => PhotoViewModels_CollectionChanged(obj.EventArgs));
    }

    private void PhotoViewModels_CollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(() => HideSelectModeToggle);
    }

    public override void ViewWillAppear(bool isFirstTime)
    {
        base.ViewWillAppear(isFirstTime);

        // Refreshes the toggle each time the view appears, not only on collection events.
        RaisePropertyChanged(() => HideSelectModeToggle);
    }

    public bool IsSelectMode
    {
        get => _isSelectMode;
        set
        {
            // Every visibility property and the Photos list derive from this flag, so all of them
            // are re-raised after each set, even when the value did not change.
            SetProperty(ref _isSelectMode, value);

            RaisePropertyChanged(() => HideDeleteButton);
            RaisePropertyChanged(() => HideDoneButton);
            RaisePropertyChanged(() => HideSelectModeButtons);
            RaisePropertyChanged(() => HideViewModeButtons);
            RaisePropertyChanged(() => HideSelectModeToggle);
            RaisePropertyChanged(() => Photos);
        }
    }

    public virtual bool HideDoneButton
    {
        get => false;
    }

    public virtual bool HideDeleteButton
    {
        get => !IsSelectMode || !UserCanModify;
    }

    public virtual bool HideSelectModeButtons
    {
        get => !IsSelectMode || !UserCanModify;
    }

    public virtual bool HideViewModeButtons
    {
        get => IsSelectMode || !UserCanModify;
    }

    public bool HideSelectModeToggle
    {
        // The toggle shows only when the popover is not in select mode, the user can modify, and
        // at least one photo has CanDelete. For example, with select mode off, UserCanModify true
        // and no deletable photos, the first test gives false and the second gives true, so the
        // toggle is hidden.
        get => (!IsSelectMode && UserCanModify) == false
            || (!IsSelectMode && !PhotoService.PhotoViewModels.Any(x => x.CanDelete));
    }

    public abstract ICommand SelectPhotos { get; }
    public abstract ICommand TakePhotos { get; }
    public abstract ICommand DeletePhotos { get; }

    public string PhotoGroupName
    {
        get => _photoGroupName;
        set => SetProperty(ref _photoGroupName, value);
    }

    public virtual ObservableList<SelectablePhotoViewModel> Photos
    {
        // In select mode this builds a new list of only the deletable photos on every read;
        // otherwise it returns the shared collection itself.
        get => IsSelectMode ? new ObservableList<SelectablePhotoViewModel>(PhotoService.PhotoViewModels.Where(x => x.CanDelete)) : PhotoService.PhotoViewModels;
    }

    public SelectablePhotoViewModel TappedPhotoViewModel
    {
        get => _tappedPhotoViewModel;
        set => SetProperty(ref _tappedPhotoViewModel, value);
    }

    public ICommand DisplayFullScreen
    {
        get => _displayFullScreen ?? (_displayFullScreen = new MvxCommand<SelectablePhotoViewModel>((photo) =>
        {
            ShowPhotoFullScreen(photo);
        }));
    }

    public ICommand PhotoSelected
    {
        get => _photoSelected ?? (_photoSelected = new MvxCommand<SelectablePhotoViewModel>((item) =>
        {
            // Reads the backing field directly, so a tap in select mode only flips the photo's
            // selection instead of opening it.
            if (_isSelectMode)
            {
                item.Toggle();
            }
            else DisplayFullScreen.Execute(item);
        }));
    }

    public ICommand DisplayFullScreenAndAnnotate
    {
        get => _displayFullScreenAndAnnotate ?? (_displayFullScreenAndAnnotate = new MvxCommand<SelectablePhotoViewModel>((photo) =>
        {
            ShowPhotoFullScreen(photo, true);
        }));
    }

    protected abstract void ShowPhotoFullScreen(SelectablePhotoViewModel photo, bool canAnnotatePhoto = false);

    public IMvxCommand ShowSelectPhotoSourceMenu
    {
        // The command can run only while UserCanModify is true, and it passes the view that raised
        // it on to the popover.
        get => _showSelectPhotoSourceMenu ?? (_showSelectPhotoSourceMenu = new MvxCommand<object>((originatingView) =>
        {
            ShowPopoverViewModel<SelectPhotoSourceMenuViewModel>(originatingView);
        }, (_) => UserCanModify));
    }

    public abstract ICommand AddPhotos { get; }

    public virtual ICommand ActivateSelectMode
    {
        get => _activateSelectMode ?? (_activateSelectMode = new MvxCommand(OnActivateSelectMode));
    }

    public ICommand Cancel
    {
        get => _cancel ?? (_cancel = new MvxCommand(() =>
        {
            // Clearing the flag first makes Photos return the full collection, so every photo
            // leaves select mode and is deselected, not only the deletable ones.
            IsSelectMode = false;
            foreach (var photo in Photos)
            {
                photo.InSelectMode = false;
                photo.Selected = false;
            }
        }));
    }

    public ICommand Select
    {
        get => _select ?? (_select = new MvxCommand<SelectablePhotoViewModel>(photo =>
        {
            TappedPhotoViewModel = photo;
        }));
    }

    protected virtual void OnActivateSelectMode()
    {
        // Setting the flag first means Photos is already filtered, so only deletable photos are
        // put into select mode.
        IsSelectMode = true;
        foreach (var photo in Photos)
        {
            photo.InSelectMode = true;
        }
    }
}
