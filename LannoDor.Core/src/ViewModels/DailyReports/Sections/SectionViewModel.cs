/*
 * Abstract base shared by daily report sections. It holds the section type, the report, the item
 * list and the add and delete commands, and it offers a saved toast. Subclasses fill Items in
 * Initialize, build their commands in InitCommands and persist in SaveAll.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public abstract class SectionViewModel : MvxNotifyPropertyChanged
{
    private readonly IDeviceInfo _deviceInfo;
    private readonly IAsyncToast _asyncToast;
    private readonly IMvxLanguageBinder _languageBinder;

    public DailyReportSection Type { get; }
    public IMvxPluralLanguageBinder TextSource { get; } =
        Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
    public ObservableList<ISectionItemViewModel> Items { get; } = new();
    public abstract string Title { get; }
    /// <summary>
    /// First item marked as selected, or null when none is.
    /// </summary>
    public ISectionItemViewModel? SelectedItem => Items.FirstOrDefault(i => i.IsSelected);
    public ICommand AddItemCommand { get; protected set; } = null!;
    public ICommand DeleteItemCommand { get; protected set; } = null!;
    protected DailyReportViewModel DailyReport { get; }
    /// <summary>
    /// Set by the field initializer before the constructor body runs, so InitCommands can already
    /// use it.
    /// </summary>
    protected ICommandFactory CommandFactory { get; } = Mvx.IoCProvider.Resolve<ICommandFactory>();

    public SectionViewModel(DailyReportSection type, DailyReportViewModel dailyReport, IDeviceInfo deviceInfo, IAsyncToast asyncToast, IMvxLanguageBinder languageBinder)
    {
        Type = type;
        DailyReport = dailyReport;
        _deviceInfo = deviceInfo;
        _asyncToast = asyncToast;
        _languageBinder = languageBinder;
        // Runs the subclass override before the subclass constructor body, so overrides may only
        // use members the base has set by now, not the subclass's own fields.
        InitCommands();
    }

    public abstract Task Initialize();
    protected abstract void InitCommands();
    public abstract Task SaveAll();

    protected async Task ShowSavedToast()
    {
        // On other form factors no toast is shown and the task completes at once.
        if (_deviceInfo.FormFactor != FormFactor.Phone)
            return;

        // Passed to the toast call as its timeout.
        const double timeout = 3;
        var taostMessage = _languageBinder.GetText($"added_successfully");
        await _asyncToast.Show(taostMessage, "icon_currentrevision", timeout);
    }
}
