namespace LannoDor.Client.Entities
{
    public class UsedPayment
    {
    }
}
