/*
 * Generic base for a section row. It wraps one entity that has an Id, tracks selection and whether
 * the row is new, and exposes a Title that defaults to DefaultTitle.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModelsContext;
using System.Reactive;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.DailyReports.Sections;

public class SectionItemViewModel<T> : MvxNotifyPropertyChanged, ISectionItemViewModel
    where T : IKeyObject
{
    private bool _isSelected;
    private string? _defaultTitle;
    private T? _entity;

    public DailyReportSection Type { get; }
    /// <summary>
    /// Reading this while Entity holds null throws.
    /// </summary>
    public Guid Id => Entity!.Id;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public virtual string? Title => DefaultTitle;

    public string? DefaultTitle
    {
        get => _defaultTitle;
        set
        {
            // SetProperty returns true only for a real change; Title is raised as well because
            // subclasses compute it from DefaultTitle.
            if (SetProperty(ref _defaultTitle, value))
                RaisePropertyChanged(nameof(Title));
        }
    }

    public bool IsNew { get; set; }

    public T? Entity
    {
        get => _entity;
        set
        {
            // Swapping the entity, as after a create, refreshes Title too.
            if (SetProperty(ref _entity, value))
                RaisePropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// The constructor leaves both commands unset; the owning section assigns them right after
    /// creating the item.
    /// </summary>
    public ICommand AddCommand { get; set; } = null!;
    public ICommand DeleteCommand { get; set; } = null!;
    /// <summary>
    /// Resolved from the MvvmCross IoC container at construction, so the container must already
    /// hold a binder.
    /// </summary>
    public IMvxPluralLanguageBinder TextSource { get; } =
        Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();

    public SectionItemViewModel(DailyReportSection type, T entity)
    {
        Type = type;
        Entity = entity;
    }
}
