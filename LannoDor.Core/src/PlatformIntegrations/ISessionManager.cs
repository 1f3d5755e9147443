/*
 * Exposes the focus state as an observable stream of bool values.
 */
using System;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface ISessionManager
    {
		IObservable<bool> GetAndObserveHasFocus();
	}
}
