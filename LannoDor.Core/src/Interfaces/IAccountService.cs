/*
 * Account access and per-user preferences. Each preference can be read through a GetAndObserve
 * stream and changed through a matching Set task. The service also reports unauthorized status,
 * creates, updates and deletes accounts, and loads a cached account by server and email. The
 * generic GetSetting and SetSetting methods handle other keys, with a flag that chooses common
 * settings.
 */
using System;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Models;

namespace LannoDor.Core.Interfaces
{
	public interface IAccountService
	{
		Account Account { get; }
		IObservable<Account> GetAndObserveAccountChanged();
		IObservable<Account> GetAndObserveAccountUpdated();
		IObservable<bool> GetAndObserveUnauthorized();
		IObservable<bool> GetAndObserveDisplayDescriptionInList();
		IObservable<bool> GetAndObserveShowSidebar();
		IObservable<bool> GetAndObserveUseCellData();
		/// <summary>
		/// Nullable, so a preference that was never set can be told apart from an explicit false.
		/// </summary>
		IObservable<bool?> GetAndObserveUseBiometricLogin();
		IObservable<int> GetAndObserveStraightLineDrawingSensitivity();
		IObservable<bool> GetAndObserveShowAnnotationMoveHandle();
		IObservable<bool> GetAndObserveListViewPreferred();
		IObservable<int> GetAndObservePreferredThumbnailSize();
		void SetUnauthorizedReceived(bool unauthorized);
		void UnloadAccount();

		Task<Account> GetAccount(string email);
		Task<UsedPayment> GetPaymentUsed();
		Task<bool> IsOwner();
		Task<CreateAccountResult> CreateAccount(
			string firstName,
			string lastName,
			string email,
			string password,
			string twoLettersLanguageCode);
		Task<bool> UpdateAccount(
			string firstName,
			string lastName,
			string twoLettersLanguageCode,
			Guid timezoneId);
		Task<bool> UpdateAccountSettings(
			bool documentNavigationVisible,
			bool newMarkupsArePublic,
			bool newLayersArePublic);
		Task<int> GetStraightLineDrawingSensitivity(Account account = null);
		/// <summary>
		/// Returns defaultValue as the fallback; when account is left null, the method decides
		/// itself which account to read.
		/// </summary>
		Task<T> GetSetting<T>(string key, T defaultValue, bool commonSettings = false, Account account = null);
		Task SetSetting(string key, string value, bool commonSettings = false);
		Task SetStraightLineDrawingSensitivity(int value);
		Task LoadCachedAccount(Guid serverId, string email);
		Task RefreshAccount();
		Task SetIsListViewPreferred(bool value);
		Task SetPreferredThumbnailSize(int value);
		Task SetDisplayDescriptionInList(bool value);
		Task SetShowSidebar(bool value);
		Task SetShowAnnotationMoveHandle(bool value);
		Task SetUseCellData(bool value);
		Task SetUseBiometricLogin(bool value);
		Task<bool> DeleteAccount();
	}
}
