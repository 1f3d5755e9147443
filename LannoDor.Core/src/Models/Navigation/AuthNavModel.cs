using LannoDor.Client.Entities;

namespace Models.Navigation
{
	/// <summary>
	/// Authentication nav model.
	/// </summary>
	public class AuthNavModel
	{
		/// <summary>
		/// Gets or sets the email.
		/// </summary>
		/// <value>The email.</value>
		public string Email { get; set; }

		/// <summary>
		/// Gets or sets the authorization servers.
		/// </summary>
		/// <value>The servers.</value>
		public AuthorizationServer[] Servers { get; set; }

		/// <summary>
		/// False unless the caller sets it when navigating to the authentication screen.
		/// </summary>
		public bool IsNavigatedBack { get; set; }
	}
}
