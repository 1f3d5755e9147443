/*
 * Holds the signed-in account and a set of per-user and device-wide preferences, each exposed as a
 * BehaviorSubject-backed observable so a new subscriber gets the current value at once. An account
 * arrives through LoadAccount (from the server or a given object) or LoadCachedAccount (from the
 * common database). Both assign the Account property, which frees open databases when the Id
 * changes, switches the localization language and publishes the account. They then load stored
 * settings and sync resources in the background. Update methods call the server (or accept the
 * change while offline), mutate Account, re-assign it to republish, and rewrite the cached copy.
 * GetAndObserveAccountChanged narrows the update stream to emissions whose Id differs from the one
 * before.
 */
using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;
using LannoDor.Database;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Services;

/// <summary>
/// Service responsible for managing account and account-related settings.
/// </summary>
public class AccountService : IAccountService {
	private readonly AccountServiceClient _accountServiceClient;
	private readonly OrganizationServiceClient _organizationServiceClient;
	private readonly IDatabaseService _databaseService;
	private readonly MvxResxTextProvider _mvxResxTextProvider;
	private readonly IDeviceInfo _deviceInfo;
	private readonly ResourceSyncService _resourceSyncService;
	private readonly IConnectivityService _connectivityService;
	private readonly IMigrationService _migrationService;

	private Account _account;

	/// <summary>
	/// Starts at null, so subscribers see no account until one is loaded.
	/// </summary>
	private readonly ISubject<Account> _accountSubject = new BehaviorSubject<Account>(null);
	private readonly ISubject<bool> _unauthorizedSubject = new BehaviorSubject<bool>(false);
	private readonly ISubject<bool> _displayDescriptionSubject = new BehaviorSubject<bool>(false);
	private readonly ISubject<bool> _showSidebarSubject = new BehaviorSubject<bool>(true);
	private readonly ISubject<bool> _useCellDataSubject = new BehaviorSubject<bool>(true);
	/// <summary>
	/// Null until a stored value is loaded; GetUseBiometricLogin also yields null when no row
	/// exists, so subscribers can tell an unset preference from false.
	/// </summary>
	private readonly ISubject<bool?> _useBiometricLoginSubject = new BehaviorSubject<bool?>(null);
	/// <summary>
	/// Initial values of these subjects match the defaults passed to GetSetting (here 4), because
	/// LoadSettings replaces them only after the stored values are read.
	/// </summary>
	private readonly ISubject<int> _straightLineDrawingSensitivity = new BehaviorSubject<int>(4);
	private readonly ISubject<bool> _showAnnotationMoveHandleSubject = new BehaviorSubject<bool>(true);

	private readonly ISubject<bool> _listViewPreferredSubject = new BehaviorSubject<bool>(false);
	private readonly ISubject<int> _thumbnailSizePreferredSubject = new BehaviorSubject<int>(1);

	/// <summary>
	/// Used as the Setting row key; renaming a string leaves values already stored under the old
	/// key unread.
	/// </summary>
	private const string KeyIsListViewPreferred = "IsListViewPreferred";
	private const string KeyPreferredThumbnailSize = "PreferredThumbnailSize";
	private const string KeyDisplayDescriptionInList = "DisplayDescriptionInList";
	private const string KeyShowSidebar = "ShowSidebar";
	private const string KeyUseCellData = "UseCellData";
	private const string KeyUseBiometricLogin = "UseBiometricLogin";
	private const string KeyStraightLineDrawingSensitivity = "StraightLineDrawingSensitivity";
	private const string KeyShowAnnotationMoveHandle = "ShowAnnotationMoveHandle";



	/// <summary>
	/// Initializes a new instance of the <see cref="AccountService"/> class.
	/// </summary>
	public AccountService(
		AccountServiceClient accountServiceClient,
		OrganizationServiceClient organizationServiceClient,
		IDatabaseService databaseService,
		IMvxTextProvider mvxTextProvider,
		IDeviceInfo deviceInfo,
		ResourceSyncService resourceSyncService,
		IConnectivityService connectivityService,
		IMigrationService migrationService) {
		_accountServiceClient = accountServiceClient;
		_organizationServiceClient = organizationServiceClient;
		_databaseService = databaseService;
		_deviceInfo = deviceInfo;
		_resourceSyncService = resourceSyncService;
		_connectivityService = connectivityService;
		_migrationService = migrationService;

		// SetLanguage needs CurrentLanguage, which is set through the resx provider type.
		_mvxResxTextProvider = mvxTextProvider as MvxResxTextProvider;
		// The connectivity service gets the cell-data stream at construction, when it still holds
		// true; the stored value follows once LoadSettings runs.
		_connectivityService.RegisterUserCellData(GetAndObserveUseCellData());
	}


