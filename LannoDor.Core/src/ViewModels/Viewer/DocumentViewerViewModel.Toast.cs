/*
 * Drives the viewer's toast bar, which shows a message, an icon and up to two buttons. Each
 * Show...Toast method fills in the text, image, button labels and button enablement, stores two
 * delegates in _positiveAction and _negativeAction, and sets ShowToast to true last.
 * PositiveCommand and NegativeCommand are created once and call whichever delegate is stored when
 * they run, so the same two commands serve every toast. Setting ShowToast to false restores the
 * default button labels and re-enables both commands, but keeps the stored delegates.
 */
using MvvmCross.Commands;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Viewer;

public partial class DocumentViewerViewModel
{
    #region region ToastMessage
    public string ToastText
    {
        get => _toastText;
        set => SetProperty(ref _toastText, value);
    }

    public string ToastPositiveText
    {
        get => _toastPositiveText;
        set => SetProperty(ref _toastPositiveText, value);
    }

    public string ToastNegativeText
    {
        get => _toastNegativeText;
        set => SetProperty(ref _toastNegativeText, value);
    }

    public string ToastImage
    {
        get => _toastImage;
        set => SetProperty(ref _toastImage, value);
    }

    public bool ShowToast
    {
        get => _showToast;
        set
        {
            //If these attributes don't update, the buttons stay hidden.
            RaisePropertyChanged(() => IsPositiveButtonVisible);
            RaisePropertyChanged(() => IsNegativeButtonVisible);

            if (value) //These attributes were set in the previous if (these were the input of the toast), we can not use RaisePropertyChanged with a string value so we force the notification when the attribute _showToast change to true.
            {
                RaisePropertyChanged(() => ToastPositiveText);
                RaisePropertyChanged(() => ToastNegativeText);
            }

            else 
            //Set these values to default value when toast close
            {
                // Backing fields are written directly, so closing raises no notification for the
                // labels. The default labels reach the view the next time the toast opens, through
                // the notifications above.
                _toastPositiveText = GetDefaultPositiveText();
                _toastNegativeText = GetDefaultNegativeText();

                CanExecutePositive = true;
                CanExecuteNegative = true;
            }
            SetProperty(ref _showToast, value);
        }
    }
    
    public bool IsInformativeMode
    {
        get => _isInformativeMode;
        set => SetProperty(ref _isInformativeMode, value);
    }

    /// <summary>
    /// A button stays hidden in informative mode, and also until a Show...Toast method has stored
    /// its delegate.
    /// </summary>
    public bool IsPositiveButtonVisible => !IsInformativeMode && _positiveAction != null;
    public bool IsNegativeButtonVisible => !IsInformativeMode && _negativeAction != null;
    /// <summary>
    /// The lambda reads _positiveAction when the command runs, not when it is created. Replacing
    /// the delegate therefore changes what this same command does.
    /// </summary>
    public MvxCommand PositiveCommand => _positiveCommand ??= new MvxCommand(() => _positiveAction(), () => CanExecutePositive);
    public MvxCommand NegativeCommand => _negativeCommand ??= new MvxCommand(() => _negativeAction(), () => CanExecuteNegative);

    public string GetDefaultPositiveText() => Localize("done");
    public string GetDefaultNegativeText() => Localize("cancel");

