/*
 * Backs a share popover with three actions on an image of the current view: save it as a PNG file,
 * print it, or email it as a PNG attachment. The file path and sheet name arrive through Prepare
 * from the navigation parameters. Each command closes the popover before it acts.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Viewer;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public abstract class BaseShareViewModel : BaseViewModel
{
    private string _currentViewFilePath;
    private ICommand _saveAsCurrentView;
    private ICommand _printCurrentView;
    private ICommand _shareCurrentView;
    protected string _sheetName;

    protected ApplicationService ApplicationService { get; private set; }

    protected BaseShareViewModel(ApplicationService applicationService)
    {
        ApplicationService = applicationService;
    }

    public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
    {
        // Both values are read by key from the navigation model. The sheet name later serves as
        // the save name, the email subject argument and the attachment file name.
        _currentViewFilePath = parameter.Get("currentViewFilePath");
        _sheetName = parameter.Get("sheetName");
    }

    public bool IsFromDocumentViewer { get; set; }

    public string CurrentViewFilePath
    {
        get => _currentViewFilePath;
        set => SetProperty(ref _currentViewFilePath, value);
    }

    public ICommand SaveAsCurrentView
    {
        get => _saveAsCurrentView ?? (_saveAsCurrentView = new MvxCommand<object>((originatingView) =>
        {
            //close the share view first otherwise it will cover the mud dialog                
            CloseCommand.Execute(null);

            // Saves under the sheet name with the PNG file type and passes the view that raised
            // the command.
            DeviceInfo.SaveFileAs(CurrentViewFilePath, _sheetName, Services.Entities.FileType.Png, originatingView);

        }));
    }

    public ICommand PrintCurrentView
    {
        get => _printCurrentView ?? (_printCurrentView = new MvxCommand(() =>
        {
            //close the quick share first otherwise it will cover the mud dialog
            CloseCommand.Execute(null);
            DeviceInfo.LaunchPrintFile(CurrentViewFilePath);
        }));
    }

    public ICommand ShareCurrentView
    {
        get => _shareCurrentView ?? (_shareCurrentView = new MvxAsyncCommand<string>(async (_) =>
        {
            //close the quick share first otherwise it will cover the mud dialog
            CloseCommand.Execute(null);
            // The whole file is read into memory and attached under the sheet name plus ".png".
            // The subject is the localized "share_mailsubject" format, with the sheet name filling
            // its placeholder.
            byte[] attachmentContent = DeviceInfo.ImagePathToByteArray(CurrentViewFilePath);
            await ApplicationService.SendEmail(string.Format(Localize("share_mailsubject"), _sheetName),
                                            Localize("share_mailbody"),
                                            attachmentContent, _sheetName + ".png",
                                            "loading_please_wait", Services.Entities.FileType.Png);
        }));
    }
}
