namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// The definition of one custom form.
/// </summary>
public class CustomFormDefinitionDTO
{
    public string Definition { get; set; }
}
