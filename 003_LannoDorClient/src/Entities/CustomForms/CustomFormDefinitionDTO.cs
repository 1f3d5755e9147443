namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormDefinitionDTO
{
}
