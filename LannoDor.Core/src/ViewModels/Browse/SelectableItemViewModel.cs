/*
 * Base for selectable rows. A three-valued SelectionState backs a boolean Selected that is true
 * only for ThreeState.Three. Changes to both are also offered as Rx streams built from
 * PropertyChanged.
 */
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using System;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;

namespace LannoDor.Core.ViewModels.Browse
{
    public abstract class SelectableItemViewModel : ItemViewModel
    {
        public bool Selected
        {
            get => SelectionState == ThreeState.Three;
            set => SelectionState = value ? ThreeState.Three : ThreeState.One;
        }

        private ThreeState _selectionState;
        public ThreeState SelectionState
        {
            get => _selectionState;
            set
            {
                // Selected is notified only when its boolean value changes. Moving from One to Two
                // changes SelectionState but leaves Selected false, so only SelectionState is
                // raised.
                var oldSelectedValue = Selected;

                if (SetProperty(ref _selectionState, value))
                {
                    if (Selected != oldSelectedValue)
                    {
                        RaisePropertyChanged(nameof(Selected));
                    }
                }
            }
        }

        public void Toggle() => Selected = !Selected;

        public IObservable<Unit> SelectionStateChanged()
        {
            // Each subscription attaches a PropertyChanged handler and detaches it on dispose,
            // emitting a Unit for each matching change.
            return Observable
                .FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(x => PropertyChanged += x, x => PropertyChanged -= x)
                .Where(arg => arg.EventArgs.PropertyName == nameof(SelectionState))
                .SelectUnit();
        }

        public IObservable<Unit> SelectedChanged()
        {
            return Observable
                .FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(x => PropertyChanged += x, x => PropertyChanged -= x)
                .Where(arg => arg.EventArgs.PropertyName == nameof(Selected))
                .SelectUnit();
        }
    }
}
