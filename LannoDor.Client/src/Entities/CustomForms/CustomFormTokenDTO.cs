namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// An access token for the form renderer.
/// </summary>
public class CustomFormTokenDTO
{
    public string AccessToken { get; set; }
}