	/// <inheritdoc/>
	public Account Account {
		get => _account;
		private set {
			// Compares Ids, not references. Re-assigning the same account, as the update methods
			// do, keeps databases open. Switching users or unloading to null frees them. Null to
			// null frees nothing.
			if (_account?.Id != value?.Id) {
				_databaseService.FreeDatabases();
			}

			_account = value;
			// Language is applied before publishing, so subscribers already see the new culture.
			SetLanguage();
			_accountSubject.OnNext(_account);
		}
	}

	/// <inheritdoc/>
	public IObservable<Account> GetAndObserveAccountUpdated() {
		// CombineLatest emits only after both sources have emitted. It passes the account through
		// when its Id matches the latest migrated account's Id, otherwise null, so consumers see
		// no account until its migration has completed.
		return _accountSubject
			.CombineLatest(_migrationService.GetAndObserveMigrationCompleted(), (account, migratedAccount) => account?.Id == migratedAccount?.Id ? account : null)
			.DistinctUntilChanged();
	}

	/// <inheritdoc/>
	public IObservable<Account> GetAndObserveAccountChanged() => GetAndObserveAccountUpdated()
		.Scan((previousAggregate: Account, newValue: Account), (previousAggregate, newValue) => (previousAggregate.Item2, newValue))
		.Where(update => update.Item1?.Id != update.Item2?.Id)
		.Select(update => update.Item2)
		.DistinctUntilChanged();

	/// <inheritdoc/>
	public IObservable<bool> GetAndObserveUnauthorized() {
		return _unauthorizedSubject;
	}

	/// <inheritdoc/>
	public void SetUnauthorizedReceived(bool unauthorized) {
		// BehaviorSubject keeps the last flag for subscribers that join later.
		_unauthorizedSubject.OnNext(unauthorized);
	}

	private async Task<CachedAccount> GetCachedAccount(string email) {
		var commonDb = await _databaseService.GetCommonDatabase();
		var accountRepository = await commonDb.GetRepository<CachedAccount>();
		// Both sides are lower-cased for a case-insensitive match; if several rows match, the
		// first is taken.
		var cachedAccount = await accountRepository.AsQueryable()
			.Where(acc => acc.Email.ToLower() == email.ToLower())
			.FirstOrDefaultAsync();

		return cachedAccount;
	}

	/// <inheritdoc/>
	public async Task<Account> GetAccount(string email) {
		var cachedAccount = await GetCachedAccount(email);
		// Null when no cached row exists for the email.
		return cachedAccount?.ToAccount();
	}

	/// <inheritdoc/>
	public async Task<UsedPayment> GetPaymentUsed() =>
		(await _organizationServiceClient.GetPaymentUsed())
			.LogException()
			.ThrowIfError();

	/// <inheritdoc/>
	public async Task<bool> IsOwner() =>
		(await _organizationServiceClient.GetOrganizations())
		.LogException()
		.ThrowIfError()
		.Safe()
		.Any(o => o.OrganizationRole == OrganizationRole.Owner);

	/// <inheritdoc/>
	internal async Task LoadAccount(Guid serverId, Account account = null) {

		// With no account given, the current one is fetched from the server; on failure the method
		// returns quietly, leaving Account unchanged and nothing cached.
		if (account is null) {
			var response = await _accountServiceClient.GetAccount();
			if (!response.IsSuccessful) {
				return;
			}

			account = response.Payload;
		}

		// The cached copy is read before Account is replaced so the WPF-only navigation flag
		// survives; with no cache it defaults to true.
		var cachedAccount = await GetCachedAccount(account.Email);

		if (_deviceInfo.IsWPF()) {
			account.DocumentWPFNavigationVisible = cachedAccount == null || cachedAccount.DocumentWPFNavigationVisible;
		}
		// ServerId is set before assignment so subscribers and the cache both receive it.
		account.ServerId = serverId;
		Account = account;

		// Both run in the background and read Account when they execute, so settings come from the
		// new account's user database.
		LoadSettings().FireAndForget();
		SyncResources().FireAndForget();

		// Cache the new account
		var commonDb = await _databaseService.GetCommonDatabase();
		var accountRepository = await commonDb.GetRepository<CachedAccount>();
		// The cache is written after the account has been published.
		await accountRepository.InsertOrUpdate(new CachedAccount(Account));
	}


