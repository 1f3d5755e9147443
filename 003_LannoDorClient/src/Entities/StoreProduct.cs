namespace LannoDor.Client.Entities
{
    public class StoreProduct
    {
    }
}
