/*
 * Holds the token strings kept after sign-in: access, id, refresh and API tokens.
 */
namespace LannoDor.Core.Services.Entities
{
  internal class OidcTokens
  {
    public string AccessToken { get; set; }

    public string IdToken { get; set; }

    public string RefreshToken { get; set; }
    
    public string ApiToken { get; set; }
  }
}
