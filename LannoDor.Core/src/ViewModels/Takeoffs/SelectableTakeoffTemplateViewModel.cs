/*
 * Holds a TakeoffTemplate in TakeoffName as a selectable item, optionally preselected through the
 * constructor, and re-emits base selection notifications as this instance.
 */
using System;
using LannoDor.Client.Entities.SmartPath;
using System.Reactive;
using System.Reactive.Linq;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Takeoffs
{
    public class SelectableTakeoffTemplateViewModel : SelectableItemViewModel
    {
        public TakeoffTemplate TakeoffName { get; private set; }

        public SelectableTakeoffTemplateViewModel(TakeoffTemplate takeoffName, bool selected = false)
        {
            TakeoffName = takeoffName;
            Selected = selected;
        }

        public IObservable<SelectableTakeoffTemplateViewModel> NameSelectedChanged()
        {
            // Each base notification maps to this same instance, so a subscriber receives the
            // template wrapper rather than the changed value and reads Selected itself.
            return SelectedChanged().Select(_ => this);
        }
    }
}
