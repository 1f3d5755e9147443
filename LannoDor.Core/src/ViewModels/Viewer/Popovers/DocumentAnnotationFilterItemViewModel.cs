/*
 * Selectable annotation filter entry that carries a display name and the DocumentAnnotationFilter
 * kind it toggles.
 */
using System;
using System.Reactive.Linq;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class DocumentAnnotationFilterItemViewModel : SelectableItemViewModel
{
    private string? _name;

    public string? Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public DocumentAnnotationFilter FilterType { get; set; }

    /// <summary>
    /// Maps each selection-change notification to the Selected value as it stands when the
    /// notification is emitted.
    /// </summary>
    public IObservable<bool> ObserveSelected() => SelectedChanged().Select(_ => Selected);
}