	/// <inheritdoc/>
	public void UnloadAccount() {
		// A null Id differs from any loaded one, so databases are freed; SetLanguage skips null.
		Account = null;
	}

	/// <inheritdoc/>
	public async Task<CreateAccountResult> CreateAccount(string firstName, string lastName, string email, string password, string twoLettersLanguageCode) {
		var result = await _accountServiceClient.CreateAccount(firstName, lastName, email, password, twoLettersLanguageCode);

		// ErrorCodes are the keys of the server's field-error dictionary.
		return new CreateAccountResult {
			IsSuccessful = result.IsSuccessful,
			ErrorCodes = result.FieldErrors.Keys.ToArray()
		};
	}

	/// <inheritdoc/>
	public async Task<bool> UpdateAccount(string firstName, string lastName,
		string twoLettersLanguageCode, Guid timezoneId) {

		var isSuccessful = false;
		// Offline, the change counts as successful and is applied only to the local account and
		// cache.
		if (_connectivityService.IsConnected) {
			var result = await _accountServiceClient.UpdateAccount(firstName, lastName, twoLettersLanguageCode, timezoneId);
			isSuccessful = result.IsSuccessful;
		} else {
			isSuccessful = true;
		}

		if (!isSuccessful) {
			return false;
		}

		var commonDb = await _databaseService.GetCommonDatabase();
		var accountRepository = await commonDb.GetRepository<CachedAccount>();

		Account.FirstName = firstName;
		Account.LastName = lastName;
		Account.PreferredLanguage = twoLettersLanguageCode;
		Account.TimezoneId = timezoneId;
		// Self-assignment re-runs the setter: same Id so no databases are freed, the new
		// PreferredLanguage is applied, and _accountSubject emits again.
		Account = Account;

		await accountRepository.InsertOrUpdate(new CachedAccount(Account));

		return true;
	}

	/// <inheritdoc/>
	public async Task<bool> UpdateAccountSettings(bool documentNavigationVisible, bool newMarkupsArePublic, bool newLayersArePublic) {

		var isSuccessful = false;
		// On iOS the server is called even when not connected, and its result decides success.
		if (_connectivityService.IsConnected || _deviceInfo.IsIos()) {
			var result = await _accountServiceClient.UpdateAccountSettings(documentNavigationVisible, newMarkupsArePublic, newLayersArePublic);
			isSuccessful = result.IsSuccessful;
		} else {
			isSuccessful = true;
		}

		if (!isSuccessful) {
			return false;
		}

		var commonDb = await _databaseService.GetCommonDatabase();
		var accountRepository = await commonDb.GetRepository<CachedAccount>();
		// WPF keeps its navigation flag in a separate property, so desktop and other platforms
		// hold independent values while the server receives the same value either way.
		if (_deviceInfo.IsWPF()) {
			Account.DocumentWPFNavigationVisible = documentNavigationVisible;
		} else {
			Account.DocumentNavigationVisible = documentNavigationVisible;
		}
		Account.NewMarkupsArePublic = newMarkupsArePublic;
		Account.NewLayersArePublic = newLayersArePublic;
		Account = Account;
		await accountRepository.InsertOrUpdate(new CachedAccount(Account));

		return true;
	}

	private void SetLanguage() {
		if (Account is not null) {
			// PreferredLanguage is a two-letter code, so "fr" gives the neutral French culture.
			_mvxResxTextProvider.CurrentLanguage = new CultureInfo(Account.PreferredLanguage);
		}
	}

