using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Interfaces
{
	/// <summary>
	/// Contract for signing in against an authorization server picked by email, with online,
	/// offline, saved-password and silent variants that each report success as a bool.
	/// </summary>
	public interface IAuthorizationServerService
    {
		/// <summary>
		/// Gets the current authorization server.
		/// </summary>
		/// <value>The current authorization server.</value>
		AuthorizationServer CurrentAuthorizationServer { get; }

		/// <summary>
		/// Gets the authorization server for the given email.
		/// </summary>
		/// <returns>The authorization server.</returns>
		/// <param name="email">Email.</param>
		Task<AuthorizationServer[]> GetAuthorizationServers(string email);

		/// <summary>
		/// Observes the completion of the authentication.
		/// </summary>
		/// <returns>A signal raised when the authentication completes.</returns>
		IObservable<Unit> ObserveCompletingAuthentication();

		/// <summary>
		/// Signs the in.
		/// </summary>
		/// <returns><c>true</c>, if in was signed, <c>false</c> otherwise.</returns>
		/// <param name="email">Email.</param>
		/// <param name="password">Password.</param>
		Task<bool> SignIn(AuthorizationServer authorizationServer, string email, string password = null);

		/// <summary>
		/// Signs in using offline credentials.
		/// </summary>
		/// <returns><c>true</c>, if in was signed, <c>false</c> otherwise.</returns>
		/// <param name="authorizationServer">Authorization server.</param>
		/// <param name="email">Email.</param>
		/// <param name="password">Password.</param>
		Task<bool> SignInOffline(AuthorizationServer authorizationServer, string email, string password);

		/// <summary>
		/// Tries to sign using the password which has been stored in the secure storage.
		/// Note: Make sure the password has been stored already by calling SignIn in the first place.
		/// </summary>
		/// <param name="authorizationServer"></param>
		/// <param name="email"></param>
		/// <returns></returns>
		Task<bool> SignInWithSavedPassword(AuthorizationServer authorizationServer, string email);

		/// <summary>
		/// Performs authentication without signin in, with cached credentials
		/// </summary>
		/// <returns><c>true</c>, if in silent was signed, <c>false</c> otherwise.</returns>
		Task<bool> SignInSilent();

		/// <summary>
		/// Signs the out.
		/// </summary>
		/// <returns>The out.</returns>
		Task SignOut();
	}
}
