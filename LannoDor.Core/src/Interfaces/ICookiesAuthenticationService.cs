using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Interfaces
{
    /// <summary>
    /// CookiesAuthenticationService provides wrapper functions around login in and
    /// out
    /// </summary>
    public interface ICookiesAuthenticationService
    {
	    /// <summary>
	    /// Change the user's password
	    /// </summary>
	    /// <param name="currentPassword"></param>
	    /// <param name="newPassword"></param>
	    /// <returns></returns>
	    Task<ServerResult> ChangePassword(string currentPassword, string newPassword);

		/// <summary>
		/// Generate new password and send email
		/// </summary>
		/// <param name="email"></param>
		/// <returns></returns>
		Task RequestForgottenPassword(string email);

		/// <summary>
		/// Signs in a wrapper around the login task
		/// this task
		/// </summary>
		/// <param name="email"> email</param>
		/// <param name="password"> Password(plain text)</param>
		/// <returns></returns>
		Task<Account> SignIn(string email, string password);

		/// <summary>
		/// Signs in using offline credentials 
		/// </summary>
		/// <param name="email"> email</param>
		/// <param name="password"> Password(plain text)</param>
		/// <returns> true for succeeded login, else false</returns>
		Task<bool> SignInOffline(string email, string password);

		/// <summary>
		/// Signs the in silent.
		/// </summary>
		/// <returns></returns>
		Task<string> SignInSilent();

		/// <summary>
		/// Signs the out.
		/// </summary>
		/// <returns></returns>
		Task SignOut();

		/// <summary>
		/// Tries to refresh the sign in.
		/// </summary>
		/// <returns></returns>
		Task<bool> TryRefreshSignIn();

		/// <summary>
		/// Saves the auth cookie value based on the standard SignIn mechanism
		/// </summary>
		/// <returns></returns>
		Task SaveAuthCookie();
	}
}
