/*
 * Groups name, email, password and preferred language into one immutable record.
 */
namespace LannoDor.Client.Entities.Requests;

public record CreateAccountRequest( string FirstName, string LastName, string Email, string Password, string PreferredLanguage );
