/*
 * Share popover that adds printing: PrintImage closes the popover first and then launches printing
 * of the current view's file path.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class ShareImageViewModel : BaseShareViewModel
{
    public ShareImageViewModel(ApplicationService applicationService) : base(applicationService)
    {
    }

    public ICommand PrintImage => _printImage ??= new MvxCommand(() =>
    {
        CloseCommand.Execute(null);
        DeviceInfo.LaunchPrintImage(CurrentViewFilePath);
    });

    private ICommand? _printImage;
}
