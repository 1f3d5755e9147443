/*
 * Wraps a SmartPathLabel as a selectable list item, optionally preselected through the
 * constructor, whose selection notifications carry the wrapper itself so subscribers learn which
 * label changed.
 */
using System;
using LannoDor.Client.Entities.SmartPath;
using System.Reactive;
using System.Reactive.Linq;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Takeoffs
{
    public class SelectableTakeoffLabelViewModel : SelectableItemViewModel
    {
        public SmartPathLabel Label { get; private set; }

        public SelectableTakeoffLabelViewModel(SmartPathLabel label, bool selected = false)
        {
            Label = label;
            Selected = selected;
        }

        public IObservable<SelectableTakeoffLabelViewModel> LabelSelectedChanged()
        {
            // The base notification's value is discarded, so subscribers read Label and Selected
            // from the emitted instance instead.
            return SelectedChanged().Select(_ => this);
        }
    }
}
