/*
 * Turns PropertyChanged events into observables of property names, or into Unit pulses for one
 * named property.
 */
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace LannoDor.Core.Extensions;

public static class NotifyPropertyChangedExtensions
{
    public static IObservable<string> ObservePropertyChanged(this INotifyPropertyChanged source, 
        IScheduler scheduler = default)
    {
        // The handler is attached on each subscription and detached when that subscription is
        // disposed; when a scheduler is given, attaching and detaching run on it.
        return scheduler is null
            ? Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    handler => source.PropertyChanged += handler,
                    handler => source.PropertyChanged -= handler)
                .Select(args => args.EventArgs.PropertyName)
            : Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    handler => source.PropertyChanged += handler,
                    handler => source.PropertyChanged -= handler,
                    scheduler)
                .Select(args => args.EventArgs.PropertyName);
    }

    public static IObservable<Unit> ObservePropertyChanged(this INotifyPropertyChanged source, string propertyName,
        IScheduler scheduler = default)
    {
        return source.ObservePropertyChanged(scheduler)
            .Where(name => name == propertyName)
            .Select(_ => Unit.Default);
    }
}
