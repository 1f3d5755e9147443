/*
 * Exposes a SmartPathLabel as Tag on a selectable item and re-emits base selection changes as this
 * instance, so a merged stream identifies the tag.
 */
using System;
using LannoDor.Client.Entities.SmartPath;
using System.Reactive;
using System.Reactive.Linq;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Takeoffs
{
    public class SelectableTakeoffTagViewModel : SelectableItemViewModel
    {
        public SmartPathLabel Tag { get; private set; }

        public SelectableTakeoffTagViewModel(SmartPathLabel tag, bool selected = false)
        {
            Tag = tag;
            Selected = selected;
        }

        public IObservable<SelectableTakeoffTagViewModel> TagSelectedChanged()
        {
            // Projecting to this lets callers merge many tags' streams and still tell which one
            // toggled.
            return SelectedChanged().Select(_ => this);
        }
    }
}
