/*
 * Carries sign-in credentials; its ToString output shows Email but leaves out Password.
 */
namespace LannoDor.Client.Entities.Requests;

public record SignInRequest(string Email, string Password)
{
    public override string ToString() => "SignInRequest { Email = " + Email + " }";
}
