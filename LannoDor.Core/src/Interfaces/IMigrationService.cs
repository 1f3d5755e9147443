/*
 * Declares migrations: applying them for an account with a busy-indicator factory, and an
 * observable of accounts whose migration finished.
 */
using LannoDor.Client.Entities;
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IMigrationService
    {
        IObservable<Account> GetAndObserveMigrationCompleted();
        Task ApplyMigrations(Account account, Func<IDisposable> busyIndicatorProvider);
    }
}
