/*
 * Holds name, preferred language and timezone id, but no email or password.
 */
namespace LannoDor.Client.Entities.Requests;

public record UpdateAccountRequest( string FirstName, string LastName, string PreferredLanguage, Guid TimezoneId );
