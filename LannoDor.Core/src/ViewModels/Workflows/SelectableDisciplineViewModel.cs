/*
 * Wraps a Discipline's id and name as a selectable item, and exposes its selection changes tagged
 * with the item itself.
 */
using System;
using System.Reactive.Linq;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Workflows
{
    public class SelectableDisciplineViewModel : SelectableItemViewModel
    {
        public Guid Id { get; }
        public string Name { get; }
        
        public SelectableDisciplineViewModel(
            Discipline discipline, bool selected)
        {
            Id = discipline.Id;
            Name = discipline.Name;
            Selected = selected;
        }

        public IObservable<SelectableDisciplineViewModel> DisciplineSelectedChanged()
        {
            // Each selection change emits this instance, so a subscriber can tell which discipline
            // changed.
            return SelectedChanged().Select(_ => this);
        }
    }
}
