/*
 * Immutable record carrying the current and new password together.
 */
namespace LannoDor.Client.Entities.Requests;

public record ChangePasswordRequest( string CurrentPassword, string NewPassword )
{
    /// <summary>
    /// Fixed text keeps both passwords out of any string output.
    /// </summary>
    public override string ToString() => "ChangePasswordRequest { [REDACTED] }";
}