	/// <inheritdoc/>
	public async Task LoadCachedAccount(Guid serverId, string email) {
		// With no cached row for the email, nothing happens and Account keeps its value.
		var cachedAccount = await GetCachedAccount(email);
		if (cachedAccount is not null) {
			var account = cachedAccount.ToAccount();
			account.ServerId = serverId;
			Account = account;

			// The refresh is awaited first, so SyncResources reads the language from the refreshed
			// account.
			if (_connectivityService.IsConnected) {
				await RefreshAccount();
			}

			LoadSettings().FireAndForget();
			SyncResources().FireAndForget();
		}
	}

	private async Task SyncResources() {
		// Reads Account when it runs, after the caller has already moved on.
		await _resourceSyncService.SyncResources(Account.PreferredLanguage);
	}

	private async Task LoadSettings() {
		// Reads run one after another; each subject updates as soon as its value arrives.
		_listViewPreferredSubject.OnNext(await GetIsListViewPreferred());
		_thumbnailSizePreferredSubject.OnNext(await GetPreferredThumbnailSize());
		_displayDescriptionSubject.OnNext(await GetDisplayDescriptionInList());
		_showSidebarSubject.OnNext(await GetShowSidebar());
		_useCellDataSubject.OnNext(await GetUseCellData());
		_useBiometricLoginSubject.OnNext(await GetUseBiometricLogin());
		_straightLineDrawingSensitivity.OnNext(await GetStraightLineDrawingSensitivity());
		_showAnnotationMoveHandleSubject.OnNext(await GetShowAnnotationMoveHandle());
	}

	/// <inheritdoc/>
	public async Task RefreshAccount() {
		var response = await _accountServiceClient.GetAccount();
		if (response.IsSuccessful) {
			var newAccount = response.Payload;
			// The WPF flag and ServerId come from the current account, because the server payload
			// replaces every other field; this needs Account to be set.
			newAccount.DocumentWPFNavigationVisible = Account.DocumentWPFNavigationVisible;
			newAccount.ServerId = Account.ServerId;
			Account = newAccount;
		} else {
			// On failure only the exception is logged, and Account stays as it was.
			response.Exception.LogException();
		}
	}

	private Task<bool> GetIsListViewPreferred() {
		return GetSetting(KeyIsListViewPreferred, false);
	}

	/// <inheritdoc/>
	public async Task SetIsListViewPreferred(bool value) {
		// Take(1) on a BehaviorSubject yields its current value immediately. An unchanged value
		// skips both the publish and the database write.
		var previousSetting = await _listViewPreferredSubject.Take(1);
		if (previousSetting == value) {
			return;
		}

		_listViewPreferredSubject.OnNext(value);
		await SetSetting(KeyIsListViewPreferred, value.ToString());
	}

	private Task<int> GetPreferredThumbnailSize() {
		return GetSetting(KeyPreferredThumbnailSize, 1);
	}

	/// <inheritdoc/>
	public async Task SetPreferredThumbnailSize(int value) {
		var previousSetting = await _thumbnailSizePreferredSubject.Take(1);
		if (previousSetting == value) {
			return;
		}

		_thumbnailSizePreferredSubject.OnNext(value);
		await SetSetting(KeyPreferredThumbnailSize, value.ToString());
	}

	private Task<bool> GetDisplayDescriptionInList() {
		return GetSetting(KeyDisplayDescriptionInList, false);
	}

	/// <inheritdoc/>
	public Task SetDisplayDescriptionInList(bool value) {
		// Unlike the list-view and thumbnail setters, this one has no equality check, so every
		// call publishes and writes.
		_displayDescriptionSubject.OnNext(value);
		return SetSetting(KeyDisplayDescriptionInList, value.ToString());
	}

	private Task<bool> GetShowSidebar() {
		return GetSetting(KeyShowSidebar, true);
	}

	/// <inheritdoc/>
	public Task SetShowSidebar(bool value) {
		_showSidebarSubject.OnNext(value);
		return SetSetting(KeyShowSidebar, value.ToString());
	}

	private Task<bool> GetUseCellData() {
		// The third argument selects the common database, so this value is shared by all accounts
		// on the device rather than stored per user.
		return GetSetting(KeyUseCellData, true, true);
	}

	/// <inheritdoc/>
	public Task SetUseCellData(bool value) {
		_useCellDataSubject.OnNext(value);
		return SetSetting(KeyUseCellData, value.ToString(), true);
	}

