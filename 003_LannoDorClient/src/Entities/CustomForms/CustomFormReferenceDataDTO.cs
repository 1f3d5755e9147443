namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormReferenceDataDTO
{
}
