namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormTokenDTO
{
    public string AccessToken { get; set; }
}