	/// <inheritdoc/>
	public Task<bool?> GetUseBiometricLogin(Account account = null) {
		// A specific account can be passed to read its value instead of the current account's, for
		// example before that account is loaded.
		return GetSetting<bool?>(KeyUseBiometricLogin, null, false, account);
	}

	/// <inheritdoc/>
	public Task SetUseBiometricLogin(bool value) {
		_useBiometricLoginSubject.OnNext(value);
		return SetSetting(KeyUseBiometricLogin, value.ToString());
	}

	/// <inheritdoc/>
	public Task<int> GetStraightLineDrawingSensitivity(Account account = null) {
		// Returns 4 when nothing is stored, matching the subject's initial value.
		return GetSetting(KeyStraightLineDrawingSensitivity, 4, false, account);
	}

	/// <inheritdoc/>
	public Task SetStraightLineDrawingSensitivity(int value) {
		_straightLineDrawingSensitivity.OnNext(value);
		return SetSetting(KeyStraightLineDrawingSensitivity, value.ToString());
	}

	private Task<bool> GetShowAnnotationMoveHandle() {
		return GetSetting(KeyShowAnnotationMoveHandle, true);
	}

	/// <inheritdoc/>
	public Task SetShowAnnotationMoveHandle(bool value) {
		_showAnnotationMoveHandleSubject.OnNext(value);
		return SetSetting(KeyShowAnnotationMoveHandle, value.ToString());
	}

	/// <inheritdoc/>
	public IObservable<bool> GetAndObserveDisplayDescriptionInList() {
		return _displayDescriptionSubject;
	}

	/// <inheritdoc/>
	public IObservable<bool> GetAndObserveShowSidebar() {
		return _showSidebarSubject;
	}

	/// <inheritdoc/>
	public IObservable<bool> GetAndObserveUseCellData() {
		return _useCellDataSubject;
	}

	/// <inheritdoc/>
	public IObservable<bool?> GetAndObserveUseBiometricLogin() {
		return _useBiometricLoginSubject;
	}

	/// <inheritdoc/>
	public IObservable<int> GetAndObserveStraightLineDrawingSensitivity() {
		return _straightLineDrawingSensitivity;
	}

	/// <inheritdoc/>
	public IObservable<bool> GetAndObserveShowAnnotationMoveHandle() {
		return _showAnnotationMoveHandleSubject;
	}

	/// <inheritdoc/>
	public IObservable<bool> GetAndObserveListViewPreferred() {
		return _listViewPreferredSubject;
	}

	/// <inheritdoc/>
	public IObservable<int> GetAndObservePreferredThumbnailSize() {
		return _thumbnailSizePreferredSubject;
	}

	/// <inheritdoc/>
	public async Task<T> GetSetting<T>(string key, T defaultValue, bool commonSettings = false, Account account = null) {
		// The user database belongs to the given account, falling back to the current Account.
		var db = commonSettings
			? await _databaseService.GetCommonDatabase()
			: await _databaseService.GetUserDatabase(account ?? Account);
		// A missing database or repository flows through as null, and the method then returns
		// defaultValue.
		var settings = await (db?.GetRepository<Setting>() ?? Task.FromResult<IRepository<Setting>>(null));
		var setting = await (settings?.Find(key) ?? Task.FromResult<Setting>(null));

		if (setting?.Value is null) {
			return defaultValue;
		}

		// Nullable targets are unwrapped before conversion: for bool? the stored "True" converts
		// as bool and is boxed back to bool?; for int "4" becomes 4.
		var settingSafeType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
		return (T)Convert.ChangeType(setting.Value, settingSafeType);
	}

	/// <inheritdoc/>
	public async Task SetSetting(string key, string value, bool commonSettings = false) {
		// Values are stored as strings; bool.ToString gives "True" or "False", which GetSetting
		// converts back through Convert.ChangeType.
		var db = commonSettings
			? await _databaseService.GetCommonDatabase()
			: await _databaseService.GetUserDatabase(Account);
		var settings = await db.GetRepository<Setting>();
		await settings.InsertOrUpdate(new Setting {
			Key = key,
			Value = value
		});
	}

	/// <inheritdoc/>
	public async Task<bool> DeleteAccount() {
		// Only the server result is returned; the local Account and its cached copy are left as
		// they are.
		return (await _accountServiceClient.DeleteAccount()).IsSuccessful;
	}
}
