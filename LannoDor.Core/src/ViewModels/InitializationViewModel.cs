/*
 * Runs a silent sign-in in the background when this view model starts, then navigates on the main
 * thread to the home screen, or to email selection if sign-in fails. When a project id was passed
 * in, the project's root folder is also opened after the home screen. MvvmCross calls Prepare
 * before Initialize, so the id is set before the background task reads it.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Logging;
using Models.Navigation;

namespace LannoDor.Core.ViewModels;

public class InitializationViewModel : BaseViewModel<Guid>
{
    private readonly IMvxNavigationService _navigationService;
    private Guid _projectId;

    public InitializationViewModel(IMvxNavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    public override void Prepare(Guid parameter)
    {
        // Guid.Empty means no project folder is opened after sign-in.
        _projectId = parameter;
    }

    public override Task Initialize()
    {
        // The task is not awaited, so Initialize does not wait for the sign-in.
        Task.Run(async () =>
        {
            Logger.Info("Starting initialization");
            var signedIn = await _authorizationServerService.SignInSilent();
            // The sign-in is awaited on a background task, so navigation is moved back to the main
            // thread.
            await Dispatcher.ExecuteOnMainThreadAsync(async () =>
            {
                if (signedIn)
                {
                    Logger.Info("Logged in, navigating");
                    await _navigationService.Navigate<HomeViewModel, bool>(true);
                    if (_projectId != Guid.Empty)
                    {
                        await Task.Delay(500);
                        await _navigationService.Navigate<FolderViewModel, FolderNavModel>(new FolderNavModel { ProjectId = _projectId });
                        Logger.Info("Opening Project root folder");
                    }
                }
                else
                {
                    Logger.Info("Login fail, going  back to EmailSelection");
                    await _navigationService.Navigate<EmailSelectionViewModel>();
                }

                // This runs on both branches, after the new screen has been navigated to, so this
                // view model is removed from the stack.
                await _navigationService.Close(this);
            });
        }).FireAndForget();
        // Callers only learn that startup began, not how sign-in or navigation turned out.
        return Task.CompletedTask;
    }
}
