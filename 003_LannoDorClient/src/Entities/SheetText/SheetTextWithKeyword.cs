namespace LannoDor.Client.Entities.SheetText
{
    public class SheetTextWithKeyword
    {
    }
}
