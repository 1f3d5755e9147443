/*
 * App update contract with capability flags, an async update check and update, and an observable
 * upgrade-required flag alongside SetUpgradeRequiredReceived.
 */
using System;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IUpdateService
    {
        bool SupportUpdate { get; }
        bool SupportInAppUpdateCheck { get; }
        Task<bool> CheckForUpdate();
        Task Update();

        IObservable<bool> GetAndObserveUpgradeRequired();
        void SetUpgradeRequiredReceived();
    }
}
