/*
 * Current connectivity, an observable of it, and a cell-data observable registration.
 */
using System;

namespace LannoDor.Core.Services
{
	public interface IConnectivityService
	{
		bool IsConnected { get; }
		IObservable<bool> ObserveIsConnected();
		void RegisterUserCellData(IObservable<bool> userCellData);
	}
}