    public bool CanExecutePositive
    {
        get => _canExecutePositive;
        set
        {
            SetProperty(ref _canExecutePositive, value);
            // Reading PositiveCommand here creates the command if it does not exist yet, so this
            // setter also works before the view has bound the command.
            PositiveCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanExecuteNegative
    {
        get => _canExecuteNegative;
        set
        {
            SetProperty(ref _canExecuteNegative, value);
            NegativeCommand.RaiseCanExecuteChanged();
        }
    }
    #endregion

    #region ToastText
    /// <summary>
    /// Positive ends change-layer mode with true and negative with false. ToastNegativeText is not
    /// set, so the negative label keeps its current value, which after a close is the default
    /// cancel text.
    /// </summary>
    void ShowChangeAnnotationLayerToast(bool canExecutePositive = true, bool canExecuteNegative = true)
    {
        CanExecutePositive = canExecutePositive;
        CanExecuteNegative = canExecuteNegative;

        IsInformativeMode = false;
        ToastText = Localize("toast_annotation_changelayer");
        ToastImage = "icon_bar_layers";

        ToastPositiveText = Localize("done");
        _positiveAction = () => DisableAnnotationChangeLayerMode(true).FireAndForget();
        _negativeAction = () => DisableAnnotationChangeLayerMode(false).FireAndForget();

        ShowToast = true;
    }

    /// <summary>
    /// Positive calls DisableAnnotationChangeMeasureGroupMode with its default argument and
    /// negative passes false. Both labels are set explicitly here.
    /// </summary>
    void ShowChangeAnnotationMeasureGroupToast(bool canExecutePositive = true, bool canExecuteNegative = true)
    {
        CanExecutePositive = canExecutePositive;
        CanExecuteNegative = canExecuteNegative;

        IsInformativeMode = false;
        ToastText = Localize("toast_annotation_changemeasuregroup");
        ToastImage = "iconMeasureGroups";

        ToastPositiveText = Localize("done");
        ToastNegativeText = Localize("cancel");
        _positiveAction = () => DisableAnnotationChangeMeasureGroupMode().FireAndForget();
        _negativeAction = () => DisableAnnotationChangeMeasureGroupMode(false).FireAndForget();

        ShowToast = true;
    }

    /// <summary>
    /// No button labels are set, so both keep their current values. The delegates call
    /// DisableCreateHyperlinkMode directly, with no fire-and-forget task.
    /// </summary>
    public void ShowCreateHyperlinkToast(bool canExecutePositive = true, bool canExecuteNegative = true)
    {
        CanExecutePositive = canExecutePositive;
        CanExecuteNegative = canExecuteNegative;

        IsInformativeMode = false;
        ToastText = Localize("toast_hyperlink_create");
        ToastImage = "icon_add";

        _positiveAction = () => DisableCreateHyperlinkMode(true);
        _negativeAction = () => DisableCreateHyperlinkMode(false);

        ShowToast = true;
    }

    public void ShowMultiSelectToast(bool canExecutePositive = true, bool canExecuteNegative = true)
    {
        CanExecutePositive = canExecutePositive;
        CanExecuteNegative = canExecuteNegative;

        IsInformativeMode = false; 
        // The selected annotation count is formatted into the localized text once, when the toast
        // opens. This method does not update it afterwards.
        ToastText = string.Format(Localize("toast_multi_select"), _annotationService.SelectedAnnotations.Count().ToString());
        ToastImage = "toolbarMultiSelect";

        ToastPositiveText = Localize("multiselection_select_all");
        // The buttons are used in reverse order. Positive selects or unselects all annotations,
        // while negative, labelled done, calls DisableMultiSelect with EditionMode.Edition.
        ToastNegativeText = Localize("done");
        
        CanSelectAllAnnotations = true;

        _positiveAction = () => SelectUnselectAllMultiSelectMode();
        _negativeAction = () => _annotationService.DisableMultiSelect(EditionMode.Edition);

        ShowToast = true;
    }
    #endregion

    #region CalibrateSheet

    /// <summary>
    /// CanExecutePositive and CanExecuteNegative are left as they are. Each delegate closes the
    /// toast before changing state: positive turns on CalibrationMeasureState and negative turns
    /// MeasureState off.
    /// </summary>
    private void ShowCalibrateSheetToast()
    {
        IsInformativeMode = false;
        ToastText = Localize(_deviceInfo.FormFactor == FormFactor.Phone ? "toast_need_calibration_phone" : "toast_need_calibration");
        ToastPositiveText = Localize("ok");
        ToastImage = "toolbarMeasure";
        _positiveAction = () =>
        {
            ShowToast = false;
            CalibrationMeasureState = true;
        };
        _negativeAction = () =>
        {
            ShowToast = false;
            MeasureState = false;
        };

        ShowToast = true;
    } 
    #endregion
}
