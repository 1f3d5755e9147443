/*
 * Rx helpers for logging errors, filtering booleans and nulls, tying subscriptions to disposables,
 * pushing values into subjects, and switching to a new inner stream for each source value while
 * disposing the previous one.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using LannoDor.Client;

namespace LannoDor.Core.Extensions;

public static class ObservableExtensions
{
	public static IObservable<T> LogException<T>(this IObservable<T> source, string message = null, 
		[CallerFilePath] string? callerPath = "Unknown", [CallerLineNumber] int line = -1, [CallerMemberName] string? memberName = "Unknown")
	{
		// An error is logged with caller details and replaced by one default value, so subscribers
		// of this operator never receive OnError.
		return source.Materialize<T>().Select<Notification<T>, Notification<T>>(notif =>
		{
			if (notif.Kind == NotificationKind.OnError)
			{
				notif.Exception!.LogException(message, callerPath, memberName, line);
				return Notification.CreateOnNext<T>(default);
			}

			return notif;
		}).Dematerialize<T>();
	}
	public static IObservable<bool> IsValueTrue(this IObservable<bool> source) => source.Where<bool>(b => b);

	public static IObservable<bool> IsValueFalse(this IObservable<bool> source) => source.Where<bool>(b => !b);
	
	/// <summary>
	/// Disposing the composite later disposes this subscription along with the others it holds.
	/// </summary>
	public static void DisposeWith(this IDisposable source, CompositeDisposable disposer) => disposer.Add(source);

	public static void DisposeWith(this IDisposable source, SerialDisposable disposer) => disposer.Disposable = source;
	
	public static void OnNext(this ISubject<Unit> source) => source.OnNext(Unit.Default);

	public static void SafeOnNext<T>(this Subject<T> source, T value)
	{
		// OnNext on a disposed Subject throws, so the value is dropped instead.
		if (source.IsDisposed)
			return;
		source.OnNext(value);
	}

	public static IObservable<Unit> SelectUnit<T>(this IObservable<T> source) => source.Select<T, Unit>(_ => Unit.Default);

	public static IObservable<T> Trim<T>(this IObservable<T> source) => source.Where<T>(x => x != null);

	public static IObservable<TResult> SelectManyDisposePrevious<TSource, TResult>(
		this IObservable<TSource> source,
		Func<TSource, IObservable<TResult>> selector)
	{
		return Observable.Create<TResult>(o =>
		{
			// Each subscription to the result has its own serial disposable, so subscribers do not
			// cancel each other's inner streams, and one made after another ended still gets values.
			var subscription = new SerialDisposable();
			// Assigning to the SerialDisposable disposes the previous inner subscription, so only
			// the newest inner stream delivers values; inner completions are ignored, while inner
			// errors end the result.
			IDisposable sourceSubscription = source.Subscribe<TSource>(v =>
				DisposeWith(
					selector(v).Subscribe<TResult>(x => o.OnNext(x), ex => o.OnError(ex), () =>
					{
					}), subscription), ex => o.OnError(ex), () =>
			{
				// The result completes only when the source does, after the live inner stream is
				// disposed.
				subscription.Dispose();
				o.OnCompleted();
			});
			return new CompositeDisposable(sourceSubscription, subscription);
		});
	}
}
