/*
 * Refreshes locally stored resource data from the resource service: timezones and app config go
 * into the common database, and issue priorities go into the current user's database. Every
 * requested language is first published to observers, even when the sync is then skipped. The
 * three fetches run concurrently, and each one returns without writing when its result is
 * unsuccessful.
 */
using System.Reactive.Subjects;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Database;
using LannoDor.Database.Entities;
using Timezone = LannoDor.Client.Entities.Timezone;

namespace LannoDor.Core.Services;

/// <summary>
/// Syncs resource data to the local databases. This data is
/// only updated when the user is connected to the internet.
/// </summary>
public class ResourceSyncService
{
    private readonly IDatabaseService       _db;
    private readonly ResourceServiceClient  _resourceServiceClient;
    private readonly IConnectivityService    _connectivityService;
    private readonly ISubject<string>       _languageSubject = new Subject<string>();

    /// <summary>
    /// The account service is resolved from the MvvmCross container only on first use, inside
    /// SyncIssuePriorities.
    /// </summary>
    private readonly Lazy<AccountService> _accountService = new(() => MvvmCross.Mvx.IoCProvider.Resolve<AccountService>());

    public ResourceSyncService(IDatabaseService databaseService, ResourceServiceClient resourceServiceClient, IConnectivityService connectivityService)
    {
        _db                   = databaseService;
        _resourceServiceClient = resourceServiceClient;
        _connectivityService = connectivityService;
    }

    public async Task SyncResources(string language)
    {
        // The language is published before the guard, so subscribers also see blank languages and
        // requests made while offline.
        _languageSubject.OnNext(language);

        if (string.IsNullOrWhiteSpace(language) || !_connectivityService.IsConnected)
        {
            return;
        }

        // The tasks are started before awaiting so the three requests overlap, and WhenAll
        // surfaces any exception they throw.
        var timezoneTask = SyncTimezones(language);
        var appConfigTask = SyncAppConfig();
        var priorityTask = SyncIssuePriorities(language);

        await Task.WhenAll(timezoneTask, appConfigTask, priorityTask);
    }

    public IObservable<string> ObserveLanguage() => _languageSubject;

    private async Task SyncTimezones(string language)
    {
        var result = await _resourceServiceClient.GetTimezones(language);
        if (!result.IsSuccessful)
        {
            return;
        }

        var timezones = result.Payload!;

        var commonDb = await _db.GetCommonDatabase();
        var timezoneRepo = await commonDb.GetRepository<Timezone>();

        // The whole stored timezone set is replaced with the payload, not merged.
        await timezoneRepo.ReplaceAll(timezones);
    }

    private async Task SyncAppConfig()
    {
        var commonDb = await _db.GetCommonDatabase();
        var settingRepo = await commonDb.GetRepository<Setting>();

        // A failed call leaves the previously stored WebAppBaseUrl in place.
        var result = await _resourceServiceClient.GetAppConfig();
        if (!result.IsSuccessful)
        {
            return;
        }

        var appConfig = result.Payload;

        // ResourceService reads this setting by the same key; a successful result with a null
        // payload stores a null value.
        await settingRepo.InsertOrUpdate(new Setting
        {
            Key = AppConfig.WebAppBaseUrlSettingKey,
            Value = appConfig?.WebAppBaseUrl
        });
    }

    private async Task SyncIssuePriorities(string language)
    {
        // The account is read before the network call and is used to open the per-user database.
        var account = _accountService.Value.Account!;
        var result = await _resourceServiceClient.GetIssuePriorities(language);
        if (!result.IsSuccessful)
        {
            return;
        }

        var priorities = result.Payload!;

        // Priorities are per-user and are written to the account's own database, which is created
        // if it does not exist.
        var commonDb = await _db.GetUserDatabase(account, autoCreate: true);
        var priorityRepo = await commonDb.GetRepository<IssuePriority>();

        await priorityRepo.ReplaceAll(priorities);
    }
}
